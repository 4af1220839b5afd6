/*
 * Tests the mover step of the install rename: ParseMoveRequest reads its command-line flags, and
 * RunAsMover renames the old folder and executable. It then launches the program from its new
 * place with a fixed argument list.
 */
using LiteVpn.Services;
using Xunit;

namespace LiteVpn.Tests;

public sealed class RenameTests : IDisposable
{
    /// <summary>
    /// Fresh temp directory per test, removed recursively in Dispose.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("luch-rename-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task MoverRenamesExeAndFolderThenStartsTheProgramUnderTheNewName()
    {
        var oldDir = Directory.CreateDirectory(Path.Combine(_dir, "LiteVPN")).FullName;
        var oldExe = Path.Combine(oldDir, "LiteVPN.exe");
        // The "program" only writes down the arguments it was started with.
        File.WriteAllText(oldExe, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
        // On Unix the script needs the execute bit to be launched. Windows has no such mode.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(oldExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var request = Rename.ParseMoveRequest(["--move-install", "--wait-pid", "0", "--moved-exe", oldExe, "--relaunch-connect"]);
        Assert.NotNull(request);
        Rename.RunAsMover(request);

        var newDir = Path.Combine(_dir, "Luch");
        // The folder "LiteVPN" becomes a sibling "Luch" and the executable becomes "Luch.exe". The
        // old folder must be gone.
        Assert.True(File.Exists(Path.Combine(newDir, "Luch.exe")));
        Assert.False(Directory.Exists(oldDir));
        var args = Path.Combine(newDir, "args.txt");
        // The relaunched program runs on its own, so the test polls for its output up to 50 × 100
        // ms = 5 seconds.
        for (int i = 0; i < 50 && !File.Exists(args); i++) await Task.Delay(100);
        // --relaunch-connect is passed through after the --relaunch and --renamed flags the mover
        // adds itself.
        Assert.Equal("--relaunch --renamed --relaunch-connect", File.ReadAllText(args).Trim());
    }
}
