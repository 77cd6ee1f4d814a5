using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AutoZapret.Core;

/// <summary>
/// auto-zapret.config.json beside the executable, shared by the window's preferences and the
/// routing service; each owner changes only its own keys.
/// </summary>
internal static class AutoZapretConfig
{
    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "auto-zapret.config.json");

    /// <summary>
    /// A missing file reads as empty, so every key takes its default. A malformed one throws, so a
    /// later write cannot replace the keys it holds.
    /// </summary>
    public static JsonObject Read()
        => !File.Exists(FilePath)
            ? new JsonObject()
            : JsonNode.Parse(File.ReadAllText(FilePath, Encoding.UTF8))?.AsObject()
              ?? throw new InvalidDataException("Файл настроек пуст.");

    /// <summary>
    /// Read-modify-write: keys the change does not touch are kept. The text goes to a temp file
    /// that is then moved over the old one, UTF-8 without a BOM, as the window writes it.
    /// </summary>
    public static void Update(Action<JsonObject> change)
    {
        var config = Read();
        change(config);
        string temp = FilePath + ".tmp";
        File.WriteAllText(temp, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        File.Move(temp, FilePath, overwrite: true);
    }
}
