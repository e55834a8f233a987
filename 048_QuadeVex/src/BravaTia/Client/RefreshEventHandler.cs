/*
 * Declares a callback signature for refresh notifications that takes no arguments and returns
 * nothing.
 */
namespace QuadeVex.BravaTia.Client
{
    public delegate void RefreshEventHandler();
}
