/*
 * Describes a join along a collection property, with a join type, an optional With condition and a
 * fetch flag. By default it is an inner fetch join with no condition. Code working through
 * IHqlJoin reads the With condition as Condition.
 */
namespace SeltaNo.DbCore.HqlLayer
{
    #region Using Directives

    using System;
    using System.Diagnostics;

    #endregion

    [DebuggerDisplay("{JoinType} {Property.Parent.Name}.{Property.Name}")]
    public class HqlPropertyJoin<TProperty, TParent> : IHqlJoin
    {
        #region Constructors

        internal HqlPropertyJoin(
             HqlProperty<TProperty, TParent> property,
            EHqlJoinType joinType = EHqlJoinType.Inner,
            IHqlItem with = null,
            bool fetch = true)
        {
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }

            Property = property;
            JoinType = joinType;
            // With may be null, and the base visitor checks for that before visiting it.
            With = with;
            // Fetch defaults to true, so a caller must pass false to join without fetching.
            Fetch = fetch;
        }

        #endregion

        #region Properties

        public HqlProperty<TProperty, TParent> Property { get; }

        public EHqlJoinType JoinType { get; }

        public IHqlItem With { get; }

        public Boolean Fetch { get; }

        #endregion

        #region IHqlJoin Implementation

        IHqlItem IHqlJoin.Condition => With;

        #endregion

        #region IHqlItem Members

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.PropertyJoin;

        void IHqlItem.Accept(IHqlItemVisitor visitor)
        {
            visitor.Visit(this);
        }

        #endregion
    }
}
