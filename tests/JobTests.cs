/*
 * Runs each job of the main window against a real Store in a fresh temporary folder, with FakeAi
 * answering the AI calls. The constructor opens the Store, and Dispose disposes it. The assembly
 * attribute turns off parallel test runs, because FakeAi sets the process-wide OPENAI_BASE_URL and
 * one test changes CurrentCulture, so tests running side by side would disturb each other. The
 * helpers each make one input. Image writes a solid-colour picture, and TwoPagePdf builds a PDF
 * from two of them. Extracted is the shape of one receipt that the AI reports. Import queues a
 * file and runs Engine.Import on it. Posted gives a receipt that AutoPost has already handled.
 */
using System.Drawing.Imaging;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using ClosedXML.Excel;
using Windows.Data.Pdf;
using Windows.Storage;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoltaNex.Tests;

/// <summary>One test for each job of the main window, through the calls that the window makes.</summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder. The GUID in
    /// "N" form has no hyphens.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "soltanex-" + Guid.NewGuid().ToString("N"));
    readonly Store store;
    readonly Settings settings = new();
    readonly List<string> log = [];

    /// <summary>
    /// Opening the Store on root creates the Originals, Receipts, Exports and Backups folders and
    /// Accounts.db, as the second test checks.
    /// </summary>
    public JobTests() => store = new Store(root);

    public void Dispose() => store.Dispose();

    /// <summary>
    /// Internal and static so that RuleTests can make its test pages with it too. The file format
    /// follows the format argument, not the extension in name.
    /// </summary>
    internal static string Image(string dir, string name, int width, int height, Color color, ImageFormat format)
    {
        using var b = new Bitmap(width, height);
        using (var g = Graphics.FromImage(b)) g.Clear(color);
        var path = Path.Combine(dir, name); b.Save(path, format); return path;
    }

    /// <summary>Joins two one-page image PDFs of the given pixel sizes with poppler's pdfunite.</summary>
    string TwoPagePdf(int w1, int h1, int w2, int h2)
    {
        // The three file names are fixed inside root, so a second call in the same test overwrites
        // the first call's files.
        var a = Path.Combine(root, "a.pdf"); var b = Path.Combine(root, "b.pdf"); var both = Path.Combine(root, "both.pdf");
        Engine.ImagePdf(File.ReadAllBytes(Image(root, "a.jpg", w1, h1, Color.White, ImageFormat.Jpeg)), a);
        Engine.ImagePdf(File.ReadAllBytes(Image(root, "b.jpg", w2, h2, Color.Gray, ImageFormat.Jpeg)), b);
        // The names are written in full because this file does not import System.Diagnostics, and
        // a bare Process in this namespace resolves to SoltaNex.Process. The test waits for
        // pdfunite to exit before it reads the joined file.
        using var unite = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdfunite", $"\"{a}\" \"{b}\" \"{both}\"") { UseShellExecute = false })!;
        unite.WaitForExit();
        return both;
    }

    /// <summary>
    /// Each field matches a receipt that AutoPost posts as Paid. x, y, width and height give the
    /// receipt's box as fractions of the page, so x 0.05 and x 0.55 put two boxes side by side on
    /// one page.
    /// </summary>
    static object Extracted(string supplier, decimal x) => new { date = "2027-03-14", supplier, category = "Fuel", currency = "CAD", documentType = "Paid receipt", type = "Expense", total = 42.00m, gst = 2.00m, x, y = 0.1m, width = 0.4m, height = 0.8m };

    /// <summary>
    /// Relies on the path that was just queued being the first entry that Queue returns.
    /// </summary>
    Task<int> Import(string path) { store.NewQueue([path]); return Engine.Import(store.Queue()[0], store, "key", "model", settings, log.Add); }

    /// <summary>
    /// The date, currency, total and GST come from RuleTests.R, so the receipt posts as Paid with
    /// ITC approved.
    /// </summary>
    static Receipt Posted(string id, string supplier = "Fuel Co") { var r = RuleTests.R(); r.Id = id; r.Supplier = supplier; return RuleTests.Post(r); }

    [Fact]
    public async Task PdfScanPagesRenderAtThreePixelsPerPointWithinLimits()
    {
        // The first page comes from a 1000 x 1414 image, which fits A4 by width: 595 pt wide. The
        // second comes from a 100 x 400 image, which fits by height: 842 pt tall and 210.5 pt
        // wide.
        var pdf = await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(TwoPagePdf(1000, 1414, 100, 400)));
        Assert.Equal(2u, pdf.PageCount);
        // 595 pt x 3 pixels per point = 1785.
        using (var page = new Bitmap(new MemoryStream(await Engine.Render(pdf, 0)))) Assert.Equal(1785, page.Width);
        // 210.5 pt x 3 would be about 632 pixels, so the expected 1400 shows a lower limit on the
        // width.
        using (var page = new Bitmap(new MemoryStream(await Engine.Render(pdf, 1)))) Assert.Equal(1400, page.Width);
    }

    [Fact]
    public void StartCreatesFoldersAndTablesAndMigratesOnce()
    {
        foreach (var d in new[] { "Originals", "Receipts", "Exports", "Backups" }) Assert.True(Directory.Exists(Path.Combine(root, d)));
        Assert.True(File.Exists(Path.Combine(root, "Accounts.db")));
        store.Save(new Receipt { Id = "R1", Date = "2027-03-14", Supplier = "Fuel Co", Currency = "CAD", Total = 42m, DocumentType = "Paid receipt" });
        store.Save(new Receipt { Id = "R2", Notes = "POSSIBLE DUPLICATE of R1" });
        // R1 is a paid receipt with a total, so it becomes Paid. R2 carries a duplicate note, so
        // it becomes Rejected. The second call returns 0, which shows that the upgrade changes no
        // row once it has run.
        Assert.Equal(2, store.UpgradeAutomaticPosting());
        Assert.Equal(["Paid", "Rejected"], store.All().Select(r => r.Status));
        Assert.Equal(0, store.UpgradeAutomaticPosting());
    }

    [Fact]
    public void SaveSettingsChecksThePeriodAndKeepsTheKey()
    {
        // A period from 1 Nov 2026 to 31 Oct 2027 is accepted. An end one day later is refused,
        // and so is an end before the start.
        Settings.ValidatePeriod(new DateTime(2026, 11, 1), new DateTime(2027, 10, 31));
        Assert.Throws<InvalidOperationException>(() => Settings.ValidatePeriod(new DateTime(2026, 11, 1), new DateTime(2027, 11, 1)));
        Assert.Throws<InvalidOperationException>(() => Settings.ValidatePeriod(new DateTime(2027, 1, 2), new DateTime(2027, 1, 1)));
        Engine.SaveKey(root, "sk-secret");
        // The key must not appear as plain text in api.key, yet ReadKey must return it unchanged.
        Assert.DoesNotContain("sk-secret", File.ReadAllText(Path.Combine(root, "api.key")));
        Assert.Equal("sk-secret", Engine.ReadKey(root));
    }

    [Fact]
    public async Task TestApiSucceedsOnCompletedAndFailsOn401WithoutRetry()
    {
        using var ai = new FakeAi();
        await Engine.Test("key", "model");
        ai.Answer = _ => (401, "{\"error\":{\"message\":\"bad key\"}}", null);
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.Test("", "model"));
        Assert.Contains("HTTP 401", e.Message);
        // Two requests reached the fake: the first successful test and a single 401 call. So a 401
        // is not retried.
        Assert.Equal(2, ai.Bodies.Count);
    }

    [Fact]
    public async Task ImageScanGivesCroppedEvidenceAndKeepsTheOriginal()
    {
        using var ai = new FakeAi { Answer = _ => (200, FakeAi.Receipts(Extracted("Fuel Co", 0.05m), Extracted("Gas Bar", 0.55m)), null) };
        Assert.Equal(2, await Import(Image(root, "two.jpg", 400, 300, Color.White, ImageFormat.Jpeg)));
        var rows = store.All();
        Assert.Equal(["Fuel Co", "Gas Bar"], rows.Select(r => r.Supplier));
        // A receipt dated 2027-03-14 falls in the period ending 2027-10-31 under the default
        // settings. Its evidence goes in a folder for that period and then one for the category
        // Fuel.
        Assert.All(rows, r => Assert.StartsWith(Path.Combine("Receipts", "2027-10-31", "Fuel"), r.Evidence));
        Assert.All(rows, r => Assert.Equal("Paid", r.Status));
        Assert.True(File.Exists(Path.Combine(root, rows[0].Original)) && rows[0].Original.StartsWith("Originals"));
        var evidence = File.ReadAllText(Path.Combine(root, rows[0].Evidence));
        // The first box is 0.4 x 0.8 of the 400 x 300 page, which is 160 x 240 pixels. The
        // expected evidence image is 172 x 250, so a margin is kept around the box.
        Assert.Contains("/Width 172 /Height 250", evidence);
        Assert.Equal("done", store.Queue()[0].State);
    }

    [Fact]
    public async Task TiffGivesOnePagePerFrameAndPdfOnePagePerPage()
    {
        using var ai = new FakeAi { Answer = _ => (200, FakeAi.Receipts(), null) };
        var tiff = Path.Combine(root, "frames.tif");
        // libgdiplus cannot save several frames, so the file is written by hand: two uncompressed
        // 8-bit grey frames of 300 x 200.
        using (var f = new BinaryWriter(File.Create(tiff)))
        {
            // "II" marks a little-endian TIFF and 42 is the TIFF magic number, followed by the
            // offset 8 of the first frame's directory.
            f.Write("II*\0".ToCharArray()); f.Write(8);
            for (int frame = 0; frame < 2; frame++)
            {
                // Pixel data starts right after this directory. The directory holds a 2-byte entry
                // count, 9 entries of 12 bytes each, and a 4-byte offset to the next directory.
                // For the first frame, 8 + 2 + 108 + 4 = 122.
                int pixels = (int)f.BaseStream.Position + 2 + 9 * 12 + 4;
                f.Write((short)9);
                // The standard tags set a width of 300, a height of 200, 8 bits, no compression,
                // black as zero, the strip offset, 1 sample, 200 rows per strip and 60000 strip
                // bytes. Type 4 is a 32-bit LONG and the count is 1.
                foreach (var (tag, value) in new[] { (256, 300), (257, 200), (258, 8), (259, 1), (262, 1), (273, pixels), (277, 1), (278, 200), (279, 300 * 200) })
                { f.Write((short)tag); f.Write((short)4); f.Write(1); f.Write(value); }
                // The first frame points to the next directory just after its pixels, at 122 +
                // 60000 = 60122. The 0 after the second frame ends the chain.
                f.Write(frame == 0 ? pixels + 300 * 200 : 0);
                f.Write(Enumerable.Repeat((byte)(100 + 100 * frame), 300 * 200).ToArray());
            }
        }
        Assert.Equal(2, await Import(tiff));
        Assert.Equal(2, await Import(TwoPagePdf(300, 200, 300, 200)));
        // The fake answers an empty receipts list, yet each page still leaves one row numbered by
        // its page. One AI call is made per page, four in all.
        Assert.Equal([1, 2, 1, 2], store.All().Select(r => r.Page));
        Assert.Equal(4, ai.Bodies.Count);
    }

    [Fact]
    public async Task RepeatedFileAndMatchingReceiptGoToRejected()
    {
        using var ai = new FakeAi { Answer = _ => (200, FakeAi.Receipts(Extracted("Fuel Co", 0.1m)), null) };
        var scan = Image(root, "scan.jpg", 400, 300, Color.White, ImageFormat.Jpeg);
        await Import(scan);
        // The same bytes imported again give one row, whose Id starts with "D-" and which is
        // rejected as an exact duplicate file.
        Assert.Equal(1, await Import(scan));
        var exact = store.All().Single(r => r.Id.StartsWith("D-"));
        Assert.Equal("Rejected", exact.Status);
        Assert.Contains("EXACT DUPLICATE FILE", exact.Notes);
        // A width of 401 changes the file's bytes, so it is a new file. The fake still reports the
        // same receipt, which makes it a possible duplicate that is rejected without ITC, and only
        // one row stays posted.
        Assert.Equal(1, await Import(Image(root, "other.png", 401, 300, Color.White, ImageFormat.Png)));
        var possible = store.All().Single(r => r.Notes.Contains("POSSIBLE DUPLICATE"));
        Assert.True(possible.Rejected && !possible.ItcApproved);
        Assert.Equal(1, store.All().Count(r => r.Posted));
    }

    [Fact]
    public async Task FailedFileStaysInTheQueueForRetry()
    {
        using var ai = new FakeAi { Answer = _ => (401, "{}", null) };
        var scan = Image(root, "scan.jpg", 400, 300, Color.White, ImageFormat.Jpeg);
        store.NewQueue([scan]);
        var job = store.Queue()[0];
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.Import(job, store, "key", "model", settings, log.Add));
        // Replays what the window does when an import throws: the job is marked failed and no
        // receipt is saved.
        store.FailQueue(job.Id, e.Message);
        Assert.Equal("failed", store.Queue()[0].State);
        Assert.Empty(store.All());
        ai.Answer = _ => (200, FakeAi.Receipts(Extracted("Fuel Co", 0.1m)), null);
        // Once the fake answers properly, the failed job is found as the one not yet done, and
        // importing it again completes it.
        Assert.Equal(1, await Engine.Import(store.Queue().Single(j => j.State != "done"), store, "key", "model", settings, log.Add));
        Assert.Equal("done", store.Queue()[0].State);
    }

    /// <summary>Sets the editor's fields and runs what its save button runs, without the message box.</summary>
    static void Save(ReceiptEditor editor, string? treatment, params (string Label, string Text)[] values)
    {
        // The editor keeps its fields, its status box and Commit private, so the helper reaches
        // them by reflection.
        const BindingFlags any = BindingFlags.NonPublic | BindingFlags.Instance;
        var fields = (Dictionary<string, TextBox>)typeof(ReceiptEditor).GetField("fields", any)!.GetValue(editor)!;
        foreach (var (label, text) in values) fields[label].Text = text;
        if (treatment != null) ((ComboBox)typeof(ReceiptEditor).GetField("status", any)!.GetValue(editor)!).SelectedItem = treatment;
        // Invoke wraps any exception from Commit in TargetInvocationException. Rethrowing the
        // inner one lets Assert.Throws see the editor's own exception type.
        try { typeof(ReceiptEditor).GetMethod("Commit", any)!.Invoke(editor, null); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    [Fact]
    public void EditorSaveParsesInvariantNumbersAndRefusesBadEntries()
    {
        var culture = CultureInfo.CurrentCulture;
        // In de-DE the comma is the decimal separator. So "1,234.50" parsing to 1234.50 shows that
        // the editor reads invariant numbers.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var r = new Receipt { Id = "M-1", Date = "2027-03-14", Supplier = "Fuel Co", Currency = "cad", Status = "Review" };
            using var editor = new ReceiptEditor(r, root);
            Save(editor, null, ("Amount paid", "1,234.50"), ("GST", "2.5"));
            // Saving also makes the currency uppercase and posts the Review receipt as Paid with
            // ITC approved.
            Assert.Equal((1234.50m, 2.50m, "CAD", "Paid", true), (r.Paid, r.Gst, r.Currency, r.Status, r.ItcApproved));
            // "12..5" is refused, and so is an ITC percentage above 100. Neither refused save
            // changes the receipt, as the following assert shows, even though the Supplier field
            // was set to Other first.
            Assert.Throws<InvalidOperationException>(() => Save(editor, null, ("Supplier / customer", "Other"), ("Amount paid", "12..5")));
            Assert.Throws<InvalidOperationException>(() => Save(editor, null, ("Amount paid", "10"), ("ITC % (blank = automatic)", "100.01")));
            Assert.Equal(("Fuel Co", 1234.50m, (decimal?)null), (r.Supplier, r.Paid, r.ItcPercentOverride));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void EditorKeepsRejectedReceiptRejectedWhenAutomaticIsChosen()
    {
        var r = Posted("R1"); r.Status = "Rejected";
        using var editor = new ReceiptEditor(r, root);
        // Choosing Automatic must not move a rejected receipt back to Paid or approve its ITC.
        Save(editor, "Automatic");
        Assert.Equal(("Rejected", false), (r.Status, r.ItcApproved));
    }

    [Fact]
    public void FullLedgerPutsEachRowOnItsTabAndSummaryPointsAtItsColumns()
    {
        // A pays 40 of its 42 total. B is in USD. C has no supplier, so it posts as an exception.
        // D is rejected. E is income with a net of 100.
        var paid = Posted("A"); paid.Paid = 40m; var usd = Posted("B"); usd.Currency = "USD"; usd.AutoPost();
        var exception = new Receipt { Id = "C", Date = "2027-03-15", Currency = "CAD", Total = 5m }; exception.AutoPost();
        var rejected = Posted("D"); rejected.Status = "Rejected";
        var income = new Receipt { Id = "E", Date = "2027-03-16", Supplier = "Client", Currency = "CAD", Type = "Income", Net = 100m, Paid = 105m, Gst = 5m }; income.AutoPost();
        var path = Exporter.Write(store, settings, false, [paid, usd, exception, rejected, income], "COMPLETE FISCAL LEDGER");
        Assert.StartsWith("NI_Account_Capture_FY", Path.GetFileName(path));
        using var wb = new XLWorkbook(path);
        // Rows from 5 down are read, which skips whatever the tab puts above its data.
        string[] Column(string tab, int col) => wb.Worksheet(tab).Column(col).CellsUsed().Where(c => c.Address.RowNumber >= 5).Select(c => c.GetString()).ToArray();
        Assert.Equal(["A", "B", "C"], Column("Expense Ledger", 1));
        Assert.Equal(["C"], Column("Exceptions and duplicates", 10));
        Assert.Equal(["D"], Column("REJECTED", 10));
        Assert.Equal(["Client"], Column("Income Detail", 2));
        var summary = wb.Worksheet("Summary");
        // Summary rows 5, 6, 7 and 10 of column B are expected to read 40, 100, 2 and 42.
        Assert.Equal(new[] { 40.0, 100.0, 2.0, 42.0 }, new[] { 5, 6, 7, 10 }.Select(n => summary.Cell(n, 2).Value.GetNumber()));
        // Only A's 2.00 GST is approved. B is in USD, C has no GST, D is rejected and E is income.
        Assert.Equal(2.0, wb.Worksheet("GST ITC").Cell(5, 2).Value.GetNumber());
    }

    [Fact]
    public void SimpleLedgerSplitsReceiptsAndExceptionsAndMarksTheExport()
    {
        // B dated 2028-01-02 falls after the default period, which ends on 2027-10-31.
        var paid = Posted("A"); var late = Posted("B"); late.Date = "2028-01-02";
        var exception = new Receipt { Id = "C", Date = "2027-03-15", Currency = "CAD", Total = 5m }; exception.AutoPost();
        var rejected = Posted("D"); rejected.Status = "Duplicate";
        var path = Exporter.Write(store, settings, true, [paid, late, exception, rejected], "COMPLETE FISCAL LEDGER");
        Assert.StartsWith("NI_Receipts_Only_FY", Path.GetFileName(path));
        using var wb = new XLWorkbook(path);
        string[] Ids(string tab) => wb.Worksheet(tab).Column(10).CellsUsed().Where(c => c.Address.RowNumber >= 5).Select(c => c.GetString()).ToArray();
        Assert.Equal(["A"], Ids("Receipts"));
        // The out-of-period B follows the data exception C on the Exceptions tab, and a Duplicate
        // status goes to REJECTED like Rejected.
        Assert.Equal(["C", "B"], Ids("Exceptions"));
        Assert.Equal(["D"], Ids("REJECTED"));
        store.MarkExported(["A", "C"], true, path);
        Assert.Equal(["A", "C"], store.ExportMarks(true).Keys.OrderBy(k => k));
        // Marks are kept apart by export kind, so marking the simple export leaves the full export
        // unmarked.
        Assert.Empty(store.ExportMarks(false));
    }

    [Fact]
    public void BackupCopiesAndDeleteReleasesTheScanOnlyWhenNoneOfItsReceiptsRemain()
    {
        File.WriteAllText(Path.Combine(root, "settings.json"), "{}");
        File.WriteAllText(Path.Combine(root, "Originals", "x.jpg"), "scan");
        var a = Posted("A"); var b = Posted("B", "Gas Bar"); var manual = Posted("M-1", "Cafe");
        a.Original = b.Original = Path.Combine("Originals", "x.jpg");
        store.NewQueue(["x.jpg"]);
        // Saves A and B as the two receipts of one scan, records its hash and closes the queued
        // job.
        store.CommitScan("hash", a.Original, [a, b], store.Queue()[0].Id);
        store.Save(manual);
        store.Backup();
        var backup = Directory.GetDirectories(Path.Combine(root, "Backups")).Single();
        Assert.True(File.Exists(Path.Combine(backup, "settings.json")) && File.Exists(Path.Combine(backup, "Originals", "x.jpg")));
        // A Store opened on the backup folder reads all three rows, so the database was copied
        // with the scan and the settings.
        using (var copy = new Store(backup)) Assert.Equal(3, copy.All().Count);
        // With true, the result for A also holds B from the same scan, and the manual M-1 is not
        // in it. With false, only A is returned.
        Assert.Equal(["A", "B"], store.DeletionTargets([a, manual], true).Select(r => r.Id));
        Assert.Equal(["A"], store.DeletionTargets([a], false).Select(r => r.Id));
        // B still uses the scan, so its hash stays recorded after A goes. The second call counts
        // only B, as A is already gone, and releases the hash.
        Assert.Equal(1, store.DeleteBatch([a]));
        Assert.True(store.Seen("hash"));
        Assert.Equal(1, store.DeleteBatch([a, b]));
        Assert.False(store.Seen("hash"));
        Assert.Equal(["M-1"], store.All().Select(r => r.Id));
    }

    [Fact]
    public void RejectAndRestoreRecordStatusAndItcApproval()
    {
        store.Save(Posted("A"));
        var targets = store.All();
        foreach (var r in targets) { r.Status = "Rejected"; r.ItcApproved = false; r.AddNote("Manually moved to REJECTED."); }
        store.SaveBatch(targets, "Rejected selected receipt");
        Assert.Equal(("Rejected", false), (store.All()[0].Status, store.All()[0].ItcApproved));
        // The newest audit row comes first. Its second column reads as action, Id, status and ITC
        // percentage.
        Assert.Equal("Rejected selected receipt A / Rejected / ITC 0%", store.AuditRows()[0][1]);
        targets = store.All();
        // Automatic followed by AutoPost brings the receipt back to Paid with ITC at 100%.
        foreach (var r in targets) { r.Status = "Automatic"; r.AutoPost(); r.AddNote("Manually restored from REJECTED; duplicate warning overridden."); }
        store.SaveBatch(targets, "Restored rejected receipt");
        Assert.Equal(("Paid", true), (store.All()[0].Status, store.All()[0].ItcApproved));
        Assert.Equal("Restored rejected receipt A / Paid / ITC 100%", store.AuditRows()[0][1]);
    }
}
