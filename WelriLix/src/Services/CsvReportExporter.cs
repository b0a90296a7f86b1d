using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using Block = System.Windows.Documents.Block;
using FlowDocument = System.Windows.Documents.FlowDocument;
using InlineCollection = System.Windows.Documents.InlineCollection;
using LineBreak = System.Windows.Documents.LineBreak;
using Paragraph = System.Windows.Documents.Paragraph;
using Run = System.Windows.Documents.Run;
using Span = System.Windows.Documents.Span;
using Table = System.Windows.Documents.Table;
using TableCell = System.Windows.Documents.TableCell;
using TableRow = System.Windows.Documents.TableRow;
using TableRowGroup = System.Windows.Documents.TableRowGroup;

namespace WelriLix.Services;

/// <summary>
/// Exports a report's laid-out <see cref="FlowDocument"/> as a plain CSV text file.
///
/// Walking the blocks and flattening every table row to one comma-joined line yields the
/// report's columnar content, section by section. Text with an embedded comma, quote or newline
/// is quoted with internal quotes doubled (RFC-4180).
/// </summary>
public static class CsvReportExporter
{
    /// <summary>
    /// Writes the flattened document to <paramref name="path"/> as UTF-8. Returns false (with
    /// <paramref name="error"/> set) instead of throwing on a bad path or I/O failure.
    /// </summary>
    public static bool Export(FlowDocument doc, string path, string? title, out string error)
    {
        error = string.Empty;
        try
        {
            var csv = ToCsv(doc, title);
            // The UTF-8 byte-order mark lets spreadsheet programs detect the encoding instead of
            // guessing a local code page.
            File.WriteAllText(path, csv, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the caller; the path and the full exception go to
            // the log.
            error = ex.Message;
            AppLogger.Warning("Reports", $"CSV export to '{path}' failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Flattens a FlowDocument's tables to RFC-4180 CSV text. Walks blocks in document order,
    /// taking any bold paragraph preceding a table as that section's header, then emits each
    /// table's rows (cells joined by commas) with a blank line between sections.
    /// </summary>
    public static string ToCsv(FlowDocument doc, string? title = null)
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(title))
        {
            lines.Add(Escape(title));
            lines.Add(string.Empty);
        }

        int tables = 0;
        string? sectionHeader = null;

        foreach (var block in EnumerateBlocks(doc.Blocks))
        {
            switch (block)
            {
                case Table table:
                    // The held header is written only when a table follows. A later bold paragraph
                    // replaces it, and non-bold paragraphs leave it in place.
                    if (sectionHeader is not null)
                    {
                        lines.Add(Escape(sectionHeader));
                        sectionHeader = null;
                    }

                    foreach (var row in AllRows(table))
                    {
                        // Join this row's cells with commas; each cell is one CSV field, escaped
                        // on its own so embedded commas/quotes are quoted independently.
                        var cells = row.Cells.Select(c => Escape(BlockText(c.Blocks))).ToArray();
                        lines.Add(string.Join(",", cells));
                    }

                    lines.Add(string.Empty); // blank separator between table sections
                    tables++;
                    break;

                case Paragraph para:
                    // Outside the fallback, non-bold paragraphs are never written. Only tables and
                    // their bold headers reach the output.
                    var text = InlineText(para.Inlines).Trim();
                    if (text.Length == 0) break;
                    // A bold paragraph directly above a table is that section's label —
                    // hold it as the section header rather than emitting it on its own.
                    if (para.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight())
                        sectionHeader = text;
                    break;
            }
        }

        // If no table was found, nothing but the title was added, so the list is rebuilt. In this
        // case every non-empty paragraph, bold or not, becomes its own line.
        if (tables == 0)
        {
            // No tables — fall back to the paragraph text so there is still something to export.
            lines.Clear();
            if (!string.IsNullOrWhiteSpace(title))
            {
                lines.Add(Escape(title));
                lines.Add(string.Empty);
            }
            foreach (var block in EnumerateBlocks(doc.Blocks))
            {
                if (block is Paragraph para)
                {
                    var text = InlineText(para.Inlines).Trim();
                    if (text.Length > 0) lines.Add(Escape(text));
                }
            }
        }

        // TrimEnd removes the blank separator after the last table, so the text ends in exactly
        // one newline. Lines are joined with Environment.NewLine, while CsvFile.Write always uses
        // CRLF.
        return string.Join(Environment.NewLine, lines).TrimEnd() + Environment.NewLine;
    }

    /// <summary>Blocks in document order, descending into Sections.</summary>
    private static IEnumerable<Block> EnumerateBlocks(BlockCollection blocks)
    {
        foreach (var block in blocks)
        {
            // The blocks inside a Section are yielded as if they were top-level. Other containers,
            // such as List, are yielded whole, and ToCsv ignores them.
            if (block is Section section)
            {
                foreach (var inner in EnumerateBlocks(section.Blocks))
                    yield return inner;
            }
            else
            {
                yield return block;
            }
        }
    }

    /// <summary>All rows of every row group within a table (header rows first).</summary>
    private static IEnumerable<TableRow> AllRows(Table table)
    {
        foreach (var group in table.RowGroups)
            foreach (var row in group.Rows)
                yield return row;
    }

    /// <summary>Concatenates paragraph text within a table cell.</summary>
    private static string BlockText(BlockCollection blocks)
    {
        var sb = new StringBuilder();
        foreach (var block in blocks)
        {
            if (block is Paragraph para)
            {
                // Several paragraphs in one cell are joined with spaces, so the cell stays a
                // single field. Non-paragraph blocks in a cell are skipped.
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(InlineText(para.Inlines));
            }
        }
        return sb.ToString().Trim();
    }

    /// <summary>Concatenates Run text across an inline collection (recurses into spans).</summary>
    private static string InlineText(InlineCollection inlines)
    {
        var sb = new StringBuilder();
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case Run run: sb.Append(run.Text); break;
                case Span span: sb.Append(InlineText(span.Inlines)); break;
                // A LineBreak becomes a space so a cell stays on one line. Bold, Italic and
                // Hyperlink derive from Span and are handled by recursion. Any other inline adds
                // no text.
                case LineBreak: sb.Append(' '); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>RFC-4180 escape: quote fields containing comma, quote, or newline,
    /// with internal quotes doubled. Empty/null fields stay empty.</summary>
    private static string Escape(string? field)
    {
        field ??= string.Empty;
        // This uses the same quoting rule as CsvFile.Quote, and a null field becomes an empty one.
        if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return field;
        return "\"" + field.Replace("\"", "\"\"") + "\"";
    }
}
