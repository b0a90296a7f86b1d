/*
 * Converts between rows of string fields and CSV text. Write joins each row's fields with commas,
 * quoting through Quote, and ends every row with CRLF. Read walks the text once, tracking whether
 * it is inside quotes and whether the current row has started, so that blank lines are dropped.
 */
using System.Collections.Generic;
using System.Text;

namespace WelriLix.Services;

/// <summary>
/// A tiny RFC-4180 CSV reader/writer. Values containing a comma, quote or newline are quoted;
/// embedded quotes are doubled.
/// </summary>
public static class CsvFile
{
    public static string Write(IEnumerable<string[]> rows)
    {
        var sb = new StringBuilder();
        foreach (var row in rows)
        {
            for (int i = 0; i < row.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // A row of one empty value is written as "" so it does not become a blank line.
                sb.Append(row.Length == 1 && string.IsNullOrEmpty(row[i]) ? "\"\"" : Quote(row[i]));
            }
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    private static string Quote(string? field)
    {
        field ??= string.Empty;
        bool needs = field.Contains(',') || field.Contains('"') || field.Contains('\n') || field.Contains('\r');
        return needs ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;
    }

    public static List<string[]> Read(string text)
    {
        var rows = new List<string[]>();
        var field = new StringBuilder();
        var fields = new List<string>();
        bool inQuotes = false;
        bool fieldStarted = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote becomes one literal quote and a lone quote
                    // closes quoting; later characters still join the same field.
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else inQuotes = false;
                }
                else field.Append(c);
                continue;
            }

            switch (c)
            {
                // A carriage return outside quotes is dropped, so both CRLF and LF line endings
                // parse alike.
                case '\r': break;
                case '"': inQuotes = true; fieldStarted = true; break;
                case ',': fields.Add(field.ToString()); field.Clear(); fieldStarted = true; break;
                case '\n':
                    fields.Add(field.ToString()); field.Clear();
                    // A blank line leaves fields as one empty string with fieldStarted false, so
                    // it is skipped; the written "" sets fieldStarted and keeps its row.
                    if (fieldStarted || fields.Count > 1) rows.Add(fields.ToArray());
                    fields = new List<string>();
                    fieldStarted = false;
                    break;
                default: field.Append(c); fieldStarted = true; break;
            }
        }
        // Flushes the last row when the text has no trailing newline, e.g. "a,b" yields ["a","b"].
        if (field.Length > 0 || fields.Count > 0 || fieldStarted)
        {
            fields.Add(field.ToString());
            if (fieldStarted || fields.Count > 1) rows.Add(fields.ToArray());
        }
        return rows;
    }
}
