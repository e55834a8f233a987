/*
 * Declares RoutersManagement, a class with no members.
 */
namespace BravaTia.Server.Logic.Router
{
    public class RoutersManagement
    {
    }
}
