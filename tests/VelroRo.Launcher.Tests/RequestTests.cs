/*
 * Checks LauncherRequest parsing from command-line and link forms, its round trip through ToUrl,
 * and that two SingleInstance objects on one data folder split into a first that listens and a
 * second that forwards.
 */
using System.Diagnostics;
using VelroRo.Launcher.Core;
using Xunit;

namespace VelroRo.Launcher.Tests;

/// <summary>Deep links and one launcher per data folder.</summary>
public class RequestTests
{
    /// <summary>
    /// The rows show: the link action matched regardless of case, %20 decoded and a trailing slash
    /// ignored; --launch taking the next argument; --headless leaving no trace; no action meaning
    /// Open.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--headless", "velroro://INSTALL/My%20App?channel=nightly" }, LauncherAction.Install, "My App", "nightly", false)]
    [InlineData(new[] { "--launch", "hello", "--minimized" }, LauncherAction.Launch, "hello", null, true)]
    [InlineData(new[] { "--minimized", "velroro://uninstall/hello/" }, LauncherAction.Uninstall, "hello", null, true)]
    [InlineData(new[] { "--headless" }, LauncherAction.Open, null, null, false)]
    public void A_request_is_parsed_from_each_form_and_survives_ToUrl(string[] args, LauncherAction action, string? app,
                                                                      string? channel, bool minimized)
    {
        LauncherRequest request = LauncherRequest.Parse(args);

        Assert.Equal(new LauncherRequest { Action = action, App = app, Channel = channel, Minimized = minimized }, request);
        // Requests compare by value, and the URL must carry every field, Minimized included, to
        // parse back equal.
        Assert.Equal(request, LauncherRequest.Parse([request.ToUrl()]));
    }

    [Fact]
    public async Task A_second_instance_forwards_its_request_to_the_first()
    {
        using var store = new TestStore();
        using SingleInstance first = SingleInstance.Acquire(store.Paths);
        var received = new TaskCompletionSource<LauncherRequest>();
        // The first must listen before the second forwards, or the forward finds nobody.
        first.Listen(r => received.TrySetResult(r));
        using SingleInstance second = SingleInstance.Acquire(store.Paths);
        LauncherRequest request = LauncherRequest.Parse(["velroro://install/hello?channel=stable", "--minimized"]);

        Assert.True(first.IsFirst);
        Assert.False(second.IsFirst);
        Assert.True(await second.ForwardAsync(request, TimeSpan.FromSeconds(10)));
        Assert.Equal(request, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task A_forward_with_nobody_listening_gives_false_within_its_timeout()
    {
        using var store = new TestStore();
        using SingleInstance alone = SingleInstance.Acquire(store.Paths);
        var watch = Stopwatch.StartNew();

        Assert.False(await alone.ForwardAsync(LauncherRequest.Empty, TimeSpan.FromMilliseconds(500)));
        // The bound leaves slack above the 500 ms timeout for a slow machine.
        Assert.InRange(watch.Elapsed, TimeSpan.Zero, TimeSpan.FromSeconds(5));
    }
}
