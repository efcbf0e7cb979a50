using System.Diagnostics;
using System.Globalization;
using System.IO;
using Belvoto.Core.Services;
using Belvoto.Windows.Services;

namespace Belvoto.Windows.App;

/// <summary>
/// Run from the downloaded new version with the installed folder and the id of
/// the process to wait for. It waits for that process to quit, moves the
/// installed folder aside, copies the new version into its place and starts it,
/// putting the old version back if anything fails.
/// </summary>
internal static class UpdateApplier {
    public static int Run(string[] args) {
        var paths = AppPaths.Default();
        var log = new FileLog(paths.LogDirectory);
        // args[0] is the installed folder and args[1] the process id. Exit code 2 means bad
        // arguments, 1 a failed or undone update, 0 success.
        if (args.Length < 2 || !int.TryParse(args[1], out var pid)) {
            log.Error("updater", $"bad arguments [{string.Join(' ', args)}]");
            return 2;
        }
        var staged = LiveUpdateInstaller.AppFolder;
        // The trailing separator is trimmed so that ".previous" names a sibling folder:
        // "C:\Apps\Belvoto\" becomes "C:\Apps\Belvoto.previous", not a folder inside the app.
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0]));
        var previous = target + ".previous";
        log.Info("updater", $"replacing {target} with {staged} once process {pid} has quit");

        // A failed wait is logged, not fatal; the retried move below still fails if files stay in
        // use.
        try { WaitForQuit(pid, target, log); }
        catch (Exception e) { log.Error("updater", "waiting for Belvoto to quit failed", e); }

        // 1) move the installed version out of the way.
        try {
            // Directory.Move needs a missing destination, so a leftover from an earlier update is
            // deleted first. After a successful update the old folder stays until the next update
            // removes it here.
            if (Directory.Exists(previous)) Directory.Delete(previous, recursive: true);
            Retry(() => Directory.Move(target, previous), log);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            log.Error("updater", "could not move the app folder aside; nothing changed", e);
            Fail(paths, "Belvoto couldn’t replace its folder, perhaps because a window or another program has a file in it open. " +
                        "Close it and choose Check for Updates… again.");
            // Nothing was moved, so the old version is started from its usual folder.
            Start(target, log)?.Dispose();
            return 1;
        }

        // 2) copy the new version in.
        try {
            CopyFolder(staged, target);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            log.Error("updater", "copying the new version failed; putting the old one back", e);
            // 3) and if that fails too, the old one cannot simply be left uninstalled.
            try { PutBack(target, previous, log); }
            catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException) {
                log.Error("updater", $"could not put the old version back; it is in {previous}", e2);
                Fail(paths, $"The update failed and the previous version is in {previous}. " +
                            $"Rename that folder back to {Path.GetFileName(target)}, or download Belvoto again from the website.");
                return 1;
            }
            Fail(paths, "Belvoto couldn’t copy the new version (is the disk full?), so it kept the version you had.");
            Start(target, log)?.Dispose();
            return 1;
        }
        log.Info("updater", "new version in place; starting it");
        using var started = Start(target, log);
        // A process still running after 15 s counts as started, as does one that exited with code
        // 0; any other exit code, or no process at all, brings the old version back.
        if (started is not null && !started.WaitForExit(15_000)) return 0; // still running
        if (started is not null && started.ExitCode == 0) return 0;

        log.Error("updater", $"the new version did not start (exit code {started?.ExitCode.ToString(CultureInfo.InvariantCulture) ?? "none"}); putting the old one back");
        try { PutBack(target, previous, log); }
        catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException) {
            log.Error("updater", $"could not put the old version back; it is in {previous}", e2);
            Fail(paths, $"The new version didn’t start and the previous one is in {previous}. " +
                        $"Rename that folder back to {Path.GetFileName(target)}, or download Belvoto again from the website.");
            return 1;
        }
        Fail(paths, "The new version of Belvoto didn’t start on this PC, so the version you had is back. The details are in the log folder.");
        Start(target, log)?.Dispose();
        return 1;
    }

    /// <summary>Restores <paramref name="previous"/> to <paramref name="target"/>, discarding anything half-installed.</summary>
    private static void PutBack(string target, string previous, IAppLog log) {
        // Removes a partly copied target, because the move back needs the name free.
        if (Directory.Exists(target)) Retry(() => Directory.Delete(target, recursive: true), log);
        Retry(() => Directory.Move(previous, target), log);
    }

    /// <summary>Waits for <paramref name="pid"/> to exit, then for every other Belvoto.exe whose image is still in <paramref name="folder"/>.</summary>
    private static void WaitForQuit(int pid, string folder, IAppLog log) {
        try {
            using var process = Process.GetProcessById(pid);
            if (!process.WaitForExit(60_000))
                log.Warn("updater", $"process {pid} still running after 60 s");
        } catch (ArgumentException) {
            // already gone
        }
        // Other copies running from the folder get 30 s to quit before they are ended.
        var deadline = Environment.TickCount64 + 30_000;
        while (true) {
            var running = ProcessesIn(folder);
            if (running.Count == 0) return;
            // After 30 s, whatever still runs from the folder is killed, with up to 5 s of waiting
            // for each; errors from processes already gone are ignored.
            if (Environment.TickCount64 > deadline) {
                foreach (var process in running) {
                    log.Warn("updater", $"ending process {process.Id} still running from the app folder");
                    try { process.Kill(entireProcessTree: true); process.WaitForExit(5_000); }
                    catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                }
                running.ForEach(p => p.Dispose());
                return;
            }
            // ProcessesIn returns new Process objects on each pass, so these are disposed before
            // the next poll.
            running.ForEach(p => p.Dispose());
            Thread.Sleep(250);
        }
    }

    private static List<Process> ProcessesIn(string folder) {
        // The separator keeps sibling folders out: with folder "C:\Apps\Belvoto",
        // "C:\Apps\Belvoto.previous\Belvoto.exe" does not match. The comparison ignores case, as
        // Windows paths do.
        var prefix = folder + Path.DirectorySeparatorChar;
        var others = new List<Process>();
        foreach (var process in Process.GetProcessesByName(nameof(Belvoto))) {
            string? image = null;
            try {
                // This process is left out. MainModule throws for processes that have exited or
                // cannot be read; those are skipped.
                if (process.Id != Environment.ProcessId)
                    image = process.MainModule?.FileName;
            } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            if (image is not null && image.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) others.Add(process);
            else process.Dispose();
        }
        return others;
    }

    /// <summary>An antivirus or a lingering indexer can hold a file for a moment, so the action is tried up to 20 times.</summary>
    private static void Retry(Action action, IAppLog log) {
        // Attempts 1 to 19 swallow the error and sleep 500 ms; the 20th failure is thrown, so the
        // wait is at most about 9.5 s. Only the first failure is logged.
        for (var attempt = 1; ; attempt++) {
            try { action(); return; }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < 20) {
                if (attempt == 1) log.Warn("updater", $"folder busy ({e.GetType().Name}); retrying");
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>Copies every folder and file under <paramref name="from"/> into <paramref name="to"/>, overwriting.</summary>
    private static void CopyFolder(string from, string to) {
        // Folders are made first, empty ones included, so every copied file has its parent.
        Directory.CreateDirectory(to);
        foreach (var directory in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), overwrite: true);
    }

    /// <summary>Writes <paramref name="message"/> to the failure file, where Belvoto looks for it.</summary>
    private static void Fail(AppPaths paths, string message) {
        // Errors are swallowed so that reporting a failure never interrupts what the caller does
        // next.
        try {
            var file = LiveUpdateInstaller.FailureFile(paths);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, message);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static Process? Start(string folder, IAppLog log) {
        try {
            return Process.Start(new ProcessStartInfo(Path.Combine(folder, $"{nameof(Belvoto)}.exe")) {
                UseShellExecute = false,
                WorkingDirectory = folder,
            });
        } catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) {
            log.Error("updater", $"could not start Belvoto from {folder}", e);
            return null;
        }
    }
}
