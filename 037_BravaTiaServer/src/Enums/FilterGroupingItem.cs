/*
 * Filter grouping choices; Features and Groups are aliases of Feature and Group.
 */
namespace BravaTia.Server.Enums
{
    public enum FilterGroupingItem
    {
        Feature,
        User,
        Group,
        Features = Feature,
        Groups = Group
    }
}
