/*
 * Carries the player-facing sentence for a refusal, plus two flags that tell whether the session
 * ended and whether the terms must be accepted.
 */
namespace Evvino.Patcher;

/// <summary>A refusal or failure from the login service, worded for the player.</summary>
public sealed class AccountException : Exception
{
    public AccountException(string message, bool sessionEnded, bool termsNeeded = false) : base(message)
    {
        SessionEnded = sessionEnded;
        TermsNeeded = termsNeeded;
    }

    /// <summary>
    /// Set only for a 401 answer.
    /// </summary>
    public bool SessionEnded { get; }

    /// <summary>
    /// Set only when the service answers with "terms_needed".
    /// </summary>
    public bool TermsNeeded { get; }
}
