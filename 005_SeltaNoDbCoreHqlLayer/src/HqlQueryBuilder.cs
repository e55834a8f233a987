/*
 * Turns a tree of HQL items into query text by acting as a visitor. Each Visit method renders one
 * node and pushes exactly one string onto a shared stack. The private Format helpers render a
 * child by calling its Accept and popping what that visit pushed. Clause-level nodes such as
 * select, update, delete and case assemble their lines with HqlTextBuilder, while expressions are
 * joined inline. Aliases, the parameters made from inline values and the database type used for
 * dates all come from the one HqlQueryContext held by a builder. Build runs the visit on the root
 * and expects exactly one string to remain.
 */
using System;
using System.Globalization;
using System.Linq;
using SeltaNo.Shared;

namespace SeltaNo.DbCore.HqlLayer
{
  using System.Collections.Generic;
  using System.Data;
  using System.Diagnostics.CodeAnalysis;

  /// <summary>
  /// Instances are created only inside this class through Build, so each one serves a single root
  /// item and its stack starts empty.
  /// </summary>
  public class HqlQueryBuilder : HqlItemVisitorBase
  {
    /// <summary>
    /// Literal text written for a constant whose value is null, by both the constant visit and
    /// ConstantAsString.
    /// </summary>
    private const string NullString = "null";
    /// <summary>
    /// The invariant culture keeps numbers and dates independent of the machine's locale, so 1.5 is
    /// written as 1.5 rather than 1,5.
    /// </summary>
    private static IFormatProvider FormatProvider { get; } = CultureInfo.InvariantCulture;

    /// <summary>
    /// Without a context a fresh one is created with an unknown database type, which makes DateTime
    /// constants use the round-trip format.
    /// </summary>
    private HqlQueryBuilder(HqlQueryContext context = null)
    {
      this.Context = context ?? HqlQueryContext.Create();
      this.State = new VisitorState();
    }

    private HqlQueryContext Context { get; }
    private VisitorState State { get; }

    /// <summary>
    /// Returns null when the visit leaves nothing on the stack. It throws ArgumentException listing
    /// the leftovers when more than one string remains, since a well-formed tree reduces to a
    /// single piece of text.
    /// </summary>
    public static string Build(IHqlItem hql, HqlQueryContext context = null)
    {
      if (hql == null)
      {
        throw new ArgumentNullException(nameof(hql));
      }
      var visitor = new HqlQueryBuilder(context);
      visitor.Visit(hql);
      if (visitor.State.Count > 1)
      {
        throw new ArgumentException(
          $"Incorrect expression. State contains {visitor.State.Count} items.{Environment.NewLine}State:{string.Join(HqlTextBuilder.CommaNewLine, visitor.State)}");
      }
      if (visitor.State.Count == 0)
      {
        return null;
      }
      return visitor.State.Pop();
    }

    public override void Visit(HqlBinaryOperator @operator)
    {
      if (@operator == null)
      {
        throw new ArgumentNullException(nameof(@operator));
      }

      // A child is wrapped in parentheses only when it is itself a binary operator and
      // HqlOperatorPriority.Compare gives a positive result for its operator against this one;
      // children of any other kind are never wrapped.
      Func<IHqlItem, string> format = item =>
      {
        var text = Format(item);
        if (item is HqlBinaryOperator itemOperator
          && HqlOperatorPriority.Compare(itemOperator.OperatorType, @operator.OperatorType) > 0)
        {
          return "(" + text + ")";
        }
        return text;
      };

      var left = format(@operator.Left);
      var right = format(@operator.Right);
      var result = left + " " + @operator.OperatorType.AsString() + " " + right;
      this.State.Push(result);
    }

    public override void Visit(HqlUnaryOperator @operator)
    {
      if (@operator == null)
      {
        throw new ArgumentNullException(nameof(@operator));
      }

      var item = Format(@operator.Item);
      var oper = @operator.OperatorType.AsString();
      // OperatorFirst chooses the prefix form, such as NOT x, or the postfix form, such as x IS
      // NULL.
      var result = @operator.OperatorFirst
        ? oper + " " + item
        : item + " " + oper;
      State.Push(result);
    }

    public override void Visit<TEntity>(HqlColumn<TEntity> column)
    {
      if (column == null)
      {
        throw new ArgumentNullException(nameof(column));
      }

      // Columns are qualified with the alias of their table, giving text of the form alias.Name.
      var alias = Context.AliasManager.GetAlias(column.Table);
      var result = alias + "." + column.Name;
      this.State.Push(result);
    }

    public override void Visit(HqlConstant constant)
    {
      if (constant == null)
      {
        throw new ArgumentNullException(nameof(constant));
      }
      
      // Strings get their single quotes doubled, so a'b becomes 'a''b'. Dates are quoted in the
      // format chosen for the context's database type. Any other value goes through
      // Convert.ToString with the invariant culture.
      object value = constant.Value;
      if (value is null)
      {
        this.State.Push(NullString);
      }
      else if (value is string stringValue)
      {
        this.State.Push("'" + stringValue.Replace("'", "''") + "'");
      }
      else if (value is DateTime dateTimeValue)
      {
        var format = DateTimeToString(dateTimeValue, this.Context.DatabaseType);
        this.State.Push("'" + format + "'");
      }
      else
      {
        var result = Convert.ToString(constant.Value, FormatProvider);
        this.State.Push(result);
      }
    }

    /// <summary>
    /// Follows the same rules as the constant visit, but needs no builder and takes the database
    /// type directly instead of from a context.
    /// </summary>
    [SuppressMessage("ReSharper", "PossibleInvalidOperationException")]
    public static string ConstantAsString(HqlConstant constant, DatabaseType databaseType)
    {
      if (constant == null)
      {
        throw new ArgumentNullException(nameof(constant));
      }

      object value = constant.Value;
      if (value is null)
      {
        return NullString;
      }
      
      if (value is string stringValue)
      {
        return "'" + stringValue.Replace("'", "''") + "'";
      }
      
      if (value is DateTime dateTimeValue)
      {
        var format = DateTimeToString(dateTimeValue, databaseType);
        return "'" + format + "'";
      }

      return Convert.ToString(constant.Value, FormatProvider);
    }

    public override void Visit<TEntity>(HqlDelete<TEntity> delete)
    {
      if (delete == null)
      {
        throw new ArgumentNullException(nameof(delete));
      }

      // Writes DELETE followed by the table and its alias on the first line, then a WHERE line
      // only when a condition is set.
      var textBuilder = new HqlTextBuilder("DELETE");
      textBuilder.Space()
        .AppendLine(FormatWithAlias(delete.Table));

      textBuilder.AppendLineIfNotEmpty(() => FormatOrNull(delete.Where, "WHERE"));

      this.State.Push(textBuilder.ToString());
    }

    public override void Visit(HqlDirect direct)
    {
      if (direct == null)
      {
        throw new ArgumentNullException(nameof(direct));
      }

      // Direct text is pushed unchanged, with no quoting or escaping.
      State.Push(direct.Value);
    }

    public override void Visit(HqlExists exists)
    {
      if (exists == null)
      {
        throw new ArgumentNullException(nameof(exists));
      }

      // The subquery sits on its own indented lines between EXISTS ( and the closing parenthesis.
      var textBuilder = new HqlTextBuilder();
      textBuilder.AppendLine("EXISTS (")
        .IncreaseIntent()
        .AppendLine(Format(exists.Subquery))
        .DecreaseIntent()
        .AppendLine(")");
      State.Push(textBuilder.ToString());
    }

    public override void Visit(HqlFunction function)
    {
      if (function == null)
      {
        throw new ArgumentNullException(nameof(function));
      }

      // Arguments are joined with commas. With no arguments FormatCollection returns null, which
      // concatenates as empty and gives text such as COUNT().
      var argument = FormatCollection(function.Arguments, ", ");
      var result = function.Function.HqlFunction() + "(" + argument + ")";
      this.State.Push(result);
    }

    public override void Visit(HqlIn @in)
    {
      if (@in == null)
      {
        throw new ArgumentNullException(nameof(@in));
      }

      var textBuilder = new HqlTextBuilder();

      var formatItem = Format(@in.Item);
      var formattedValues = FormatCollection(@in.Values, ", ");
      // The value list goes on its own indented line between IN ( and ), with no line break after
      // the closing parenthesis.
      textBuilder.Append(formatItem)
        .Space()
        .AppendLine("IN (")
        .IncreaseIntent()
        .AppendLine(formattedValues)
        .DecreaseIntent()
        .Append(")");

      this.State.Push(textBuilder.ToString());
    }

    public override void Visit<TEntity>(HqlInsert<TEntity> insert)
    {
      if (insert == null)
      {
        throw new ArgumentNullException(nameof(insert));
      }

      var textBuilder = new HqlTextBuilder();
      // Column names are written bare, without an alias, and the target is named by the entity
      // type's name; the rendered select follows on the next line.
      var columnNames = string.Join(", ", insert.Columns.Select(item => item.Name));
      textBuilder.Append("INSERT INTO " + typeof(TEntity).Name);
      textBuilder.Space()
        .AppendLine("(" + columnNames + ")");
      textBuilder.Append(Format(insert.Select));

      this.State.Push(textBuilder.ToString());
    }

    public override void Visit(HqlLike like)
    {
      if (like == null)
      {
        throw new ArgumentNullException(nameof(like));
      }

      // The pattern is a raw string rather than an item, so it is quoted here with single quotes
      // doubled, as for string constants.
      var pattern = like.Pattern.Replace("'", "''");
      this.State.Push(Format(like.Item) + " LIKE '" + pattern + "'");
    }

    public override void Visit(HqlOrderBy orderBy)
    {
      if (orderBy == null)
      {
        throw new ArgumentNullException(nameof(orderBy));
      }

      // Any direction other than Asc is written as DESC, appended after the item as in a.Name
      // DESC.
      var directionString = orderBy.Direction == EHqlOrderBy.Asc ? "ASC" : "DESC";
      var result = Format(orderBy.Item, null, directionString);
      this.State.Push(result);
    }

    public override void Visit(HqlParameter parameter)
    {
      if (parameter == null)
      {
        throw new ArgumentNullException(nameof(parameter));
      }

      // Parameters are written as named placeholders with a leading colon.
      this.State.Push(":" + parameter.Name);
    }

    public override void Visit(HqlSelect select)
    {
      if (select == null)
      {
        throw new ArgumentNullException(nameof(select));
      }

      var selectOrD = "SELECT";
      var textBuilder = new HqlTextBuilder(selectOrD);

      textBuilder.AppendIf(select.Distinct, " DISTINCT");
      // Top is nullable, so a null or zero value leaves TOP out; only a positive value is written.
      textBuilder.AppendIf(select.Top > 0, $" TOP {select.Top}");
      // With explicit columns, each goes on its own indented line, separated by a comma and a new
      // line. Tables and properties are written as their alias only, and every other item is
      // rendered in full.
      var hasColumns = select.Columns.Any();
      if (hasColumns)
      {
        textBuilder.AppendLine()
          .IncreaseIntent();

        string SelectItemsFormat()
        {
          return FormatCollectionDynamic(select.Columns, (item) =>
              item.NodeType == EHqlNodeType.Table || item.NodeType == EHqlNodeType.Property
            ? EFormatType.Alias
            : EFormatType.Item
            , HqlTextBuilder.CommaNewLine);
        }

        textBuilder.AppendLineIfNotEmpty(SelectItemsFormat)
          .DecreaseIntent();
      }
      else
      {
        // Without columns the query selects the alias of the From item, on the SELECT line itself.
        textBuilder
          .Space()
          .AppendLine(this.Context.AliasManager.GetAlias(select.From));
      }

      textBuilder.Append("FROM")
        .Space()
        .Append(FormatWithAlias(select.From));

      // Entity joins become extra comma-separated sources after the FROM item: the "," prefix plus
      // FormatCollection's space gives FROM A a, B b.
      var entityJoins = select.Joins
          .Where(item => item.NodeType == EHqlNodeType.EntityJoin)
          .ToList();

      textBuilder.AppendIfNotEmpty(() => FormatCollection(entityJoins, ", ", ","))
        .AppendLine();

      var propertyJoins = select.Joins
          .Where(item => item.NodeType == EHqlNodeType.PropertyJoin);

      // Property joins follow on their own indented lines.
      textBuilder.IncreaseIntent()
        .AppendLineIfNotEmpty(() => FormatCollection(propertyJoins, Environment.NewLine))
        .DecreaseIntent();

      // Join conditions of entity joins move into WHERE. Every non-null join condition comes first
      // and the select's own Where last, all combined with Hql.And. For a join condition c and a
      // Where w, the clause is And(c, w); when all of them are null, no WHERE is written.
      var conditions = entityJoins.Select(item => item.Condition)
        .Concat(Enumerable.Repeat(select.Where, 1))
        .Where(item => !(item is null))
        .ToArray();
      var where = conditions.Length > 0
        ? Hql.And(conditions)
        : null;
      
      // Each trailing clause is appended only when its text is not empty, in the order WHERE,
      // GROUP BY, HAVING, ORDER BY.
      textBuilder.AppendLineIfNotEmpty(() => FormatOrNull(where, "WHERE"));
      textBuilder.AppendLineIfNotEmpty(() => FormatCollection(select.GroupBy, ", ", "GROUP BY"));
      textBuilder.AppendLineIfNotEmpty(() => FormatOrNull(select.Having, "HAVING"));
      textBuilder.AppendLineIfNotEmpty(() => FormatCollection(select.OrderBy, ", ", "ORDER BY"));

      this.State.Push(textBuilder);
    }

    public override void Visit<TEntity>(HqlSetExpression<TEntity> set)
    {
      if (set == null)
      {
        throw new ArgumentNullException(nameof(set));
      }

      // Renders one assignment as column = value for the SET list of an update.
      var column = Format(set.Column);
      var value = Format(set.Value);
      var result = column + " = " + value;
      this.State.Push(result);
    }

    public override void Visit<TEntity>(HqlTable<TEntity> table)
    {
      if (table == null)
      {
        throw new ArgumentNullException(nameof(table));
      }

      // A table alone renders as its name; the alias is added only through FormatWithAlias.
      State.Push(table.Name);
    }

    public override void Visit<TEntity>(HqlUpdate<TEntity> update)
    {
      if (update == null)
      {
        throw new ArgumentNullException(nameof(update));
      }

      var textBuilder = new HqlTextBuilder("UPDATE");
      // VERSIONED directly follows UPDATE, before the table and its alias.
      if (update.Versioned)
        textBuilder.Append(" VERSIONED");
      textBuilder.Space().AppendLine(FormatWithAlias(update.Table));
      // Setters are indented under SET and separated by a comma and a new line.
      textBuilder.Append("SET ")
        .IncreaseIntent()
        .AppendLineIfNotEmpty(() => FormatCollection(update.Setters, HqlTextBuilder.CommaNewLine))
        .DecreaseIntent();

      textBuilder.AppendLineIfNotEmpty(() => FormatOrNull(update.Where, "WHERE"));

      this.State.Push(textBuilder);
    }

    public override void Visit(HqlValueAsParameter value)
    {
      if (value == null)
      {
        throw new ArgumentNullException(nameof(value));
      }

      // The inline value is exchanged for a parameter item from the context's manager, and that
      // item is rendered in its place.
      var parameter = Context.ParametersManager.GetParameter(value);
      var result = Format(parameter);
      State.Push(result);
    }

    public override void Visit(HqlCase @case)
    {
      if (@case == null)
      {
        throw new ArgumentNullException(nameof(@case));
      }

      var textBuilder = new HqlTextBuilder("CASE");
      // A statement after CASE produces the simple form; without one, each WHEN holds a full
      // condition.
      if (@case.Statement != null)
      {
        var statement = Format(@case.Statement);
        textBuilder.Space().Append(statement);
      }

      // Default is required here, since Format rejects a null item; it becomes the ELSE line
      // before END.
      textBuilder.AppendLine()
        .IncreaseIntent()
        .AppendLineIfNotEmpty(() => FormatCollection(@case.Cases, Environment.NewLine))
        .AppendLine(Format(@case.Default, "ELSE"))
        .DecreaseIntent()
        .Append("END");

      this.State.Push(textBuilder);
    }

    public override void Visit(HqlCaseItem caseItem)
    {
      // The base visit must leave exactly the condition and then the value on the stack. Popping
      // in reverse order recovers them as WHEN condition THEN value.
      base.Visit(caseItem);

      var value = State.Pop();
      var condition = State.Pop();

      State.Push("WHEN " + condition + " THEN " + value);
    }

    public override void Visit(HqlAlias alias)
    {
      if (alias == null)
      {
        throw new ArgumentNullException(nameof(alias));
      }

      // An alias item renders as the alias its parent was given.
      var result = Context.AliasManager.GetAlias(alias.Parent);
      this.State.Push(result);
    }

    public override void Visit<TEntity>(HqlEntityJoin<TEntity> join)
    {
      if (join == null)
      {
        throw new ArgumentNullException(nameof(join));
      }

      // An entity join renders as its table followed by its alias, like an extra FROM source.
      var result = FormatWithAlias(join.Table);
      this.State.Push(result);
    }

    public override void Visit<TProperty, TParent>(HqlPropertyJoin<TProperty, TParent> join)
    {
      if (join == null)
      {
        throw new ArgumentNullException(nameof(join));
      }
      // The joined property gets its own alias, written after it as AS alias, so the line reads
      // join keyword, property, AS alias.
      var alias = "AS " + Context.AliasManager.GetAlias(join.Property);
      string property = Format(join.Property, null, alias);
      var textBuilder = new HqlTextBuilder(join.JoinType.AsString());
      // A WITH condition, when present, goes on a new indented line after the joined property.
      textBuilder.AppendIf(join.Fetch, " FETCH")
        .Space()
        .Append(property)
        .IncreaseIntent()
        .AppendNewLineIf(join.With != null)
        .AppendIfNotEmpty(() => FormatOrNull(join.With, "WITH"))
        .DecreaseIntent();

      this.State.Push(textBuilder);
    }

    public override void Visit<TProperty, TParent>(HqlProperty<TProperty, TParent> property)
    {
      if (property == null)
      {
        throw new ArgumentNullException(nameof(property));
      }

      // Properties are qualified by their parent's alias, giving alias.Name.
      var alias = this.Context.AliasManager.GetAlias(property.Parent);
      var result = alias + "." + property.Name;
      this.State.Push(result);
    }

    /// <summary>
    /// Works like FormatCollection, except that the caller picks for each item whether it is
    /// rendered in full, as its alias, or in full with its alias.
    /// </summary>
    private string FormatCollectionDynamic<TItem>(IEnumerable<TItem> items, Func<TItem, EFormatType> formatType, string divider = null, string prefix = null)
      where TItem : IHqlItem
    {
      if (items == null)
      {
        throw new ArgumentNullException(nameof(items));
      }

      var itemsStringRepresentation = string.Join(divider, items.Select(item => Format(item, formatType(item))));

      // An empty or whitespace-only result becomes null so the AppendIfNotEmpty callers skip the
      // clause; a prefix such as GROUP BY is added with one space.
      if (string.IsNullOrWhiteSpace(itemsStringRepresentation))
      {
        return null;
      }
      if (!string.IsNullOrEmpty(prefix))
      {
        return prefix + " " + itemsStringRepresentation;
      }
      return itemsStringRepresentation;
    }

    private string FormatCollection<TItem>(IEnumerable<TItem> items, string divider = null, string prefix = null, bool withAlias = false)
      where TItem : IHqlItem
    {
      if (items == null)
      {
        throw new ArgumentNullException(nameof(items));
      }

      // withAlias switches each item to the text-plus-alias form; a null divider joins items with
      // nothing between them.
      var convertToString = withAlias 
        ? (Func<TItem, string>) (item => FormatWithAlias(item)) 
        : (item => Format(item));
      var itemsStringRepresentation = string.Join(divider, items.Select(convertToString));

      if (string.IsNullOrWhiteSpace(itemsStringRepresentation))
      {
        return null;
      }
      if (!string.IsNullOrEmpty(prefix))
      {
        return prefix + " " + itemsStringRepresentation;
      }
      return itemsStringRepresentation;
    }

    /// <summary>
    /// Renders an item followed by its alias, for example a table as Name alias.
    /// </summary>
    private string FormatWithAlias(IHqlItem item)
    {
      if (item is null)
      {
        throw new ArgumentNullException(nameof(item));
      }

      return Format(item, EFormatType.ItemWithAlias);
    }

    private string Format<TItem>(TItem item, EFormatType type)
      where TItem : IHqlItem
    {
      // Alias returns only the alias, while ItemWithAlias renders the item and appends its alias
      // as a postfix.
      switch (type)
      {
        case EFormatType.Item:
          return Format(item);
        case EFormatType.Alias:
          return this.Context.AliasManager.GetAlias(item);
        case EFormatType.ItemWithAlias:
          var alias = this.Context.AliasManager.GetAlias(item);
          return Format(item, null, alias);
        default:
          throw new ArgumentOutOfRangeException(nameof(type), type, null);
      }
    }

    /// <summary>
    /// Renders a child by re-entering this visitor through Accept and popping the one string that
    /// visit pushed. This lets nested items share the stack without disturbing entries below.
    /// </summary>
    private string Format(IHqlItem item, string prefix = null, string postfix = null)
    {
      if (item == null)
      {
        throw new ArgumentNullException(nameof(item));
      }

      item.Accept(this);
      var result = State.Pop();
      return AppendPrefix(result, prefix, postfix);
    }

    /// <summary>
    /// A null item gives null instead of throwing, which lets optional clauses such as WHERE or
    /// HAVING drop out.
    /// </summary>
    private string FormatOrNull(IHqlItem item, string prefix = null, string postfix = null)
    {
      if (item != null)
      {
        var result = Format(item);
        return AppendPrefix(result, prefix, postfix);
      }

      return null;
    }

    /// <summary>
    /// Joins the parts with single spaces, skipping empty ones: prefix WHERE and result a.X = 1
    /// give WHERE a.X = 1.
    /// </summary>
    private static string AppendPrefix(string result, string prefix, string postfix)
    {
      var hasPrefix = string.IsNullOrEmpty(prefix) == false;
      var hasPostfix = string.IsNullOrEmpty(postfix) == false;

      if (!hasPrefix && !hasPostfix)
      {
        return result;
      }

      if (hasPrefix && hasPostfix)
      {
        return prefix + " " + result + " " + postfix;
      }

      if (hasPrefix)
      {
        return prefix + " " + result;
      }
      return result + " " + postfix;
    }

    /// <summary>
    /// Firebird, MSSQL and MySql get yyyy-MM-dd HH:mm:ss, which drops fractional seconds. Any other
    /// type, including the unknown default, gets the round-trip o format with fractional seconds.
    /// </summary>
    private static string DateTimeToString(DateTime dateTime, DatabaseType databaseType)
    {
      switch (databaseType)
      {
        case DatabaseType.Firebird:
          return dateTime.ToString("yyyy-MM-dd HH:mm:ss", FormatProvider);
        case DatabaseType.MSSQL:
          return dateTime.ToString("yyyy-MM-dd HH:mm:ss", FormatProvider);
        case DatabaseType.MySql:
          return dateTime.ToString("yyyy-MM-dd HH:mm:ss", FormatProvider);
        default:
          return dateTime.ToString("o", FormatProvider);
      }
    }

    /// <summary>
    /// Stack of rendered fragments. A text builder is stored as its finished string, and Pop on an
    /// empty stack throws InvalidOperationException.
    /// </summary>
    protected class VisitorState
    {
      public void Push(HqlTextBuilder builder)
      {
        if (builder is null)
        {
          throw new ArgumentNullException(nameof(builder));
        }

        Push(builder.ToString());
      }

      public void Push(string value)
      {
        this.Values.Push(value);
      }

      public string Pop()
      {
        return this.Values.Pop();
      }

      public int Count => Values.Count;

      private Stack<string> Values { get; } = new Stack<string>();
    }

    /// <summary>
    /// Ways a child can be rendered: in full, as its alias alone, or in full followed by its alias.
    /// </summary>
    private enum EFormatType
    {
      Item,
      Alias,
      ItemWithAlias
    }
  }
}
