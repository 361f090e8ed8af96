/*
 * Builds a spreadsheet workbook in memory from a list of receipts and saves it under the store's
 * Exports folder. Write splits the selection into expense, income and rejected rows. It then fills
 * either a short set of receipt, exception and rejected tabs, or the full layout. In the full
 * layout every summary figure is a SUMIFS formula over the Expense Ledger or Income Detail rows,
 * so edits made in Excel flow through to the totals. AddSheet creates each tab with a shared title,
 * subtitle and header on row 4, and all data starts on row 5, which every formula range assumes.
 * Row, Cell and Hyperlink do the writing of individual cells.
 */
using ClosedXML.Excel;

namespace SoltaNex;

/// <summary>
/// Excel export of captured receipts and income. Totals are kept per currency; CAD and USD are never converted.
/// </summary>
public static class Exporter
{
    /// <summary>
    /// Write a workbook to the store's Exports folder and return its path. <paramref name="simple"/> writes only
    /// the receipt, exception and rejected tabs. <paramref name="scope"/> is shown in every tab's subtitle and,
    /// for exports across periods, decides the file name ("SELECTED" or "ALL_YEARS").
    /// </summary>
    public static string Write(Store store, Settings settings, bool simple,
                               List<Receipt> selected, string scope, bool acrossPeriods = false)
    {
        // year is the calendar year of End; single-period formulas compare it with the fiscal-year
        // values written by FiscalYearFor, so totals are zero unless the two agree.
        int year = settings.End.Year;
        // Every tab lists rows in this order, with ties on date broken by Id.
        var rows = selected.OrderBy(r => r.Date).ThenBy(r => r.Id).ToList();
        // valid holds every unrejected item that is not income. Rejected items of any type reach
        // only the REJECTED tab.
        var valid = rows.Where(r => r.Type != "Income" && !r.Rejected).ToList();
        var incomeRows = rows.Where(r => r.Type == "Income" && !r.Rejected).ToList();
        using var wb = new XLWorkbook();

        if (simple)
        {
            // These two filters are exact complements over valid, so each unrejected expense lands
            // in exactly one of the two tabs; across periods only Posted decides.
            Sheet(wb, "Receipts", valid.Where(r => r.Posted && (acrossPeriods || settings.InPeriod(r))).ToList(),
                acrossPeriods, settings, scope);
            Sheet(wb, "Exceptions", valid.Where(r => !r.Posted || (!acrossPeriods && !settings.InPeriod(r))).ToList(),
                acrossPeriods, settings, scope);
        }
        else
        {
            // Tabs appear in creation order, so Summary comes first; its KPI formulas are written
            // later, once last and ilast are known.
            var s = AddSheet(wb, "Summary", ["Metric", "Amount CAD", "Basis"], settings,
                "Automatically recorded transactions; USD and other currencies are not converted.", acrossPeriods, scope);
            // This header order fixes the column letters used by Sum and FillTable: F currency, H
            // GST, I PST, J HST, M paid, N status, T fiscal year, Y month, AB ITC flag, AC rate,
            // AD and AE provisional ITC. Reordering the headers or FillTable's values breaks every
            // summary formula.
            var d = AddSheet(wb, "Expense Ledger", ["ID", "Date", "Supplier", "Category", "Description", "Currency", "Net / subtotal", "GST documented (5%)", "PST / QST documented", "HST outside BC", "Rounding", "Document total", "Paid", "Status", "Document type", "Payment", "Reference", "Source PDF / location", "Notes / review", "Fiscal year end", "Source", "Transaction type", "Estimated digital GST ITC", "GST ITC basis", "Month", "Open original evidence", "Evidence handling", "Provisional ITC included", "ITC rate (%)", "Provisional GST ITC", "Provisional HST ITC"], settings,
                "Full FY2025 ledger layout adapted for ongoing capture. Data exceptions not posted. GST/HST estimates are provisional.", acrossPeriods, scope);
            var ledger = valid.Where(r => !r.Rejected).ToList();
            FillTable(d, ledger, settings);
            // This tab draws on all rows, income included, and also takes posted rows whose date
            // does not parse; rejected rows stay out.
            Sheet(wb, "Exceptions and duplicates", rows.Where(r => !r.Rejected && (!r.Posted || !Settings.TryDate(r.Date, out _))).ToList(), acrossPeriods, settings, scope);
            var fs = AddSheet(wb, "Fiscal Summary", ["Fiscal year", "Currency", "Net payments", "GST documented", "PST documented", "HST documented"], settings, "", acrossPeriods, scope);
            var ms = AddSheet(wb, "Monthly Summary", ["Month", "Currency", "Net payments", "GST documented", "PST documented", "HST documented"], settings, "", acrossPeriods, scope);
            AddSheet(wb, "Handwritten Controls", ["Month", "Category", "Reported amount", "Itemized amount", "Difference", "Source", "Notes"], settings, "Reserved for manual control totals; no automatic handwritten reconciliation in this build.", acrossPeriods, scope);
            var itc = AddSheet(wb, "GST ITC", ["Metric", "Amount CAD", "Basis"], settings, "Provisional ITCs: 100% of documented Canadian purchase GST/HST by default, including meals. Accountant must adjust before filing.", acrossPeriods, scope);
            var tx = AddSheet(wb, "Tax Estimates", ["Metric", "Amount CAD", "Basis"], settings, acrossPeriods ? "Combined selected-period figures; not a single-year tax estimate or tax return." : "Illustrative cash-based planning only, not a tax return.", acrossPeriods, scope);
            AddSheet(wb, "Digital Formula Audit", ["Source", "Category", "Reported amount", "Recalculated amount", "Difference", "Notes"], settings, "Reserved for future digital spreadsheet import and audit.", acrossPeriods, scope);
            AddSheet(wb, "Digital Reconciliation", ["Date", "Source category", "Gross amount", "Currency", "Treatment", "Notes"], settings, "Reserved for future digital import and overlap reconciliation.", acrossPeriods, scope);
            var inc = AddSheet(wb, "Income Detail", ["Date", "Customer", "Category", "Revenue excl tax", "Invoice", "Month", "Source", "Currency", "Status", "GST", "HST", "PDF", "FY"], settings, "", acrossPeriods, scope);
            // Income rows start below the header on row 5; ilast assumes exactly one row per
            // income item.
            int n = 5;
            foreach (var r in incomeRows)
            {
                // Column 12 is overwritten by the evidence link when there is one; SumInc filters
                // on H (currency), I (status) and M (fiscal year).
                Row(inc, n, r.Date, r.Supplier, r.Category, r.Net, r.Reference, r.Month, r.Original, r.Currency, r.Status, r.Gst, r.Hst, "", settings.FiscalYearFor(r));
                Hyperlink(inc.Cell(n, 12), r.Evidence); n++;
            }
            var sc = AddSheet(wb, "Sales GST Detail", ["Invoice date", "Customer", "Invoice", "Taxable sales", "GST charged", "HST charged", "Currency", "Status"], settings, "", acrossPeriods, scope);
            n = 5;
            foreach (var r in incomeRows) { Row(sc, n++, r.Date, r.Supplier, r.Reference, r.Net, r.Gst, r.Hst, r.Currency, r.Status); }
            // last and ilast are the final data rows of the ledger and income tabs, e.g. 12
            // expenses fill rows 5–16, so last = 16. With no rows, the floor of 5 still gives a
            // valid range and totals of 0.
            int last = Math.Max(5, valid.Count + 4), ilast = Math.Max(5, incomeRows.Count + 4);
            // Adds rows in Paid status and rows in Refund status; any reduction from refunds comes
            // only from the sign of their own amounts.
            Kpi(s, 5, "CAD expense payments", Sum("M", "CAD", "", false, null, last, acrossPeriods, year), "Recorded payments less refunds");
            Kpi(s, 6, "CAD revenue ex tax", SumInc("D", ilast, acrossPeriods, year), "Recorded income");
            Kpi(s, 7, "CAD GST documented", Sum("H", "CAD", "", false, null, last, acrossPeriods, year), "Documented tax; final eligibility is for accountant");
            Kpi(s, 8, "CAD PST documented", Sum("I", "CAD", "", false, null, last, acrossPeriods, year), "Separate provincial tax");
            Kpi(s, 9, "CAD HST documented", Sum("J", "CAD", "", false, null, last, acrossPeriods, year), "Separate HST");
            Kpi(s, 10, "USD expense payments", Sum("M", "USD", "", false, null, last, acrossPeriods, year), "USD, not included in CAD totals");
            // Counts every unposted row in the selection, including income and rejected ones, so
            // it can differ from the Exceptions tab.
            Row(s, 11, "Exceptions / excluded count", rows.Count(r => !r.Posted), "Not included in posted amounts");
            s.Column(1).Width = 37; s.Column(3).Width = 60;
            // fiscalRow and monthRow are the next free rows on Fiscal Summary and Monthly Summary.
            int fiscalRow = 5, monthRow = 5;
            // Summaries: one row per fiscal year or calendar month and currency.
            var years = acrossPeriods ? rows.Where(r => Settings.TryDate(r.Date, out _)).Select(settings.FiscalYearFor).Distinct().OrderBy(y => y).DefaultIfEmpty(year).ToList() : [year];
            // Across periods, months are the distinct Month values of dated rows, matched against
            // ledger column Y as exact text.
            var months = acrossPeriods ? rows.Where(r => Settings.TryDate(r.Date, out _)).Select(r => r.Month).Distinct().OrderBy(x => x).ToList() : new List<string>();
            if (!acrossPeriods)
            {
                // Lists every calendar month from Start's month through End: a Start in mid-April
                // and an End on the last day of the next March give twelve months.
                for (var p = new DateTime(settings.Start.Year, settings.Start.Month, 1); p <= settings.End; p = p.AddMonths(1)) months.Add(p.ToString("yyyy-MM"));
            }
            // Ensures at least one monthly row even when Start is after End, so the format range
            // below never runs backwards.
            if (months.Count == 0) months.Add(settings.Start.ToString("yyyy-MM"));
            // CAD and USD always get rows, even with zero totals; other codes appear only if
            // present, and codes not three characters long are skipped.
            foreach (var cur in rows.Select(r => r.Currency).Where(c => c.Length == 3).Concat(["CAD", "USD"]).Distinct())
            {
                foreach (var fy in years)
                {
                    Row(fs, fiscalRow, "FY" + fy, cur);
                    int c = 3;
                    foreach (var col in new[] { "M", "H", "I", "J" }) fs.Cell(fiscalRow, c++).FormulaA1 = Sum(col, cur, "", false, fy, last, acrossPeriods, year);
                    fiscalRow++;
                }
                foreach (var period in months)
                {
                    Row(ms, monthRow, period, cur);
                    int c = 3;
                    // No fiscal year is passed here. In a single period the year filter still
                    // applies, so a month listed outside that fiscal year sums to 0.
                    foreach (var col in new[] { "M", "H", "I", "J" }) ms.Cell(monthRow, c++).FormulaA1 = Sum(col, cur, period, false, null, last, acrossPeriods, year);
                    monthRow++;
                }
            }
            fs.Range(5, 3, fiscalRow - 1, 6).Style.NumberFormat.Format = "#,##0.00";
            ms.Range(5, 3, monthRow - 1, 6).Style.NumberFormat.Format = "#,##0.00";
            // AD and AE hold the per-row ITC formulas. The itc flag can stay false because a row
            // with rate 0 contributes 0 anyway.
            Kpi(itc, 5, "Provisional GST ITC", Sum("AD", "CAD", "", false, null, last, acrossPeriods, year), "Documented GST × provisional rate");
            Kpi(itc, 6, "Provisional HST ITC", Sum("AE", "CAD", "", false, null, last, acrossPeriods, year), "Documented HST × provisional rate");
            Kpi(itc, 7, "Sales GST", SumInc("J", ilast, acrossPeriods, year), "Recorded income"); Kpi(itc, 8, "Sales HST", SumInc("K", ilast, acrossPeriods, year), "Recorded income");
            // Sales tax less ITCs: 500 charged against 320 of ITCs gives 180 owed, while 200
            // charged gives −120, a potential refund.
            Kpi(itc, 9, "Illustrative net GST/HST due", "B7+B8-B5-B6", "Negative = potential refund; verify with accountant"); itc.Column(1).Width = 34; itc.Column(3).Width = 60;
            Kpi(tx, 5, "Revenue ex tax", SumInc("D", ilast, acrossPeriods, year), "Recorded CAD income");
            Kpi(tx, 6, "Expense payments", Sum("M", "CAD", "", false, null, last, acrossPeriods, year), "Recorded CAD cash payments");
            // Reads rows 5 and 6 of the GST ITC tab by name, so that tab's name and row layout
            // must stay as they are.
            Kpi(tx, 7, "Provisional GST/HST ITCs", "'GST ITC'!B5+'GST ITC'!B6", "Provisional taxes; accountant to adjust");
            // For example, revenue of 50,000, expenses of 20,000 and ITCs of 1,000 give 31,000.
            Kpi(tx, 8, "Cash-based planning surplus", "B5-B6+B7", "Not taxable income; excludes CCA, accruals, adjustments");
            // B9 holds a plain value rather than a formula, so the user can overwrite it and B10
            // recalculates.
            Row(tx, 9, "Illustrative tax rate", 0.11m, "User-editable example only"); tx.Cell(9, 2).Style.NumberFormat.Format = "0.0%";
            if (acrossPeriods)
            {
                // B10 stays empty because Cell skips null values.
                Row(tx, 10, "Illustrative tax estimate", null, "Not calculated for cross-year or selected-record exports");
            }
            else
            {
                // A negative surplus is floored at 0; the 31,000 example at 11% gives 3,410.
                Kpi(tx, 10, "Illustrative tax estimate", "MAX(0,B8)*B9", "Not filing-ready; confirm eligibility and rates");
            }
            tx.Column(1).Width = 40; tx.Column(3).Width = 66;
        }

        Sheet(wb, "REJECTED", rows.Where(r => r.Rejected).ToList(), acrossPeriods, settings, scope);

        // The timestamp plus six hex characters of a new GUID keep two exports made in the same
        // second from sharing a name.
        string name = FilePrefix(simple)
            + (acrossPeriods ? (scope.StartsWith("SELECTED") ? "SELECTED" : "ALL_YEARS")
               : settings.Start.ToString("yyyyMMdd") + "_" + settings.End.ToString("yyyyMMdd")) + "_"
            + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..6] + ".xlsx";
        string path = Path.Combine(store.Root, "Exports", name);
        string temp = Path.Combine(store.Root, "Exports", Guid.NewGuid().ToString("N") + ".xlsx");
        // Saving under a random temporary name and then moving means the final name only ever
        // refers to a fully written file. The finally block removes the temporary file if the save
        // or the move throws.
        try { wb.SaveAs(temp); File.Move(temp, path); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return path;
    }

    /// <summary>
    /// File name prefix of each ledger type's workbooks; OPEN LEDGER searches Exports for it.
    /// </summary>
    internal static string FilePrefix(bool simple) => simple ? "NI_Receipts_Only_FY" : "NI_Account_Capture_FY";

    /// <summary>
    /// Rows 1 and 2 hold the title and subtitle, merged across at most eight columns; row 3 is
    /// blank, row 4 holds the frozen headers, and callers write data from row 5.
    /// </summary>
    private static IXLWorksheet AddSheet(XLWorkbook wb, string name, string[] cols, Settings s, string subtitle = "", bool acrossPeriods = false, string scope = "")
    {
        var sh = wb.AddWorksheet(name);
        sh.Cell(1, 1).Value = s.Company + " | TELRAVIK ACCOUNT CAPTURE — " + (acrossPeriods ? "MULTI-YEAR / SELECTED RECORDS" : s.Start.ToString("yyyy-MM-dd") + " to " + s.End.ToString("yyyy-MM-dd"));
        sh.Range(1, 1, 1, Math.Max(1, Math.Min(cols.Length, 8))).Merge(); sh.Row(1).Height = 30;
        sh.Cell(1, 1).Style.Font.FontSize = 18; sh.Cell(1, 1).Style.Font.Bold = true;
        sh.Cell(1, 1).Style.Font.FontColor = XLColor.White; sh.Range(1, 1, 1, Math.Max(1, Math.Min(cols.Length, 8))).Style.Fill.BackgroundColor = XLColor.FromHtml("#18354B");
        sh.Cell(2, 1).Value = scope + " | " + subtitle; sh.Range(2, 1, 2, Math.Max(1, Math.Min(cols.Length, 8))).Merge(); sh.Row(2).Height = 42; sh.Cell(2, 1).Style.Alignment.WrapText = true;
        // Width is the header length plus 4, clamped to 15–32: "Currency" (8) gets 15 and "Source
        // PDF / location" (21) gets 25.
        for (int i = 0; i < cols.Length; i++) { sh.Cell(4, i + 1).Value = cols[i]; sh.Column(i + 1).Width = Math.Clamp(cols[i].Length + 4, 15, 32); }
        var r = sh.Range(4, 1, 4, cols.Length); r.Style.Fill.BackgroundColor = XLColor.FromHtml("#245A91");
        r.Style.Font.FontColor = XLColor.White; r.Style.Font.Bold = true; r.Style.Alignment.WrapText = true; sh.Row(4).Height = 32; sh.SheetView.FreezeRows(4);
        return sh;
    }

    private static void FillTable(IXLWorksheet s, List<Receipt> rows, Settings settings)
    {
        int n = 5;
        foreach (var r in rows)
        {
            // The nulls in columns 23, 30 and 31 leave blanks for the formulas below, and the ""
            // in column 26 is replaced by the evidence link.
            Row(s, n, r.Id, r.Date, r.Supplier, r.Category, r.Description, r.Currency, r.Net, r.Gst, r.Pst, r.Hst, r.Rounding, r.Total, r.Paid, r.Status,
                r.DocumentType, r.Payment, r.Reference, r.Original + " | p" + r.Page, r.Notes, settings.FiscalYearFor(r), "Paper Receipts", r.Type, null,
                r.PostedItcPercent > 0 ? "Documented GST/HST; provisional rate applied" : "Not claimed", r.Month, "",
                r.Evidence == "" ? "Manual entry" : "Cropped scan; verify against original", r.PostedItcPercent > 0 ? "Yes" : "No", r.PostedItcPercent, null, null);
            // GST × rate / 100, rounded to cents: 12.50 at a rate of 100 stays 12.50, and at 50
            // becomes 6.25. A blank or text GST gives 0 instead of an error, and rates edited in
            // column AC recalculate.
            s.Cell(n, 30).FormulaA1 = $"IF(ISNUMBER(H{n}),ROUND(H{n}*AC{n}/100,2),0)";
            s.Cell(n, 31).FormulaA1 = $"IF(ISNUMBER(J{n}),ROUND(J{n}*AC{n}/100,2),0)";
            s.Range(n, 30, n, 31).Style.NumberFormat.Format = "#,##0.00;[Red](#,##0.00)";
            Hyperlink(s.Cell(n, 26), r.Evidence); n++;
        }
        // The filter spans the header and all data rows, and is added only when at least one row
        // was written.
        if (n > 5) s.Range(4, 1, n - 1, 31).SetAutoFilter();
        s.Column(19).Width = 48;
    }

    /// <summary>
    /// Shared 12-column list layout used by the receipt, exception and REJECTED tabs.
    /// </summary>
    private static void Sheet(XLWorkbook wb, string name, List<Receipt> rows, bool acrossPeriods, Settings settings, string scope)
    {
        var s = AddSheet(wb, name, ["Date", "Supplier", "Category", "Currency", "Amount paid", "GST", "PST", "HST", "Status", "Receipt ID", "PDF", "Notes"], settings, "Data exceptions, duplicates and exclusions are not counted. No approval step.", acrossPeriods, scope);
        int n = 5;
        // The PDF column links to Evidence, falling back to Original; when both are empty the cell
        // stays blank.
        foreach (var r in rows) { Row(s, n, r.Date, r.Supplier, r.Category, r.Currency, r.Paid, r.Gst, r.Pst, r.Hst, r.Status, r.Id, "", r.Notes); Hyperlink(s.Cell(n++, 11), r.Evidence == "" ? r.Original : r.Evidence); }
        if (n > 5) s.Range(4, 1, n - 1, 12).SetAutoFilter();
    }

    // Totals are per currency and never converted.
    // Sums the two posted kinds, Paid and Refund, over the caller's filters.
    private static string Sum(string col, string currency, string month, bool itc, int? fiscalYear, int last, bool acrossPeriods, int year)
    {
        // Each SUMIFS always matches currency in column F and status in column N. Month text in Y,
        // fiscal year in T and the ITC flag in AB are appended only when needed.
        string sumifs(string st)
        {
            string extra = month == "" ? "" : $",'Expense Ledger'!$Y$5:$Y${last},\"{month}\"";
            // The fiscal filter applies in a single period or when a year is given; a given
            // fiscalYear takes precedence over year.
            if (!acrossPeriods || fiscalYear != null) extra += $",'Expense Ledger'!$T$5:$T${last},{fiscalYear ?? year}";
            if (itc) extra += $",'Expense Ledger'!$AB$5:$AB${last},\"Yes\"";
            return $"SUMIFS('Expense Ledger'!${col}$5:${col}${last},'Expense Ledger'!$F$5:$F${last},\"{currency}\",'Expense Ledger'!$N$5:$N${last},\"{st}\"{extra})";
        }
        return sumifs("Paid") + "+" + sumifs("Refund");
    }

    private static string SumInc(string col, int last, bool acrossPeriods, int year)
    {
        // Counts CAD income only; the fiscal-year filter on column M is dropped across periods,
        // and there is no month filter.
        string sumifs(string st) => $"SUMIFS('Income Detail'!${col}$5:${col}${last},'Income Detail'!$H$5:$H${last},\"CAD\",'Income Detail'!$I$5:$I${last},\"{st}\"{(acrossPeriods ? "" : $",'Income Detail'!$M$5:$M${last},{year}")})";
        return sumifs("Paid") + "+" + sumifs("Refund");
    }

    private static void Kpi(IXLWorksheet s, int n, string label, string formula, string basis)
    {
        // The null leaves column B free for the formula written next.
        Row(s, n, label, null, basis);
        s.Cell(n, 2).FormulaA1 = formula;
        s.Cell(n, 2).Style.NumberFormat.Format = "#,##0.00;[Red](#,##0.00)";
    }

    internal static void Cell(IXLCell c, object? v)
    {
        // Decimals are stored as doubles with negatives shown red in parentheses, ints are stored
        // as numbers, and any other type as its ToString text. Null leaves the cell untouched,
        // which Kpi relies on.
        if (v is decimal d) { c.Value = (double)d; c.Style.NumberFormat.Format = "#,##0.00;[Red](#,##0.00)"; }
        else if (v is int i) c.Value = i;
        else if (v != null) c.Value = v.ToString() ?? "";
    }

    internal static void Row(IXLWorksheet s, int n, params object?[] values)
    {
        for (int i = 0; i < values.Length; i++) Cell(s.Cell(n, i + 1), values[i]);
        // Even rows are banded, but only across the columns actually written.
        if (n % 2 == 0) s.Range(n, 1, n, values.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#EFF5F9");
    }

    internal static void Hyperlink(IXLCell cell, string path)
    {
        if (path == "") return;
        // The workbook sits in the Exports folder under the store root, so "../" makes the
        // evidence path resolve from the store root; backslashes become forward slashes for the
        // URI.
        cell.Value = "Open evidence"; cell.SetHyperlink(new XLHyperlink(new Uri("../" + path.Replace('\\', '/'), UriKind.Relative)));
        cell.Style.Font.FontColor = XLColor.Blue; cell.Style.Font.Underline = XLFontUnderlineValues.Single;
    }
}
