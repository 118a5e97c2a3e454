using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class Tests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "arrow-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string page;
    public Tests() { Directory.CreateDirectory(dir); page = Path.Combine(dir, "page.html"); File.WriteAllText(page, "<body><p>First</p><p>Second</p></body>"); }
    public void Dispose() { Directory.Delete(dir, true); }

    [Fact]
    public void VisualStartNeedsACurrentSelectionOfAnExistingBlock()
    {
        Func<Marker, string> code = selection => Engine.Process(new ArrowSettings { input = page, startMode = "visual", selection = selection }).code;
        Assert.Equal("SELECTION_REQUIRED", code(null));
        Assert.Equal("SELECTION_STALE", code(new Marker { index = 1, hash = "0000" }));
        // Lowercase hex SHA-256 of the current file bytes, so these markers are not stale and only
        // the index is tested.
        string hash; using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(page))).Replace("-", "").ToLowerInvariant();
        // The page has two paragraphs; 3 and 0 both fail.
        Assert.Equal("START_INVALID", code(new Marker { index = 3, hash = hash }));
        Assert.Equal("START_INVALID", code(new Marker { index = 0, hash = hash }));
        // Rejected calls must leave no output file.
        Assert.Empty(Directory.GetFiles(dir, "*-with-arrow*"));
    }

    [Fact]
    public void PreviewAcceptsOnlyItsOwnOriginAndClearsWithNull()
    {
        // Starts non-null so the later null check proves the callback stored null.
        int calls = 0; Marker saved = new Marker();
        using (var session = PreviewSession.Start(new ArrowSettings { input = page, startMode = "visual" }, selection => { calls++; saved = selection; }, () => calls++)) {
            // Scheme, host and port of the session; only this origin is accepted.
            string origin = new Uri(session.Url).GetLeftPart(UriPartial.Authority);
            Assert.Equal(HttpStatusCode.Forbidden, Post(session.Url, "selection", "{\"index\":2}", "http://127.0.0.1:1"));
            // A missing Origin is refused too.
            Assert.Equal(HttpStatusCode.Forbidden, Post(session.Url, "return", "{}", null));
            Assert.Equal(0, calls);
            Assert.Equal(HttpStatusCode.NoContent, Post(session.Url, "selection", "{\"index\":null}", origin));
            Assert.Equal(1, calls); Assert.Null(saved);
        }
    }

    private static HttpStatusCode Post(string url, string name, string body, string origin)
    {
        var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(url), name));
        request.Method = "POST"; request.ContentType = "application/json"; if (origin != null) request.Headers["Origin"] = origin;
        byte[] bytes = Encoding.UTF8.GetBytes(body); using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        // Error statuses throw; read them from the exception, but connection failures still
        // propagate.
        try { using (var response = (HttpWebResponse)request.GetResponse()) return response.StatusCode; }
        catch (WebException error) when (error.Response != null) { return ((HttpWebResponse)error.Response).StatusCode; }
    }
}
