/*
 * Names a query parameter in the HQL item tree. The base visitor treats it as a leaf, so any
 * handling of it lives in an override of its Visit overload.
 */
namespace SeltaNo.DbCore.HqlLayer
{
    #region Using Directives

    using System;

    #endregion

    public sealed class HqlParameter : IHqlItem
    {
        #region Constructors

        internal HqlParameter(String name)
        {
            // Null is rejected, but an empty name is accepted as it is.
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            Name = name;
        }

        #endregion

        #region Properties

        public String Name { get; }

        #endregion

        #region IHqlItem Members

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Parameter;

        void IHqlItem.Accept(IHqlItemVisitor visitor)
        {
            if (visitor == null)
            {
                throw new ArgumentNullException(nameof(visitor));
            }

            visitor.Visit(this);
        }

        #endregion
    }
}
