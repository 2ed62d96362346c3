using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelroRo.Launcher.Core;
using VelroRo.Launcher.Core.Install;
using VelroRo.Launcher.Core.Store;
using VelroRo.Launcher.Services;

namespace VelroRo.Launcher.Tests;

/// <summary>A folder store and a sandboxed data folder in a temporary directory, for one test.</summary>
public sealed class TestStore : IDisposable
{
    public TestStore()
    {
        Directory.CreateDirectory(StoreDir);
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(Path.Combine(DataDir, "settings.json"), JsonSerializer.Serialize(new { storeUrl = StoreDir }));
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("velroro-test-").FullName;
    public string StoreDir => Path.Combine(Root, "store");
    public string DataDir => Path.Combine(Root, "data");
    public LauncherPaths Paths => new(DataDir, sandboxed: true);

    public LauncherHost Host() => new(Paths);

    /// <summary>
    /// A zip of the given entries in the store folder; returns its SHA-256. Each entry is a script,
    /// executable here, that leaves a file "NAME.ran" beside itself when it runs.
    /// </summary>
    public string Zip(string file, params string[] entries)
    {
        string path = Path.Combine(StoreDir, file);
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (string entry in entries)
            {
                ZipArchiveEntry created = zip.CreateEntry(entry);
                created.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using var writer = new StreamWriter(created.Open());
                writer.Write("#!/bin/sh\ntouch \"$0.ran\"\n");
            }
        }

        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    }

    /// <summary>A release of "hello" for this machine's RID; each version is its own zip holding hello.exe.</summary>
    public static StoreRelease Release(string version, string? sha256, int day, string? file = null) => new()
    {
        Version = version,
        PublishedAt = new DateTimeOffset(2026, 1, day, 0, 0, 0, TimeSpan.Zero),
        Assets = [new StoreAsset { Rid = InstallEngine.CurrentRid, File = file ?? $"hello-{version}.zip", Sha256 = sha256, Executable = "hello.exe" }],
    };

    /// <summary>
    /// Writes apps.json: the desktop app "hello" with these releases, prereleases on the nightly
    /// channel and the rest on stable, and the web app "notes".
    /// </summary>
    public StoreApp Publish(params StoreRelease[] releases)
    {
        var hello = new StoreApp
        {
            Name = "hello",
            DisplayName = "Hello",
            Channels =
            {
                ["stable"] = new StoreChannel { Releases = releases.Where(r => !r.Version.Contains('-')).ToList() },
                ["nightly"] = new StoreChannel { Releases = releases.Where(r => r.Version.Contains('-')).ToList() },
            },
        };
        var notes = new StoreApp { Name = "notes", DisplayName = "Notes", Kind = "web", Homepage = "https://notes.example/" };
        File.WriteAllText(Path.Combine(StoreDir, "apps.json"), JsonSerializer.Serialize(new[] { hello, notes }, StoreJson.Options));
        return hello;
    }

    /// <summary>Publishes hello 1.0.0 with its real hash.</summary>
    public StoreApp PublishHello() => Publish(Release("1.0.0", Zip("hello-1.0.0.zip", "hello.exe"), 1));

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

/// <summary>A loopback HTTP server on 127.0.0.1 that answers each request through a function.</summary>
public sealed class Loopback : IDisposable
{
    private readonly HttpListener _listener = new();

    public Loopback(Func<HttpListenerRequest, (int Status, string Body)> answer)
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                (int status, string body) = answer(context.Request);
                context.Response.StatusCode = status;
                byte[] bytes = body.StartsWith("@") ? File.ReadAllBytes(body[1..]) : Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public static int FreePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        int port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}

public static class Wait
{
    /// <summary>Polls until the condition holds, for 30 seconds at the most.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 300 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        Xunit.Assert.True(condition());
    }

    /// <summary>Tries again while the attempt throws, for 60 seconds at the most.</summary>
    public static async Task<T> Until<T>(Func<Task<T>> attempt)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                return await attempt();
            }
            catch (Exception) when (i < 300)
            {
                await Task.Delay(200);
            }
        }
    }
}
