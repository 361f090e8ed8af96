/*
 * Modal dialog for picking a start and end date, both limited to the caller's bounds, and
 * returning them through From and To. Export closes with OK only when the start is not after the
 * end, so a caller that gets DialogResult.OK can rely on From <= To.
 */
using System.Windows.Forms;
namespace SoltaNex;

/// <summary>Selects inclusive export dates and prevents reversed ranges.</summary>
internal sealed class ExportRange : Form
{
    /// <summary>
    /// The time of day is dropped, so both ends compare as whole days and a one-day range has From
    /// equal to To.
    /// </summary>
    public DateTime From => from.Value.Date;
    public DateTime To => to.Value.Date;
    readonly DateTimePicker from = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 155 };
    readonly DateTimePicker to = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 155 };
    public ExportRange(DateTime start, DateTime end)
    {
        Text = "Export date range"; Font = new("Segoe UI", 12); Width = 460; Height = 220;
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
        foreach (var x in new[] { from, to }) { x.MinDate = start; x.MaxDate = end; }
        from.Value = start; to.Value = end;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(12) };
        Controls.Add(panel); AddRow("From", from, panel); AddRow("Through", to, panel);
        var save = new Button { Text = "EXPORT", AutoSize = true, BackColor = System.Drawing.Color.DarkGreen, ForeColor = System.Drawing.Color.White };
        // For example, a From of 2024-03-05 and a To of 2024-03-04 shows the message, and the
        // dialog stays open.
        save.Click += (_, _) => { if (From > To) { MessageBox.Show("Start must be on or before end."); return; } DialogResult = DialogResult.OK; Close(); };
        panel.Controls.Add(save); AcceptButton = save;
    }
    static void AddRow(string label, Control c, FlowLayoutPanel p) { var r = new FlowLayoutPanel { AutoSize = true, WrapContents = false }; r.Controls.Add(new Label { Text = label, Width = 120, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }); r.Controls.Add(c); p.Controls.Add(r); }
}
