/*
 * Drives the updater's Program through whole checks against VersionServer. Each snapshot the
 * updater saves is captured as the JSON updater.json would hold, and UpdateLine.Decide turns those
 * snapshots into the state the app shows. Tests write the app's state, check and close requests
 * under UpdatePaths, which lie outside the temp folder. Dispose removes them so they cannot reach
 * the next test. Each test first sets how the server answers, which also clears what it saw.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BellaLor.Tests.Support;
using BellaLor.Updater;
using BellaLor.Updating;

namespace BellaLor.Tests.Updater;

/// <summary>
/// The updater's jobs, through Program's cycle and Api against a local version server. The app's
/// side of the state files is where the updater reads it, under UpdatePaths.
/// </summary>
public sealed class UpdaterJobTests : IDisposable
{
    private static readonly TimeSpan Patience = TimeSpan.FromMinutes(3);
    private readonly TempDir _dir = new();
    /// <summary>
    /// Random bytes that the release JSON describes: its default SHA-256 and its size of 3000 both
    /// come from this array.
    /// </summary>
    private readonly byte[] _file = RandomNumberGenerator.GetBytes(3000);
    private readonly List<string> _updaterJson = [];
    private readonly Program _run;

    public UpdaterJobTests()
    {
        // Until a test chooses an answer, every request is aborted; the call also clears the
        // requests seen so far.
        VersionServer.Answer(c => c.Response.Abort());
        // Each snapshot goes through the JSON context, as updater.json holds it.
        _run = new Program(new Api(), _dir.Path,
                           s => { _updaterJson.Add(JsonSerializer.Serialize(s, UpdateJson.Default.UpdaterSnapshot)); return true; },
                           null);
    }

    public void Dispose()
    {
        _dir.Dispose();
        foreach (var path in new[] { UpdatePaths.AppState, UpdatePaths.CheckRequest, UpdatePaths.CloseRequest, Setup.WorkingCopy })
            if (File.Exists(path)) File.Delete(path);
    }

    private string Release(string? sha256 = null, string kind = "app") =>
        $$"""{"update":{"version":"1.1.0","fileName":"BellaLor-1.1.0.msi","sha256":"{{sha256 ?? Convert.ToHexString(SHA256.HashData(_file))}}","sizeBytes":3000,"notes":"","aheadOfTheRamp":false,"kind":"{{kind}}"},"affiliate":null}""";

    /// <summary>
    /// Reads the latest saved snapshot unless given one, at the present time with three minutes of
    /// patience.
    /// </summary>
    private UpdateLineState Line(DateTime? requested, string? json = null) =>
        UpdateLine.Decide(JsonSerializer.Deserialize(json ?? _updaterJson[^1], UpdateJson.Default.UpdaterSnapshot),
                          requested, DateTime.UtcNow, Patience);

    /// <summary>
    /// The app state carries this test process's ID, so the updater sees a running app with the
    /// given window state.
    /// </summary>
    private static void AppRuns(AppWindow window) =>
        UpdateState.WriteApp(new AppSnapshot(Environment.ProcessId, window, false, "1.0.0", DateTime.UtcNow));

    /// <summary>
    /// Every path other than the version query gets the file, served by byte range when asked.
    /// </summary>
    private void ServeRelease(string json) => VersionServer.Answer(c =>
    {
        if (c.Request.Url!.AbsolutePath == "/api/v1/version") VersionServer.Json(c, json);
        else VersionServer.Serve(c, _file);
    });

    [Fact]
    public async Task A_check_stages_the_release_it_is_answered_with()
    {
        var requested = DateTime.UtcNow;
        ServeRelease(Release());

        await _run.CheckAsync("1.0.0", "machine-7");

        // The check must post the computer ID it was given and stage the served bytes unchanged in
        // the temp folder.
        Assert.Contains("\"computerId\":\"machine-7\"", VersionServer.To("/api/v1/version").Single().Body);
        Assert.Equal(_file, File.ReadAllBytes(_dir.File("BellaLor-1.1.0.msi")));
        Assert.Contains(_updaterJson, j => j.Contains("downloading 1.1.0"));
        Assert.Equal(UpdateLineState.Ready, Line(requested));
    }

    [Fact]
    public async Task A_check_asked_for_reads_checking_until_the_answer_even_across_the_beat()
    {
        var requested = DateTime.UtcNow;
        ServeRelease("""{"update":null}""");
        // A run with no check request is still expected to save a snapshot; it reads as Checking
        // because the request time is later than its report.
        await _run.LookAsync("machine-7");

        UpdateState.WriteCheckRequest(new CheckRequest("1.0.0", DateTime.UtcNow));
        await _run.LookAsync("machine-7");

        // The beat, "checking", then the answer.
        Assert.Equal([UpdateLineState.Checking, UpdateLineState.Checking, UpdateLineState.UpToDate], _updaterJson.Select(j => Line(requested, j)));
    }

    [Fact]
    public async Task The_first_check_waits_until_the_app_has_said_its_version()
    {
        ServeRelease("""{"update":null}""");
        await _run.LookAsync("machine-7");
        // With no app state written yet, no version query goes out at all.
        Assert.Empty(VersionServer.To("/api/v1/version"));

        AppRuns(AppWindow.Hidden);
        await _run.LookAsync("machine-7");

        Assert.Contains("\"version\":\"1.0.0\"", VersionServer.To("/api/v1/version").Single().Body);
    }

    [Fact]
    public async Task A_staged_release_waits_while_the_app_is_on_screen_and_asks_it_to_close_from_the_tray()
    {
        ServeRelease(Release());
        Directory.CreateDirectory(UpdatePaths.Updates);
        AppRuns(AppWindow.Shown);
        await _run.LookAsync("machine-7");

        // A shown window leaves the release staged as Ready without asking the app to close.
        Assert.Equal(UpdateLineState.Ready, Line(null));
        Assert.False(File.Exists(UpdatePaths.CloseRequest));

        AppRuns(AppWindow.Hidden);
        await _run.LookAsync("machine-7");

        // Once the window is hidden, the close request holds the staged version's text.
        Assert.Equal("1.1.0", File.ReadAllText(UpdatePaths.CloseRequest));
    }

    [Fact]
    public async Task An_updater_payload_leaves_the_apps_version_as_it_was()
    {
        ServeRelease(Release(kind: "updater"));
        // Starting from an installed 1.0.0, an updater-kind release is copied to Setup.WorkingCopy
        // rather than the temp folder, and the installed version does not move.
        var run = new Program(new Api(), _dir.Path, _ => true, new UpdaterSnapshot("installed", "", DateTime.UtcNow, InstalledVersion: "1.0.0"));

        await run.LookAsync("machine-7");

        Assert.Equal(_file, File.ReadAllBytes(Setup.WorkingCopy));
        Assert.Equal("1.0.0", run.Now.InstalledVersion);
    }

    [Fact]
    public async Task A_download_stopped_part_way_is_resumed_by_the_next_run()
    {
        var requested = DateTime.UtcNow;
        VersionServer.Answer(c =>
        {
            if (c.Request.Url!.AbsolutePath == "/api/v1/version") { VersionServer.Json(c, Release()); return; }
            // Only the first, full-range request gets data. Any request with a different range is
            // refused with 503, so the first run cannot get past 1000 bytes.
            if (c.Request.Headers["Range"] != "bytes=0-2999") { c.Response.StatusCode = 503; c.Response.Close(); return; }
            // A third of the file, then the line goes.
            c.Response.ContentLength64 = 3000;
            c.Response.OutputStream.Write(_file, 0, 1000);
            c.Response.OutputStream.Flush();
            Thread.Sleep(200);
            c.Response.Abort();
        });

        await _run.CheckAsync("1.0.0", "machine-7");

        Assert.Equal(1000, new FileInfo(_dir.File("BellaLor-1.1.0.msi")).Length);
        Assert.Equal(UpdateLineState.CouldNotDownload, Line(requested));

        ServeRelease(Release());
        await _run.CheckAsync("1.0.0", "machine-7");

        // Answer cleared the earlier requests, so the first download request of the second run
        // must start at byte 1000, after the kept part.
        Assert.Equal("bytes=1000-2999", VersionServer.To("/api/v1/version/download/BellaLor-1.1.0.msi").First().Range);
        Assert.Equal(_file, File.ReadAllBytes(_dir.File("BellaLor-1.1.0.msi")));
        Assert.Equal(UpdateLineState.Ready, Line(requested));
    }

    [Fact]
    public async Task A_file_whose_SHA256_does_not_match_is_not_staged()
    {
        var requested = DateTime.UtcNow;
        // A digest that differs from the file's must lead to the download being deleted and no
        // version staged.
        ServeRelease(Release(sha256: new string('0', 64)));

        await _run.CheckAsync("1.0.0", "machine-7");

        Assert.False(File.Exists(_dir.File("BellaLor-1.1.0.msi")));
        Assert.Equal("", _run.Now.StagedVersion);
        Assert.Equal(UpdateLineState.CouldNotDownload, Line(requested));
    }

    [Fact]
    public async Task The_outcome_is_reported_once_and_the_staged_file_let_go()
    {
        ServeRelease(Release());
        await _run.CheckAsync("1.0.0", "machine-7");
        var release = JsonSerializer.Deserialize<Api.Answer>(Release())!.Update!;

        // The report must go out once, with the versions on both sides, and the staged file must
        // then be removed.
        await _run.FinishAsync(release, "machine-7", installed: true, "msiexec 0", 0);

        var report = JsonDocument.Parse(VersionServer.To("/api/v1/version/outcome").Single().Body).RootElement;
        Assert.Equal("installed", report.GetProperty("outcome").GetString());
        Assert.Equal("1.0.0", report.GetProperty("fromVersion").GetString());
        Assert.Equal("1.1.0", report.GetProperty("toVersion").GetString());
        Assert.False(File.Exists(_dir.File("BellaLor-1.1.0.msi")));
        Assert.Equal("1.1.0", _run.Now.InstalledVersion);
    }

    [Fact]
    public async Task A_former_runs_crash_log_is_sent_once()
    {
        VersionServer.Answer(c => VersionServer.Json(c, "{}"));
        File.WriteAllText(_dir.File("crash.log"), "IOException: disk gone\n10:00 started\n");

        // The second call must send nothing, because the first deletes the log after sending. The
        // log's first line is the reason and the rest is the text.
        await Program.SendFormerCrashAsync(new Api(), _dir.File("crash.log"), "machine-7");
        await Program.SendFormerCrashAsync(new Api(), _dir.File("crash.log"), "machine-7");

        var crash = JsonDocument.Parse(VersionServer.To("/api/v1/crash").Single().Body).RootElement;
        Assert.Equal("IOException: disk gone", crash.GetProperty("reason").GetString());
        Assert.Equal("10:00 started\n", crash.GetProperty("text").GetString());
        Assert.False(File.Exists(_dir.File("crash.log")));
    }
}
