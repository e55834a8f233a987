/*
 * Option entity kinds numbered 1 to 6, with NONE at 100.
 */
namespace BravaTia.Server.Enums
{
    public enum OptionEntityType
    {
          USER = 1
        , GROUP = 2
        , DISPLAY = 3
        , HOST = 4
        , HOST_GROUP = 5
        , INTERNET = 6
        , NONE = 100
    }
}
