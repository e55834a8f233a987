/*
 * Builds HQL text in a StringBuilder through chained calls, each returning the same instance. An
 * indentation level, named Intent, is kept as mutable state that IncreaseIntent and DecreaseIntent
 * move. The level is applied only on the AppendLine(string) path, which AppendNewLineIf and
 * AppendLineIfNotEmpty also use: tabs go before the line and after each line break inside it.
 * Append, AppendIf, Space and AppendLine() write raw text with no tabs.
 */
using SeltaNo.Shared;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;

namespace SeltaNo.DbCore.HqlLayer
{
	public sealed class HqlTextBuilder
	{
		#region Public Constructors

		/// <summary>
		/// Negative starting levels are clamped to zero, and a null value gives an empty builder.
		/// </summary>
		public HqlTextBuilder(string value = null, int intent = 0)
		{
			Builder = new StringBuilder(value);
			Intent = intent > 0 ? intent : 0;
		}

		#endregion Public Constructors

		#region Public Methods

		public HqlTextBuilder IncreaseIntent()
		{
			Intent++;
			return this;
		}

		public HqlTextBuilder DecreaseIntent()
		{
			// Refuses to go below zero, so the tab count passed to Intents is never negative.
			if (Intent == 0)
			{
				throw new InvalidOperationException("Intent can't be less then zero");
			}
			Intent--;
			return this;
		}

		public HqlTextBuilder Append(string value)
		{
			if (value == null)
			{
				throw new ArgumentNullException(nameof(value));
			}
			Builder.Append(value);
			return this;
		}

		/// <summary>
		///  Appends specified value if condition is true
		/// </summary>
		/// <param name="condition"> Condition defining if value should be appended </param>
		/// <param name="value"> Value to append </param>
		/// <returns> </returns>
		public HqlTextBuilder AppendIf(bool condition, string value)
		{
			// Null is rejected even when the condition is false.
			if (value == null)
			{
				throw new ArgumentNullException(nameof(value));
			}
			if (condition)
			{
				Builder.Append(value);
			}
			return this;
		}

		/// <summary>
		/// Unlike AppendIf, a null value is allowed and becomes an empty line, which still gets the
		/// current tabs when the level is above zero.
		/// </summary>
		public HqlTextBuilder AppendNewLineIf(bool condition, string value = null)
		{
			if (condition)
			{
				AppendLine(value ?? string.Empty);
			}
			return this;
		}

		public HqlTextBuilder AppendLine()
		{
			Builder.AppendLine();
			return this;
		}

		public HqlTextBuilder AppendLine(string value)
		{
			if (value == null)
			{
				throw new ArgumentNullException(nameof(value));
			}
			// Example: at level 2 with "a", a line break and "b", the output is two tabs, a, line
			// break, two tabs, b, then the final line break, which gets no tabs.
			if (Intent > 0)
			{
				var intent = Intents(Intent);
				Builder.Append(intent);
				value = value.Replace(Environment.NewLine, Environment.NewLine + intent);
			}
			Builder.AppendLine(value);
			return this;
		}

		/// <summary>
		/// Skips null, empty and whitespace-only results, so a generator that yields nothing adds
		/// no text.
		/// </summary>
		public HqlTextBuilder AppendIfNotEmpty(Func<string> getString)
		{
			return AppendIfNotEmptyInternal(getString, item => Append(item));
		}

		public HqlTextBuilder AppendLineIfNotEmpty(Func<string> getString)
		{
			return AppendIfNotEmptyInternal(getString, item => AppendLine(item));
		}

		public HqlTextBuilder Space()
		{
			Builder.Append(" ");
			return this;
		}

		public override string ToString()
		{
			return Builder.ToString();
		}

		#endregion Public Methods

		#region Public Fields

		/// <summary>
		/// Shared HQL tokens; CommaNewLine is static readonly instead of const because
		/// Environment.NewLine is only read at run time.
		/// </summary>
		public const string Where = "WHERE";

		public const string Comma = ",";

		public const string CommaSpace = ", ";

		public static readonly string CommaNewLine = Comma + Environment.NewLine;

		#endregion Public Fields

		#region Private Properties

		/// <summary>
		/// Builds the run of tab characters for a level, so 3 gives three tabs; the function is
		/// wrapped by ConcurrentMemoize and kept in a static field used by every builder.
		/// </summary>
		private static readonly Func<int, string> Intents = ((Func<int, string>)(count => string.Join("", Enumerable.Repeat("\t", count)))).ConcurrentMemoize();

		private StringBuilder Builder { get; }

		private int Intent { get; set; }

		#endregion Private Properties

		#region Private Methods

		/// <summary>
		/// Calls getString once and hands a non-blank result to the given append action, which
		/// decides whether indentation applies.
		/// </summary>
		private HqlTextBuilder AppendIfNotEmptyInternal(Func<string> getString, Action<string> append)
		{
			if (getString == null)
			{
				throw new ArgumentNullException(nameof(getString));
			}
			if (append == null)
			{
				throw new ArgumentNullException(nameof(append));
			}
			var value = getString();
			if (!string.IsNullOrWhiteSpace(value))
			{
				append(value);
			}
			return this;
		}

		#endregion Private Methods
	}
}
