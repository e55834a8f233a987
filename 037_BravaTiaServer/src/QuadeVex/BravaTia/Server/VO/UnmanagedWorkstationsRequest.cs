/*
 * Carries no data; its constructor does nothing.
 */
namespace QuadeVex.BravaTia.Server.VO
{
    public class UnmanagedWorkstationsRequest
    {
        public UnmanagedWorkstationsRequest()
        { }
    }
}
