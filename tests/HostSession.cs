// Test helper: the stand-in host in-process on a fresh data folder, with a browser's cookie jar,
// the antiforgery token taken from a page as a browser would, and sign-in through the host's
// own sign-in page.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using NorreRo.Plugin.Host;

namespace NorreRo.Plugin.Ablage.Tests;

public sealed class HostSession : IAsyncDisposable
{
    /// <summary>Members of the test site: 1 with a role and a service role and a second factor, 2 plain.</summary>
    private const string Config = """
        { "name": "Testverein", "origin": "http://127.0.0.1:5080", "logo": "", "admins": [ "admin" ],
          "members": [
            { "id": 1, "name": "Anna Vorstand", "roles": [ "vorstand" ], "serviceRoles": [ "lehrer" ], "twoFactor": true },
            { "id": 2, "name": "Ben Mitglied", "roles": [], "serviceRoles": [], "twoFactor": false } ] }
        """;

    private readonly WebApplication _app;
    private readonly string _dir;

    public HttpClient Client { get; }
    public string DataDir => _dir;

    private HostSession(WebApplication app, string dir)
    {
        _app = app;
        _dir = dir;
        Client = new HttpClient(new CookieJar { InnerHandler = app.GetTestServer().CreateHandler() })
        {
            BaseAddress = new Uri("http://127.0.0.1:5080"),
        };
    }

    public static async Task<HostSession> StartAsync(Action<string>? prepare = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ablage-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(Path.Combine(dir, "host.json"), Config);
        prepare?.Invoke(dir);
        var app = HostApp.Build(["--data", dir, "--no-jobs"], b => b.WebHost.UseTestServer());
        await app.StartAsync();
        return new HostSession(app, dir);
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    public Task<HttpResponseMessage> GetAsync(string url) => Client.GetAsync(url);

    /// <summary>The page's HTML; fails unless it answers 200.</summary>
    public async Task<string> PageAsync(string url)
    {
        using var res = await Client.GetAsync(url);
        var body = await res.Content.ReadAsStringAsync();
        Assert.True(res.StatusCode == HttpStatusCode.OK, $"GET {url}: {(int)res.StatusCode} {body}");
        return body;
    }

    /// <summary>The page's text with HTML entities decoded, as a reader sees it; fails unless it answers 200.</summary>
    public async Task<string> TextAsync(string url) => WebUtility.HtmlDecode(await PageAsync(url));

    /// <summary>Where a redirect leads; fails unless the answer is one.</summary>
    public static string To(HttpResponseMessage res)
    {
        Assert.True(res.StatusCode == HttpStatusCode.Redirect, $"expected a redirect, got {(int)res.StatusCode}");
        return res.Headers.Location!.OriginalString;
    }

    /// <summary>The antiforgery token as a page carries it for whoever is signed in now.</summary>
    public async Task<string> TokenAsync()
    {
        var html = await PageAsync("/anmelden");
        return Regex.Match(html, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
    }

    /// <summary>A form post as the browser sends it, token included.</summary>
    public async Task<HttpResponseMessage> PostAsync(string url, params (string Name, string Value)[] fields)
    {
        var all = fields.Append(("__RequestVerificationToken", await TokenAsync()))
            .Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2));
        return await Client.PostAsync(url, new FormUrlEncodedContent(all));
    }

    /// <summary>A multipart post with files, token included.</summary>
    public async Task<HttpResponseMessage> UploadAsync(string url, (string Name, string Value)[] fields,
        params (string Field, string FileName, byte[] Content)[] files)
    {
        var form = new MultipartFormDataContent();
        form.Add(new StringContent(await TokenAsync()), "__RequestVerificationToken");
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        foreach (var (field, fileName, content) in files) form.Add(new ByteArrayContent(content), field, fileName);
        return await Client.PostAsync(url, form);
    }

    public async Task SignInAdminAsync() =>
        Assert.Equal(HttpStatusCode.Redirect, (await PostAsync("/anmelden", ("action", "admin"), ("name", "admin"))).StatusCode);

    public async Task SignInMemberAsync(long id) =>
        Assert.Equal(HttpStatusCode.Redirect, (await PostAsync("/anmelden", ("action", "member"), ("member", id.ToString()))).StatusCode);

    public async Task ConfirmSecondFactorAsync() =>
        Assert.Equal(HttpStatusCode.Redirect, (await PostAsync("/anmelden/sicherheit", ("action", "confirm"), ("returnUrl", "/ablage"))).StatusCode);

    public async Task SignOutAsync() => await PostAsync("/anmelden", ("action", "signout"));

    /// <summary>An assistant operation; fails unless it answers 200.</summary>
    public async Task<JsonNode> OpAsync(string name, object args)
    {
        using var res = await Client.PostAsync("/api/ops/" + name,
            new StringContent(System.Text.Json.JsonSerializer.Serialize(args), Encoding.UTF8, "application/json"));
        var body = await res.Content.ReadAsStringAsync();
        Assert.True(res.StatusCode == HttpStatusCode.OK, $"op {name}: {(int)res.StatusCode} {body}");
        return JsonNode.Parse(body)!;
    }

    public async Task<JsonNode> EventAsync(string name, object payload)
    {
        using var res = await Client.PostAsync("/api/events/" + name,
            new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        return JsonNode.Parse(await res.Content.ReadAsStringAsync())!;
    }

    /// <summary>A folder made through the assistant's operation; answers its id.</summary>
    public async Task<long> FolderAsync(string name, long parent = 0, string readMode = "", string writeMode = "", string writeRoles = "", string readRoles = "")
    {
        var res = await OpAsync("folder.create", new { name, parent, read_mode = readMode, read_roles = readRoles, write_mode = writeMode, write_roles = writeRoles });
        return (long)res["data"]!["id"]!;
    }

    /// <summary>A file made through the assistant's operation; answers its id.</summary>
    public async Task<long> FileAsync(long folder, string name, byte[] content, string tags = "", string description = "")
    {
        var res = await OpAsync("file.create", new { folder, name, content_base64 = Convert.ToBase64String(content), tags, description });
        return (long)res["data"]!["id"]!;
    }

    /// <summary>The Flate-compressed streams of a PDF (its pages' contents), inflated and read as WinAnsi (Latin-1 for äöüß).</summary>
    public static List<string> PdfContents(byte[] pdf) =>
        Regex.Matches(Encoding.Latin1.GetString(pdf), @"/Length (\d+) /Filter /FlateDecode >>\nstream\n").Select(m =>
        {
            using var z = new System.IO.Compression.ZLibStream(new MemoryStream(pdf, m.Index + m.Length, int.Parse(m.Groups[1].Value)),
                System.IO.Compression.CompressionMode.Decompress);
            using var text = new MemoryStream();
            z.CopyTo(text);
            return Encoding.Latin1.GetString(text.ToArray());
        }).ToList();

    public static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n%test\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n");

    /// <summary>Keeps cookies between requests the way a browser does; redirects are not followed.</summary>
    private sealed class CookieJar : DelegatingHandler
    {
        private readonly CookieContainer _jar = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var cookies = _jar.GetCookieHeader(request.RequestUri!);
            if (cookies.Length > 0) request.Headers.Add("Cookie", cookies);
            var res = await base.SendAsync(request, ct);
            if (res.Headers.TryGetValues("Set-Cookie", out var set))
                foreach (var c in set) _jar.SetCookies(request.RequestUri!, c);
            return res;
        }
    }
}
