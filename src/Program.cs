using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    internal const string Title = "Dr. Mario Miracle Cure 3DS HD PC-Port by renretix";
    internal const string ProductId = "renretix-drmario-hd-windows-1";
    internal const string RegPath = @"Software\renretix\DrMarioHD";
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DrMarioHD";
    internal const bool Bundled = false;
#if UNINSTALLER
    internal const bool IsUninstaller = true;
#else
    internal const bool IsUninstaller = false;
#endif

    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern bool WritePrivateProfileString(string section, string key, string value, string path);

    internal static string Option(string[] args, string key)
    {
        string prefix = "/" + key + "=";
        return args.FirstOrDefault(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            ?.Substring(prefix.Length) ?? "";
    }

    private static bool Flag(string[] args, string flag)
    {
        return args.Any(s => s.Equals("/" + flag, StringComparison.OrdinalIgnoreCase));
    }

    [STAThread]
    private static int Main(string[] args)
    {
        bool silent = Flag(args, "S");
        try
        {
            // Only a 64-bit process may run. Anything else fails through the normal error path.
            if (!Environment.Is64BitProcess) throw new Exception("This release requires 64-bit Windows.");
            return IsUninstaller ? RunUninstaller(args, silent) : RunInstaller(args, silent);
        }
        catch (Exception e)
        {
            string log = Option(args, "LOG");
            if (log.Length > 0) File.WriteAllText(log, e.ToString());
            if (!silent) MessageBox.Show(e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Exit code 2 marks bad data (package or ROM) and exit code 1 marks any other failure.
            return e is InvalidDataException ? 2 : 1;
        }
    }

    internal static string CanonicalRoot(string root)
    {
        // Trailing separators are trimmed so later root + separator prefix checks work the same way
        // for "X\" and "X".
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // Rejects drive roots such as "C:" and any path shorter than 5 characters, so uninstall
        // can never sweep a whole drive.
        if (root.Length < 5 || root.Equals(Path.GetPathRoot(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new Exception("Choose an application folder, not the root of a drive.");
        return root;
    }

    internal static string SafePath(string root, string relative)
    {
        // Rooted paths and colons, which also cover drive letters and alternate data streams, are
        // refused before combining. The prefix check that follows catches ".." escapes.
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0)
            throw new InvalidDataException("Invalid package path.");
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // A trailing separator is added before the comparison, so a sibling such as "root2" never
        // passes as lying inside "root".
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A package path is outside the installation folder.");
        return full;
    }

    internal static void ValidateRom(string path)
    {
        try
        {
            using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader br = new BinaryReader(fs))
            {
                if (fs.Length < 0x200 || fs.Length > 0x40000000L) throw new InvalidDataException("Invalid ROM size.");
                fs.Position = 0x100;
                string magic = Encoding.ASCII.GetString(br.ReadBytes(4));
                long offset = 0;
                // An NCSD image stores the first partition's offset at 0x120 in 0x200-byte media
                // units. For example, a value of 0x4000 becomes offset 0x800000.
                if (magic == "NCSD") { fs.Position = 0x120; offset = br.ReadUInt32() * 0x200L; }
                else if (magic != "NCCH") throw new InvalidDataException("Unsupported ROM container.");
                // The partition header must reach at least offset + 0x120, because the title ID is
                // read at offset + 0x118 as 8 bytes.
                if (offset + 0x120 > fs.Length) throw new InvalidDataException("Truncated ROM partition.");
                fs.Position = offset + 0x100;
                if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "NCCH") throw new InvalidDataException("Invalid ROM partition.");
                fs.Position = offset + 0x118;
                if (br.ReadUInt64() != 0x0400000013BB00UL)
                    throw new InvalidDataException("The title ID does not match Dr. Mario: Miracle Cure.");
            }
        }
        catch (Exception e)
        {
            // Every failure, including I/O errors, is rethrown as InvalidDataException, so Main
            // returns exit code 2.
            throw new InvalidDataException("Select a compatible Dr. Mario: Miracle Cure ROM (.3ds, .cci or .cxi; title ID 000400000013BB00). " + e.Message, e);
        }
    }

    private static void CheckNotRunning(string root)
    {
        foreach (Process p in Process.GetProcessesByName("citra-qt"))
        {
            string source = null;
            // Reading MainModule can throw for processes owned by others or of another bitness.
            // Those are skipped.
            try { source = p.MainModule.FileName; } catch {}
            using (p)
            {
                if (source != null && source.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Close the game and its Citra window before continuing.");
            }
        }
    }

    private static string ExtractPayload(Action<int,string> progress)
    {
        string temp = Path.Combine(Path.GetTempPath(), "DrMarioSetup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            string zip = Path.Combine(temp, "payload.zip"), files = Path.Combine(temp, "files");
            Directory.CreateDirectory(files);
            using (FileStream exe = File.OpenRead(Application.ExecutablePath))
            using (BinaryReader r = new BinaryReader(exe))
            {
                if (exe.Length < 48) throw new InvalidDataException("The installer payload is missing.");
                // The 48-byte trailer holds an 8-byte tag, an 8-byte payload length and a 32-byte
                // SHA-256 of the zip that sits just before it.
                exe.Position = exe.Length - 48;
                if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "DRM11ZIP") throw new InvalidDataException("The installer payload is missing.");
                long length = r.ReadInt64();
                byte[] expected = r.ReadBytes(32);
                // The length is bounded by the file size so the seek never moves before the start
                // of the exe.
                if (length <= 0 || length > exe.Length - 48) throw new InvalidDataException("The installer payload is truncated.");
                exe.Position = exe.Length - 48 - length;
                using (FileStream output = File.Create(zip))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] buffer = new byte[131072];
                    long remaining = length;
                    while (remaining > 0)
                    {
                        int count = exe.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                        // A zero-byte read before the length is used up means the file is shorter
                        // than the trailer claims.
                        if (count == 0) throw new EndOfStreamException();
                        output.Write(buffer, 0, count);
                        sha.TransformBlock(buffer, 0, count, null, 0);
                        remaining -= count;
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    if (!sha.Hash.SequenceEqual(expected)) throw new InvalidDataException("The installer checksum does not match. Copy the installer again.");
                }
            }
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                int done = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string outPath = SafePath(files, entry.FullName);
                    if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(outPath);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                        entry.ExtractToFile(outPath, true);
                        done++;
                        // Unpacking reports 5–50% and copying reports 50–90%. Max(1, …) prevents
                        // division by zero on an empty archive.
                        if (progress != null) progress(5 + done * 45 / Math.Max(1, archive.Entries.Count), "Unpacking application and HD textures...");
                    }
                }
            }
            File.Delete(zip);
            return temp;
        }
        catch { try { Directory.Delete(temp, true); } catch {} throw; }
    }

    private static bool Config(string relative)
    {
        return relative.StartsWith(Path.Combine("Emu", "user", "config") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    internal static void Install(string destination, string rom, bool test, Action<int,string> progress)
    {
        destination = CanonicalRoot(destination);
        CheckNotRunning(destination);
        ValidateRom(rom);
        if (progress != null) progress(1, "Checking the installer payload...");
        string payload = ExtractPayload(progress);
        try
        {
            string files = Path.Combine(payload, "files");
            Directory.CreateDirectory(destination);
            var installed = new System.Collections.Generic.List<string>();
            string[] paths = Directory.GetFiles(files, "*", SearchOption.AllDirectories);
            int done = 0;
            foreach (string source in paths)
            {
                string relative = source.Substring(files.Length + 1);
                string target = SafePath(destination, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Config files are copied only when absent, so user settings survive a reinstall.
                // They are also left out of the manifest, which keeps them through an uninstall.
                if (!Config(relative) || !File.Exists(target)) File.Copy(source, target, true);
                if (!Config(relative)) installed.Add(relative);
                done++;
                if (progress != null) progress(50 + done * 40 / Math.Max(1, paths.Length), "Installing files...");
            }
            string romTarget = SafePath(destination, @"Game\DrMario.3ds");
            Directory.CreateDirectory(Path.GetDirectoryName(romTarget));
            // Copying a ROM onto itself would fail, so this step is skipped when the user picks
            // the already installed ROM.
            if (!Path.GetFullPath(rom).Equals(romTarget, StringComparison.OrdinalIgnoreCase))
            {
                // The ROM is staged as .new and validated again before replacing the live file, so
                // a bad copy never overwrites a good ROM.
                string romTemp = romTarget + ".new";
                File.Copy(rom, romTemp, true);
                ValidateRom(romTemp);
                if (File.Exists(romTarget)) File.Replace(romTemp, romTarget, null);
                else File.Move(romTemp, romTarget);
            }
            installed.Add(@"Game\DrMario.3ds");
            string configPath = SafePath(destination, @"Emu\user\config\qt-config.ini");
            if (!WritePrivateProfileString("UI", "Paths\\language", "en", configPath) ||
                !WritePrivateProfileString("UI", "Paths\\language\\default", "false", configPath))
                throw new Exception("The English interface could not be selected.");
            // The manifest is sorted with duplicates removed and written as UTF-8 without a BOM,
            // so the first path does not begin with a BOM character.
            File.WriteAllLines(Path.Combine(destination, "install-manifest.txt"), installed.Distinct().OrderBy(s=>s).ToArray(), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(destination, "product-id.txt"), ProductId);
            // A real install over a test install removes its marker, so the uninstaller also
            // removes the shortcuts and registry entries that Register makes.
            if (test) File.WriteAllText(Path.Combine(destination, "test-install.marker"), "Workspace verification only");
            else { File.Delete(Path.Combine(destination, "test-install.marker")); Register(destination); }
            if (progress != null) progress(100, "Installation complete.");
        }
        finally { try { Directory.Delete(payload, true); } catch {} }
    }

    private static void Shortcut(dynamic shell, string path, string target, string args, string root)
    {
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = target;
        link.Arguments = args;
        link.WorkingDirectory = root;
        link.IconLocation = Path.Combine(root, "DrMario.exe") + ",0";
        link.Save();
        // Each COM shortcut object is released at once so no RCW is held until finalization.
        Marshal.FinalReleaseComObject(link);
    }

    private static void Register(string root)
    {
        string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Dr. Mario HD PC-Port");
        Directory.CreateDirectory(programs);
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        try
        {
            Shortcut(shell, Path.Combine(programs, "Dr. Mario Miracle Cure 3DS HD PC-Port by renretix.lnk"), Path.Combine(root, "DrMario.exe"), "", root);
            Shortcut(shell, Path.Combine(programs, "Settings.lnk"), Path.Combine(root, "DrMario.exe"), "--settings", root);
            Shortcut(shell, Path.Combine(programs, "About.lnk"), Path.Combine(root, "DrMario.exe"), "--about", root);
            Shortcut(shell, Path.Combine(programs, "Installation and Setup.lnk"), Path.Combine(root, "Documentation\\Installation-and-Setup.html"), "", root);
            Shortcut(shell, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Dr. Mario HD PC-Port.lnk"), Path.Combine(root, "DrMario.exe"), "", root);
        }
        finally { Marshal.FinalReleaseComObject(shell); }
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath)) k.SetValue("InstallDir", root);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            k.SetValue("DisplayName", Title);
            k.SetValue("DisplayVersion", "1.1");
            k.SetValue("Publisher", "renretix");
            k.SetValue("InstallLocation", root);
            k.SetValue("UninstallString", "\"" + Path.Combine(root, "Uninstall.exe") + "\"");
            k.SetValue("DisplayIcon", Path.Combine(root, "DrMario.exe"));
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    private static int RunInstaller(string[] args, bool silent)
    {
        string folder = Option(args, "D");
        if (folder.Length == 0) folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DrMarioHD");
        string rom = Option(args, "ROM");
        if (silent)
        {
            Install(folder, rom, Flag(args, "TEST"), null);
            return 0;
        }
        Application.EnableVisualStyles();
        Application.Run(new SetupForm(folder, rom));
        return 0;
    }

    private static int RunUninstaller(string[] args, bool silent)
    {
        // With no /UNINSTALLFROM, this is the first run from inside the install folder. A running
        // exe cannot delete itself, so the work is handed to a temporary copy and this process
        // exits.
        string installedRoot = Option(args, "UNINSTALLFROM");
        if (installedRoot.Length == 0)
        {
            installedRoot = CanonicalRoot(AppDomain.CurrentDomain.BaseDirectory);
            if (!silent && MessageBox.Show("Uninstall Dr. Mario Miracle Cure 3DS HD PC-Port by renretix?\n\nExternal save data and user configuration will be kept.",
                "Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
            string copyPath = Path.Combine(Path.GetTempPath(), "DrMarioUninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Application.ExecutablePath, copyPath);
            // The root is quoted because it may contain spaces. /WAITPID lets the copy wait until
            // this process has exited and released Uninstall.exe.
            string copyArgs = "/UNINSTALLFROM=\"" + installedRoot + "\" /WAITPID=" + Process.GetCurrentProcess().Id + (silent ? " /S" : "");
            Process.Start(new ProcessStartInfo(copyPath, copyArgs) { UseShellExecute = false, CreateNoWindow = silent });
            return 0;
        }
        int pid;
        if (int.TryParse(Option(args, "WAITPID"), out pid)) {
            // The wait is capped at 30 seconds. If the process has already exited, GetProcessById
            // throws ArgumentException, which is ignored.
            try { using (Process p = Process.GetProcessById(pid)) p.WaitForExit(30000); } catch (ArgumentException) {}
        }
        string root = CanonicalRoot(installedRoot);
        CheckNotRunning(root);
        // product-id.txt must match exactly, which stops the manifest of an unrelated folder from
        // driving deletions. If the file is missing, ReadAllText throws and nothing is deleted.
        if (File.ReadAllText(Path.Combine(root, "product-id.txt")) != ProductId) throw new Exception("This folder is not a matching Dr. Mario installation.");
        string[] manifest = File.ReadAllLines(Path.Combine(root, "install-manifest.txt"));
        // Every manifest line is checked before anything is deleted, so one bad entry makes the
        // whole uninstall fail and leaves the folder untouched.
        string[] paths = manifest.Select(s=>SafePath(root,s)).ToArray();
        // A test install never registered shortcuts or registry keys, so only its files are
        // removed.
        bool marked = File.Exists(Path.Combine(root, "test-install.marker"));
        if (!marked)
        {
            string installDir = "";
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath))
                if (k != null) installDir = (string)k.GetValue("InstallDir", "");
            // Shortcuts and registry entries are removed only when the registry points at this
            // folder. Removing a second copy installed elsewhere leaves the active install's
            // registration alone.
            if (root.Equals(installDir, StringComparison.OrdinalIgnoreCase))
            {
                string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Dr. Mario HD PC-Port");
                foreach (string name in new [] { "Dr. Mario Miracle Cure 3DS HD PC-Port by renretix.lnk", "Settings.lnk", "About.lnk", "Installation and Setup.lnk" })
                    File.Delete(Path.Combine(programs, name));
                // The Start menu folder is removed only when empty, which keeps anything the user
                // added there.
                if (Directory.Exists(programs) && !Directory.EnumerateFileSystemEntries(programs).Any()) Directory.Delete(programs);
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Dr. Mario HD PC-Port.lnk"));
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
            }
        }
        foreach (string f in paths) File.Delete(f);
        foreach (string p in new [] { "install-manifest.txt", "product-id.txt", "test-install.marker" })
            File.Delete(Path.Combine(root, p));
        // Deepest folders come first (longest path first), so a child is removed before its parent
        // is checked for emptiness.
        string[] dirs = paths.Select(s=>Path.GetDirectoryName(s)).Distinct().OrderByDescending(s=>s.Length).ToArray();
        foreach (string d in dirs)
        {
            // Walks up from each emptied folder, removing every empty ancestor, and stops at root
            // because root itself fails the root + separator prefix test. Folders that still hold user
            // files, such as saves or config, stay.
            for (string cur = d; cur.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); cur = Path.GetDirectoryName(cur))
            {
                if (Directory.Exists(cur) && !Directory.EnumerateFileSystemEntries(cur).Any()) Directory.Delete(cur);
            }
        }
        if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
        if (!silent) MessageBox.Show("Uninstallation complete. Your external save data and configuration have been kept.", Title);
        return 0;
    }
}
