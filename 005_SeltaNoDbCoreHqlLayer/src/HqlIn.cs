/*
 * Represents an IN test node: one tested item and a list of candidate values, handed to a visitor
 * through Accept so the visitor's Visit(HqlIn) overload handles it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeltaNo.DbCore.HqlLayer
{
	public sealed class HqlIn : IHqlItem
	{
		#region Internal Constructors

		/// <summary>
		/// Only this assembly can build it; the tested item is required, and the values are copied
		/// into a new list, so later changes to the passed array do not show and a null array fails
		/// inside ToList.
		/// </summary>
		internal HqlIn(IHqlItem item, params IHqlItem[] values)
		{
			if (item == null)
			{
				throw new ArgumentNullException(nameof(item));
			}
			Item = item;
			Values = values.ToList();
		}

		#endregion Internal Constructors

		#region Public Properties

		public IHqlItem Item { get; }

		public IReadOnlyCollection<IHqlItem> Values { get; }

		#endregion Public Properties

		#region IHqlItem Members

		EHqlNodeType IHqlItem.NodeType
		{
			get
			{
				return EHqlNodeType.In;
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
