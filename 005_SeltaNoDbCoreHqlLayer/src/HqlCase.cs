/*
 * Holds a CASE expression: a required default, an optional statement, and a list of when/then
 * pairs that can grow after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeltaNo.DbCore.HqlLayer
{
    public sealed class HqlCase : IHqlItem
    {
        public HqlCase(IHqlItem @default, IEnumerable<HqlCaseItem> cases = null, IHqlItem statement = null)
        {
            if (@default == null)
            {
                throw new ArgumentNullException(nameof(@default));
            }
            // Copies the incoming cases into a new list, so later additions through Case do not
            // touch the caller's sequence.
            Cases = cases?.ToList() ?? new List<HqlCaseItem>();
            Default = @default;
            Statement = statement;
        }

        public IHqlItem Statement { get; }

        public IList<HqlCaseItem> Cases { get; }

        public IHqlItem Default { get; }

        /// <summary>
        /// Mutates this instance and returns it for chaining, so the node can still change after it
        /// is built.
        /// </summary>
        public HqlCase Case(IHqlItem when, IHqlItem then)
        {
            var item = new HqlCaseItem(when, then);
            Cases.Add(item);
            return this;
        }

        public EHqlNodeType NodeType => EHqlNodeType.Case;

        public void Accept(IHqlItemVisitor visitor)
        {
            if (visitor == null)
            {
                throw new ArgumentNullException(nameof(visitor));
            }
            visitor.Visit(this);
        }
    }
}
