/*
 * Modal dialog that shows one receipt as labelled text boxes and two drop-down lists, then writes
 * the edited values back into that same Receipt on save. The constructor builds a two-column grid
 * with one row per field and stores each text box under its label, and Commit reads each value
 * back by that same label. Commit parses and checks every number before assigning anything, so a
 * bad entry leaves the receipt unchanged and the dialog open with a message.
 */
using System.Diagnostics;
namespace SoltaNex;

/// <summary>Modal receipt editor dialog. The saved values become the new receipt truth.</summary>
internal sealed class ReceiptEditor : Form
{
    /// <summary>
    /// fields is keyed by the exact label text passed to add. A label renamed there but not in S or
    /// D makes the lookup throw KeyNotFoundException.
    /// </summary>
    readonly Receipt r; readonly Dictionary<string, TextBox> fields = new();
    readonly ComboBox status = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox type = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    public ReceiptEditor(Receipt r, string root) : base()
    {
        this.r = r;
        Text = "Edit receipt — " + r.Id; Width = 840; Height = 850; MinimumSize = new(650, 550); StartPosition = FormStartPosition.CenterParent; Font = new("Segoe UI", 11);
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new(12) };
        Controls.Add(body); body.ColumnStyles.Add(new(SizeType.Absolute, 220)); body.ColumnStyles.Add(new(SizeType.Percent, 100));
        int row = 0;
        add("Date (YYYY-MM-DD)", r.Date); add("Supplier / customer", r.Supplier);
        add("Category", r.Category); add("Description", r.Description); add("Currency", r.Currency);
        add("Subtotal", r.Net); add("GST", r.Gst); add("PST", r.Pst); add("HST", r.Hst); add("Rounding", r.Rounding);
        add("Document total", r.Total); add("Amount paid", r.Paid); add("Document type", r.DocumentType); add("Payment method", r.Payment); add("Reference", r.Reference); add("Notes", r.Notes);
        // A type outside the four choices is shown, and then saved, as Other.
        type.Items.AddRange(new object[] { "Expense", "Refund", "Income", "Other" }); type.SelectedItem = type.Items.Contains(r.Type) ? r.Type : "Other"; addRow("Transaction type", type);
        status.Items.AddRange(new object[] { "Automatic", "Rejected", "Excluded" }); status.SelectedItem = r.Rejected ? "Rejected" : (r.Status == "Excluded" ? "Excluded" : "Automatic"); addRow("Ledger treatment", status);
        add("ITC % (blank = automatic)", r.ItcPercentOverride);
        addRow("Default ITC", new Label { Text = "100% of documented Canadian purchase GST/HST, including meals, for provisional accounting only. Accountant may adjust. Enter 0 to opt out.", AutoSize = true, MaximumSize = new(470, 0) });
        // The evidence path is combined with root and opened by the shell's default handler. An
        // empty path does nothing, and a launch failure is shown rather than thrown.
        var open = new Button { Text = "OPEN SUPPORTING PDF", AutoSize = true }; open.Click += (_, _) => { if (r.Evidence != "") { try { Process.Start(new ProcessStartInfo(Path.Combine(root, r.Evidence)) { UseShellExecute = true }); } catch (Exception e) { MessageBox.Show(e.Message); } } }; addRow("Evidence", open);
        var save = new Button { Text = "SAVE CHANGES", AutoSize = true, BackColor = System.Drawing.Color.DarkGreen, ForeColor = System.Drawing.Color.White };
        save.Click += (_, _) => { try { Commit(); DialogResult = DialogResult.OK; Close(); } catch (Exception e) { MessageBox.Show(e.Message, "Check entry"); } };
        addRow("", save);
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel }; addRow("", cancel);
        CancelButton = cancel;

        // Decimals are written in invariant culture so D can parse them back the same way, for
        // example 12.5m shows as 12.5. A null value shows as blank.
        void add(string name, object value) { var t = new TextBox { Text = value is decimal m ? m.ToString(System.Globalization.CultureInfo.InvariantCulture) : value?.ToString() ?? "", Multiline = name == "Notes", Height = name == "Notes" ? 85 : 30 }; fields[name] = t; addRow(name, t); }
        void addRow(string label, Control c)
        {
            body.RowStyles.Add(new(SizeType.AutoSize));
            body.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            c.Dock = DockStyle.Fill; body.Controls.Add(c, 1, row++);
        }
    }
    string S(string k) => fields[k].Text.Trim();
    /// <summary>
    /// Blank gives null. Otherwise the text is parsed in invariant culture, then rounded to two
    /// places with banker's rounding, so 1.005 becomes 1.00 and 1.015 becomes 1.02.
    /// </summary>
    decimal? D(string k) { string s = S(k); if (s == "") return null; if (!decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal v)) throw new InvalidOperationException("Invalid number: " + k); return decimal.Round(v, 2); }
    void Commit()
    {
        string date = S("Date (YYYY-MM-DD)"), supplier = S("Supplier / customer"), currency = S("Currency").ToUpperInvariant();
        string st = (string)status.SelectedItem, ty = (string)type.SelectedItem;
        decimal? paid = D("Amount paid"), net = D("Subtotal"), gst = D("GST"), pst = D("PST"), hst = D("HST"), round = D("Rounding"), total = D("Document total"), itc = D("ITC % (blank = automatic)");
        // Exactly 0 and 100 are accepted, and 100.004 also passes because D has already rounded it
        // to 100.00.
        if (itc.HasValue && (itc < 0 || itc > 100)) throw new InvalidOperationException("ITC percentage must be 0 to 100, or blank for automatic.");
        r.Date = date; r.Supplier = supplier; r.Category = S("Category"); r.Description = S("Description"); r.Currency = currency;
        r.Net = net; r.Gst = gst; r.Pst = pst; r.Hst = hst; r.Rounding = round; r.Total = total; r.Paid = paid; r.DocumentType = S("Document type"); r.Payment = S("Payment method"); r.Reference = S("Reference"); r.Notes = S("Notes"); r.Type = ty;
        // Choosing Automatic does not clear an existing rejection, so Status stays Rejected while
        // Rejected is true. Every save resets ItcApproved, and AutoPost runs after all fields are
        // assigned.
        r.Status = r.Rejected && st == "Automatic" ? "Rejected" : st; r.ItcPercentOverride = itc; r.ItcApproved = false; r.AutoPost();
    }
}
