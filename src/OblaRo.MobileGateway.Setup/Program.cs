/*
 * Entry point that picks a mode from command-line switches, which are matched case-insensitively
 * anywhere in the argument list. The clipboard and update switches run an install without showing
 * the dialog and return 1 after an error box, or 0 on success. A plain uninstall started from the
 * install directory copies the executable to a unique temp folder and relaunches it with
 * --uninstall-worker, so the process that uninstalls runs from outside that directory. Any other
 * run shows the dialog, and a worker then schedules deletion of its own temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OblaRo.MobileGateway.Setup;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        var uninstall = args.Any(value => value.Equals("--uninstall", StringComparison.OrdinalIgnoreCase));
        var uninstallWorker = args.Any(value => value.Equals("--uninstall-worker", StringComparison.OrdinalIgnoreCase));
        var automatic = args.Any(value => value.Equals("--install-from-clipboard", StringComparison.OrdinalIgnoreCase));
        var update = args.Any(value => value.Equals("--update", StringComparison.OrdinalIgnoreCase));
        // When several switches are given, the clipboard install takes precedence, then update,
        // then the uninstall handling.
        if (automatic)
        {
            return InstallFromClipboard();
        }

        if (update)
        {
            return InstallUsingExistingToken();
        }

        if (uninstall && !uninstallWorker && InstallerEngine.IsRunningFromInstallDirectory())
        {
            return RelaunchUninstaller();
        }

        // Blocks until the dialog closes; either uninstall switch opens it in uninstall mode.
        Application.Run(new InstallerForm(uninstall || uninstallWorker));
        if (uninstallWorker)
        {
            ScheduleCleanup();
        }

        return Environment.ExitCode;
    }

    private static int InstallFromClipboard()
    {
        try
        {
            // With no text on the clipboard, an empty string is passed to the engine.
            var clipboard = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            new InstallerEngine().Install(clipboard);
            return 0;
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "OblaRo Mobile Gateway",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static int InstallUsingExistingToken()
    {
        try
        {
            // Makes the same engine call as the clipboard path, but always with an empty code.
            new InstallerEngine().Install("");
            return 0;
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "OblaRo Mobile Gateway",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static int RelaunchUninstaller()
    {
        try
        {
            var currentExecutable = Application.ExecutablePath ??
                throw new InvalidOperationException("Windows could not locate the Gateway uninstaller.");
            // The "N" format gives 32 hex digits without hyphens, so each relaunch gets its own
            // folder. The fixed prefix is what ScheduleCleanup later checks for.
            var worker = Path.Combine(
                Path.GetTempPath(),
                $"OblaRo-MobileGateway-Uninstall-{Guid.NewGuid():N}");
            Directory.CreateDirectory(worker);
            var workerExecutable = Path.Combine(worker, "OblaRo.MobileGateway.Uninstall.exe");
            File.Copy(currentExecutable, workerExecutable, overwrite: true);
            // Starts the copy as a separate process and returns 0 at once, so this instance exits
            // while the worker shows the dialog.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                workerExecutable,
                "--uninstall-worker")
            {
                UseShellExecute = true
            });
            return 0;
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "OblaRo Mobile Gateway",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Deletes the running worker's folder only when that folder's name carries the temp-folder
    /// prefix, so running it from any other location does nothing.
    /// </summary>
    private static void ScheduleCleanup()
    {
        var directory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        if (!Path.GetFileName(directory).StartsWith(
                "OblaRo-MobileGateway-Uninstall-",
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // Pinging three times waits about two seconds so this process can exit before rmdir
            // removes the folder and the executable inside it. Any failure to start the command is
            // ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments = $"/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"{directory}\""
            });
        }
        catch
        {
        }
    }
}
