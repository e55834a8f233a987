/*
 * Represents a call to a function chosen by an EHqlFunction value, holding its arguments as a
 * read-only snapshot. The base visitor visits each argument in order.
 */
namespace SeltaNo.DbCore.HqlLayer
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SeltaNo.Shared;

    #endregion

    public sealed class HqlFunction : IHqlItem
    {
        #region Constructors

        internal HqlFunction(
            EHqlFunction function, 
            IEnumerable<IHqlItem> arguments)
        {
            Function = function;

            // ToList copies the arguments, so later changes to the caller's array or sequence do
            // not reach this node. A null sequence yields null here and falls back to the shared
            // empty list.
            var readOnlyList = arguments?.ToList().AsReadOnly();
            Arguments = readOnlyList ?? EmptySequence.List<IHqlItem>();
        }

        #endregion

        #region Properties

        public EHqlFunction Function { get; }

        public IReadOnlyCollection<IHqlItem> Arguments { get; }

        #endregion

        #region Methods

        public static HqlFunction Create(
            EHqlFunction function,
            params IHqlItem[] arguments)
        {
            // Because of params, Create(f) passes an empty array and Create(f, null) passes null.
            // Both end with no arguments.
            return new HqlFunction(function, arguments);
        }

        #endregion

        #region IHqlItem Members

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Function;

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
