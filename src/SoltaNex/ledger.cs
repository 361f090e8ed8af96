/*
 * Classifies each scanned document and assigns it to a fiscal period. Receipt holds the fields
 * read from one document. AutoPost sets its Status to Paid, Refund or Exception, adds notes and
 * decides whether its sales tax claim is approved. Settings holds preferences and the fiscal
 * period. Its static TryDate also checks receipt dates inside AutoPost, and PeriodEnd places any
 * valid date in a yearly repetition of that period.
 */
namespace SoltaNex;
public sealed record QueueItem(long Id, string Path, string State);
public sealed class Receipt {
    public string Id{get;set;}="";
    public string Date{get;set;}="";
    public string Supplier{get;set;}="";
    public string Category{get;set;}="Other review";
    public string Description{get;set;}="";
    public string Currency{get;set;}="";
    public string Status{get;set;}="Review";
    public string Type{get;set;}="Expense";
    public string DocumentType{get;set;}="";
    public string Payment{get;set;}="";
    public string Reference{get;set;}="";
    public string Original{get;set;}="";
    public string Evidence{get;set;}="";
    public string Notes{get;set;}="";
    public decimal? Net{get;set;} public decimal? Gst{get;set;} public decimal? Pst{get;set;} public decimal? Hst{get;set;} public decimal? Rounding{get;set;} public decimal? Total{get;set;} public decimal? Paid{get;set;} public decimal? X{get;set;} public decimal? Y{get;set;} public decimal? Width{get;set;} public decimal? Height{get;set;}
    public int Page{get;set;} public bool ItcApproved{get;set;} public decimal? ItcPercentOverride{get;set;}
    /// <summary>
    /// Duplicate counts as rejected too, so AutoPost treats both statuses like Excluded.
    /// </summary>
    public bool Rejected=>Status=="Rejected"||Status=="Duplicate";
    /// <summary>
    /// Only nonzero GST or HST on a CAD expense or refund qualifies; PST alone never does.
    /// </summary>
    public bool HasPurchaseTax=>Currency=="CAD"&&(Type=="Expense"||Type=="Refund")&&((Gst??0)!=0m||(Hst??0)!=0m);
    public decimal DefaultItcPercent=>HasPurchaseTax?100:0;
    /// <summary>
    /// An override is clamped to 0–100, so 150 becomes 100. Without purchase tax the result is
    /// always 0, whatever the override.
    /// </summary>
    public decimal SuggestedItcPercent=>HasPurchaseTax?Math.Clamp(ItcPercentOverride??DefaultItcPercent,0m,100m):0m;
    public decimal PostedItcPercent=>Posted&&ItcApproved?SuggestedItcPercent:0m;
    public void AutoPost(){
        // This early return leaves Status and Notes unchanged.
        if(Status=="Excluded"||Rejected){ItcApproved=false;return;}
        // An existing Paid is never overwritten. A document type of "Paid receipt" qualifies, but
        // "Receipt for invoice" does not.
        if(Paid==null&&Total!=null&&(Type=="Expense"||Type=="Refund")&&DocumentType.Contains("receipt",StringComparison.OrdinalIgnoreCase)&&
        !DocumentType.Contains("unpaid",StringComparison.OrdinalIgnoreCase)&&!DocumentType.Contains("invoice",StringComparison.OrdinalIgnoreCase)){Paid=Total;AddNote("Receipt total used as payment under automatic recording policy.");}
        // Paid must be negative for a refund and positive for an expense or income, and income
        // also needs Net. Any other Type fails, as does a currency that isn't three uppercase
        // letters.
        bool ok=Settings.TryDate(Date,out _)&&!string.IsNullOrWhiteSpace(Supplier)&&Currency.Length==3&&Currency.All(c=>c>='A'&&c<='Z')&&Paid!=null&&(Type=="Refund"?Paid<0m:Type=="Expense"?Paid>0m:Type=="Income"?Paid>0m&&Net!=null:false);
        Status=ok?(Type=="Refund"?"Refund":"Paid"):"Exception";
        if(!ok)AddNote("Data exception: missing or invalid date, supplier, currency, payment or transaction type; not totaled until corrected.");
        // The tolerance is 0.02, so a Total of 10.00 with Paid 10.03 gets the note.
        if(ok&&Total!=null&&Math.Abs(Total.Value-Paid.Value)>.02m)AddNote("Payment differs from document total; check source if needed.");
        // This check runs only when all four amounts are present, with Rounding counting as 0 when
        // missing.
        if(ok&&Net!=null&&Total!=null&&Gst!=null&&Pst!=null&&Hst!=null){decimal sum=Net.Value+Gst.Value+Pst.Value+Hst.Value+(Rounding??0);if(Math.Abs(sum-Total.Value)>.02m)AddNote("Subtotal and documented taxes differ from total; check source if needed.");}
        // This must follow the Status assignment, because Posted reads Status.
        ItcApproved=Posted&&SuggestedItcPercent>0m;
    }
    /// <summary>
    /// Repeated AutoPost calls don't add the same message twice.
    /// </summary>
    public void AddNote(string message){if(!Notes.Contains(message,StringComparison.Ordinal))Notes+=(Notes.Length==0?"":" | ")+message;}
    public string Month=>Date.Length>=7?Date[..7]:"";
    public bool Posted=>Status=="Paid"||Status=="Refund";
}
public sealed class Settings {
    public string Scanner{get;set;}=Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    public string Model{get;set;}="gpt-5.4-mini";
    public int Year{get;set;}=2027;
    public DateTime? FiscalStart{get;set;}
    public DateTime? FiscalEnd{get;set;}

    public string Company{get;set;}="YOUR COMPANY NAME";
    public bool SimpleLedger{get;set;}
    public bool AllYears{get;set;}=true;
    public int Workers{get;set;}=3;
    public int LedgerFont{get;set;}=11;
    public int ControlFont{get;set;}=10;
    /// <summary>
    /// By default the period runs from November 1 of the previous year to October 31 of Year.
    /// </summary>
    public DateTime Start=>(FiscalStart ?? new DateTime(Math.Clamp(Year,2000,2100)-1,11,1)).Date;
    public DateTime End=>(FiscalEnd ?? new DateTime(Math.Clamp(Year,2000,2100),10,31)).Date;
    /// <summary>
    /// Only exact yyyy-MM-dd dates parse, and any other form makes a receipt an Exception.
    /// </summary>
    public static bool TryDate(string date,out DateTime d)=>DateTime.TryParseExact(date,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out d);
    public bool InPeriod(Receipt r)=>TryDate(r.Date,out var d)&&d>=Start&&d<=End;
    public DateTime? PeriodEnd(string date){
        if(!TryDate(date,out var d))return null;
        if(d>=Start&&d<=End)return End;
        int offset=0;
        // With Start 2026-11-01, the date 2025-06-01 steps offset to -1 and returns 2025-10-31.
        if(d<Start){for(; d<Start.AddYears(offset-1); offset--){} return Start.AddYears(offset).AddDays(-1);}
        // With End 2027-10-31, the date 2028-03-15 leaves offset at 0 and returns 2028-10-31.
        for(; d>End.AddYears(offset+1); offset++){}
        return End.AddYears(offset+1);
    }
    public string PeriodLabel(Receipt r)=>PeriodEnd(r.Date)?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)??"Unassigned";
    public int FiscalYearFor(Receipt r)=>PeriodEnd(r.Date)?.Year ?? 0;
    public static void ValidatePeriod(DateTime start,DateTime end){
        // A period from 2026-11-01 to 2027-11-01 is rejected, while one ending 2027-10-31 passes.
        if(start.Year<2000||end.Year>2100||end<start||end>=start.AddYears(1))throw new InvalidOperationException("Choose fiscal dates in 2000–2100, with an end on or after the start and a period no longer than 12 months.");
    }
}
