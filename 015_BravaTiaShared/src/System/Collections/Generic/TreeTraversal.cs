/*
 * Two option enums for traversal, whose defaults at 0 are TopDown and DepthFirst.
 */
namespace System.Collections.Generic
{
    public enum TreeTraversalDirection
    {
        TopDown,
        BottomUp
    }
    public enum TreeTraversalType
    {
        DepthFirst,
        BreadthFirst
    }
}
