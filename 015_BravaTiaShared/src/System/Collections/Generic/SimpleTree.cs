/*
 * Declares SimpleTree and SimpleSubtree as subclasses of SimpleTreeNode<T> that add no members.
 */
namespace System.Collections.Generic
{
    public class SimpleTree<T> : SimpleTreeNode<T>
    {  }
    
    public class SimpleSubtree<T> : SimpleTreeNode<T>
    {  }
}
