using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BaskiDiz.Updater;

/// <summary>
/// Argument order: parent process id, staging folder, install folder, path of the executable to
/// restart. Returns 1 when fewer than four arguments are given or a file cannot be copied,
/// otherwise 0 even if the later steps fail.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            return 1;
        }

        // A non-numeric id leaves parentPid at 0, which skips the wait.
        _ = int.TryParse(args[0], out var parentPid);
        var stagingDir = args[1];
        var installDir = args[2];
        var exePath = args[3];

        if (parentPid > 0)
        {
            try
            {
                using var p = Process.GetProcessById(parentPid);
                // Waits at most 25 seconds; after that the copy proceeds even if the parent still
                // runs.
                p.WaitForExit(25000);
            }
            catch
            {
                // Process already exited.
            }
        }

        Thread.Sleep(350);

        try
        {
            CopyDirectoryWithRetry(stagingDir, installDir);
        }
        catch
        {
            // The install is left part-copied: the editor is not restarted on it, and the staging
            // folder is kept so that no update file is lost.
            return 1;
        }

        try
        {
            if (File.Exists(exePath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? installDir,
                    UseShellExecute = true
                });
            }
        }
        catch
        {
            // Ignore
        }

        // Runs only after every staged file was copied.
        try
        {
            if (Directory.Exists(stagingDir))
                Directory.Delete(stagingDir, true);
        }
        catch
        {
            // Ignore
        }

        return 0;
    }

    private static void CopyDirectoryWithRetry(string srcDir, string dstDir)
    {
        Directory.CreateDirectory(dstDir);

        foreach (var file in Directory.GetFiles(srcDir))
        {
            var dest = Path.Combine(dstDir, Path.GetFileName(file));
            CopyFileWithRetry(file, dest);
        }

        foreach (var sub in Directory.GetDirectories(srcDir))
        {
            var dsub = Path.Combine(dstDir, Path.GetFileName(sub));
            CopyDirectoryWithRetry(sub, dsub);
        }
    }

    private static void CopyFileWithRetry(string source, string dest)
    {
        // Up to 20 attempts 200 ms apart, about 4 seconds per locked file; the last failure is
        // thrown.
        for (var i = 0; i < 20; i++)
        {
            try
            {
                File.Copy(source, dest, true);
                return;
            }
            catch when (i < 19)
            {
                Thread.Sleep(200);
            }
        }
    }
}
