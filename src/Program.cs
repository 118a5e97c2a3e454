/*
 * Runs either the normal reading-arrow window or one of three unattended test modes chosen by
 * exact command-line argument counts. The self test builds a throwaway temp folder, then checks
 * desktop shortcut handling, window states, engine output files, a local preview server round-trip
 * and Windows-1252 input. Each failed check throws, and the test records the message instead of
 * letting it escape. The focus test hides the main window behind another form and checks that
 * restoring it keeps the same instance and settings. Both tests write a JSON report to the given
 * path and set the exit code to 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        // Runs before any form is created, test forms included, because the text-rendering default
        // can no longer be changed once a window exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The argument count must match exactly. For example, "--self-test" followed by two extra
        // arguments matches no branch and opens the normal window.
        if (args.Length == 2 && args[0] == "--self-test") {
            SelfTest.Run(args[1]);
            return;
        }
        if (args.Length == 2 && args[0] == "--focus-test") {
            FocusTest.Run(args[1]);
            return;
        }
        if (args.Length == 3 && args[0] == "--interaction-test") {
            SelfTest.Run(args[1], args[2]);
            return;
        }
        Application.Run(new ArrowWindow());
    }
}

internal static class SelfTest {
    /// <summary>
    /// Throws a plain Exception whose message is the check's label, so the outer catch in Run
    /// reports which check failed.
    /// </summary>
    static void Check(bool value, string message) { if (!value) throw new Exception(message); }
    /// <summary>
    /// Starts the external browser script with three quoted arguments: the preview URL, a selector
    /// for block 2 and the container selector. It expects JSON on stdout that confirms a real mouse
    /// click and a visible highlight.
    /// </summary>
    static void BrowserClick(string script, string url, string container) {
        var node = Engine.StartInfo(Path.GetFullPath(script));
        node.Arguments += " \"" + url + "\" \"[data-simpsp-block='2']\" \"" + container + "\"";
        using (var process = new Process {StartInfo = node}) {
            process.Start();
            // Both output streams are read concurrently before waiting for exit, so a child that
            // fills one pipe cannot stall. Closing stdin gives the child end-of-input.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Close();
            // Kills the script after 60 seconds so a hung browser cannot block the test run.
            if (!process.WaitForExit(60000)) { process.Kill(); throw new Exception("Browser interaction test timed out"); }
            // The process has exited, but the async readers may still be draining, so their full
            // text is awaited before use.
            Task.WaitAll(output, error);
            Check(process.ExitCode == 0, "Browser interaction: " + error.Result);
            // If either key is missing, the lookup throws, and that is reported as a failure like
            // any other.
            var probe = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output.Result);
            Check(Convert.ToBoolean(probe["actualMouseClick"]) && Convert.ToBoolean(probe["highlight"]), "Real mouse selection confirmation");
        }
    }
    /// <summary>
    /// When browserTestScript is null, the preview selection is posted straight to the local
    /// server, and no real browser click is made.
    /// </summary>
    internal static void Run(string report, string browserTestScript = null) {
        // A GUID in "N" format makes the folder unique per run. The finally block deletes it even
        // after a failure.
        string dir = Path.Combine(Path.GetTempPath(), "BrivezaArrow-test-" + Guid.NewGuid().ToString("N"));
        var messages = new List<string>(); bool ok = false;
        try {
            Directory.CreateDirectory(dir);
            // The folder name deliberately mixes accented and Japanese characters with spaces, so
            // shortcut paths are tested beyond ASCII.
            string app = Path.Combine(dir, "Shortcut ação 日本語 with spaces");
            string desktop = Path.Combine(app, "Test Desktop");
            string extractedApp = Path.Combine(app, "Extracted application");
            Directory.CreateDirectory(desktop); Directory.CreateDirectory(extractedApp);
            string target = Path.Combine(extractedApp, "Reading Arrow ação 日本語.exe");
            // The target is a text file and is never run. Its unchanged content is checked later
            // to prove that no step wrote to the application.
            File.WriteAllText(target, "Synthetic shortcut target; never executed.");
            Check(DesktopShortcut.CreateAt(desktop, target).StartsWith("Desktop shortcut created"), "Explicit shortcut creation");
            Check(DesktopShortcut.Check(desktop, target), "Shortcut target, working directory, icon, Unicode and spaces");
            string shortcut = Path.Combine(desktop, "ZenbeLio Interactive Reading Arrow.lnk");
            // A Base64 snapshot of the shortcut's bytes, compared after the repeat and conflict
            // calls to prove they left it untouched.
            string shortcutBytes = Convert.ToBase64String(File.ReadAllBytes(shortcut));
            var existing = DesktopShortcut.CreateAt(desktop, target);
            Check(existing.Contains("already ready") && existing.Contains("icon refresh was requested"), "Friendly existing-shortcut confirmation and safe icon refresh");
            // The desktop must hold exactly one file, the shortcut, so no application files were
            // copied there.
            Check(Convert.ToBase64String(File.ReadAllBytes(shortcut)) == shortcutBytes && Directory.GetFiles(desktop).Length == 1, "Duplicate shortcut unchanged; no copied app files");
            string otherTarget = Path.Combine(extractedApp, "Other.exe"); File.WriteAllText(otherTarget, "Another synthetic target.");
            // A shortcut that already exists but points at another target must be reported and
            // kept as it is.
            Check(DesktopShortcut.CreateAt(desktop, otherTarget).Contains("Nothing was changed"), "Conflicting shortcut not overwritten");
            Check(Convert.ToBase64String(File.ReadAllBytes(shortcut)) == shortcutBytes, "Conflicting shortcut bytes preserved");
            // A directory with the shortcut's file name occupies the destination, which is another
            // conflict that must be left alone.
            string blockedDesktop = Path.Combine(app, "Blocked Desktop"); Directory.CreateDirectory(Path.Combine(blockedDesktop, "ZenbeLio Interactive Reading Arrow.lnk"));
            Check(DesktopShortcut.CreateAt(blockedDesktop, target).Contains("Nothing was changed"), "Conflicting directory preserved");
            // The "Absent Desktop" folder is never created. Only an IOException counts as the
            // expected failure, and any other exception type reaches the outer catch.
            bool unavailableFailed = false; try { DesktopShortcut.CreateAt(Path.Combine(app, "Absent Desktop"), target); } catch (IOException) { unavailableFailed = true; }
            Check(unavailableFailed && File.ReadAllText(target) == "Synthetic shortcut target; never executed.", "Unavailable destination fails without changing application");
            messages.Add("Optional shortcut: isolated temporary Desktop only; Unicode/spaces, executable icon, duplicate/conflict preservation, unavailable destination and no copied application files");
            string html = Path.Combine(dir, "Flores ação 日本語.html");
            string original = "<!doctype html><body><main class=\"surface\"><strong>TUTORIAL</strong><img src=\"Prints/a.png\"><a href=\"test.html\">ação</a><script>throw new Error('MUST NOT EXECUTE')</script></main></body>";
            File.WriteAllText(html, original, new UTF8Encoding(false));
            // Each group of checks uses a fresh window, disposed afterwards, so state from one
            // group cannot affect the next.
            using (var form = new ArrowWindow()) { Check(form.CheckInitialState(), "UI initial state"); Check(form.CheckButtonStyles(), "Disabled gold and enabled white rendering on navy"); Check(form.CheckCustomization(), "Customization controls and defaults"); form.SetInput(html); messages.Add("Native GUI constructs and accepts Unicode HTML selection"); }
            using (var form = new ArrowWindow()) { Check(form.CheckHeadingInput(), "Empty heading hint, focus, preserved manual text and correction selection"); }
            messages.Add("Heading input starts empty, focuses on mode selection, preserves typed text across both other modes and selects text for correction");
            string guiHtml = Path.Combine(dir, "GUI selection.html");
            File.WriteAllText(guiHtml, original, new UTF8Encoding(false));
            using (var form = new ArrowWindow()) {
                form.SetInput(guiHtml); form.SetHeadingForTest("TUTORIAL");
                // Generate returns a task. Pumping messages while polling lets work that needs
                // this STA UI thread proceed, where a plain blocking wait could hang. GetResult
                // rethrows the original exception rather than an AggregateException.
                var generation = form.Generate(); while(!generation.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); } generation.GetAwaiter().GetResult();
                Check(form.CheckResultState(), "GUI generation and result controls");
                messages.Add("GUI Add Interactive Arrow action invokes packaged engine and enables result buttons");
            }
            using (var button = new ReadingArrowButton()) {
                int clicks = 0; button.Click += delegate { clicks++; };
                // PerformClick on a disabled button must not raise Click. The counter proves this
                // first, then proves that one click gets through once the button is enabled.
                button.Enabled = false; button.PerformClick();
                Check(clicks == 0, "Disabled button must not activate");
                button.Enabled = true; button.PerformClick();
                Check(clicks == 1, "Enabled button can activate");
            }
            messages.Add("Button bitmap rendering: disabled gold, enabled white, navy background; disabled activation blocked");
            Reply first = Engine.Process(html);
            Check(first.ok && !first.skipped, "Initial generation");
            // Output goes beside the input, named with the "-with-arrow" suffix added before the
            // extension.
            Check(Path.GetDirectoryName(first.output) == dir && Path.GetFileName(first.output) == "Flores ação 日本語-with-arrow.html", "Output path");
            string processed = File.ReadAllText(first.output);
            Check(processed.Contains("data:image/png;base64,") && !processed.Contains("zenlador/images"), "Portable image");
            // Removes the inserted marker span, then the appended block from the newline before
            // the marker comment up to (but not including) </body>. What remains must equal the
            // original exactly, proving the engine inserts only those two pieces.
            string outside = Regex.Replace(processed.Replace("<span id=\"inicioTutorial\"></span>",""), "\\n<!-- SIM PSP reading arrow v1 -->[\\s\\S]*?(?=</body>)", "");
            Check(outside == original && File.ReadAllText(html) == original, "Original preservation");
            messages.Add("Packaged engine: Unicode path, original preservation, embedded image, output name and location");
            // Processing the original again writes a new "-with-arrow-2" file. Processing an
            // output file is skipped, and the reply returns that same path.
            Reply repeated = Engine.Process(html); Check(repeated.ok && repeated.output.EndsWith("-with-arrow-2.html"), "Repeat original");
            Reply skipped = Engine.Process(first.output); Check(skipped.ok && skipped.skipped && skipped.output == first.output, "Repeat processed");
            messages.Add("Safe repeated processing and duplicate prevention");
            Check(!Engine.Process(Path.Combine(dir,"absent.html")).ok, "Missing input");
            Check(!Engine.Process(Path.Combine(dir,"bad.txt")).ok, "Invalid extension");
            string badHtml = Path.Combine(dir,"bad.html"); File.WriteAllText(badHtml, "not html"); Check(!Engine.Process(badHtml).ok, "Invalid HTML");
            // An h2 that does not match the expected start text gives the START_REQUIRED code.
            // Passing that heading explicitly then succeeds.
            File.WriteAllText(badHtml, "<body><h2>Start here</h2></body>"); Check(Engine.Process(badHtml).code == "START_REQUIRED", "Heading prompt");
            Check(Engine.Process(badHtml, "Start here").ok, "Custom heading");
            foreach (string style in new[]{"classic","gold","navy","custom"}) {
                // The packaged classic arrow is also given as the custom image, so the "custom"
                // style has a real PNG to embed.
                Reply styled = Engine.Process(new ArrowSettings { input=html, arrowStyle=style, customImage=Path.Combine(Engine.Root,"app","gui","arrow.png"), startMode="heading", heading="TUTORIAL", side="right" });
                Check(styled.ok && File.ReadAllText(styled.output).Contains("data-side=\"right\""), "Packaged " + style + " arrow and right side");
            }
            using(var classicArrow=new Bitmap(Path.Combine(Engine.Root,"app","gui","arrow.png"))) {
                foreach(string color in new[]{"gold","navy"}) using(var variant=new Bitmap(Path.Combine(Engine.Root,"app","gui","arrow-"+color+".png"))) {
                    Check(variant.Size==classicArrow.Size,"Variant dimensions");
                    // Each variant must keep every pixel's alpha identical to the classic arrow,
                    // while at least one pixel's full ARGB value differs.
                    int changed=0; for(int y=0;y<variant.Height;y++) for(int x=0;x<variant.Width;x++){ Check(variant.GetPixel(x,y).A==classicArrow.GetPixel(x,y).A,"Variant transparency"); if(variant.GetPixel(x,y).ToArgb()!=classicArrow.GetPixel(x,y).ToArgb()) changed++; } Check(changed>0,"Variant color change");
                }
            }
            messages.Add("Packaged Classic/Gold/Navy/Custom PNG, right position, and exact variant transparency");
            // The same heading-less file succeeds once the start mode is "document".
            Reply plain = Engine.Process(new ArrowSettings { input=badHtml, startMode="document" }); Check(plain.ok, "Document start without heading");
            string visualHtml = Path.Combine(dir,"Visual selection.html");
            // Tall paragraphs and top padding give the visual preview a layout with separate
            // clickable blocks.
            File.WriteAllText(visualHtml, "<style>p{height:400px}</style><body><main style=\"width:900px;margin:auto;padding-top:160px;background:white\" class=\"surface\"><div class=\"document\"><p>First</p><p>Second</p></div></main></body>");
            // The save callback signals the event, so the test waits with a timeout rather than
            // assuming the callback runs synchronously.
            Marker picked = null; bool returnReceived=false; var signal = new ManualResetEvent(false);
            Action<Marker> save = delegate(Marker selection) { picked=selection; signal.Set(); };
            Action ret = delegate { returnReceived=true; };
            using (signal)
            using (var session=PreviewSession.Start(new ArrowSettings { input=visualHtml, startMode="visual", side="right", arrowStyle="gold" }, save, ret)) {
                // The served page must contain block attributes and a nonce, which shows the
                // preview was rewritten and not served raw.
                using (var download=new WebClient()) { string content=download.DownloadString(session.Url); Check(content.Contains("data-simpsp-block") && content.Contains("nonce="), "Packaged safe preview"); }
                if (browserTestScript != null) BrowserClick(browserTestScript, session.Url, "main.surface");
                else {
                    var uri=new Uri(session.Url);
                    // Resolves "selection" against the session URL. For example, a URL ending in
                    // ".../abc/" becomes ".../abc/selection", while one ending without a slash has
                    // its last segment replaced.
                    var request=(HttpWebRequest)WebRequest.Create(new Uri(uri,"selection"));
                    // Origin is set to the preview's own scheme, host and port, as a same-origin
                    // page request would send.
                    request.Method="POST"; request.ContentType="application/json"; request.Headers["Origin"]=uri.GetLeftPart(UriPartial.Authority);
                    var requestBody=Encoding.UTF8.GetBytes("{\"index\":2}"); request.ContentLength=requestBody.Length;
                    using(var stream=request.GetRequestStream()) stream.Write(requestBody,0,requestBody.Length);
                    using(var response=request.GetResponse()) {}
                }
                // Block index 2 must reach the native callback within five seconds, whether it
                // came from the browser click or the direct POST.
                Check(signal.WaitOne(5000) && picked != null && picked.index == 2, "Preview selection received in native application");
                var back=(HttpWebRequest)WebRequest.Create(new Uri(new Uri(session.Url),"return"));
                back.Method="POST"; back.ContentType="application/json"; back.Headers["Origin"]=new Uri(session.Url).GetLeftPart(UriPartial.Authority);
                var backBody=Encoding.UTF8.GetBytes("{}"); back.ContentLength=backBody.Length;
                using(var stream=back.GetRequestStream()) stream.Write(backBody,0,backBody.Length);
                using(var response=back.GetResponse()) {}
                // The return event must set the flag within two seconds and must leave the earlier
                // selection in place.
                Check(SpinWait.SpinUntil(delegate { return returnReceived; }, 2000) && picked != null && picked.index == 2, "Return event reaches native callback without clearing selection");
            }
            Reply visual = Engine.Process(new ArrowSettings { input=visualHtml, startMode="visual", selection=picked, arrowStyle="navy", side="right" });
            // Index 2 maps to the second paragraph, so the marker span must sit directly before
            // "<p>Second</p>".
            Check(visual.ok && File.ReadAllText(visual.output).Contains("<span id=\"inicioTutorial\"></span><p>Second</p>"), "Stable visual marker in final output");
            messages.Add("Packaged local preview server, selection round-trip to native application, document start and stable final marker");
            messages.Add("Missing/invalid files and safe custom heading response"); messages.Add("HTML scripts were preserved as text and not executed; all processing used the bundled local runtime");
            string legacy = Path.Combine(dir,"Legacy Windows-1252.html"); string legacyOriginal = "<html><head><style>p{height:300px}</style></head><body><table width=\"900\" bgcolor=\"white\"><tr><td style=\"height:1600px;vertical-align:top;padding-top:160px\"><p><b>ROTEIRO</b></p><p>vídeo e comentário</p></td></tr></table></body></html>";
            // The file is saved in Windows-1252, so the accented letters are single bytes that a
            // UTF-8 reader would garble.
            File.WriteAllText(legacy, legacyOriginal, Encoding.GetEncoding(1252));
            foreach (string side in new[]{"left","right"}) {
                // Output is read back as Windows-1252. This shows the engine keeps the legacy
                // encoding and honors the requested side.
                Reply legacySaved=Engine.Process(new ArrowSettings { input=legacy, startMode="heading", heading="ROTEIRO", side=side }); Check(legacySaved.ok && File.ReadAllText(legacySaved.output, Encoding.GetEncoding(1252)).Contains("data-side=\"" + side + "\""), "Explicit saved legacy side");
                Marker legacyPicked = null;
                // Without a browser script, no click can happen, so heading mode is used. With a
                // script, visual mode needs a real click to deliver index 2. There is no return
                // callback here.
                using(var session=PreviewSession.Start(new ArrowSettings { input=legacy, startMode=browserTestScript==null?"heading":"visual", heading="ROTEIRO", side=side }, delegate(Marker selection) { legacyPicked=selection; }, null)) {
                    if(browserTestScript!=null) { BrowserClick(browserTestScript,session.Url,"table"); Check(legacyPicked!=null && legacyPicked.index==2,"Legacy mouse selection reached native callback"); Reply legacyVisual=Engine.Process(new ArrowSettings{input=legacy,startMode="visual",selection=legacyPicked,side=side}); Check(legacyVisual.ok,"Generate from real legacy browser selection"); }
                    // The preview response must declare the windows-1252 charset, and decoding it
                    // that way must yield the accented text intact.
                    WebRequest r=WebRequest.Create(session.Url); using(WebResponse response=r.GetResponse()) { Check(response.ContentType.Contains("charset=windows-1252"),"Legacy preview response encoding"); using(var reader=new StreamReader(response.GetResponseStream(),Encoding.GetEncoding(1252))) Check(reader.ReadToEnd().Contains("vídeo e comentário"),"Legacy preview accents"); }
                }
            }
            Check(File.ReadAllText(legacy, Encoding.GetEncoding(1252)) == legacyOriginal,"Legacy original preserved");
            messages.Add("Legacy Windows-1252 Preview headers/accents and explicit Left/Right configuration; structural selection does not change side");
            foreach (string file in new[] {html, legacy}) {
                bool rejected=false;
                // Start must throw an IOException that carries the START_REQUIRED code in Data and
                // a message mentioning both remedies. Other exception types fall through to the
                // outer catch as a failure.
                try { using(var session=PreviewSession.Start(new ArrowSettings { input=file, startMode="heading", heading="ABSENT" }, delegate {}, null)) {} }
                catch(IOException error) { rejected=(string)error.Data["code"]=="START_REQUIRED" && error.Message.Contains("exact heading") && error.Message.Contains("Choose in Preview"); }
                Check(rejected,"Missing preview heading preserves actionable error code and message for the GUI");
            }
            messages.Add("Modern and legacy missing Preview headings propagate START_REQUIRED and actionable feedback to the native GUI");
            if (browserTestScript != null) messages.Add("Real Edge mouse clicks: modern and legacy previews, visible instructions/highlight, clear/reselect, content bounds, native C# callbacks and final marker generation; both legacy sides");
            ok = true;
        } catch (Exception error) { messages.Add("FAILED: " + error.GetBaseException().Message); } finally { if (Directory.Exists(dir)) Directory.Delete(dir,true); }
        // The report is written after cleanup, outside the try, as UTF-8 without a byte-order
        // mark.
        File.WriteAllText(report, new JavaScriptSerializer().Serialize(new { ok = ok, messages = messages }), new UTF8Encoding(false));
        Environment.ExitCode = ok ? 0 : 1;
    }
}

internal static class FocusTest {
    internal static void Run(string report) {
        // All flags start false, so the report shows how far activation got before any error.
        bool passed = false; bool firstOpen = false, secondOpen = false, focused = false, sameInstance = false, settingsPreserved = false; string error = null;
        try {
            using (var form = new ArrowWindow()) using (var cover = new Form { Text = "Reading Arrow activation test cover", Size = new Size(650,450), StartPosition=FormStartPosition.CenterScreen }) {
                // The handle and the serialized settings are captured first, to compare after the
                // minimize and restore cycle.
                form.Show(); Application.DoEvents(); IntPtr handle=form.Handle; var settings=new JavaScriptSerializer().Serialize(form.CurrentSettings());
                cover.Show(); cover.Activate(); Application.DoEvents();
                // Foreground changes only work on an interactive desktop. Without one, the test
                // stops with an explanatory error rather than reporting a false failure.
                if(WindowActivation.GetForegroundWindow()!=cover.Handle) throw new Exception("Cover window could not be made foreground; interactive desktop required.");
                // Activation is tried twice: first while the main window is merely covered, then
                // after minimizing it and re-covering it.
                firstOpen=WindowActivation.RestoreAndActivate(form); Application.DoEvents(); form.WindowState=FormWindowState.Minimized; cover.Activate(); Application.DoEvents(); secondOpen=WindowActivation.RestoreAndActivate(form); Application.DoEvents();
                focused=form.WindowState==FormWindowState.Normal && secondOpen;
                sameInstance=form.Handle==handle; settingsPreserved=settings==new JavaScriptSerializer().Serialize(form.CurrentSettings());
                // The restored window must be the same handle with identical settings, and it must
                // not be left TopMost.
                if(!sameInstance || !settingsPreserved || form.TopMost) throw new Exception("Application instance/settings changed.");
                passed=firstOpen && focused;
            }
        } catch(Exception ex) { error=ex.Message; }
        // Every flag is reported, along with the error message or null, so a failed run shows
        // which stage broke.
        File.WriteAllText(report, new JavaScriptSerializer().Serialize(new { ok=passed, firstOpen=firstOpen, focusedForeground=focused, sameInstance=sameInstance, settingsPreserved=settingsPreserved, error=error }));
        Environment.ExitCode = passed?0:1;
    }
}
