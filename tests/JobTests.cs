/*
 * Runs the built Setup.exe, and the Uninstall.exe it installs, as separate processes through
 * Build.Run and checks their exit codes and what they leave on disk. Install is the shared step: a
 * silent /TEST install into "Dr Mario" under a given folder, with a fresh ROM from Build.Rom,
 * asserted to exit 0. Each test starts from its own Build.Folder, so the tests share no files. The
 * first test installs twice into one root, then once without /TEST.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class JobTests
{
    /// <summary>
    /// The build must already have written Setup.exe to bin/, or every test here fails to start it.
    /// </summary>
    static readonly string Setup = Path.Combine(Build.Bin, "Setup.exe");

    static string Install(string folder)
    {
        string root = Path.Combine(folder, "Dr Mario");
        // With the defaults, Build.Rom writes a 0x200-byte bare NCCH: offset 0, "NCCH" at 0x100,
        // TitleId at 0x118 and units 0 at 0x120.
        Assert.Equal(0, Build.Run(Setup, "/S", "/TEST", "/D=" + root, "/ROM=" + Build.Rom(folder)));
        return root;
    }

    [Fact]
    public void SilentTestInstallPlacesThePayloadAndReinstallKeepsEditedConfig()
    {
        string root = Install(Build.Folder());
        // The paths use backslashes, the form the manifest is compared against; only the existence
        // check converts them to the host separator.
        string[] files = { "DrMario.exe", "Uninstall.exe", Path.Combine("Documentation", "Installation-and-Setup.html"), @"Game\DrMario.3ds" };
        foreach (string file in files) Assert.True(File.Exists(Path.Combine(root, file.Replace('\\', Path.DirectorySeparatorChar))), file);
        // The manifest must list exactly these four paths, one per line, in the order OrderBy
        // gives.
        Assert.Equal(files.OrderBy(s => s), File.ReadAllLines(Path.Combine(root, "install-manifest.txt")));
        Assert.Equal(Program.ProductId, File.ReadAllText(Path.Combine(root, "product-id.txt")));
        Assert.True(File.Exists(Path.Combine(root, "test-install.marker")));
        string ini = Path.Combine(root, "Emu", "user", "config", "qt-config.ini");
        // Skip(1) leaves the first line of the file unchecked.
        Assert.Equal(new[] { "[UI]", @"Paths\language=en", @"Paths\language\default=false" }, File.ReadAllLines(ini).Skip(1));

        // The appended line stands in for a user's own edit that a reinstall has to keep.
        File.AppendAllText(ini, "Mine=1\n");
        // Passing the parent folder makes Install target the same root again.
        Install(Path.GetDirectoryName(root));
        Assert.Contains("Mine=1", File.ReadAllLines(ini));

        // A real install over it drops the marker; under Mono it then stops at Register's COM.
        Build.Run(Setup, "/S", "/D=" + root, "/ROM=" + Build.Rom(Path.GetDirectoryName(root)));
        // The exit code of this install is not asserted; only the marker's removal is.
        Assert.False(File.Exists(Path.Combine(root, "test-install.marker")));
    }

    [Fact]
    public void SilentUninstallRemovesTheManifestAndKeepsConfigAndSaves()
    {
        string root = Install(Build.Folder());
        Directory.CreateDirectory(Path.Combine(root, "saves"));
        File.WriteAllText(Path.Combine(root, "saves", "slot1.sav"), "save");
        // Exit 0 arrives before the removal ends, so the checks below have to wait.
        Assert.Equal(0, Build.Run(Path.Combine(root, "Uninstall.exe"), "/S"));
        // The work goes on in a temporary copy; Game\ is the last folder it empties.
        for (int i = 0; i < 600 && Directory.Exists(Path.Combine(root, "Game")); i++) Thread.Sleep(100);
        // The wait above gives up after 600 × 100 ms = 60 s, and this assertion then fails.
        Assert.Equal(new[] { "Emu", "saves" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName).OrderBy(s => s));
        Assert.True(File.Exists(Path.Combine(root, "Emu", "user", "config", "qt-config.ini")));
        Assert.True(File.Exists(Path.Combine(root, "saves", "slot1.sav")));
    }

    [Fact]
    public void SilentInstallWithABadRomExitsTwoAndLogsTheError()
    {
        string folder = Build.Folder(), log = Path.Combine(folder, "setup.log"), root = Path.Combine(folder, "Dr Mario");
        // With titleId 1, the ROM is a valid bare NCCH except for the ID at 0x118.
        Assert.Equal(2, Build.Run(Setup, "/S", "/D=" + root, "/ROM=" + Build.Rom(folder, titleId: 1), "/LOG=" + log));
        Assert.Contains("The title ID does not match", File.ReadAllText(log));
        // The rejected ROM must leave no install folder behind.
        Assert.False(Directory.Exists(root));
    }
}
