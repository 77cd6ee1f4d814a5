using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;

namespace AutoZapret.App;

internal sealed record UpdatePackage(Version Version, Uri DownloadUri);

/// <summary>
/// Asks the Talnovia server for a newer build, downloads its installer and starts it.
/// </summary>
internal sealed class UpdateService : IDisposable
{
    private readonly HttpClient _client = TalnoviaHttpFallback.CreateClient();

    /// <summary>
    /// Null when the offered version is not newer than this build's. A relative download address
    /// is taken against the server that answered.
    /// </summary>
    public async Task<UpdatePackage?> CheckAsync(CancellationToken cancellationToken)
    {
        var result = await TalnoviaHttpFallback.SendAsync(
            _client,
            "/api/desktop/update",
            uri => new HttpRequestMessage(HttpMethod.Get, uri),
            cancellationToken);
        using var response = result.Response;
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Сервер обновлений недоступен: HTTP {(int)response.StatusCode}.");
        var answer = await response.Content.ReadFromJsonAsync<UpdateAnswer>(cancellationToken);
        if (answer is null || !Version.TryParse(answer.Version, out var version) || !Uri.TryCreate(result.BaseAddress, answer.Url, out var downloadUri))
            throw new InvalidDataException("Сервер обновлений вернул неверный ответ.");
        var current = typeof(UpdateService).Assembly.GetName().Version!;
        return version > current ? new(version, downloadUri) : null;
    }

    /// <summary>
    /// Saves the installer to %TEMP%\Talnovia under the version's name; a partial download never
    /// takes that name. Progress is reported in whole percents, each once.
    /// </summary>
    public async Task<string> DownloadAsync(UpdatePackage package, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        using var response = await _client.GetAsync(package.DownloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Не удалось загрузить обновление: HTTP {(int)response.StatusCode}.");
        string folder = Path.Combine(Path.GetTempPath(), "Talnovia");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, $"TalnoviaVPN-{package.Version}.exe");
        long? length = response.Content.Headers.ContentLength;
        int reported = -1;
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var target = File.Create(path + ".part"))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                int percent = length > 0 ? (int)Math.Min(100, received * 100 / length.Value) : 0;
                if (percent > reported) progress?.Report(reported = percent);
            }
        }
        if (reported < 100) progress?.Report(100);
        File.Move(path + ".part", path, overwrite: true);
        return path;
    }

    /// <summary>
    /// Silent installs (auto-update) pass the installer's quiet switches; otherwise its own
    /// wizard shows.
    /// </summary>
    public static void StartInstaller(string installer, bool silent)
    {
        var startInfo = new ProcessStartInfo(installer) { UseShellExecute = true };
        if (silent) startInfo.Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
        Process.Start(startInfo);
    }

    public void Dispose() => _client.Dispose();

    private sealed record UpdateAnswer(string Version, string Url);
}
