using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// A local server on 127.0.0.1 that shows the page as the result would look, numbers its blocks
/// for choosing the start, and hands the choice and the Return button to the window's callbacks.
/// The callbacks run on the server's thread.
/// </summary>
internal sealed class PreviewSession : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly Page page;
    private readonly byte[] content;
    private readonly string origin, folder, nonce = Guid.NewGuid().ToString("N");
    private readonly Action<Marker> save;
    private readonly Action back;
    internal string Url { get; private set; }
    private PreviewSession(ArrowSettings settings, Action<Marker> save, Action back)
    {
        page = Page.Read(settings.input); this.save = save; this.back = back; folder = Path.GetDirectoryName(Path.GetFullPath(settings.input));
        // Visual mode has no start until a block is chosen.
        int start = settings.startMode == "visual" ? -1 : page.Start(settings);
        var insertions = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(page.bodyEnd, ("\n" + Engine.Mark + Engine.Arrow(settings) + File.ReadAllText(Path.Combine(Engine.Root, "app", "preview.html")).Replace("$MODE$", settings.startMode == "visual" ? "visual" : "view")).Replace("<script>", "<script nonce=\"" + nonce + "\">")) };
        if (start >= 0) insertions.Add(new KeyValuePair<int, string>(start, Engine.Span));
        for (int i = 0; i < page.blocks.Count; i++) insertions.Add(new KeyValuePair<int, string>(page.blocks[i].Index + page.blocks[i].Groups[1].Length + 1, " data-simpsp-block=\"" + (i + 1) + "\""));
        string text = page.text;
        foreach (var insertion in insertions.OrderByDescending(pair => pair.Key)) text = text.Insert(insertion.Key, insertion.Value);
        content = page.Bytes(text);
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        origin = "http://127.0.0.1:" + port; Url = origin + "/";
        listener.Prefixes.Add(Url); listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }
    /// <summary>Refuses what the engine refuses: an IOException with the engine's code in Data["code"].</summary>
    internal static PreviewSession Start(ArrowSettings settings, Action<Marker> save, Action back) { return new PreviewSession(settings, save, back); }
    private void Serve()
    {
        while (listener.IsListening) {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            try { Answer(context.Request, context.Response); } catch (Exception) { context.Response.StatusCode = 500; }
            try { context.Response.Close(); } catch (Exception) { }
        }
    }
    private void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        // Only the preview's own scripts carry the nonce, so scripts in the tutorial do not run.
        response.Headers["Content-Security-Policy"] = "script-src 'nonce-" + nonce + "'; object-src 'none'; base-uri 'none'";
        response.Headers["Cache-Control"] = "no-store";
        string path = request.Url.AbsolutePath;
        if (request.HttpMethod == "POST") {
            if (request.Headers["Origin"] != origin || (path != "/selection" && path != "/return")) { response.StatusCode = 403; return; }
            string body; using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            if (path == "/return") { if (back != null) back(); response.StatusCode = 204; return; }
            object index; new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body).TryGetValue("index", out index);
            if (index == null) save(null);
            else if (index is int && (int)index >= 1 && (int)index <= page.blocks.Count) save(new Marker { index = (int)index, hash = page.hash });
            else { response.StatusCode = 400; return; }
            response.StatusCode = 204; return;
        }
        if (path == "/") { response.ContentType = "text/html; charset=" + page.encoding.WebName.ToLowerInvariant(); response.OutputStream.Write(content, 0, content.Length); return; }
        // The tutorial's own images and styles, from its folder and nowhere else.
        string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/')));
        if (!file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file)) { response.StatusCode = 404; return; }
        if (file.EndsWith(".css", StringComparison.OrdinalIgnoreCase)) response.ContentType = "text/css";
        byte[] bytes = File.ReadAllBytes(file); response.OutputStream.Write(bytes, 0, bytes.Length);
    }
    public void Dispose() { try { listener.Close(); } catch (ObjectDisposedException) { } }
}
