/*
 * Stand-in for the login service and the patch server, which can't be had here: a small HttpListener
 * program serving what AccountClient and HttpPatchSource call. Accounts, invite codes, reset codes and
 * channels come from stub.json; accounts made while it runs are kept in memory. At start it publishes
 * each channel's folder with PatchBuilder and ManifestSigner under a key pair of its own (kept in
 * published/), and writes launcher.json, with that public key, into the launcher folder it is given.
 *
 *   mono StubServer.exe <folder of MelteNor.exe> [prefix]
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evvino.Patcher;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Evvino.StubServer;

internal sealed record Account(string Username, string Password, int Role, bool TermsAccepted)
{
    public string Password { get; set; } = Password;
    public bool TermsAccepted { get; set; } = TermsAccepted;
}

internal sealed record Channel(string Name, string Folder, string Launch, bool BuilderOnly);

internal sealed record StubData(string Prefix, List<Account> Accounts, List<string> InviteCodes, Dictionary<string, string> ResetCodes, List<Channel> Channels);

internal sealed record Refusal(int Status, string Code, string Message);

internal static class Program
{
    private static readonly JsonSerializerOptions JSON = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan SESSION_LENGTH = TimeSpan.FromDays(7);
    private const string PATCH = "api/v1/patch/";

    private static StubData _data = null!;
    private static string _published = null!, _here = null!;
    private static readonly Dictionary<string, (Account Account, DateTimeOffset Expires)> SESSIONS = new();
    private static readonly Dictionary<string, string> PATCH_TOKENS = new();

    private static void Main(string[] args)
    {
        _here = AppDomain.CurrentDomain.BaseDirectory;
        _data = JsonSerializer.Deserialize<StubData>(File.ReadAllBytes(Path.Combine(_here, "stub.json")), JSON)!;
        var prefix = args.Length > 1 ? args[1] : _data.Prefix;
        var launcherFolder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        _published = Path.Combine(_here, "published");

        var (privatePem, publicPem) = KeyPair(Path.Combine(_published, "stub-key.pem"), Path.Combine(_published, "stub-key.pub.pem"));
        foreach (var channel in _data.Channels)
            Publish(channel, channel.Name == SelfUpdate.CHANNEL ? Path.Combine(launcherFolder, GameInstall.LAUNCHER_EXE) : null, privatePem);

        var games = _data.Channels.Where(c => c.Name != SelfUpdate.CHANNEL).Select(c => c.Name);
        File.WriteAllText(Path.Combine(launcherFolder, "launcher.json"),
            JsonSerializer.Serialize(new { loginService = prefix, channels = games, manifestPublicKey = publicPem }, JSON));

        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine($"Stub login service and patch server on {prefix}; launcher.json written to {launcherFolder}");
        while (true)
        {
            var context = listener.GetContext();
            try { Answer(context); }
            catch (Exception e) { Console.Error.WriteLine(e); }
            finally { context.Response.Close(); }
        }
    }

    /// <summary>The signing pair kept from an earlier run, or a new P-256 pair written out.</summary>
    private static (string Private, string Public) KeyPair(string privateFile, string publicFile)
    {
        if (File.Exists(privateFile) && File.Exists(publicFile)) return (File.ReadAllText(privateFile), File.ReadAllText(publicFile));

        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        Directory.CreateDirectory(Path.GetDirectoryName(privateFile)!);
        File.WriteAllText(privateFile, Pem(pair.Private));
        File.WriteAllText(publicFile, Pem(pair.Public));
        return (Pem(pair.Private), Pem(pair.Public));
    }

    private static string Pem(AsymmetricKeyParameter key)
    {
        using var text = new StringWriter();
        var writer = new PemWriter(text);
        writer.WriteObject(key);
        writer.Writer.Flush();
        return text.ToString();
    }

    /// <summary>Chunks the channel's folder into published/{channel}, signs the list and names it in latest.txt.</summary>
    private static void Publish(Channel channel, string? launcher, string privatePem)
    {
        var output = Path.Combine(_published, channel.Name);
        var template = new PatchManifest(PatchManifest.CURRENT_FORMAT, "0", 1, channel.Name, DateTimeOffset.UtcNow, channel.Launch, []);
        var built = PatchBuilder.Build(Path.Combine(_here, channel.Folder), launcher, template, new HashSet<string>(), output);
        // The version follows the content, so a changed folder is a new build.
        var version = ChunkStore.HashOf(JsonSerializer.SerializeToUtf8Bytes(new { built.Files, built.Launcher }, JSON)).Substring(0, 12);
        var json = (built with { Version = version }).ToJson();

        Directory.CreateDirectory(Path.Combine(output, "manifests"));
        File.WriteAllBytes(Path.Combine(output, PatchUpdater.MANIFESTS + version + ".json"), json);
        File.WriteAllBytes(Path.Combine(output, PatchUpdater.MANIFESTS + version + ".json" + PatchUpdater.SIGNATURE), ManifestSigner.Sign(json, privatePem));
        File.WriteAllText(Path.Combine(output, PatchUpdater.LATEST), version);
        Console.WriteLine($"Published {channel.Name} {version}");
    }

    private static void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var route = request.Url.AbsolutePath.TrimStart('/');
        var method = request.HttpMethod;
        Console.WriteLine($"{method} {route}");

        object? answer = (method, route) switch
        {
            ("POST", "api/v1/accounts") => CreateAccount(Body(request)),
            ("POST", "api/v1/sessions") => Login(Body(request)),
            ("GET", "api/v1/sessions/current") => Current(request),
            ("DELETE", "api/v1/sessions") => Logout(request),
            ("POST", "api/v1/password-resets") => ResetPassword(Body(request)),
            ("POST", _) when route.StartsWith(PATCH) && route.EndsWith("/token") => PatchToken(request, route.Substring(PATCH.Length, route.Length - PATCH.Length - "/token".Length)),
            ("GET", _) when route.StartsWith(PATCH) => PatchFile(context, route.Substring(PATCH.Length)),
            _ => new Refusal(404, "not_found", "No such call."),
        };

        if (answer is byte[] raw)
        {
            context.Response.ContentType = "application/octet-stream";
            context.Response.OutputStream.Write(raw, 0, raw.Length);
            return;
        }
        if (answer is Refusal refusal)
        {
            context.Response.StatusCode = refusal.Status;
            answer = new { code = refusal.Code, message = refusal.Message };
        }
        var body = JsonSerializer.SerializeToUtf8Bytes(answer ?? new { }, JSON);
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body, 0, body.Length);
    }

    private static JsonElement Body(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return JsonDocument.Parse(reader.ReadToEnd()).RootElement;
    }

    private static string? Text(JsonElement body, string name) =>
        body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static bool Flag(JsonElement body, string name) =>
        body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static Account? Named(string? username) =>
        _data.Accounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    private static object? CreateAccount(JsonElement body)
    {
        var username = Text(body, "username");
        var password = Text(body, "password");
        if (!AccountRules.IsValidUsername(username)) return new Refusal(400, AccountClient.INVALID_USERNAME, "Bad name.");
        if (!AccountRules.IsValidPassword(password)) return new Refusal(400, AccountClient.INVALID_PASSWORD, "Bad password.");
        if (Named(username) is not null) return new Refusal(409, AccountClient.USERNAME_TAKEN, "Taken.");
        if (!_data.InviteCodes.Select(AccountRules.NormalizeCode).Contains(AccountRules.NormalizeCode(Text(body, "inviteCode")) ?? "-"))
            return new Refusal(400, AccountClient.INVALID_INVITE, "Bad invite.");
        if (!Flag(body, "acceptTerms")) return new Refusal(400, AccountClient.TERMS_NOT_ACCEPTED, "Terms not accepted.");

        _data.Accounts.Add(new Account(username!, password!, 0, true));
        return null;
    }

    private static object Login(JsonElement body)
    {
        var account = Named(Text(body, "username"));
        if (account is null || account.Password != Text(body, "password"))
            return new Refusal(401, "invalid_credentials", "Wrong account name or password.");
        if (!account.TermsAccepted && !Flag(body, "acceptTerms"))
            return new Refusal(403, AccountClient.TERMS_NEEDED, "The terms have changed.");

        account.TermsAccepted = true;
        var token = NewToken();
        var expires = DateTimeOffset.UtcNow + SESSION_LENGTH;
        SESSIONS[token] = (account, expires);
        return new { sessionToken = token, sessionExpiresAt = expires };
    }

    private static Account? Bearer(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"] ?? string.Empty;
        return header.StartsWith("Bearer ") && SESSIONS.TryGetValue(header.Substring(7), out var session) && session.Expires > DateTimeOffset.UtcNow
            ? session.Account
            : null;
    }

    private static readonly Refusal ENDED = new(401, "session_ended", "Your session has ended. Log in again.");

    private static object Current(HttpListenerRequest request) =>
        Bearer(request) is { } account ? new { username = account.Username, role = account.Role } : ENDED;

    private static object? Logout(HttpListenerRequest request)
    {
        SESSIONS.Remove((request.Headers["Authorization"] ?? string.Empty).Replace("Bearer ", string.Empty));
        return null;
    }

    private static object? ResetPassword(JsonElement body)
    {
        var account = Named(Text(body, "username"));
        var password = Text(body, "newPassword");
        if (account is null || !_data.ResetCodes.TryGetValue(account.Username, out var code)
            || AccountRules.NormalizeCode(code) != AccountRules.NormalizeCode(Text(body, "code")))
            return new Refusal(400, AccountClient.INVALID_RESET_CODE, "Bad reset code.");
        if (!AccountRules.IsValidPassword(password)) return new Refusal(400, AccountClient.INVALID_PASSWORD, "Bad password.");

        // A reset code works once.
        _data.ResetCodes.Remove(account.Username);
        account.Password = password!;
        return null;
    }

    private static object PatchToken(HttpListenerRequest request, string channelName)
    {
        if (Bearer(request) is not { } account) return ENDED;
        var channel = _data.Channels.FirstOrDefault(c => c.Name == Uri.UnescapeDataString(channelName));
        if (channel is null) return new Refusal(404, "unknown_channel", "There is no such channel.");
        if (channel.BuilderOnly && account.Role < AccountClient.BUILDER_ROLE)
            return new Refusal(403, "builders_only", "That channel is for builders only.");

        var token = NewToken();
        PATCH_TOKENS[token] = channel.Name;
        return new { token };
    }

    /// <summary>A published object, or a file of the channel's folder such as the news; only the launcher channel is public.</summary>
    private static object PatchFile(HttpListenerContext context, string rest)
    {
        var slash = rest.IndexOf('/');
        var channel = _data.Channels.FirstOrDefault(c => slash > 0 && c.Name == Uri.UnescapeDataString(rest.Substring(0, slash)));
        var path = slash > 0 ? rest.Substring(slash + 1) : string.Empty;
        if (channel is null || !PatchPaths.IsSafe(path)) return new Refusal(404, "not_found", "No such file.");

        var header = context.Request.Headers["Authorization"] ?? string.Empty;
        var allowed = channel.Name == SelfUpdate.CHANNEL
            || header.StartsWith("Bearer ") && PATCH_TOKENS.TryGetValue(header.Substring(7), out var granted) && granted == channel.Name;
        if (!allowed) return new Refusal(401, "no_token", "A download token is needed.");

        var file = new[] { PatchPaths.Under(Path.Combine(_published, channel.Name), path), PatchPaths.Under(Path.Combine(_here, channel.Folder), path) }
            .FirstOrDefault(File.Exists);
        return file is null ? new Refusal(404, "not_found", "No such file.") : File.ReadAllBytes(file);
    }
}
