/*
 * Represents a collection property reached from a parent table and used as a table of the element
 * type. Its name is the string path of the property expression. Column creates columns on it,
 * keyed by their own paths in a dictionary owned by this instance. The base visitor walks from
 * this node to its parent.
 */
namespace SeltaNo.DbCore.HqlLayer
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq.Expressions;
    using SeltaNo.Shared;

    #endregion

    [DebuggerDisplay("{Parent.Name}.{Name}")]
    public sealed class HqlProperty<TProperty, TParent> : IHqlTable<TProperty>
    {
        #region Constructors

        internal HqlProperty(
            IHqlTable<TParent> parent,
            Expression<Func<TParent, IEnumerable<TProperty>>> property)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }

            Parent = parent;
            Property = property;
            // Name is computed once, from the expression, and the debugger display shows it after
            // the parent's name.
            Name = HqlQueryHelpers.GetStringPath(property);
        }

        #endregion

        #region Properties

        public String Name { get; }

        public IHqlTable<TParent> Parent { get; }

        public Expression<Func<TParent, IEnumerable<TProperty>>> Property
        {
            get;
        }

        /// <summary>
        /// Columns are stored as HqlColumn&lt;TProperty&gt;, so columns of different child types
        /// share one dictionary, and Column casts each one back to its specific type.
        /// </summary>
        private IDictionary<String, HqlColumn<TProperty>> Columns { get; } =
            new Dictionary<String, HqlColumn<TProperty>>();

        #endregion

        #region Methods

        public HqlColumn<TProperty, TChildProperty> Column<TChildProperty>(
            Expression<Func<TProperty, TChildProperty>> property)
        {
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }

            var path = HqlQueryHelpers.GetStringPath(property);
            // The path string is the dictionary key, and the factory creates the column with this
            // property as its owner.
            var column = (HqlColumn<TProperty, TChildProperty>)Columns
                .GetOrAdd(path, _ =>	
                    new HqlColumn<TProperty, TChildProperty>(
					    property,
					    this));
            return column;
        }

        #endregion

        #region IHqlItem Members

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Property;

        void IHqlItem.Accept(IHqlItemVisitor visitor)
        {
            visitor.Visit(this);
        }

        #endregion
    }
}
