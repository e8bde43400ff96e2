using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// The built programs, run as their user runs them, and the ROM images and folders the tests use.
/// </summary>
internal static class Build
{
    internal const ulong TitleId = 0x0400000013BB00UL;

    // bin/ at the top of the repository, where build/ writes Setup.exe and Uninstall.exe.
    internal static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin"));

    internal static int Run(string exe, params string[] args)
    {
        var info = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process p = Process.Start(info))
        {
            if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(exe + " did not exit."); }
            return p.ExitCode;
        }
    }

    internal static string Folder()
    {
        string path = Path.Combine(Path.GetTempPath(), "DrMarioTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    // An NCCH partition at units * 0x200 (written only when it fits), and the container's magic at 0x100.
    internal static string Rom(string folder, int size = 0x200, string magic = "NCCH", uint units = 0, ulong titleId = TitleId)
    {
        byte[] data = new byte[size];
        long offset = units * 0x200L;
        if (offset + 0x120 <= size)
        {
            Encoding.ASCII.GetBytes("NCCH").CopyTo(data, offset + 0x100);
            BitConverter.GetBytes(titleId).CopyTo(data, offset + 0x118);
        }
        if (size >= 0x124)
        {
            Encoding.ASCII.GetBytes(magic).CopyTo(data, 0x100);
            BitConverter.GetBytes(units).CopyTo(data, 0x120);
        }
        string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".3ds");
        File.WriteAllBytes(path, data);
        return path;
    }
}
