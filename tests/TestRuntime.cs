using AutoZapret.App;
using AutoZapret.Stubs;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AutoZapret.Tests;

/// <summary>
/// The shipped runtime files beside the test binaries, put back after each test, and a stand-in
/// server on this machine that TALNOVIA_API_BASE points the services at.
/// </summary>
public abstract class TestRuntime : IDisposable
{
    private static readonly string[] Files = [VpnAuthorizationService.VpnConfigPath, VpnAuthorizationService.RoutingConfigPath, Path.Combine(AppContext.BaseDirectory, "auto-zapret.config.json")];
    private readonly byte[]?[] _snapshot = [.. Files.Select(path => File.Exists(path) ? File.ReadAllBytes(path) : null)];

    protected TestRuntime()
    {
        Server.Start();
        Environment.SetEnvironmentVariable("TALNOVIA_API_BASE", Server.BaseAddress.AbsoluteUri);
    }

    protected TalnoviaServer Server { get; } = new(0, "4.5.13");

    protected static string ConfigPath => Files[2];

    public void Dispose()
    {
        Server.Dispose();
        Environment.SetEnvironmentVariable("TALNOVIA_API_BASE", null);
        for (int index = 0; index < Files.Length; index++)
        {
            if (_snapshot[index] is { } bytes) File.WriteAllBytes(Files[index], bytes);
            else File.Delete(Files[index]);
        }
    }
}
