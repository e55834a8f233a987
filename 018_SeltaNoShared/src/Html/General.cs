/*
 * Every builder writes into one shared StringBuilder. General appends encoded fragments and
 * returns itself for chaining. AddTable writes the opening tag and passes the same builder to
 * HtmlTable, which passes it on to HtmlTableRow. Tables and rows close only when disposed, so rows
 * and cells must be written inside using blocks in nesting order, or the markup interleaves.
 */
namespace SeltaNo.Shared.Html
{
using System;
using System.Net;
using System.Text;

/// <summary>
/// Builds the HTML body of a notification e-mail: paragraphs, bold text, line breaks and tables.
/// <see cref="GetBuilder"/> hands back the text written so far.
/// </summary>
public class General
{
    private readonly StringBuilder _builder = new StringBuilder();

    /// <summary>
    /// Returns the live builder, not a copy; anything appended to it becomes part of the body.
    /// </summary>
    public StringBuilder GetBuilder()
    {
        return _builder;
    }

    public General AppendText(string text)
    {
        // Text goes through Encode, so "a<b" is written as "a&lt;b" and cannot inject markup.
        _builder.Append(Encode(text));
        return this;
    }

    public General AppendTextLine(string text)
    {
        _builder.Append(Encode(text)).Append("<br/>");
        return this;
    }

    public General AppendBoldText(string text)
    {
        _builder.Append("<b>").Append(Encode(text)).Append("</b>");
        return this;
    }

    public General AppendBoldTextLine(string text)
    {
        _builder.Append("<b>").Append(Encode(text)).Append("</b><br/>");
        return this;
    }

    public General AppendParagraphText(string text)
    {
        _builder.Append("<p>").Append(Encode(text)).Append("</p>");
        return this;
    }

    public General AppendParagraphBoldText(string text)
    {
        _builder.Append("<p><b>").Append(Encode(text)).Append("</b></p>");
        return this;
    }

    public General AppendLineBreak()
    {
        _builder.Append("<br/>");
        return this;
    }

    /// <summary>Opens a table; it is closed when the returned object is disposed.</summary>
    public HtmlTable AddTable(bool bordered = false)
    {
        return new HtmlTable(_builder, bordered);
    }

    internal static string Encode(string text)
    {
        // A null text becomes empty, so nothing visible is appended.
        return WebUtility.HtmlEncode(text ?? string.Empty);
    }
}

public class HtmlTable : IDisposable
{
    private readonly StringBuilder _builder;

    public HtmlTable(StringBuilder builder, bool bordered)
    {
        _builder = builder;
        // The opening tag is written at construction, so the table starts exactly where AddTable
        // is called.
        _builder.Append(bordered ? "<table border=\"1\" cellpadding=\"3\" style=\"border-collapse:collapse\">" : "<table>");
    }

    /// <summary>
    /// Sections are not tracked; callers must pair each Start with its End themselves.
    /// </summary>
    public void StartHead() { _builder.Append("<thead>"); }

    public void EndHead() { _builder.Append("</thead>"); }

    public void StartBody() { _builder.Append("<tbody>"); }

    public void EndBody() { _builder.Append("</tbody>"); }

    public HtmlTableRow AddHeaderRow()
    {
        // Header rows use th and plain rows td, for every cell of the row.
        return new HtmlTableRow(_builder, "th");
    }

    public HtmlTableRow AddRow()
    {
        return new HtmlTableRow(_builder, "td");
    }

    public void Dispose()
    {
        _builder.Append("</table>");
    }
}

public class HtmlTableRow : IDisposable
{
    private readonly StringBuilder _builder;
    private readonly string _cellTag;

    public HtmlTableRow(StringBuilder builder, string cellTag)
    {
        _builder = builder;
        _cellTag = cellTag;
        _builder.Append("<tr>");
    }

    /// <summary>
    /// The value is rendered with ToString and encoded, and null gives an empty cell; returns the
    /// row so cells can be chained.
    /// </summary>
    public HtmlTableRow AddCell(object value)
    {
        _builder.Append('<').Append(_cellTag).Append('>')
            .Append(General.Encode(value?.ToString()))
            .Append("</").Append(_cellTag).Append('>');
        return this;
    }

    public void Dispose()
    {
        // Closing the row on dispose means cells added after the using block would land outside
        // it.
        _builder.Append("</tr>");
    }
}
}
