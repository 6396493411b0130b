/*
 * Checks usernames and passwords by length and characters, and turns a typed or pasted invite code
 * into its canonical sixteen-character form. Each method stands alone and reads nothing but its
 * argument, so they can be called in any order.
 */
namespace Evvino.Patcher;

using System.Text;

/// <summary>The character and length rules for sign-in details, and for the codes that invites are made of.</summary>
/// <remarks>
/// They are kept apart from the window that asks for them and from the service that checks them. That way sign-in and registration
/// share one set of rules, and the rules can be tried without opening a window or making a request.
/// </remarks>
public static class AccountRules
{
  /// <summary>Shortest username.</summary>
  public const int USERNAME_MIN_LENGTH = 3;
  /// <summary>Longest username.</summary>
  public const int USERNAME_MAX_LENGTH = 16;
  /// <summary>Shortest password.</summary>
  public const int PASSWORD_MIN_LENGTH = 10;
  /// <summary>Longest password.</summary>
  public const Int32 PASSWORD_MAX_LENGTH = 128;

  /// <summary>The characters that codes are made of.</summary>
  /// <remarks>
  /// Digits and capital letters, less <c>0</c>, <c>1</c>, <c>I</c>, <c>L</c> and <c>O</c>, which are easily mistaken for one another.
  /// </remarks>
  public const String CODE_ALPHABET = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

  /// <summary>How long codes are.</summary>
  public const Int32 CODE_LENGTH = 16;
  /// <summary>The character that separates the codes' groups of four on the screen, and that is ignored on the way back in.</summary>
  private const Char CODE_GROUP_SEPARATOR = '-';

  /// <summary>The longest input that is worth reading a code out of, before the dashes and whitespace are taken out.</summary>
  public const Int32 CODE_MAX_INPUT_LENGTH = 2 * CODE_LENGTH;

  /// <summary>Whether a username is allowed.</summary>
  /// <param name="username">The username, as typed.</param>
  /// <returns>Whether it is from 3 to 16 ASCII letters and digits, and the first of them is a letter.</returns>
  public static Boolean IsValidUsername( String? username ) =>
    username is
    {
      // Length is checked first, so a null or empty name fails there and username[ 0 ] is never
      // read out of range. Example: "a12" passes, "1ab" fails on its first character, and "ab"
      // fails on length.
      Length: >= USERNAME_MIN_LENGTH and <= USERNAME_MAX_LENGTH
    } &&
    Char.IsAsciiLetter( username[ 0 ] ) &&
    username.All( Char.IsAsciiLetterOrDigit );

  /// <summary>Whether a password is of an allowed length.</summary>
  /// <param name="password">The password, as typed.</param>
  /// <returns>Whether it is from 10 to 128 characters.</returns>
  public static Boolean IsValidPassword( String? password ) =>
    password is
    {
      // Only the length is tested, so any characters, spaces included, are allowed. A 9-character
      // password fails and a 10-character one passes.
      Length: >= PASSWORD_MIN_LENGTH and <= PASSWORD_MAX_LENGTH
    };

  /// <summary>Reads a person's typing for the code they meant, and gives it back as the sixteen characters they were given.</summary>
  /// <param name="typed">What is in the box, or a pasted piece of the message that held it.</param>
  /// <returns>
  /// Upper case and without dashes or whitespace; or <c>null</c> when what is in the box isn't a whole code, so that the window can
  /// say so rather than send a code that can't be one.
  /// Dashes are taken out wherever they are, since a code copied with its breaks in it is still the same code.
  /// </returns>
  public static String? NormalizeCode( String? typed )
  {
    // Input longer than 32 characters is turned away before any work, even where most of it would
    // be dashes or spaces.
    if ( typed is null || typed.Length > CODE_MAX_INPUT_LENGTH )
      return null;

    StringBuilder sb = new StringBuilder( CODE_LENGTH );
    for ( Int32 i = 0; i < typed.Length; i++ )
    {
      Char letter = typed[ i ];
      // Dashes and whitespace are skipped wherever they stand, so a code typed in groups of four
      // reads the same as one typed without breaks.
      if ( letter is not CODE_GROUP_SEPARATOR && !Char.IsWhiteSpace( letter ) )
      {
        // Invariant, so that the result doesn't depend on the culture that the launcher runs under.
        Char upper = Char.ToUpperInvariant( letter );

        // A character outside the alphabet, or a seventeenth valid one, fails the whole input
        // rather than being dropped. Example: a lower-case 'o' becomes 'O', which isn't in the
        // alphabet, so the code is refused.
        if ( CODE_ALPHABET.Contains( upper, StringComparison.Ordinal ) && sb.Length != CODE_LENGTH )
          sb.Append( upper );
        else
          return null;
      }
    }

    // Fewer than sixteen valid characters, an empty or all-dash input included, also gives null.
    return sb.Length == CODE_LENGTH
      ? sb.ToString()
      : null;
  }
}
