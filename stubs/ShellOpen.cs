/*
 * Stand-in for the Windows shell's "open with the default program", that is Process.Start with
 * UseShellExecute, which MainWindow.OpenPath and the receipt editor's OPEN SUPPORTING PDF call.
 * Mono 6.8's own version never reaches xdg-open for a document or a folder and fails with "Access
 * denied". Code in namespace SoltaNex that names Process gets this class: it hands a shell start on
 * to xdg-open (from xdg-utils) and any other start on to the framework's Process.
 */
using System.Diagnostics;

namespace SoltaNex;

static class Process
{
    public static System.Diagnostics.Process? Start(ProcessStartInfo start) =>
        System.Diagnostics.Process.Start(start.UseShellExecute ? new ProcessStartInfo("xdg-open", "\"" + start.FileName.Replace("\"", "\\\"") + "\"") { UseShellExecute = false } : start);
}
