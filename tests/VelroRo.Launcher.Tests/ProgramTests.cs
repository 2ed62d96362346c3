/*
 * Runs the built launcher as a child dotnet process, with its data folder pointed at a TestStore
 * and optionally an automation port. It then checks what the program prints, what it answers over
 * HTTP and what it writes to its daily log. Processes that keep running are killed with their
 * whole tree in finally, so none outlive the test.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace VelroRo.Launcher.Tests;

/// <summary>The built program, started as its users start it.</summary>
public class ProgramTests
{
    private static Process Start(TestStore store, string? automationPort, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TorvoVia.dll"));
        foreach (string arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        // Keeps the program's settings, lock, apps and logs inside the test's sandbox folder.
        info.Environment["VELRORO_LAUNCHER_DATA"] = store.DataDir;
        info.Environment["VELRORO_UI_AUTOMATION"] = automationPort;
        return Process.Start(info)!;
    }

    [Fact]
    public void Health_prints_one_healthy_json_line_and_exits_0()
    {
        using var store = new TestStore();
        using Process run = Start(store, null, "--health");

        // Output is read to its end before waiting, so a full pipe cannot stall the child while
        // the test waits for it to exit.
        string output = run.StandardOutput.ReadToEnd();
        Assert.True(run.WaitForExit(60_000));

        using JsonDocument health = JsonDocument.Parse(output);
        Assert.Equal(("Healthy", AppInfo.Version, "TorvoVia"),
            (health.RootElement.GetProperty("status").GetString(), health.RootElement.GetProperty("version").GetString(),
             health.RootElement.GetProperty("product").GetString()));
        Assert.Equal(0, run.ExitCode);
        // A clean exit leaves no launcher.lock behind.
        Assert.False(File.Exists(Path.Combine(store.DataDir, "launcher.lock")));
    }

    [Fact]
    public async Task The_headless_program_answers_automation_and_takes_a_deep_link_forwarded_by_a_second_start()
    {
        using var store = new TestStore();
        store.PublishHello();
        string port = Loopback.FreePort().ToString();
        using Process first = Start(store, port, "--headless");
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            // Wait.Until retries while the automation server is not yet listening; the reply shows
            // the argument matched regardless of case.
            Assert.Equal("""{"selected":"hello"}""", await Wait.Until(() => http.GetStringAsync("select?arg=HELLO")));
            Assert.Equal("""{"group":"web"}""", await http.GetStringAsync("group?arg=web"));

            using Process second = Start(store, null, "velroro://install/hello");
            Assert.True(second.WaitForExit(60_000));
            Assert.Equal(0, second.ExitCode);
            await Wait.Until(() => File.Exists(Path.Combine(store.DataDir, "apps", "hello", "hello.exe")));
            await Wait.Until(() => ReadLog(store).Contains("install: hello 1.0.0 installed"));
        }
        finally
        {
            first.Kill(entireProcessTree: true);
            first.WaitForExit();
        }
    }

    [Fact]
    public async Task With_an_http_store_the_updater_checks_the_launchers_manifest()
    {
        using var store = new TestStore();
        using var server = new Loopback(r => r.Url!.AbsolutePath switch
        {
            "/api/apps" => (200, "[]"),
            "/dl/TorvoVia/stable/latest.json" => (200, """{"version":"9.0.0","assets":[]}"""),
            _ => (404, ""),
        });
        // With an HTTP store URL, the updater fetches the launcher's stable manifest from that
        // server and should log its 9.0.0.
        File.WriteAllText(store.Paths.SettingsFile, JsonSerializer.Serialize(new { storeUrl = server.Url, updateChannel = "Stable" }));
        using Process run = Start(store, null, "--headless");
        try
        {
            await Wait.Until(() => ReadLog(store).Contains("TorvoVia 9.0.0 is available on the Stable channel"));
        }
        finally
        {
            run.Kill(entireProcessTree: true);
            run.WaitForExit();
        }
    }

    /// <summary>Today's log file of the running program, or "" while there is none.</summary>
    private static string ReadLog(TestStore store)
    {
        string file = Path.Combine(store.DataDir, "logs", $"launcher-{DateTime.Now:yyyyMMdd}.log");
        if (!File.Exists(file))
        {
            return "";
        }

        // FileShare.ReadWrite lets the log be read while the running program holds it open for
        // writing.
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}
