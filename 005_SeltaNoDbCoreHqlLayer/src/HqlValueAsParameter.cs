/*
 * Wraps a raw value, which may be null or a collection, that is later turned into a named query
 * parameter; ValueAsParameterManager uses the node instance itself as its key.
 */
using System;

namespace SeltaNo.DbCore.HqlLayer
{
	public sealed class HqlValueAsParameter : IHqlItem
	{
		#region Internal Constructors

		internal HqlValueAsParameter(object value)
		{
			// The value is stored as given, null included.
			Value = value;
		}

		#endregion Internal Constructors

		#region Public Properties

		public object Value { get; }

		#endregion Public Properties

		#region IHqlItem Members

		EHqlNodeType IHqlItem.NodeType
		{
			get
			{
				return EHqlNodeType.ValueAsParameter;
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
