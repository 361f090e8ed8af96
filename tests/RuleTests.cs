/*
 * Checks the rules beneath the jobs: how Receipt.AutoPost chooses a status, payment and ITC; how
 * Settings places dates in periods; what Engine.FindDuplicate matches; how Engine.Crop and
 * Engine.ImagePdf size pages; and how Engine.Test retries or fails against FakeAi. R gives a
 * receipt that posts as Paid, and most tests change one field of it so that only that rule decides
 * the result.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text;

namespace SoltaNex.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// By default a paid CAD receipt totalling 42 with 2 of GST, dated in the default period.
    /// </summary>
    internal static Receipt R(string type = "Expense", string document = "Paid receipt", decimal? total = 42m, decimal? paid = null, string currency = "CAD") =>
        new() { Id = "R", Date = "2027-03-14", Supplier = "Fuel Co", Type = type, DocumentType = document, Total = total, Paid = paid, Currency = currency, Gst = 2m };

    internal static Receipt Post(Receipt r) { r.AutoPost(); return r; }

    [Fact]
    public void AutoPostUsesAPaidReceiptAsPaymentButNotAnInvoice()
    {
        // A paid receipt with no Paid amount takes its total as the payment. Invoices and unpaid
        // documents get no payment and become exceptions.
        Assert.Equal((42m, "Paid"), (Post(R()).Paid, Post(R()).Status));
        foreach (var document in new[] { "Invoice", "Receipt for invoice", "Unpaid receipt" })
            Assert.Equal(((decimal?)null, "Exception"), (Post(R(document: document)).Paid, Post(R(document: document)).Status));
        // A Paid amount that is already given is kept, not replaced by the total.
        Assert.Equal(40m, Post(R(paid: 40m)).Paid);
    }

    [Fact]
    public void AutoPostChecksTheSignForEachTypeAndNetForIncome()
    {
        // A refund must be negative and an expense positive, or the receipt becomes an exception.
        // Income also needs a Net amount before it can post.
        Assert.Equal("Refund", Post(R("Refund", total: -10m)).Status);
        Assert.Equal("Exception", Post(R("Refund", total: 10m)).Status);
        Assert.Equal("Exception", Post(R(total: -10m)).Status);
        Assert.Equal("Exception", Post(R("Income", paid: 100m)).Status);
        var income = R("Income", paid: 100m); income.Net = 95m;
        Assert.Equal("Paid", Post(income).Status);
        // A type outside the known ones becomes an exception.
        Assert.Equal("Exception", Post(R("Other")).Status);
    }

    [Fact]
    public void AutoPostNeedsADateSupplierAndAThreeLetterUppercaseCurrency()
    {
        Assert.Equal("Exception", Post(R(currency: "cad")).Status);
        Assert.Equal("Exception", Post(R(currency: "CA")).Status);
        // "2027-3-14" lacks the two-digit month, so the date does not count.
        var undated = R(); undated.Date = "2027-3-14";
        Assert.Equal("Exception", Post(undated).Status);
        var nameless = R(); nameless.Supplier = " ";
        Assert.Contains("Data exception", Post(nameless).Notes);
    }

    [Fact]
    public void AutoPostNotesPaymentAndTaxSumDifferencesBeyondTwoCents()
    {
        // 42.02 against 42 is within two cents, so no note is added. 42.03 is beyond that and is
        // noted.
        Assert.Equal("", Post(R(paid: 42.02m)).Notes);
        Assert.Contains("Payment differs from document total", Post(R(paid: 42.03m)).Notes);
        var r = R(); r.Net = 40m; r.Pst = 0m; r.Hst = 0m;
        // 40 net plus 2 GST plus zero PST and HST equals the 42 total. Raising the total to 43
        // opens a difference.
        Assert.DoesNotContain("Subtotal and documented taxes differ", Post(r).Notes);
        r.Total = 43m; r.Paid = 43m;
        Assert.Contains("Subtotal and documented taxes differ", Post(r).Notes);
        // A payment gap alone leaves a single note part when split on '|'.
        Assert.Single(Post(R(paid: 50m)).Notes.Split('|'));
    }

    [Fact]
    public void AutoPostApprovesItcOnlyForPostedCanadianPurchaseTax()
    {
        var cad = Post(R());
        Assert.Equal((true, 100m), (cad.ItcApproved, cad.PostedItcPercent));
        Assert.Equal((false, 0m), (Post(R(currency: "USD")).ItcApproved, Post(R(currency: "USD")).PostedItcPercent));
        var over = R(); over.ItcPercentOverride = 150m;
        // An override above 100 is held to 100%, while an override of 0 turns ITC approval off.
        Assert.Equal(100m, Post(over).PostedItcPercent);
        var optOut = R(); optOut.ItcPercentOverride = 0m;
        Assert.False(Post(optOut).ItcApproved);
        Assert.False(Post(R(document: "Invoice")).ItcApproved);
        var rejected = R(); rejected.Status = "Duplicate"; rejected.ItcApproved = true;
        // A Duplicate status is kept as it is: no payment is filled in and earlier ITC approval is
        // cleared.
        Assert.Equal(("Duplicate", (decimal?)null, false), (Post(rejected).Status, rejected.Paid, rejected.ItcApproved));
    }

    [Fact]
    public void PeriodEndPlacesDatesBeforeInsideAndAfterThePeriod()
    {
        var s = new Settings();
        // Under the default settings, periods end on 31 October and continue in both directions
        // beyond the set period, so 2029-11-01 lands in the period ending 2030-10-31. A date that
        // is not in yyyy-MM-dd form is Unassigned.
        Assert.Equal(new[] { "2025-10-31", "2026-10-31", "2027-10-31", "2027-10-31", "2028-10-31", "2030-10-31", "Unassigned" },
            new[] { "2025-06-01", "2026-10-31", "2026-11-01", "2027-10-31", "2028-03-15", "2029-11-01", "14/03/2027" }.Select(d => s.PeriodLabel(new Receipt { Date = d })));
        var custom = new Settings { FiscalStart = new DateTime(2027, 4, 15), FiscalEnd = new DateTime(2028, 3, 31) };
        // A date before a custom start of 15 April belongs to the period ending the day before, 14
        // April 2027.
        Assert.Equal(new DateTime(2027, 4, 14), custom.PeriodEnd("2027-01-01"));
    }

    [Fact]
    public void FindDuplicateMatchesDateSupplierAmountCurrencyAndType()
    {
        var r = Post(R());
        // Other makes a posted copy with Id O and supplier "FUEL-CO.", so a match has to ignore
        // case, the hyphen and the full stop.
        Receipt Other(Action<Receipt> change) { var o = Post(R()); o.Id = "O"; o.Supplier = "FUEL-CO."; change(o); return o; }
        Assert.Equal("O", Engine.FindDuplicate(r, [Other(_ => { })])?.Id);
        // A Paid of 42 on one side matches a Total of 42 on the other.
        Assert.Equal("O", Engine.FindDuplicate(new Receipt { Id = "P", Date = r.Date, Supplier = "fuel co", Paid = 42m, Currency = "CAD" }, [Other(_ => { })])?.Id);
        // Each copy differs in one point, and none of them matches: same Id, Excluded, Rejected,
        // Refund, USD, one cent more, or next day.
        Assert.Null(Engine.FindDuplicate(r, [Other(o => o.Id = "R"), Other(o => o.Status = "Excluded"), Other(o => o.Status = "Rejected"),
            Other(o => o.Type = "Refund"), Other(o => o.Currency = "USD"), Other(o => o.Total = 42.01m), Other(o => o.Date = "2027-03-15")]));
        r.Currency = "";
        // An empty currency never matches, not even another empty one.
        Assert.Null(Engine.FindDuplicate(r, [Other(o => o.Currency = "")]));
    }

    static byte[] Page(int width, int height) => File.ReadAllBytes(JobTests.Image(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jpg", width, height, Color.White, ImageFormat.Jpeg));

    static Size Crop(byte[] jpg, Receipt r) { using var b = new Bitmap(new MemoryStream(Engine.Crop(jpg, r))); return b.Size; }

    [Fact]
    public void CropKeepsTheWholePageForUnusableBoxesAndAddsMargins()
    {
        var jpg = Page(200, 100);
        var missing = new Receipt { X = 0.1m, Y = 0.1m, Width = 0.5m };
        // Without a height the crop gives back the same array and a note. A box running 0.02 past
        // the right edge, or with zero width, also keeps the whole page.
        Assert.Same(jpg, Engine.Crop(jpg, missing));
        Assert.Contains("Crop uncertain", missing.Notes);
        Assert.Same(jpg, Engine.Crop(jpg, new Receipt { X = 0.7m, Y = 0m, Width = 0.32m, Height = 1m }));
        Assert.Same(jpg, Engine.Crop(jpg, new Receipt { X = 0.2m, Y = 0m, Width = 0m, Height = 1m }));
        // The 100 x 50 pixel box comes back as 106 x 54 with its margin.
        Assert.Equal(new Size(106, 54), Crop(jpg, new Receipt { X = 0.2m, Y = 0.2m, Width = 0.5m, Height = 0.5m }));
        // A box 0.01 past the edge is still cropped, clipped to the page: x from 140 to 200 plus
        // the left margin gives 63 x 100.
        Assert.Equal(new Size(63, 100), Crop(jpg, new Receipt { X = 0.7m, Y = 0m, Width = 0.31m, Height = 1m }));
    }

    [Fact]
    public void ImagePdfFitsThePageInsideA4()
    {
        string MediaBox(int w, int h) { var f = Path.GetTempFileName(); Engine.ImagePdf(Page(w, h), f); var s = Encoding.ASCII.GetString(File.ReadAllBytes(f)); return s.Substring(s.IndexOf("/MediaBox"), 27); }
        // A4 is 595 x 842 pt. A 1 : 2 page is limited by height, giving 421 wide, and a 2 : 1 page
        // by width, giving 297.5 tall.
        Assert.Equal("/MediaBox [0 0 421 842] /Re", MediaBox(1000, 2000));
        Assert.Equal("/MediaBox [0 0 595 297.5] /", MediaBox(2000, 1000));
    }

    [Fact]
    public async Task TemporaryErrorsAreRetriedAfterRetryAfterUpToFourCalls()
    {
        using var ai = new FakeAi();
        var replies = new Queue<(int, string, string?)>([(408, "{}", "1"), (429, "{}", "1"), (503, "{}", "1"), (200, FakeAi.Completed("OK"), null)]);
        ai.Answer = _ => replies.Dequeue();
        var clock = Stopwatch.StartNew();
        await Engine.Test("key", "model");
        Assert.Equal(4, ai.Bodies.Count);
        // Three waits of a 1-second Retry-After take at least 3 seconds. The 2.9 lower bound
        // leaves slack for the timer.
        Assert.InRange(clock.Elapsed.TotalSeconds, 2.9, 8);
        ai.Answer = _ => (500, "{}", "1");
        var e = await Assert.ThrowsAnyAsync<Exception>(() => Engine.Test("key", "model"));
        // A constant 500 is tried four times and then fails, which brings the total from 4 to 8
        // requests.
        Assert.Equal(("OpenAI HTTP 500 — temporary error after retries.", 8), (e.Message, ai.Bodies.Count));
    }

    [Fact]
    public async Task QuotaErrorsAndIncompleteResponsesAreNotRetried()
    {
        using var ai = new FakeAi { Answer = _ => (429, "{\"error\":{\"code\":\"insufficient_quota\"}}", null) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.Test("key", "model"));
        ai.Answer = _ => (200, "{\"status\":\"incomplete\",\"output\":[]}", null);
        Assert.Equal("Incomplete AI response; scan not committed.", (await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.Test("key", "model"))).Message);
        ai.Answer = _ => (200, "{\"status\":\"completed\",\"output\":[{\"type\":\"reasoning\"}]}", null);
        Assert.Equal("No usable AI output.", (await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.Test("key", "model"))).Message);
        // Three requests for three calls shows that a quota 429, an incomplete response and output
        // with no message are each tried only once.
        Assert.Equal(3, ai.Bodies.Count);
    }
}
