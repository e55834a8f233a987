/*
 * Models an UPDATE over one entity table: the table, a growing list of set expressions, an
 * optional where condition and a versioned flag. Every Set overload ends in the one taking a
 * property expression and an item, which resolves the column through the table and appends a set
 * expression. Each Set returns the same update, so calls can be chained before the node is passed
 * to a visitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SeltaNo.DbCore.HqlLayer
{
	public sealed class HqlUpdate<TEntity> : IHqlEntityUpdate, IHqlItem
	{
		#region Public Constructors

		public HqlUpdate(HqlTable<TEntity> table, IEnumerable<HqlSetExpression<TEntity>> updates = null, IHqlItem where = null, bool versioned = false)
		{
			#region Checks

			if (table == null)
			{
				throw new ArgumentNullException(nameof(table));
			}

			#endregion Checks

			#region Assignments

			Table = table;
			// Incoming updates are copied into a list so Set can add to it; null starts an empty
			// list.
			Setters = updates?.ToList() ?? new List<HqlSetExpression<TEntity>>();
			// A null where is accepted and stored as given.
			Where = where;
			Versioned = versioned;

			#endregion Assignments
		}

		#endregion Public Constructors

		#region Public Properties

		public HqlTable<TEntity> Table { get; }

		public IList<HqlSetExpression<TEntity>> Setters { get; }

		public IHqlItem Where { get; }

		public bool Versioned { get; }

		#endregion Public Properties

		#region Public Methods

		public HqlUpdate<TEntity> Set<TProperty>(Expression<Func<TEntity, TProperty>> property, IHqlItem value)
		{
			#region Checks

			if (property == null)
			{
				throw new ArgumentNullException(nameof(property));
			}
			if (value == null)
			{
				throw new ArgumentNullException(nameof(value));
			}

			#endregion Checks

			#region Assignments

			// Each call appends, so setting the same property twice yields two set expressions.
			var set = HqlSetExpression<TEntity>.Create(Table.Column(property), value);
			Setters.Add(set);

			#endregion Assignments

			return this;
		}

		public HqlUpdate<TEntity> Set<TProperty>(HqlColumn<TEntity, TProperty> property, IHqlItem value)
		{
			#region Checks

			if (property == null)
			{
				throw new ArgumentNullException(nameof(property));
			}

			#endregion Checks

			#region Operation

			// Converts the column back to its property expression and reuses that overload, which
			// also checks the value.
			return Set(property.Property, value);

			#endregion Operation
		}

		public HqlUpdate<TEntity> Set<TProperty>(HqlColumn<TEntity, TProperty> property, TProperty value)
		{
			#region Checks

			if (property == null)
			{
				throw new ArgumentNullException(nameof(property));
			}

			#endregion Checks

			#region Operation

			// Converts the column to its property expression, then the value to an item through
			// the expression overload.
			return Set(property.Property, value);

			#endregion Operation
		}

		public HqlUpdate<TEntity> Set<TProperty>(Expression<Func<TEntity, TProperty>> property, TProperty value)
		{
			// A null value maps to Hql.Null and others go through Hql.Value; value types are never
			// null here, so they always take Hql.Value, and the called overload checks property.
			var valueItem = value != null ? (IHqlItem)Hql.Value(value) : Hql.Null;
			return Set(property, valueItem);
		}

		#endregion Public Methods

		#region IHqlItem Members

		EHqlNodeType IHqlItem.NodeType
		{
			get
			{
				return EHqlNodeType.Update;
			}
		}

		void IHqlItem.Accept(IHqlItemVisitor visitor)
		{
			#region Checks

			if (visitor == null)
			{
				throw new ArgumentNullException(nameof(visitor));
			}

			#endregion Checks

			#region Operation

			visitor.Visit(this);

			#endregion Operation
		}

		#endregion IHqlItem Members
	}
}
