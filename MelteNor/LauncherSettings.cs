/*
 * The launcher's files beside the exe, all of them carried by GameInstall.Prepare: launcher.json
 * (service address, channels, manifest key), launcher-choices.json (the chosen channel) and
 * launcher-login.dat (the remembered session).
 */
using System.Text.Json;

namespace MelteNor;

/// <summary>launcher.json. Without a key of its own the launcher checks manifests with its built-in one.</summary>
internal sealed record LauncherSettings(Uri LoginService, IReadOnlyList<string> Channels, string? ManifestPublicKey)
{
    public const string FILE = "launcher.json";
    public const string CHOICES_FILE = "launcher-choices.json";
    public const string LOGIN_FILE = "launcher-login.dat";

    public static readonly JsonSerializerOptions JSON = new(JsonSerializerDefaults.Web);

    public string Key => ManifestPublicKey ?? LauncherKeys.MANIFEST_PUBLIC_KEY;

    public static LauncherSettings Load(string folder) =>
        JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllBytes(Path.Combine(folder, FILE)), JSON)
        ?? throw new InvalidDataException($"{FILE} is empty.");

    /// <summary>Reads one of the small JSON files, or null when it is missing or unreadable.</summary>
    public static T? Read<T>(string folder, string file) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllBytes(Path.Combine(folder, file)), JSON); }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    public static void Write<T>(string folder, string file, T value) =>
        File.WriteAllBytes(Path.Combine(folder, file), JsonSerializer.SerializeToUtf8Bytes(value, JSON));
}

/// <summary>launcher-choices.json.</summary>
internal sealed record LauncherChoices(string Channel);

/// <summary>launcher-login.dat: the session token and its expiry, to resume on the next start.</summary>
internal sealed record RememberedLogin(string Token, DateTimeOffset ExpiresAt);
