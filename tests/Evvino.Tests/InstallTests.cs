/*
 * Checks GameInstall's choice of install folder and start mode, and AccountRules' input checks,
 * against real scratch folders. xUnit builds a new InstallTests for each test, so every test gets
 * its own Downloads folder holding a launcher exe and launcher.json, laid out as a freshly
 * downloaded launcher, and its root is deleted afterwards. The Folder helper builds more scratch
 * folders from relative file paths. AccountRulesTests needs no files and only feeds strings to the
 * three checks.
 */
using System.Text.Json;
using Evvino.Patcher;
using Xunit;

namespace Evvino.Tests;

/// <summary>Where the game goes, and which launcher copy runs it.</summary>
public sealed class InstallTests : IDisposable
{
    /// <summary>
    /// Channel folder names handed to Decide and TargetFor; a file inside one of them is what makes
    /// a folder count as holding the game.
    /// </summary>
    private static readonly string[] CHANNELS = ["live", "test"];
    private readonly string _root = Temp.Folder();
    private readonly string _downloads, _exe;

    public InstallTests()
    {
        _downloads = Path.Combine(_root, "Downloads");
        Directory.CreateDirectory(_downloads);
        // The exe holds the text "launcher" so Prepare's copy can be checked by content, and
        // launcher.json stands for the files that must travel with it.
        _exe = Path.Combine(_downloads, GameInstall.LAUNCHER_EXE);
        File.WriteAllText(_exe, "launcher");
        File.WriteAllText(Path.Combine(_downloads, "launcher.json"), "{}");
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Writes each relative path into a new scratch folder, creating its subfolders, with the path
    /// itself as the file's content; with no arguments the folder is left empty.
    /// </summary>
    private string Folder(params string[] files)
    {
        var folder = Temp.Folder();
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            File.WriteAllText(Path.Combine(folder, file), file);
        }
        return folder;
    }

    [Fact]
    public void Prepare_copies_the_launcher_and_its_files_and_the_copy_starts_as_installed()
    {
        // This subfolder does not exist yet, so Prepare has to create it before copying.
        var target = Path.Combine(_root, "Games", GameInstall.SUBFOLDER);
        var copy = GameInstall.Prepare(_exe, _downloads, target);

        Assert.Equal(Path.Combine(target, GameInstall.LAUNCHER_EXE), copy);
        Assert.Equal("launcher", File.ReadAllText(copy));
        Assert.True(File.Exists(Path.Combine(target, "launcher.json")));
        // launcher-login.dat is not created in the target by the copy.
        Assert.False(File.Exists(Path.Combine(target, "launcher-login.dat")));
        // With handedOff true the installed copy asks how it should start itself: Installed, with
        // no exe to hand off to.
        Assert.Equal(new StartPlan(StartKind.Installed, null), GameInstall.Decide(target, CHANNELS, handedOff: true));
        // The downloaded copy now hands off to the installed one, and a handed-off copy never does.
        Assert.Equal(new StartPlan(StartKind.HandOff, copy), GameInstall.Decide(_downloads, CHANNELS, handedOff: false));
        Assert.Equal(StartKind.NotInstalled, GameInstall.Decide(_downloads, CHANNELS, handedOff: true).Kind);

        // Choosing the launcher's own folder only points it at itself.
        Assert.Equal(_exe, GameInstall.Prepare(_exe, _downloads, _downloads));
        // The pointer now names Downloads itself, so Decide gives Installed even though no channel
        // folder holds a file.
        Assert.Equal(StartKind.Installed, GameInstall.Decide(_downloads, CHANNELS, false).Kind);
    }

    [Fact]
    public void Decide_reads_game_files_and_the_pointer()
    {
        // Downloads with no pointer and no game files is NotInstalled, and an empty channel folder
        // does not change that.
        Assert.Equal(StartKind.NotInstalled, GameInstall.Decide(_downloads, CHANNELS, false).Kind);
        Directory.CreateDirectory(Path.Combine(_downloads, "live"));
        Assert.Equal(StartKind.NotInstalled, GameInstall.Decide(_downloads, CHANNELS, false).Kind);

        // A pointer to a folder with no launcher in it, or to a relative one, or one that isn't JSON.
        var empty = Folder();
        File.WriteAllText(Path.Combine(_downloads, GameInstall.POINTER_FILE), JsonSerializer.Serialize(new { folder = empty }));
        // The pointer holds a full path, but no launcher exe sits there, so nothing counts as
        // installed.
        Assert.Equal(StartKind.NotInstalled, GameInstall.Decide(_downloads, CHANNELS, false).Kind);
        File.WriteAllText(Path.Combine(_downloads, GameInstall.POINTER_FILE), "{\"folder\":\"Games\"}");
        // A relative folder in the pointer, and text that isn't JSON, both give null rather than
        // an exception.
        Assert.Null(GameInstall.RememberedIn(_downloads));
        File.WriteAllText(Path.Combine(_downloads, GameInstall.POINTER_FILE), "not json");
        Assert.Null(GameInstall.RememberedIn(_downloads));

        // One file in a channel folder, even an empty one, is enough to count as installed.
        File.WriteAllText(Path.Combine(_downloads, "live", "world.txt"), "");
        Assert.Equal(StartKind.Installed, GameInstall.Decide(_downloads, CHANNELS, false).Kind);
    }

    [Fact]
    public void TargetFor_gives_a_folder_of_other_files_a_subfolder()
    {
        var unrelated = Folder("photo.jpg");
        // Spaces around the path are trimmed, and a folder of unrelated files gets SUBFOLDER
        // appended; Downloads itself is kept as given.
        Assert.Equal(Path.Combine(unrelated, GameInstall.SUBFOLDER), GameInstall.TargetFor(" " + unrelated + " ", _downloads, CHANNELS));
        Assert.Equal(_downloads, GameInstall.TargetFor(_downloads, _downloads, CHANNELS));

        foreach (var kept in new[] { Folder(), Folder("test/world.txt"), Folder(GameInstall.LAUNCHER_EXE), Folder(GameInstall.POINTER_FILE) })
            Assert.Equal(kept, GameInstall.TargetFor(kept, _downloads, CHANNELS));
        var missing = Path.Combine(_root, "not", "yet");
        // A folder that does not exist yet is accepted with its ".." resolved: "not/../not/yet"
        // comes back as "not/yet" under the root.
        Assert.Equal(missing, GameInstall.TargetFor(Path.Combine(_root, "not", "..", "not", "yet"), _downloads, CHANNELS));

        // Relative or blank input gives null instead of a folder.
        Assert.Null(GameInstall.TargetFor("Games", _downloads, CHANNELS));
        Assert.Null(GameInstall.TargetFor("  ", _downloads, CHANNELS));
    }

    [Fact]
    public void ProblemWith_names_an_unwritable_folder_and_a_full_drive()
    {
        var target = Path.Combine(_root, "Games");
        // A writable folder needing 1 byte has no problem, and the check leaves the folder
        // existing and empty; EnumerateFileSystemEntries would throw if it were missing.
        Assert.Null(GameInstall.ProblemWith(target, 1));
        Assert.Empty(Directory.EnumerateFileSystemEntries(target));

        var free = GameInstall.FreeSpace(target)!.Value;
        // Asking for SPACE_NEEDED more than the drive has free must be reported as a shortage.
        Assert.StartsWith("Not enough space", GameInstall.ProblemWith(target, free + GameInstall.SPACE_NEEDED));

        // A file where the folder should be can't be written into.
        Assert.StartsWith("The launcher can't write", GameInstall.ProblemWith(_exe, 1));
    }

    [Fact]
    public void SpaceNeeded_counts_new_files_twice_and_takes_off_what_is_downloaded()
    {
        // Manifest entries with only a path and a size set, since only sizes matter here.
        PatchFile Listed(string path, long size) => new(path, size, "", []);
        var manifest = new PatchManifest(1, "1", 1, "live", DateTimeOffset.UtcNow, "a", [Listed("new.bin", 100), Listed("short.bin", 50), Listed("same.bin", 5)]);
        var folder = Folder();
        File.WriteAllBytes(Path.Combine(folder, "short.bin"), new byte[10]);
        File.WriteAllBytes(Path.Combine(folder, "same.bin"), new byte[5]);
        // new.bin is absent, short.bin has 10 of its 50 bytes and same.bin is full size; 250 is
        // expected, with the absent new.bin counted twice as the test name says.
        Assert.Equal(250, GameInstall.SpaceNeeded(manifest, folder));

        Directory.CreateDirectory(Path.Combine(folder, PatchUpdater.WORK_FOLDER));
        File.WriteAllBytes(Path.Combine(folder, PatchUpdater.WORK_FOLDER, "piece"), new byte[300]);
        // 300 bytes already in the work folder exceed the 250, and the result stops at 0 instead
        // of going negative.
        Assert.Equal(0, GameInstall.SpaceNeeded(manifest, folder));
    }
}

/// <summary>
/// Feeds boundary strings to AccountRules; each check answers null input with false or null rather
/// than throwing.
/// </summary>
public sealed class AccountRulesTests
{
    [Fact]
    public void Names_are_letters_and_digits_starting_with_a_letter()
    {
        // Names are 3 to 16 characters: 2 and 17 fail, as do a leading digit, a space and a letter
        // like å.
        Assert.True(AccountRules.IsValidUsername("abc"));
        Assert.True(AccountRules.IsValidUsername("Player1234567890"));
        Assert.False(AccountRules.IsValidUsername("ab"));
        Assert.False(AccountRules.IsValidUsername("Player12345678901"));
        Assert.False(AccountRules.IsValidUsername("1player"));
        Assert.False(AccountRules.IsValidUsername("play er"));
        Assert.False(AccountRules.IsValidUsername("plåyer"));
        Assert.False(AccountRules.IsValidUsername(null));
    }

    [Fact]
    public void Passwords_are_10_to_128_characters()
    {
        // Only length is checked here, at both ends: 10 and 128 pass, 9 and 129 fail.
        Assert.True(AccountRules.IsValidPassword(new string('x', 10)));
        Assert.True(AccountRules.IsValidPassword(new string('x', 128)));
        Assert.False(AccountRules.IsValidPassword(new string('x', 9)));
        Assert.False(AccountRules.IsValidPassword(new string('x', 129)));
        Assert.False(AccountRules.IsValidPassword(null));
    }

    [Fact]
    public void Codes_are_read_without_separators_or_case()
    {
        // Spaces and hyphens are dropped and letters uppercased, and exactly 16 characters must be
        // left; 15 or 17 fail, as does a code with a 0, and 33 hyphens leave nothing valid.
        Assert.Equal("WXYZ23456789ABCD", AccountRules.NormalizeCode(" wxyz-2345 6789-abcd "));
        Assert.Null(AccountRules.NormalizeCode("WXYZ-2345-6789-ABC"));
        Assert.Null(AccountRules.NormalizeCode("WXYZ-2345-6789-ABCDE"));
        Assert.Null(AccountRules.NormalizeCode("WXYZ-2345-6789-ABC0"));
        Assert.Null(AccountRules.NormalizeCode(new string('-', 33)));
        Assert.Null(AccountRules.NormalizeCode(null));
    }
}
