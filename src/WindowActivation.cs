using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Brings the program's own window to the front with managed calls only, so it works where user32
/// does not exist (Mono). No TopMost and no new window or handle.
/// </summary>
internal static class WindowActivation
{
    internal static bool RestoreAndActivate(Form form)
    {
        // The window manager answers asynchronously, also to a minimize asked for just before, so
        // the restored, active state must hold for 200 ms; the wait is bounded at two seconds.
        var clock = Stopwatch.StartNew(); long held = -1;
        while (clock.ElapsedMilliseconds < 2000) {
            if (form.WindowState == FormWindowState.Minimized || GetForegroundWindow() != form.Handle) {
                if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
                form.Show(); form.BringToFront(); form.Activate(); held = -1;
            } else if (held < 0) held = clock.ElapsedMilliseconds;
            else if (clock.ElapsedMilliseconds - held >= 200) return true;
            Application.DoEvents(); Thread.Sleep(10);
        }
        return false;
    }
    /// <summary>The handle of the program's active form, IntPtr.Zero when none has the foreground.</summary>
    internal static IntPtr GetForegroundWindow() { Form active = Form.ActiveForm; return active == null ? IntPtr.Zero : active.Handle; }
}
