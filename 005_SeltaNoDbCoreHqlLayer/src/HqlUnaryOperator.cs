/*
 * Represents a one-operand operator node, created only through the Not, IsNull and IsNotNull
 * factories and passed to a visitor through Accept. OperatorFirst tells a visitor whether the
 * operator comes before the operand: Not sets it, while the two null tests leave it false so they
 * follow the operand.
 */
using System;

namespace SeltaNo.DbCore.HqlLayer
{
	public class HqlUnaryOperator : IHqlItem
	{
		#region Private Constructors

		/// <summary>
		/// Private, so only the three factories choose the operator and its placement; a null
		/// operand is rejected for each of them.
		/// </summary>
		private HqlUnaryOperator(IHqlItem item, EHqlOperator operatorType, bool operatorFirst = false)
		{
			if (item == null)
			{
				throw new ArgumentNullException(nameof(item));
			}
			Item = item;
			OperatorType = operatorType;
			OperatorFirst = operatorFirst;
		}

		#endregion Private Constructors

		#region Public Properties

		public IHqlItem Item { get; }

		public EHqlOperator OperatorType { get; }

		public bool OperatorFirst { get; }

		#endregion Public Properties

		#region Public Methods

		public static HqlUnaryOperator Not(IHqlItem item)
		{
			return new HqlUnaryOperator(item, EHqlOperator.Not, true);
		}

		public static HqlUnaryOperator IsNull(IHqlItem item)
		{
			return new HqlUnaryOperator(item, EHqlOperator.IsNull);
		}

		public static HqlUnaryOperator IsNotNull(IHqlItem item)
		{
			return new HqlUnaryOperator(item, EHqlOperator.IsNotNull);
		}

		#endregion Public Methods

		#region IHqlItem Members

		EHqlNodeType IHqlItem.NodeType
		{
			get
			{
				return EHqlNodeType.UnaryOperator;
			}
		}

		void IHqlItem.Accept(IHqlItemVisitor visitor)
		{
			if (visitor == null)
			{
				throw new ArgumentNullException(nameof(visitor));
			}
			visitor.Visit(this);
		}

		#endregion IHqlItem Members
	}
}
