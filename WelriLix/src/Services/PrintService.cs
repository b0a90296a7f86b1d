using System.Collections.Generic;
using System.Text;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using System.Printing;
using WelriLix.Models;
using WelriLix.Branding;

namespace WelriLix.Services;

public class PrintService
{
    // 40-column thermal receipt printer font width.
    private const int LineWidth = 39;

    public void PrintTimeslip(RaceResult leftResult, RaceResult rightResult, AppConfiguration config)
    {
        PrintLines(BuildTimeslip(leftResult, rightResult, config), config.LocalPrinter);
    }

    /// <summary>Timeslip for a two-lane result: both passes share the run-time
    /// header, one driver block per lane, then the margin — the bracket
    /// equivalent of the single-lane shutoff timeslip.</summary>
    public List<string> BuildTimeslip(RaceResult leftResult, RaceResult rightResult, AppConfiguration config)
    {
        var lines = new List<string>();

        // The header's class and date come from the left lane's result.
        AddHeader(lines, config, leftResult);

        lines.Add("LEFT LANE");
        AddDriverLines(lines, leftResult);
        lines.Add(string.Empty);

        lines.Add("RIGHT LANE");
        AddDriverLines(lines, rightResult);
        lines.Add(string.Empty);

        // Only the left result's margin is printed; the right result's margin is ignored.
        if (!string.IsNullOrWhiteSpace(leftResult.Margin))
            lines.Add(CenterText(leftResult.Margin.Trim()));
        lines.Add(new string('-', LineWidth));

        AddFooter(lines);
        return lines;
    }

    /// <summary>Timeslip for a single-lane run — battle(timer), shootout,
    /// sequential: only one lane's time exists, so a paired timeslip's
    /// "LEFT LANE / RIGHT LANE -" template would print a placeholder half
    /// with no data. This mirrors the two-lane layout (header, run-time
    /// block, optional margin, footer rules) but emits exactly one driver
    /// block, titled by the lane the timer actually ran.</summary>
    public List<string> BuildSingleLaneTimeslip(RaceResult result, AppConfiguration config)
    {
        var lines = new List<string>();

        AddHeader(lines, config, result);

        // The lane name is used as the block title. A blank lane falls back to "RESULT".
        lines.Add(string.IsNullOrWhiteSpace(result.Lane) ? "RESULT" : result.Lane.ToUpperInvariant());
        AddDriverLines(lines, result);
        lines.Add(string.Empty);

        if (!string.IsNullOrWhiteSpace(result.Margin))
            lines.Add(CenterText(result.Margin.Trim()));
        lines.Add(new string('-', LineWidth));

        AddFooter(lines);
        return lines;
    }

    /// <summary>Heading block + race identification shared by the paired and
    /// single-lane timeslips.
    /// Heading1-4 are drawn straight from the config; blank headings are
    /// skipped.</summary>
    private static void AddHeader(List<string> lines, AppConfiguration config, RaceResult result)
    {
        AddCenteredLine(lines, config.Heading1);
        AddCenteredLine(lines, config.Heading2);
        AddCenteredLine(lines, config.Heading3);
        AddCenteredLine(lines, config.Heading4);
        lines.Add(string.Empty);
        lines.Add(CenterText(result.ClassName + " - " + result.DateTime));
        lines.Add(new string('-', LineWidth));
    }

    /// <summary>The bottom of a timeslip: print stamp, timing-system credit,
    /// and the website. Drawn straight from BrandInfo so a rename / website
    /// change corrects every timeslip.</summary>
    private static void AddFooter(List<string> lines)
    {
        lines.Add(string.Empty);
        // The stamp is the local time when the slip is built, so building it again changes this
        // line.
        lines.Add(CenterText($"Printed: {DateTime.Now:MM/dd/yy hh:mm:ss tt}"));
        lines.Add(CenterText(BrandInfo.TimingSystemName));
        lines.Add(CenterText(BrandInfo.Website));
    }

    private static void AddDriverLines(List<string> lines, RaceResult result)
    {
        if (!string.IsNullOrWhiteSpace(result.Number))
            lines.Add("  Car #:   " + result.Number);

        lines.Add("  Driver:  " + result.DriverName);
        // ET is padded to 10 columns so Speed lines up with DI on the next line.
        lines.Add($"  ET:      {result.ET,-10}  Speed: {result.Speed}");
        lines.Add($"  RT:      {result.RT,-10}  DI:    {result.DialIn}");

        if (!string.IsNullOrWhiteSpace(result.Ft60))
            lines.Add("  60ft:    " + result.Ft60);
        if (!string.IsNullOrWhiteSpace(result.Ft330))
            lines.Add("  330ft:   " + result.Ft330);

        // Only print splits that exist for the configured race length — 1000 /
        // 1320 columns are blank zeros for a 660-ft race and would otherwise
        // read as a real "0.000" time on the slip. A length of 0 means
        // "unknown", which keeps the show-whatever-has-data behavior.
        bool length = result.RaceLength > 0;
        if (!string.IsNullOrWhiteSpace(result.Ft660))
            lines.Add($"  660ft:   {result.Ft660,-10}  Spd:   {result.Speed660}");
        if (!string.IsNullOrWhiteSpace(result.Ft1000) && (!length || result.RaceLength >= 1000))
            lines.Add($"  1000ft:  {result.Ft1000,-10}  Spd:   {result.Speed1000}");
        // This line prints when ET or Speed is set. It is labelled "1320 ET:" only for an exact
        // 1320-ft race.
        if ((!length || result.RaceLength >= 1320) &&
            (!string.IsNullOrWhiteSpace(result.ET) || !string.IsNullOrWhiteSpace(result.Speed)))
        {
            var etLabel = result.RaceLength == 1320 ? "1320 ET:" : "Final ET:";
            lines.Add($"  {etLabel,-9}{result.ET,-9}  MPH:   {result.Speed}");
        }

        var flags = new List<string>();
        // These flags match the uppercase values exactly. A value of "win" or "Yes" sets no flag.
        if (result.RedLight == "YES") flags.Add("REDLIGHT");
        if (result.Breakout == "YES") flags.Add("BREAKOUT");
        if (result.WinLoss == "WIN") flags.Add("WINNER");
        if (flags.Count > 0)
            lines.Add("  ** " + string.Join("  ", flags) + " **");
    }

    private static void AddCenteredLine(List<string> lines, string text)
    {
        // The heading must not be null. A blank or whitespace-only heading adds no line.
        var value = text.Trim();
        if (string.IsNullOrWhiteSpace(value)) return;
        lines.Add(CenterText(value));
    }

    private static string CenterText(string text)
    {
        // There is no right padding. A 9-character text gets (39 - 9) / 2 = 15 leading spaces. A
        // 45-character text is cut to its first 39.
        if (text.Length >= LineWidth) return text.Substring(0, LineWidth);
        int pad = (LineWidth - text.Length) / 2;
        return new string(' ', pad) + text;
    }

    private static void PrintLines(List<string> lines, string printerName)
    {
        // PageWidth is in 1/96-inch units, so 300 is about 3.1 inches, sized for a receipt roll.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 10,
            PageWidth = 300,
            PagePadding = new System.Windows.Thickness(10)
        };

        foreach (var line in lines)
        {
            doc.Blocks.Add(new Paragraph(new Run(line))
            {
                Margin = new System.Windows.Thickness(0),
                LineHeight = 14
            });
        }

        var pd = new PrintDialog();
        // "- none -" is treated the same as no printer chosen.
        if (!string.IsNullOrWhiteSpace(printerName) && printerName != "- none -")
        {
            // Resolve the named queue through LocalPrintServer. A stale or
            // misnamed printer is logged and falls through to the default.
            try
            {
                var server = new LocalPrintServer();
                var queue = server.GetPrintQueue(printerName);
                pd.PrintQueue = queue;
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Print", $"Could not resolve printer '{printerName}'; falling through to default", ex);
            }
        }

        // The dialog always opens. If the user cancels, nothing prints.
        if (pd.ShowDialog() == true)
        {
            var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            pd.PrintDocument(paginator, BrandInfo.AppName + " Timeslip");
        }
    }

    /// <summary>Prints a plain list of text lines (form header, report title,
    /// one row per line). Returns false with the error text when the printer
    /// rejects the job, so the UI can surface it.</summary>
    public static bool PrintTextLines(List<string> lines, string printerName, string jobName, out string error)
    {
        error = string.Empty;
        try
        {
            var doc = new FlowDocument
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                PagePadding = new System.Windows.Thickness(40)
            };
            foreach (var line in lines)
            {
                doc.Blocks.Add(new Paragraph(new Run(line))
                {
                    Margin = new System.Windows.Thickness(0),
                    LineHeight = 16
                });
            }

            var pd = new PrintDialog();
            // A printer that cannot be resolved throws here, so the call returns false instead of
            // falling back to the default printer.
            if (!string.IsNullOrWhiteSpace(printerName))
            {
                using var server = new LocalPrintServer();
                pd.PrintQueue = server.GetPrintQueue(printerName);
            }

            var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            pd.PrintDocument(paginator, jobName);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppLogger.Warning("Print", $"Report print to '{printerName}' failed", ex);
            return false;
        }
    }

    /// <summary>Prints a FlowDocument with the page oriented to the document —
    /// landscape for wide tables. The FlowDocument's page size is set to the
    /// chosen printer area so the content paginates onto usable pages.</summary>
    public static bool PrintDocument(FlowDocument doc, string printerName, string jobName, bool landscape, out string error)
    {
        error = string.Empty;
        try
        {
            var pd = new PrintDialog();
            if (!string.IsNullOrWhiteSpace(printerName))
            {
                using var server = new LocalPrintServer();
                pd.PrintQueue = server.GetPrintQueue(printerName);
            }

            // Orientation must be set before sizing, because SizeToPage reads the printable area
            // the ticket gives.
            ApplyOrientation(pd, landscape);
            SizeToPage(doc, pd, landscape);

            var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            pd.PrintDocument(paginator, jobName);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppLogger.Warning("Print", $"Report print to '{printerName}' failed", ex);
            return false;
        }
    }

    /// <summary>Shows the Windows print dialog (printer, orientation, paper)
    /// with the page oriented to the report, then prints. Returns false if the
    /// user cancels.</summary>
    public static bool PrintDocumentWithDialog(FlowDocument doc, string jobName, bool landscape, out string error)
    {
        error = string.Empty;
        try
        {
            var pd = new PrintDialog();
            ApplyOrientation(pd, landscape);

            // The page is sized only after the dialog closes, so the printer and paper the user
            // picked set the size.
            if (pd.ShowDialog() != true) return false;

            SizeToPage(doc, pd, landscape);

            var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            pd.PrintDocument(paginator, jobName);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppLogger.Warning("Print", "Report print (with dialog) failed", ex);
            return false;
        }
    }

    /// <summary>Pre-selects the PageOrientation in the dialog's PrintTicket so
    /// a landscape report defaults to landscape (the user can still override
    /// it in the dialog).</summary>
    private static void ApplyOrientation(PrintDialog pd, bool landscape)
    {
        try
        {
            // An existing ticket is changed rather than replaced, so its other settings are kept.
            var ticket = pd.PrintTicket ?? new PrintTicket();
            ticket.PageOrientation = landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
            pd.PrintTicket = ticket;
        }
        catch { /* printer may not expose the ticket; the dialog still works */ }
    }

    /// <summary>Sizes the FlowDocument to the chosen printer's printable area
    /// — landscape swaps to the wider dimensions — so a wide table paginates
    /// across the page height in landscape instead of being flattened to one
    /// giant page. Falls back to 8.5×11 when the printer reports no area.</summary>
    private static void SizeToPage(FlowDocument doc, PrintDialog pd, bool landscape)
    {
        double w = pd.PrintableAreaWidth;
        double h = pd.PrintableAreaHeight;
        // 8.5 × 96 = 816 and 11 × 96 = 1056.
        if (w <= 0 || h <= 0) { w = 816; h = 1056; }   // letter @ 96 dpi, portrait
        // The sides are swapped only when the reported area is still portrait, so an area already
        // reported as landscape is not swapped back.
        if (landscape && w < h) (w, h) = (h, w);

        doc.PageWidth = w;
        doc.PageHeight = h;
        // Setting ColumnWidth to the full page width keeps FlowDocument from splitting the page
        // into several narrow columns.
        doc.ColumnWidth = w;
    }

    /// <summary>
    /// This always builds the two-lane layout. There is no raw form of the single-lane slip.
    /// </summary>
    public string BuildRawTimeslip(RaceResult leftResult, RaceResult rightResult, AppConfiguration config)
    {
        var lines = BuildTimeslip(leftResult, rightResult, config);
        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            sb.Append(line);
            // Each line ends with LF and then CR, in that order.
            sb.Append('\n');
            sb.Append('\r');
        }

        // The form feed is added only when LineFeedCount is 0, so the two never appear together.
        for (int i = 0; i < config.LineFeedCount; i++)
            sb.Append('\n');

        // Page feed is only appended when line feed count is zero (no line feeds to push)
        if (config.LineFeedCount == 0)
            sb.Append('\x0C');

        return sb.ToString();
    }
}
