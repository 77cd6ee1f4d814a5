using AutoZapret.App;
using AutoZapret.Stubs;
using Xunit;

namespace AutoZapret.Tests;

public sealed class UpdateTests : TestRuntime
{
    /// <summary>
    /// Keeps every reported percentage in order for the assertions below.
    /// </summary>
    private sealed class Recorder : IProgress<int>
    {
        public List<int> Values { get; } = [];
        public void Report(int value) => Values.Add(value);
    }

    [Fact]
    public async Task OnlyANewerVersionIsOffered()
    {
        using var updates = new UpdateService();
        Assert.Null(await updates.CheckAsync(default));

        Server.UpdateVersion = "4.6.0";
        var package = await updates.CheckAsync(default);

        Assert.Equal(new Version(4, 6, 0), package!.Version);
        Assert.Equal(Server.BaseAddress.Authority, package.DownloadUri.Authority);
    }

    [Fact]
    public async Task DownloadWritesTheInstallerAndReportsProgress()
    {
        Server.UpdateVersion = "4.5.20";
        using var updates = new UpdateService();
        var package = await updates.CheckAsync(default);
        var progress = new Recorder();

        string installer = await updates.DownloadAsync(package!, progress, default);

        Assert.Equal(TalnoviaServer.InstallerBytes("TalnoviaVPN-4.5.20.exe"), await File.ReadAllBytesAsync(installer));
        Assert.Equal("TalnoviaVPN-4.5.20.exe", Path.GetFileName(installer));
        Assert.Equal(100, progress.Values[^1]);
        Assert.True(progress.Values.Count > 2);
        // Order() returns a sorted copy, so equality means progress never decreased.
        Assert.Equal(progress.Values.Order(), progress.Values);
        // The base class restores only its snapshot files, so the installer is removed here.
        File.Delete(installer);
    }
}
