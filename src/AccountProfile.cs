/*
 * Keeps the signed-in account's profile as JSON under the user's local application data folder.
 * Read treats a missing, unreadable or malformed file as no profile and returns null.
 */
using System.IO;
using System.Text.Json;

namespace AutoZapret.App;

internal sealed record AccountProfile(
    string Username,
    string AvatarUrl,
    DateTimeOffset? SubscriptionExpiresAt,
    string? DisplayName = null,
    string? PublicId = null);

internal static class AccountProfileStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Talnovia",
        "account.json");

    public static AccountProfile? Read()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AccountProfile>(File.ReadAllText(FilePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Write(AccountProfile profile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(profile));
        // The full JSON goes to a sibling .tmp file first and is then moved over the target with
        // overwrite, so an interrupted write cannot leave a truncated profile behind.
        File.Move(tempPath, FilePath, true);
    }

    public static void Delete()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}
