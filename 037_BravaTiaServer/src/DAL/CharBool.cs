/*
 * Stores booleans as the chars '1' and '0'. The extensions convert both ways, and the constant
 * projections supply those chars to NHibernate criteria; any other char is neither IsTrue nor
 * IsFalse.
 */
using NHibernate.Criterion;

namespace BravaTia.Server.DAL
{
    public static class CharBool
    {
        public const char True = '1';
        public const char False = '0';

        public static IProjection TrueConstant { get; } = Projections.Constant(True);
        public static IProjection FalseConstant { get; } = Projections.Constant(False);

        public static bool IsTrue(this char value) => value == True;
        public static bool IsFalse(this char value) => value == False;

        public static char AsChar(this bool value) => value ? True : False;
    }
}
