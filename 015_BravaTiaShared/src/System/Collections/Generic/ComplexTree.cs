/*
 * Declares tree types on top of ComplexTreeNode<T>, plus a child list whose Add sets each node's
 * Parent to the list's owner and whose Remove clears it. ComplexTree and ComplexSubtree add no
 * members of their own.
 */
using System.Collections.Generic;

namespace System.Collections.Generic
{
    public class ComplexTree<T> : ComplexTreeNode<T> where T : ComplexTreeNode<T>
    {  }


    public class ComplexSubtree<T> : ComplexTreeNode<T> where T : ComplexTreeNode<T>
    {}

    public class ComplexTreeNodeList<T> : List<ComplexTreeNode<T>> where T : ComplexTreeNode<T>
    {
        public T Parent;

        public ComplexTreeNodeList(ComplexTreeNode<T> Parent)
        {
            // The cast throws InvalidCastException when the owner passed in is not a T.
            this.Parent = (T)Parent;
        }

        /// <summary>
        /// This Add hides List.Add instead of overriding it, so only calls that resolve to this
        /// T-typed overload set Parent. AddRange, Insert, or Add through a
        /// List&lt;ComplexTreeNode&lt;T&gt;&gt; reference leave Parent unchanged.
        /// </summary>
        public T Add(T Node)
        {
            base.Add(Node as ComplexTreeNode<T>);
            // we need to set the Parent Node of the item
            Node.Parent = Parent;

            return Node;
        }
        public void Remove(T Node)
        {
            // Parent is cleared before removal, even when the node is not in this list.
            if (Node != null)
                Node.Parent = null;

            base.Remove(Node);
        }

        public override string ToString()
        {
            return "Count=" + this.Count.ToString();
        }
        
    }
}
