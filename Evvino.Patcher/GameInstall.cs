/*
 * Works out at start whether the running launcher is installed, should hand off to an installed
 * copy, or has no install yet. It decides by looking for game files in the channel folders and for
 * a JSON pointer file that names the game folder. For a folder the person picks, it chooses the
 * real target, checks that the folder can be written and has room, and estimates what a manifest
 * still needs. Prepare then copies the launcher and its listed files into the target and writes
 * pointers in both folders. Files are written under a .new name first and then moved into place.
 */
namespace Evvino.Patcher;

using System.Globalization;
using System.Text.Json;

/// <summary>Settles where the game and the launcher live. This is done before the window opens.</summary>
/// <remarks>
/// It covers four things: whether the copy that was started already runs from an install, where a chosen folder puts the game,
/// whether that folder can take the game, and copying the launcher and its files there. An installed launcher keeps a small pointer
/// file that names the game's folder.
/// </remarks>
public static class GameInstall
{
  /// <summary>The file in which a launcher writes down where the game is.</summary>
  public const String POINTER_FILE = "launcher-install.json";

  /// <summary>The launcher's file name.</summary>
  public const String LAUNCHER_EXE = "MelteNor.exe";

  /// <summary>The folder the game is put in when the chosen folder already holds unrelated files.</summary>
  public const String SUBFOLDER = "Evvino";

  /// <summary>The argument passed to a copy of the launcher that was started by another copy handing off to it.</summary>
  public const String HANDED_OFF_ARGUMENT = "--handed-off";

  /// <summary>A rough figure for what the game takes, for use before the manifest is known.</summary>
  public const Int64 SPACE_NEEDED = 4L * 1024 * 1024 * 1024;

  /// <summary>The name a file is written under before it is moved into place, so that no reader ever meets a half-written file.</summary>
  private const String NEW_SUFFIX = ".new";

  /// <summary>The file that is created and deleted again to find out whether a folder can be written to.</summary>
  private const String PROBE_FILE = ".evvino-write-check";

  /// <summary>A buffer of one byte for the probe. Nothing is written to it.</summary>
  private const Int32 PROBE_BUFFER = 1;

  /// <summary>How many times over a file that isn't there yet is counted: once for its downloaded pieces and once for the file built from them.</summary>
  private const Int32 COPIES_FOR_A_NEW_FILE = 2;

  /// <summary>One gigabyte, for showing sizes.</summary>
  private const Int64 GIGABYTE = 1_073_741_824;

  /// <summary>What to do with the copy of the launcher that has just been started from <paramref name="launcherFolder" />.</summary>
  /// <param name="launcherFolder">The folder the running launcher is in.</param>
  /// <param name="channels">The channel folders that hold the game.</param>
  /// <param name="handedOff">Whether another copy started this one. Such a copy is never handed off again.</param>
  public static StartPlan Decide( String launcherFolder, IEnumerable<String> channels, Boolean handedOff )
  {
    // Game files beside the launcher win over any pointer, so such a launcher counts as installed
    // whatever its pointer says.
    if ( HasGameFiles( launcherFolder, channels ) )
      return new StartPlan( StartKind.Installed, null );

    String? remembered = RememberedIn( launcherFolder );
    if ( remembered is not null )
    {
      // A pointer that names the launcher's own folder also means installed, even while its
      // channel folders are still empty.
      if ( SamePath( remembered, launcherFolder ) )
        return new StartPlan( StartKind.Installed, null );

      String installed = Path.Combine( remembered, LAUNCHER_EXE );
      // A copy started by another never starts a further one. A pointer to a folder with no
      // launcher in it falls through to NotInstalled.
      if ( !handedOff && File.Exists( installed ) )
        return new StartPlan( StartKind.HandOff, installed );
    }

    return new StartPlan( StartKind.NotInstalled, null );
  }

  /// <summary>Whether any of the channel folders under <paramref name="folder" /> has anything in it.</summary>
  public static Boolean HasGameFiles( String folder, IEnumerable<String> channels )
  {
    ArgumentNullException.ThrowIfNull( channels );
    // A channel folder that exists but is empty doesn't count, while any file or subfolder in it
    // does.
    return channels.Any( channel =>
    {
      String channelFolder = Path.Combine( folder, channel );
      return Directory.Exists( channelFolder ) && Directory.EnumerateFileSystemEntries( channelFolder ).Any();
    } );
  }

  /// <summary>The game folder that the pointer in <paramref name="folder" /> names, or <c>null</c> where there is no pointer or it names no full path.</summary>
  public static String? RememberedIn( String folder )
  {
    try
    {
      String pointer = Path.Combine( folder, POINTER_FILE );
      // A pointer that parses but has no folder, or only a relative one, is ignored the same as a
      // missing pointer.
      return File.Exists( pointer )
        ? JsonSerializer.Deserialize<Pointer>( File.ReadAllBytes( pointer ), JSON )?.Folder is { } installed && Path.IsPathFullyQualified( installed )
          ? installed
          : null
        : null;
    }
    // A pointer that can't be read is treated like one that isn't there.
    catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException or JsonException )
    {
      return null;
    }
  }

  /// <summary>The folder the game would go into for a chosen folder.</summary>
  /// <param name="chosen">What is in the box.</param>
  /// <returns>
  /// The chosen folder itself if it is the launcher's own folder, doesn't exist yet, is empty, or already holds the game, a launcher or
  /// a pointer. Any other folder gets a subfolder of its own. Where the choice isn't a full path, the result is <c>null</c>.
  /// </returns>
  public static String? TargetFor( String chosen, String launcherFolder, IEnumerable<String> channels )
  {
    // Null becomes empty and fails the next test, as a blank entry does, and surrounding spaces
    // are trimmed before the path is judged.
    String trimmed = chosen?.Trim() ?? String.Empty;
    if ( String.IsNullOrWhiteSpace( chosen ) || !Path.IsPathFullyQualified( trimmed ) )
      return null;

    String full;
    try
    {
      // GetFullPath folds away parts such as "..", so the comparisons below all work on one form
      // of the path.
      full = Path.GetFullPath( trimmed );
    }
    catch ( Exception e ) when ( e is ArgumentException or NotSupportedException or PathTooLongException )
    {
      return null;
    }

    // Example: an empty folder, or one that doesn't exist yet, is used as it is, while a folder
    // that holds other files gets a Evvino subfolder inside it.
    return SamePath( full, launcherFolder )
           || !Directory.Exists( full )
           || !Directory.EnumerateFileSystemEntries( full ).Any()
           || HasGameFiles( full, channels )
           || File.Exists( Path.Combine( full, LAUNCHER_EXE ) )
           || File.Exists( Path.Combine( full, POINTER_FILE ) )
             // Any other folder holds unrelated files, so the game is given a folder of its own inside it.
             ? full
             : Path.Combine( full, SUBFOLDER );
  }

  /// <summary>What is wrong with putting the game into a folder.</summary>
  /// <param name="target">The folder that is asked about.</param>
  /// <param name="spaceNeeded">How many bytes the game needs on that drive.</param>
  /// <returns>The problem, in words for the person; or <c>null</c> where there is none.</returns>
  public static String? ProblemWith( String target, Int64 spaceNeeded )
  {
    try
    {
      // The folder is created first so that a target that doesn't exist yet can be probed. It
      // stays behind even when a check below fails.
      Directory.CreateDirectory( target );

      // DeleteOnClose, so that the probe file never stays behind in the game's folder.
      using FileStream probe = new FileStream( Path.Combine( target, PROBE_FILE ),
                                               FileMode.Create,
                                               FileAccess.Write,
                                               FileShare.None,
                                               bufferSize: PROBE_BUFFER,
                                               FileOptions.DeleteOnClose );
      // Creating the file is enough to prove that the folder can be written to.
    }
    catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException )
    {
      return $"The launcher can't write to {target}. Pick a folder of your own, such as one in Documents or on another drive (Program Files needs administrator rights).";
    }

    // Where the free space can't be found out, no space problem is reported and the folder is
    // accepted.
    Int64? free = FreeSpace( target );
    // Example: 3 GB free against SPACE_NEEDED's 4 GB gives a message showing 3.0 GB free and about
    // 4.0 GB needed.
    return free is { } left && left < spaceNeeded
      ? $"Not enough space: that drive has {Size( left )} free, and Evvino needs about {Size( spaceNeeded )}."
      : null;
  }

  /// <summary>What is left on the drive that a folder is on.</summary>
  /// <param name="folder">Any path on the drive.</param>
  /// <returns>The bytes that the signed-in person can still use, or <c>null</c> where this can't be found out.</returns>
  public static Int64? FreeSpace( String folder )
  {
    try
    {
      // The full path is taken first, so a relative folder still yields a drive root.
      String? root = Path.GetPathRoot( Path.GetFullPath( folder ) );
      return root is { Length: > 0 }
               // AvailableFreeSpace rather than TotalFreeSpace, since it counts only what this user may still use, leaving out quotas.
               ? new DriveInfo( root ).AvailableFreeSpace
               : null;
    }
    catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException or ArgumentException )
    {
      return null;
    }
  }

  /// <summary>What installing <paramref name="manifest" /> into <paramref name="installFolder" /> would still take on the drive.</summary>
  /// <param name="installFolder">Where the game is installed.</param>
  /// <remarks>
  /// A file that isn't there yet is counted twice, once for its downloaded pieces and once for the file built from them. A file of the
  /// wrong size is counted once, and a file of the right size not at all. What has already been downloaded is taken off the total.
  /// </remarks>
  public static Int64 SpaceNeeded( PatchManifest manifest, String installFolder )
  {
    ArgumentNullException.ThrowIfNull( manifest );

    Int64 extra = 0;
    foreach ( PatchFile file in manifest.Files )
    {
      FileInfo onDisk = new FileInfo( PatchPaths.Under( installFolder, file.Path ) );

      // Example: a missing 100 MB file adds 200 MB, one that is 90 MB on disk adds 100 MB, and one
      // of exactly 100 MB adds nothing. Only sizes are compared, not contents.
      extra += !onDisk.Exists
                 ? COPIES_FOR_A_NEW_FILE * file.Size
               : onDisk.Length != file.Size
                 ? file.Size
                 : 0;
    }

    // Space that is already taken up by downloads isn't asked for a second time.
    DirectoryInfo downloads = new DirectoryInfo( Path.Combine( installFolder, PatchUpdater.WORK_FOLDER ) );
    // Only files directly inside .patch are counted, not those in its subfolders.
    Int64 staged = downloads.Exists
                     ? downloads.EnumerateFiles().Sum( static f => f.Length )
                     : 0;
    // Clamped at zero, so downloads larger than the estimate never give a negative need. Example:
    // 300 MB needed with 350 MB staged gives 0.
    return Math.Max( 0, extra - staged );
  }

  /// <summary>Copies the launcher and its files into <paramref name="target" /> and writes the pointers. Returns the launcher that should be started.</summary>
  /// <param name="runningLauncher">The launcher that is running now.</param>
  /// <param name="launcherFolder">The folder it runs from.</param>
  /// <param name="target">The chosen folder, which has already been checked to be writable.</param>
  public static String Prepare( String runningLauncher, String launcherFolder, String target )
  {
    Directory.CreateDirectory( target );

    if ( SamePath( target, launcherFolder ) )
    {
      // The launcher is already in the chosen folder, so only the pointer has to be brought up to date.
      Remember( launcherFolder, target );
      return runningLauncher;
    }

    String copyPath = Path.Combine( target, LAUNCHER_EXE );
    // A launcher already in the target is kept and not overwritten by the running copy.
    CopyIfMissing( runningLauncher, copyPath );

    foreach ( String carried in CARRIED_FILES )
    {
      String source = Path.Combine( launcherFolder, carried );
      // Carried files the launcher's folder lacks are skipped, and copies already in the target
      // are kept over the ones carried.
      if ( File.Exists( source ) )
      {
        CopyIfMissing( source, Path.Combine( target, carried ) );
      }
    }

    // The new copy names its own folder as the game's.
    Remember( target, target );

    // The downloaded copy is pointed at the new folder too, so that starting it again hands off to the new copy. If this fails, the
    // only cost is that the folder is asked for again.
    try
    {
      // Only this second pointer's failures are swallowed. A failure writing the target's own
      // pointer just above reaches the caller.
      Remember( launcherFolder, target );
    }
    catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException )
    {
    }

    return copyPath;
  }

  /// <summary>The launcher's own files that go with it into a new folder.</summary>
  public static readonly IReadOnlyList<String> CARRIED_FILES = new[]
  {
    "launcher.json",
    "launcher-choices.json",
    "launcher-login.dat"
  };

  /// <summary>A byte count as gigabytes, with one decimal, for showing to the person.</summary>
  public static String Size( Int64 bytes ) =>
    String.Format( CultureInfo.CurrentCulture, "{0:0.0} GB", bytes / (Double)GIGABYTE );

  /// <summary>Whether two paths name the same folder, ignoring case and any trailing separator.</summary>
  public static Boolean SamePath( String a, String b ) =>
    String.Equals( Path.TrimEndingDirectorySeparator( Path.GetFullPath( a ) ),
                   Path.TrimEndingDirectorySeparator( Path.GetFullPath( b ) ),
                   StringComparison.OrdinalIgnoreCase );

  /// <summary>
  /// Writes into folder a pointer that names installFolder. It goes to a .new file that is then
  /// moved over the old one, so the pointer is never half written under its real name.
  /// </summary>
  private static void Remember( String folder, String installFolder )
  {
    String pointer = Path.Combine( folder, POINTER_FILE );
    File.WriteAllBytes( pointer + NEW_SUFFIX, JsonSerializer.SerializeToUtf8Bytes( new Pointer( installFolder ), JSON ) );
    File.Move( pointer + NEW_SUFFIX, pointer, overwrite: true );
  }

  /// <summary>
  /// Copies to a .new name and then moves it into place, so a copy cut off midway never shows under
  /// the final name. A .new file left from before is overwritten.
  /// </summary>
  private static void CopyIfMissing( String from, String to )
  {
    if ( File.Exists( to ) )
      return;
    File.Copy( from, to + NEW_SUFFIX, overwrite: true );
    File.Move( to + NEW_SUFFIX, to );
  }

  /// <summary>The JSON settings for the pointer file.</summary>
  private static readonly JsonSerializerOptions JSON = new JsonSerializerOptions( JsonSerializerDefaults.Web );

  /// <summary>What the pointer file holds.</summary>
  private sealed record Pointer( String Folder );
}

/// <summary>What to do at start, and the launcher to hand off to where there is one.</summary>
public sealed record StartPlan( StartKind Kind, String? Launcher );
