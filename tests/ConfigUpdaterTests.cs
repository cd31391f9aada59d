/*
 * Each test gets a fresh instance, since xUnit constructs the class per test. The constructor
 * starts a local ConfigServer on a free loopback port serving a temporary folder, and writes
 * SwsServer.ini pointing at it along with a known sws.ini. A test puts kiosk.ini into the served
 * folder with Serve, runs ConfigUpdater.TryUpdateSwsIniAsync, and checks both the returned outcome
 * and the files on disk: sws.ini, its .bak copy and the ETag file. Together they cover merging,
 * the stored ETag on conditional requests, and four failures that must leave sws.ini untouched.
 * Dispose stops the server and removes what the test created.
 */
using System.Net;
using System.Net.Sockets;
using IniParser;
using IniParser.Model;
using Secure_Web_Solo_26._01.Helpers;
using Stubs;
using Xunit;

// ConfigUpdater works on fixed files under SwsPaths' base folder, so these tests share one class
// and run one at a time.
public class ConfigUpdaterTests : IDisposable
{
    /// <summary>
    /// This must equal the token the server checks. WriteServerIni puts it into SwsServer.ini
    /// unless a test passes another.
    /// </summary>
    private const string Token = "secret";
    /// <summary>
    /// LocalOnly exists only locally, to show that merging keeps keys the server never sends.
    /// Workplace starts at the old URL so that a served change has something to replace.
    /// </summary>
    private const string LocalIni = "[Settings]\nMode=Browser\nLanguage=EN\nLocalOnly=keep\n[URL]\nWorkplace=https://old.example/\n";

    private static readonly string BaseDir = Path.GetDirectoryName(SwsPaths.SwsIniPath)!;
    // The outermost folder of BaseDir that the tests create; it is removed whole afterwards.
    private readonly string? _createdDir = new[] { Path.GetDirectoryName(BaseDir)!, BaseDir }.FirstOrDefault(dir => !Directory.Exists(dir));
    /// <summary>
    /// Each instance serves from its own temporary folder, so a kiosk.ini written by Serve never
    /// reaches another test.
    /// </summary>
    private readonly string _served = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The port is picked once per instance, when the test object is constructed.
    /// </summary>
    private readonly string _configUrl = $"http://127.0.0.1:{FreePort()}/config/";
    private readonly ConfigServer _server;

    /// <summary>
    /// BaseDir must exist before the two ini files are written into it. The demo folder matches
    /// Tenant=demo, so Serve's file lands at folder/demo/kiosk.ini, the path the server builds from
    /// tenant and group.
    /// </summary>
    public ConfigUpdaterTests()
    {
        Directory.CreateDirectory(BaseDir);
        Directory.CreateDirectory(Path.Combine(_served, "demo"));
        _server = new ConfigServer(_configUrl, _served, Token);
        _server.Start();
        WriteServerIni(_configUrl, Token);
        File.WriteAllText(SwsPaths.SwsIniPath, LocalIni);
    }

    /// <summary>
    /// The server is closed first so its accept loop ends before its folder is deleted. If the test
    /// created part of BaseDir's path, that whole folder goes. Otherwise only the updater's files
    /// are deleted, and File.Delete ignores any that were never written.
    /// </summary>
    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_served, true);
        if (_createdDir != null)
            Directory.Delete(_createdDir, true);
        else
            foreach (var file in new[] { SwsPaths.SwsIniPath, SwsPaths.SwsIniPath + ".bak", SwsPaths.SwsServerIniPath, SwsPaths.EtagPath, SwsPaths.UpdaterTracePath })
                File.Delete(file);
    }

    /// <summary>
    /// Port 0 lets the OS choose an unused port. Stopping the listener right away frees the port
    /// again, either for ConfigServer or, in the not-listening case, to stay unbound.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Tenant and Group are fixed to match the folder and file name that Serve writes to. Only the
    /// URL and token vary between tests.
    /// </summary>
    private static void WriteServerIni(string configUrl, string token) =>
        File.WriteAllText(SwsPaths.SwsServerIniPath,
            $"[Server]\nConfigUrl={configUrl}\nTenant=demo\nGroup=kiosk\nToken={token}\nTimeoutSeconds=5\n");

    /// <summary>
    /// This overwrites the served file on each call, so a test can change the body between updates.
    /// </summary>
    private void Serve(string ini) => File.WriteAllText(Path.Combine(_served, "demo", "kiosk.ini"), ini);

    private static IniData ReadLocal() => new FileIniDataParser().ReadFile(SwsPaths.SwsIniPath);

    [Fact]
    public async Task Update_MergesManagedSettingsAndAsksForRestartOnModeChange()
    {
        // Against LocalIni, three keys differ: Mode goes from Browser to Kiosk, Workplace gets the
        // new URL, and Refresh:Seconds is added. That gives ChangedKeys 3. The Secret section is
        // sent but must not reach sws.ini.
        Serve("[Settings]\nMode=Kiosk\n[URL]\nWorkplace=https://new.example/\n[Refresh]\nSeconds=60\n[Secret]\nKey=x\n");

        var outcome = await ConfigUpdater.TryUpdateSwsIniAsync();

        Assert.Equal(UpdateResult.UpdatedRestartNeeded, outcome.Result);
        Assert.Equal(3, outcome.ChangedKeys);
        var local = ReadLocal();
        Assert.Equal("Kiosk", local["Settings"]["Mode"]);
        Assert.Equal("EN", local["Settings"]["Language"]);
        Assert.Equal("keep", local["Settings"]["LocalOnly"]);
        Assert.Equal("https://new.example/", local["URL"]["Workplace"]);
        Assert.Equal("60", local["Refresh"]["Seconds"]);
        Assert.False(local.Sections.ContainsSection("Secret"));
        // The backup holds sws.ini exactly as it was before the merge.
        Assert.Equal(LocalIni, File.ReadAllText(SwsPaths.SwsIniPath + ".bak"));
        // This only checks that an ETag was stored; the server wraps its hash in quotes.
        Assert.StartsWith("\"", File.ReadAllText(SwsPaths.EtagPath));
    }

    [Fact]
    public async Task Update_SendsStoredEtagThenAppliesLiveChange()
    {
        Serve("[Settings]\nMode=Kiosk\n");
        await ConfigUpdater.TryUpdateSwsIniAsync();
        // Set back by hand: only the 304 reply keeps the served Mode from being applied again.
        var edited = File.ReadAllText(SwsPaths.SwsIniPath).Replace("Kiosk", "Browser");
        File.WriteAllText(SwsPaths.SwsIniPath, edited);

        // The stored ETag goes out with the request, and the served file is unchanged, so the
        // server answers 304 and the hand edit survives.
        var notModified = await ConfigUpdater.TryUpdateSwsIniAsync();

        Assert.Equal(UpdateResult.NoUpdate, notModified.Result);
        Assert.Equal(edited, File.ReadAllText(SwsPaths.SwsIniPath));

        // A new body has a new hash, so the stored ETag no longer matches and the full file is
        // sent. Only Workplace changes, and the outcome reports it as a live change, not a restart
        // reason.
        Serve("[URL]\nWorkplace=https://live.example/\n");
        var live = await ConfigUpdater.TryUpdateSwsIniAsync();

        Assert.Equal(UpdateResult.UpdatedLive, live.Result);
        Assert.Equal(new[] { "URL:Workplace https://old.example/ -> https://live.example/" }, live.LiveReasons);
        Assert.Empty(live.RestartReasons);
        Assert.Equal("https://live.example/", ReadLocal()["URL"]["Workplace"]);
    }

    [Theory]
    [InlineData("wrong token")]
    [InlineData("incomplete SwsServer.ini")]
    [InlineData("server not listening")]
    [InlineData("invalid INI body")]
    public async Task Update_FailureLeavesSwsIniAsItWas(string failure)
    {
        Serve("[Settings]\nMode=Kiosk\n");
        switch (failure)
        {
            case "wrong token": WriteServerIni(_configUrl, "wrong"); break;
            // A blank token leaves SwsServer.ini without a usable value.
            case "incomplete SwsServer.ini": WriteServerIni(_configUrl, " "); break;
            // A port just freed by FreePort has no listener, so the connection is refused.
            case "server not listening": WriteServerIni($"http://127.0.0.1:{FreePort()}/config/", Token); break;
            // The extra line is neither a header, a comment nor key=value.
            case "invalid INI body": Serve("[Settings]\nMode=Kiosk\nthis line is not INI\n"); break;
        }

        var outcome = await ConfigUpdater.TryUpdateSwsIniAsync();

        Assert.Equal(UpdateResult.NoUpdate, outcome.Result);
        Assert.Equal(LocalIni, File.ReadAllText(SwsPaths.SwsIniPath));
        // The constructor writes no ETag file, so this shows the failed run stored none.
        Assert.False(File.Exists(SwsPaths.EtagPath));
    }

    [Fact]
    public async Task Update_WithNothingNewKeepsSwsIniAndStoresEtag()
    {
        // The served values equal the local ones and Secret is ignored, so nothing differs.
        Serve("[Settings]\nMode=Browser\n[URL]\nWorkplace=https://old.example/\n[Secret]\nKey=x\n");
        // Taken before the run, this shows the file was not rewritten at all, not just rewritten
        // with the same text.
        var written = File.GetLastWriteTimeUtc(SwsPaths.SwsIniPath);

        var outcome = await ConfigUpdater.TryUpdateSwsIniAsync();

        Assert.Equal(UpdateResult.NoUpdate, outcome.Result);
        Assert.Equal(LocalIni, File.ReadAllText(SwsPaths.SwsIniPath));
        Assert.Equal(written, File.GetLastWriteTimeUtc(SwsPaths.SwsIniPath));
        // No backup is made, since nothing was written.
        Assert.False(File.Exists(SwsPaths.SwsIniPath + ".bak"));
        Assert.StartsWith("\"", File.ReadAllText(SwsPaths.EtagPath));
    }
}
