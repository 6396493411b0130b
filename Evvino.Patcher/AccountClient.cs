/*
 * Wraps the login service's HTTP API for the launcher, turning each call into a typed result or an
 * AccountException that carries a sentence for the player. Login posts the credentials and then
 * resumes the returned token, so every session is built from the service's own "current session"
 * answer. Requests that return data go through SendAsync, and requests that only need success or
 * failure go through PostAsync; both word refusals through RefusalAsync and read bodies through
 * ReadAsync. Account creation and password resets check their input locally first and raise the
 * same refusal sentences before any request is sent.
 */
using System.Collections.Frozen;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Evvino.Patcher;

/// <summary>
/// Talks to the login service.
///
/// Logging in hands back a session token, and the token is all that
/// travels afterwards: it is what the launcher sends when it asks who
/// is playing, and what it exchanges for a download token.
/// </summary>
public sealed class AccountClient
{
    /// <summary>
    /// Supplied by the caller and never disposed here, so the caller owns its lifetime.
    /// </summary>
    private readonly HttpClient client;
    private readonly Uri baseUri;
    private const string SESSIONS = "api/v1/sessions";
    private const string CURRENT_SESSION = "api/v1/sessions/current";
    private const string PATCH = "api/v1/patch/";
    private const string PATCH_TOKEN = "/token";
    private const string ACCOUNTS = "api/v1/accounts";
    private const string PASSWORD_RESETS = "api/v1/password-resets";
    private const string BEARER_SCHEME = "Bearer";
    /// <summary>
    /// Shown for any code without a wording of its own, and for bodies that can't be read.
    /// </summary>
    private const string NO_ANSWER = "The login server didn't answer properly. Try again in a moment.";

    /// <summary>Answers the login service may give, for the client to word as it likes.</summary>
    public const string INVALID_USERNAME = "invalid_username";
    public const string INVALID_PASSWORD = "invalid_password";
    public const string USERNAME_TAKEN = "username_taken";
    public const string RATE_LIMITED = "rate_limited";
    public const string DISABLED = "disabled";
    public const string INVALID_INVITE = "invalid_invite";
    public const string INVALID_RESET_CODE = "invalid_reset_code";
    public const string NETWORK_ERROR = "network_error";
    public const string TERMS_NOT_ACCEPTED = "terms_not_accepted";
    public const string TERMS_NEEDED = "terms_needed";
    /// <summary>
    /// Lowest role that counts as a builder; see LauncherSession.IsBuilder.
    /// </summary>
    public const int BUILDER_ROLE = 1;
    public static readonly Uri TERMS_PAGE = new("https://game.example/terms/");
    public static readonly Uri PRIVACY_PAGE = new("https://game.example/privacy/");

    /// <summary>
    /// One sentence per answer code the login service gives.
    ///
    /// A known code is shown with this wording; an unknown one falls
    /// back to the server's own message or a plain line rather than
    /// an error code.
    /// </summary>
    private static readonly FrozenDictionary<string, string> MESSAGES =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [INVALID_USERNAME] =
                "Account names are 3-16 " +
                "letters and digits, starting with a letter.",
            [INVALID_PASSWORD] =
                "Passwords are 10-128 characters.",
            [USERNAME_TAKEN] = "That username is taken.",
            [RATE_LIMITED] = "Too many attempts. Please wait and try again.",
            [DISABLED] = "Account creation is disabled.",
            [INVALID_INVITE] = "That invite code doesn't work. Check it, or ask staff for a new one.",
            [INVALID_RESET_CODE] = "Wrong account name or reset code. Check them, or ask staff for a new code.",
            [NETWORK_ERROR] = "Could not reach the login server.",
            [TERMS_NOT_ACCEPTED] = "Tick the box to agree to the Terms and the Privacy notice first.",
            [TERMS_NEEDED] = "Tick the box to agree to the Terms and the Privacy notice, then log in again."
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Web defaults use camelCase names and read them case-insensitively, so a JSON "sessionToken"
    /// binds to SessionToken and outgoing bodies use camelCase too.
    /// </summary>
    private static readonly JsonSerializerOptions JSON = new(JsonSerializerDefaults.Web);

    public AccountClient(HttpClient http, Uri login)
    {
        client = http;
        baseUri = login;
    }

    /// <summary>The patch channel's address on the login service.</summary>
    public Uri ChannelUri(string channel)
    {
        // EscapeDataString also escapes '/', so a name like
        // "stable/../admin" stays a single path segment and can't walk
        // back out of api/v1/patch.
        return new Uri(baseUri, PATCH + Uri.EscapeDataString(channel) + "/");
    }

    /// <summary>Logs in with an account. The token is for this session only.</summary>
    public Task<LauncherSession> LoginAsync(string username, string password, CancellationToken cancellationToken)
    {
        // The short overload always sends acceptTerms as false.
        return LoginAsync(username, password, acceptTerms: false, cancellationToken);
    }

    /// <summary>
    /// Logs in, carrying the player's answer to the current terms
    /// along with the credentials.
    /// </summary>
    public async Task<LauncherSession> LoginAsync(
        string username, string password, bool acceptTerms, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, SESSIONS))
        {
            // The player's answer to the terms rides on the request that
            // logs in.
            Content = JsonContent.Create(new
            {
                username,
                password,
                acceptTerms
            }, options: JSON)
        };

        // A refusal throws here, so the second request below is only made after a successful
        // login.
        var answer = await SendAsync<LoginAnswer>(request, cancellationToken).ConfigureAwait(false);
        // Only the token and expiry come from the login answer; the name and role come from a
        // second request made with that token, and a failure there fails the whole login.
        return await ResumeAsync(answer.SessionToken, answer.SessionExpiresAt, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the service who a remembered token belongs to.
    ///
    /// Throws AccountException when the service refuses the token or
    /// gives no usable answer.
    /// </summary>
    public async Task<LauncherSession> ResumeAsync(string token, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        using var current = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, CURRENT_SESSION));
        // The remembered token is sent as a bearer credential, which is how every authenticated
        // call here identifies the player.
        current.Headers.Authorization = new AuthenticationHeaderValue(BEARER_SCHEME, token);
        var answer = await SendAsync<CurrentAnswer>(current, cancellationToken).ConfigureAwait(false);
        // The expiry is passed through as given and isn't checked against the service.
        return new LauncherSession(token, expiresAt, answer.Username, answer.Role);
    }

    /// <summary>
    /// Ends this launcher's session with the login service.
    ///
    /// The status of the answer is not checked; only a failure to
    /// reach the server surfaces as an exception.
    /// </summary>
    public async Task LogoutAsync(LauncherSession session, CancellationToken cancellationToken)
    {
        // A null session throws before any request is built.
        ArgumentNullException.ThrowIfNull(session);

        using var request = new HttpRequestMessage(HttpMethod.Delete, new Uri(baseUri, SESSIONS));
        request.Headers.Authorization = new AuthenticationHeaderValue(BEARER_SCHEME, session.Token);
        // The response is only disposed; a network failure or cancellation still propagates.
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates an account. No session is returned: the account is
    /// logged in afterwards through LoginAsync like any other.
    /// </summary>
    public async Task CreateAccountAsync(
        string username, string password, string? inviteCode, bool acceptTerms, CancellationToken cancellationToken)
    {
        // A blank or whitespace-only invite counts as not provided and is sent as null.
        var provided = !string.IsNullOrWhiteSpace(inviteCode);
        // A null from NormalizeCode for a code that was provided means the code is unusable.
        var code = provided ? AccountRules.NormalizeCode(inviteCode!) : null;
        // Only the first failing check is reported, in this order: for example, a bad username
        // together with an unticked box gives INVALID_USERNAME.
        var refusal = !AccountRules.IsValidUsername(username) ? INVALID_USERNAME
            : !AccountRules.IsValidPassword(password) ? INVALID_PASSWORD
            : provided && code is null ? INVALID_INVITE
            : !acceptTerms ? TERMS_NOT_ACCEPTED
            : null;
        if (refusal is not null) throw Refused(refusal);

        // With Web defaults, null values are still written, so a missing invite goes out as
        // "inviteCode": null.
        await PostAsync(ACCOUNTS, new
        {
            username,
            password,
            inviteCode = code,
            acceptTerms
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces a password that has been forgotten, with the account
    /// name and the one-time reset code staff issued.
    /// </summary>
    public async Task ResetPasswordAsync(
        string username, string code, string newPassword, CancellationToken cancellationToken)
    {
        // The password is checked first, so a bad password hides any problem with the name or
        // code.
        if (!AccountRules.IsValidPassword(newPassword)) throw Refused(INVALID_PASSWORD);

        // An invalid username is reported with the same sentence as a bad code, so both failures
        // look the same to the player.
        var normalized = AccountRules.IsValidUsername(username) ? AccountRules.NormalizeCode(code) : null;
        if (normalized is null) throw Refused(INVALID_RESET_CODE);

        await PostAsync(PASSWORD_RESETS, new
        {
            username,
            code = normalized,
            newPassword
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The sentence a login server's answer should be shown as.
    ///
    /// An answer the client doesn't recognise is shown as the generic
    /// no-answer line rather than as its own name, which nobody is
    /// meant to read.
    /// </summary>
    public static string MessageFor(string code)
    {
        // Unknown codes fall back to NO_ANSWER, so a raw code is never returned.
        return MESSAGES.GetValueOrDefault(code, NO_ANSWER);
    }

    /// <summary>
    /// Exchanges the launcher's own session for a download token for
    /// a channel. The service decides whether the account may use it.
    /// </summary>
    public async Task<string> PatchTokenAsync(LauncherSession session, string channel, CancellationToken cancellationToken)
    {
        // The channel is escaped as in ChannelUri, but the path ends in "/token" and not in a
        // trailing slash.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, PATCH + Uri.EscapeDataString(channel) + PATCH_TOKEN));
        request.Headers.Authorization = new AuthenticationHeaderValue(BEARER_SCHEME, session.Token);

        var answer = await SendAsync<TokenAnswer>(request, cancellationToken).ConfigureAwait(false);
        return answer.Token;
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken) where T : class
    {
        // Network failures and cancellation are not caught here and reach the caller as they are.
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var (message, code) = await RefusalAsync(response, cancellationToken).ConfigureAwait(false);
            // Only a 401 marks the session as ended.
            throw new AccountException(message, response.StatusCode == HttpStatusCode.Unauthorized, code == TERMS_NEEDED);
        }

        // A success whose body isn't the expected JSON, or is JSON null, becomes NO_ANSWER and
        // does not end the session.
        return await ReadAsync<T>(response, cancellationToken).ConfigureAwait(false)
               ?? throw new AccountException(NO_ANSWER, false, false);
    }

    private async Task PostAsync(string route, object body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, route))
        {
            Content = JsonContent.Create(body, body.GetType(), options: JSON)
        };

        // Every path that reaches the final check has set this; a success returns before then.
        string? failure;
        try
        {
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body of a successful answer is ignored.
            if (response.IsSuccessStatusCode) return;

            // Only the sentence is kept, so exceptions from here never carry SessionEnded or
            // TermsNeeded.
            failure = (await RefusalAsync(response, cancellationToken).ConfigureAwait(false)).Message;
        }
        // Either can mean we never reached whoever would have answered:
        // no connection at all, or one that didn't answer in time.
        // Cancellation that we asked for is not a fault worth words.
        catch (HttpRequestException)
        {
            // A connection failure gets the network line and not the exception's own text.
            failure = MESSAGES[NETWORK_ERROR];
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller requested fails this filter and propagates unchanged,
            // while a timeout is worded as a network error.
            failure = MESSAGES[NETWORK_ERROR];
        }

        if (failure is not null) throw new AccountException(failure, false, false);
    }

    /// <summary>
    /// The sentence and code a refusal is reported with. A known code
    /// gets this client's wording; otherwise the server's own message
    /// or the fixed line is shown, never the raw code.
    /// </summary>
    private static async Task<(string Message, string? Code)> RefusalAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var answer = await ReadAsync<ErrorAnswer>(response, cancellationToken).ConfigureAwait(false);
        // A known code wins even on a 429, so a 429 carrying "rate_limited" and one carrying an
        // unrecognised code both end up with the rate-limit line, but by different branches.
        var message = answer?.Code is { } c && MESSAGES.TryGetValue(c, out var known) ? known
            // An unknown code: a 429 gets the rate-limit line, anything
            // else the server's own sentence, or the fixed line when it
            // brought none.
            : response.StatusCode == (HttpStatusCode)429 ? MESSAGES[RATE_LIMITED]
            : answer?.Message ?? NO_ANSWER;
        // The raw code is returned beside the sentence so SendAsync can detect "terms_needed".
        return (message, answer?.Code);
    }

    /// <summary>
    /// Used for local checks that fail before any request is made.
    /// </summary>
    private static AccountException Refused(string code) => new(MessageFor(code), false, false);

    /// <summary>
    /// A response whose body isn't the JSON this client asked for is
    /// read as no answer at all.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken) where T : class
    {
        try
        {
            // An empty or malformed body makes the JSON reader throw, which is turned into null
            // below.
            return await response.Content.ReadFromJsonAsync<T>(JSON, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each record binds camelCase JSON properties through the Web options.
    /// </summary>
    private sealed record LoginAnswer(string SessionToken, DateTimeOffset SessionExpiresAt);
    private sealed record CurrentAnswer(string Username, int Role);
    private sealed record TokenAnswer(string Token);
    /// <summary>
    /// Both fields may be missing, so a refusal without a body still produces a sentence.
    /// </summary>
    private sealed record ErrorAnswer(string? Code, string? Message);
}

/// <summary>
/// The player's session at the login service: its token, when it
/// expires, and the account's name and role.
/// </summary>
public sealed record LauncherSession(string Token, DateTimeOffset ExpiresAt, string Username, int Role)
{
    /// <summary>Name of the environment variable that carries the session token.</summary>
    public const string SESSION_ENV = "EVVINO_SESSION";

    /// <summary>Name of the environment variable that carries the session's expiry.</summary>
    public const string SESSION_EXPIRES_ENV = "EVVINO_SESSION_EXPIRES";

    /// <summary>Exit code with which the launcher asks to be started again.</summary>
    public const int RELAUNCH_EXIT_CODE = 75;

    /// <summary>
    /// Any role of 1 or above counts: role 0 is not a builder, while roles 1 and 2 are.
    /// </summary>
    public bool IsBuilder => Role >= AccountClient.BUILDER_ROLE;

}
