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
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Show(); form.BringToFront(); form.Activate();
        // The window manager grants the foreground asynchronously; waiting is bounded at two seconds.
        var clock = Stopwatch.StartNew();
        while (GetForegroundWindow() != form.Handle && clock.ElapsedMilliseconds < 2000) { Application.DoEvents(); Thread.Sleep(10); }
        return GetForegroundWindow() == form.Handle;
    }
    /// <summary>The handle of the program's active form, IntPtr.Zero when none has the foreground.</summary>
    internal static IntPtr GetForegroundWindow() { Form active = Form.ActiveForm; return active == null ? IntPtr.Zero : active.Handle; }
}
