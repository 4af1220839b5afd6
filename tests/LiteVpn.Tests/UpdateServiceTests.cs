/*
 * Runs UpdateService against a local HttpListener that serves bytes from _files by path and
 * returns 404 otherwise. Serve registers a body and returns an UpdateAsset pointing at it with its
 * SHA-256. Installed assets go under a unique folder in Paths.AppDir, and Dispose deletes that
 * folder and runs CleanupAfterUpdate. The tests cover manifest version checks, hash-verified
 * download and install, and which assets count as missing.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LiteVpn.Core;
using LiteVpn.Net;
using Xunit;

namespace LiteVpn.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Dictionary<string, byte[]> _files = new();
    readonly string _base;
    // Assets install under the test's bin dir, into this folder only.
    readonly string _dir = "upd-test-" + Guid.NewGuid().ToString("N");

    public UpdateServiceTests()
    {
        // Binding to port 0 makes the OS pick a free port, which is read and released so
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _base = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_base);
        _listener.Start();
        // The serve loop runs in the background for the whole test and ends when the listener
        // closes.
        _ = Task.Run(ServeAsync);
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed. That ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // Requests are matched on the URL's absolute path, such as "/new.json", the same key
            // form Serve uses.
            if (_files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                await ctx.Response.OutputStream.WriteAsync(body);
            else
                ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        var dir = Path.Combine(Paths.AppDir, _dir);
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        UpdateService.CleanupAfterUpdate();
    }

    /// <summary>
    /// Name puts the asset under the per-test folder so installing touches only that folder. Sha256
    /// defaults to the body's real hash, so a wrong one must be passed in on purpose.
    /// </summary>
    UpdateAsset Serve(string name, byte[] body, string? sha256 = null, bool optional = false)
    {
        _files["/" + name] = body;
        return new UpdateAsset
        {
            Name = _dir + "/" + name, Url = _base + name, Size = body.Length, Optional = optional,
            Sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(body)),
        };
    }

    [Fact]
    public async Task Check_ComparesManifestVersionWithInstalled()
    {
        // The two manifests spell the version key in different case, and both are expected to
        // parse.
        _files["/new.json"] = Encoding.UTF8.GetBytes("{\"Version\":\"99.0.0\",\"Notes\":[\"Fix\"]}");
        _files["/same.json"] = Encoding.UTF8.GetBytes($"{{\"version\":\"{AppInfo.Version}\"}}");

        var available = await UpdateService.CheckAsync(_base + "new.json", default);
        Assert.Equal(UpdateState.Available, available.State);
        // Each note becomes a bullet line: "Fix" is shown as "•  Fix".
        Assert.Equal("•  Fix", available.Info!.NotesText);
        Assert.Equal(UpdateState.UpToDate, (await UpdateService.CheckAsync(_base + "same.json", default)).State);
        var failed = await UpdateService.CheckAsync(_base + "missing.json", default);
        Assert.Equal(UpdateState.Failed, failed.State);
        // A failed fetch reports the HTTP status code in its message.
        Assert.Contains("404", failed.Message);
    }

    [Fact]
    public async Task DownloadAndInstall_VerifiesHashBeforeInstalling()
    {
        var good = Serve("core.bin", Encoding.UTF8.GetBytes("new core"));
        var target = Path.Combine(Paths.AppDir, good.Name);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllText(target, "old core");

        var (staged, _) = await UpdateService.DownloadAssetsAsync(new[] { good }, new Progress<int>());
        // InstallFiles returns null on success, and the old file content is replaced.
        Assert.Null(UpdateService.InstallFiles(staged!));
        Assert.Equal("new core", File.ReadAllText(target));

        // The given hash does not match the body, so the download must be refused.
        var bad = Serve("bad.bin", Encoding.UTF8.GetBytes("tampered"), sha256: new string('0', 64));
        var (refused, error) = await UpdateService.DownloadAssetsAsync(new[] { bad }, new Progress<int>());
        Assert.Null(refused);
        Assert.Contains("bad.bin", error);
        // Nothing is installed for the refused asset.
        Assert.True(UpdateService.IsAbsent(bad));
    }

    [Fact]
    public async Task MissingAssets_ListsAbsentRequiredFileOnly()
    {
        var info = new UpdateInfo
        {
            Assets =
            {
                Serve("geo.dat", Encoding.UTF8.GetBytes("geo")),
                Serve("desktop-joiner.exe", Encoding.UTF8.GetBytes("joiner"), optional: true),
            },
        };

        var missing = await UpdateService.MissingAssetsAsync(info, false);

        // Neither file is installed, yet only the required asset is listed. The optional joiner is
        // left out.
        Assert.Equal(new[] { info.Assets[0] }, missing);
    }
}
