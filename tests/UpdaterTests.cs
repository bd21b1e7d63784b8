/*
 * Drives the updater against a local HTTP server that serves a hand-made latest.json index and an
 * exe body. Each test clears the update folder and points Updater at that index. It then asserts
 * on which paths were requested, what landed under DataDir/update, and what pendente.json holds.
 * Together the tests cover the download-and-apply path and each rule that drops an index, a
 * download or a pending entry.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Polyfills;
using Xunit;

namespace PelmeVio.Tests;

/// <summary>Servidor HTTP no loopback: responde os arquivos publicados, 404 para o resto, e anota os pedidos.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();
    public Dictionary<string, byte[]> Files { get; } = new();
    public List<string> Asked { get; } = new();
    public string Url { get; }

    public LoopbackServer()
    {
        // Binding port 0 lets the OS pick a free port. The probe is stopped at once so that
        // HttpListener can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c;
                // Dispose closes the listener, which makes GetContextAsync throw. That exception
                // is the only way this background loop ends.
                try { c = await listener.GetContextAsync(); } catch { return; }
                // Each path is recorded before it is answered, including the ones that get a 404,
                // so tests can prove that a file was never fetched.
                lock (Asked) Asked.Add(c.Request.Url.AbsolutePath);
                if (Files.TryGetValue(c.Request.Url.AbsolutePath, out var body))
                    c.Response.OutputStream.Write(body, 0, body.Length);
                else
                    c.Response.StatusCode = 404;
                c.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}

public class UpdaterTests : IDisposable
{
    private static string Dir => Path.Combine(App.DataDir, "update");
    private static string PendingFile => Path.Combine(Dir, "pendente.json");
    /// <summary>
    /// The download is expected to be named after the announced code. For version 1.2.3, Code is
    /// 1002003, so the file is PelmeVio-1002004.exe.
    /// </summary>
    private static string Downloaded => Path.Combine(Dir, $"PelmeVio-{App.Code + 1}.exe");

    private readonly LoopbackServer server = new();
    // Um arquivo .NET (começa com MZ) que o Mono abre e que termina logo, sem ponto de entrada. Não
    // o dos testes: aberto, o Setup.Init dele apagaria a pasta dos testes no meio de outro teste.
    private readonly byte[] exe = File.ReadAllBytes(typeof(Microsoft.Web.WebView2.Core.CoreWebView2).Assembly.Location);

    public UpdaterTests()
    {
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        // Points the updater at this test's own server. Any leftover update folder was removed
        // just before, so state from another test cannot leak in.
        Updater.Init(true, server.Url + "latest.json");
    }

    public void Dispose() => server.Dispose();

    /// <summary>
    /// Lowercase hex SHA-256, the form that Publish and Pending write into the JSON.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Announces a build one code newer than this one, with the body's real size and hash. The
    /// relative url "PelmeVio.exe" is served as /PelmeVio.exe. The optional field replaces one
    /// entry, so a single rule can be broken at a time.
    /// </summary>
    private void Publish(byte[] body, string? field = null, object? value = null)
    {
        var index = new Dictionary<string, object>
        {
            ["version"] = "9.9.9", ["code"] = App.Code + 1, ["size"] = body.Length, ["sha256"] = Sha(body), ["url"] = "PelmeVio.exe",
        };
        if (field != null) index[field] = value!;
        server.Files["/latest.json"] = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(index));
        server.Files["/PelmeVio.exe"] = body;
    }

    /// <summary>
    /// Writes a pending entry by hand, hashing the file as it is now. A file changed after this
    /// call therefore no longer matches the entry.
    /// </summary>
    private static void Pending(int code, string file, int tries = 0) =>
        File.WriteAllText(PendingFile, JsonSerializer.Serialize(new
        {
            code, version = "9.9.9", size = new FileInfo(file).Length, sha256 = Sha(File.ReadAllBytes(file)), file, tries,
        }));

    [Fact]
    public async Task CheckLeavesAVerifiedDownloadThatApplyOnStartStarts()
    {
        Publish(exe);
        await Updater.CheckAsync(false);
        Assert.Equal(exe, File.ReadAllBytes(Downloaded));
        Assert.True(Updater.ApplyOnStart(Array.Empty<string>()));
        // The attempt is counted in the pending file when ApplyOnStart starts the download, so a
        // build that keeps failing can be given up on.
        Assert.Contains("\"tries\":1", File.ReadAllText(PendingFile));
    }

    [Theory]
    [InlineData("sha256", "xyz")]
    [InlineData("size", 0)]
    [InlineData("size", (400L << 20) + 1)]
    [InlineData("url", "http://localhost/PelmeVio.exe")]
    [InlineData("url", "ftp://127.0.0.1/PelmeVio.exe")]
    public async Task AnIndexThatBreaksARuleIsRefused(string field, object value)
    {
        Publish(exe, field, value);
        await Updater.CheckAsync(false);
        Assert.DoesNotContain("/PelmeVio.exe", server.Asked);
        Assert.False(File.Exists(PendingFile));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ADownloadLargerThanAnnouncedOrNotAnExeIsDropped(bool larger)
    {
        // Announcing one byte fewer than the body makes the download oversized. The other case
        // serves bytes that do not start with MZ. Both are fetched, then discarded.
        if (larger) Publish(exe, "size", exe.Length - 1);
        else Publish(Encoding.ASCII.GetBytes("PK isto não é um exe"));
        await Updater.CheckAsync(false);
        Assert.Contains("/PelmeVio.exe", server.Asked);
        Assert.Empty(Directory.GetFiles(Dir, "PelmeVio-*"));
        Assert.False(File.Exists(PendingFile));
    }

    [Fact]
    public async Task A404StopsTheMirrorsAndTheNextCheckWaitsSixHours()
    {
        Publish(exe);
        // Reflection replaces the private mirror list so that the first mirror returns 404. Only
        // /nada.json may ever be asked for: the second mirror is not tried, and neither is the
        // check after the fresh Init.
        typeof(Updater).GetField("urls", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, new[] { server.Url + "nada.json", server.Url + "latest.json" });
        await Updater.CheckAsync(false);
        Updater.Init(true, server.Url + "latest.json");
        await Updater.CheckAsync(false);
        Assert.Equal(new[] { "/nada.json" }, server.Asked);
    }

    [Fact]
    public async Task APendingEntryWhoseFileChangedOrLiesOutsideUpdateIsDropped()
    {
        Publish(exe);
        await Updater.CheckAsync(false);
        var changed = File.ReadAllBytes(Downloaded);
        // Flipping one bit of the last byte keeps the size but changes the hash.
        changed[^1] ^= 1;
        File.WriteAllBytes(Downloaded, changed);
        Assert.False(Updater.ApplyOnStart(Array.Empty<string>()));
        Assert.False(File.Exists(PendingFile));

        var outside = Path.Combine(App.DataDir, "PelmeVio-fora.exe");
        File.WriteAllBytes(outside, exe);
        // This entry's hash matches, so only its location outside the update folder can be why it
        // is dropped.
        Pending(App.Code + 1, outside);
        Assert.False(Updater.ApplyOnStart(Array.Empty<string>()));
        Assert.False(File.Exists(PendingFile));
    }

    [Fact]
    public void AnUpdateAlreadyInstalledIsClearedAtStart()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllBytes(Downloaded, exe);
        // An entry whose code equals the running build counts as already applied, and Init deletes
        // both the entry and the file.
        Pending(App.Code, Downloaded);
        Updater.Init(true, "");
        Assert.False(File.Exists(PendingFile));
        Assert.False(File.Exists(Downloaded));
    }

    [Fact]
    public async Task ApplyOnStartGivesUpAfterThreeTriesAndTheSameBuildIsNotFetchedAgain()
    {
        Publish(exe);
        await Updater.CheckAsync(false);
        Pending(App.Code + 1, Downloaded, tries: 3);
        Assert.False(Updater.ApplyOnStart(Array.Empty<string>()));
        Assert.False(File.Exists(Downloaded));
        await Updater.CheckAsync(true);
        // Across the whole test the exe is fetched once. After the third try is given up, the
        // forced check must not download the same build again.
        Assert.Single(server.Asked, "/PelmeVio.exe");
        Assert.False(Updater.ApplyOnStart(Array.Empty<string>()));
    }
}
