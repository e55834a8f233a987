
/*
 * Logical operators numbered from 1, so no member equals the default 0.
 */
namespace BravaTia.Server.Enums
{
    public enum LogicalOperator
    {
        And = 1,
        Or = 2,
		Not = 3
    }
}
