/*
 * Checks the install and uninstall rules, partly by calling Program's static methods directly and
 * partly by running Setup.exe and Uninstall.exe on hand-made inputs. Build.Rom shapes ROM byte
 * layouts, Installed fakes a finished install folder, and Register and Registered write and probe
 * keys under the current user's registry hive. Those keys live outside any test folder, so the two
 * registry tests touch state the whole machine user shares.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class RuleTests
{
    [Fact]
    public void ValidateRomAcceptsTheTitleInAnNcsdPartitionOrABareNcch()
    {
        string folder = Build.Folder();
        // Units 4 puts the partition at 4 × 0x200 = 0x800, and 0x800 + 0x120 = 0x920 fits in
        // 0xA00, so "NCCH" lands at 0x900 and the title at 0x918 under an "NCSD" header.
        Program.ValidateRom(Build.Rom(folder, 0xA00, "NCSD", 4));
        Program.ValidateRom(Build.Rom(folder));
    }

    [Fact]
    public void ValidateRomRejectsOtherTitlesContainersAndSizes()
    {
        string folder = Build.Folder();
        // Each ROM breaks one thing. The title ID is wrong. "ABCD" overwrites the "NCCH" at 0x100.
        // With 0x800 bytes, 0x920 does not fit, so no partition is written. A size of 0x1FF still
        // gets every field and is only one byte short of 0x200.
        foreach (string rom in new[] {
            Build.Rom(folder, titleId: 0x0400000013BC00UL),
            Build.Rom(folder, magic: "ABCD"),
            Build.Rom(folder, 0x800, "NCSD", 4),
            Build.Rom(folder, 0x1FF) })
            Assert.Throws<InvalidDataException>(() => Program.ValidateRom(rom));
    }

    [Fact]
    public void SafePathKeepsEveryPackagePathInsideTheRoot()
    {
        // The root goes in with a trailing separator; the expected path is built from whatever
        // CanonicalRoot returns.
        string root = Program.CanonicalRoot(Build.Folder() + Path.DirectorySeparatorChar);
        Assert.Equal(Path.Combine(root, "Emu", "qt-config.ini"), Program.SafePath(root, "Emu/qt-config.ini"));
        // The last case names a sibling such as "X2" beside root "X", which a plain string-prefix
        // check would let through.
        foreach (string relative in new[] { "/etc/passwd", "C:evil", "../outside", "../" + Path.GetFileName(root) + "2/x" })
            Assert.Throws<InvalidDataException>(() => Program.SafePath(root, relative));
        // xUnit's Throws<Exception> passes only for exactly System.Exception, not for a subclass.
        Assert.Throws<Exception>(() => Program.CanonicalRoot("/tmp"));
    }

    [Fact]
    public void CorruptPayloadExitsTwoAndInstallsNothing()
    {
        string folder = Build.Folder(), setup = Path.Combine(folder, "Setup.exe"), root = Path.Combine(folder, "Dr Mario");
        byte[] data = File.ReadAllBytes(Path.Combine(Build.Bin, "Setup.exe"));
        // Inverting one byte 60 bytes from the end of a copy is the corruption the test expects
        // Setup to detect.
        data[data.Length - 60] ^= 0xFF;
        File.WriteAllBytes(setup, data);
        Assert.Equal(2, Build.Run(setup, "/S", "/TEST", "/D=" + root, "/ROM=" + Build.Rom(folder)));
        Assert.False(Directory.Exists(root));
    }

    // A folder as Install leaves it: one file, its manifest and the product id.
    static string Installed()
    {
        string root = Build.Folder();
        File.WriteAllText(Path.Combine(root, "DrMario.exe"), "");
        // The manifest names DrMario.exe only, so that file is all an uninstall is told to remove.
        File.WriteAllText(Path.Combine(root, "install-manifest.txt"), "DrMario.exe\n");
        File.WriteAllText(Path.Combine(root, "product-id.txt"), Program.ProductId);
        return root;
    }

    static int Uninstall(string root)
    {
        // /UNINSTALLFROM points the Uninstall.exe in bin/ at a folder other than its own.
        return Build.Run(Path.Combine(Build.Bin, "Uninstall.exe"), "/S", "/UNINSTALLFROM=" + root);
    }

    [Fact]
    public void UninstallRefusesAnotherProductOrAManifestOutsideTheFolder()
    {
        string other = Installed(), escape = Installed();
        File.WriteAllText(Path.Combine(other, "product-id.txt"), "another-product");
        File.WriteAllText(Path.Combine(escape, "install-manifest.txt"), "DrMario.exe\n../outside.txt\n");
        // A foreign product ID is expected to give exit 1, and a manifest entry escaping the
        // folder exit 2, with both folders left intact.
        Assert.Equal(1, Uninstall(other));
        Assert.Equal(2, Uninstall(escape));
        Assert.True(File.Exists(Path.Combine(other, "DrMario.exe")));
        Assert.True(File.Exists(Path.Combine(escape, "DrMario.exe")));
    }

    static void Register(string root)
    {
        // CreateSubKey opens a key that already exists, so calling Register again repoints both
        // values.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Program.RegPath)) k.SetValue("InstallDir", root);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Program.UninstallKey)) k.SetValue("InstallLocation", root);
    }

    static bool Registered()
    {
        // Both keys must exist, since OpenSubKey returns null for a missing one.
        return new[] { Program.RegPath, Program.UninstallKey }.All(path => { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(path)) return k != null; });
    }

    [Fact]
    public void UninstallRemovesTheRegistryKeysOnlyWhenTheyPointAtItsFolder()
    {
        string elsewhere = Installed(), root = Installed();
        // The keys first point at an unrelated new folder, so uninstalling elsewhere must leave
        // them alone.
        Register(Build.Folder());
        Assert.Equal(0, Uninstall(elsewhere));
        Assert.True(Registered());
        Register(root);
        Assert.Equal(0, Uninstall(root));
        Assert.False(Directory.Exists(root));
        Assert.False(Registered());
    }
}
