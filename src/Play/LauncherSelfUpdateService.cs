/*
 * Replaces the running launcher with a pending copy placed beside it, then restarts it.
 * ScheduleReplacementAndRestart writes a batch script into the AutoPatch folder and starts it
 * hidden. The script waits until this process's id is no longer listed, backs up the current
 * launcher, moves the pending file into its place and starts the new one. The swap therefore
 * happens only after the caller exits, and nothing is done when no pending file exists.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using OpenAutoPatchCompat.Core;

namespace Play
{
    internal sealed class LauncherSelfUpdateService
    {
        private const string LauncherFileName = "Play.exe";
        private const string PendingLauncherFileName = "Play.exe.new";
        private const string BackupLauncherFileName = "Play.exe.old";
        private const string ScriptFileName = "apply-play-update.cmd";

        private readonly string _gameRoot;
        private readonly FileLogger _logger;

        public LauncherSelfUpdateService(string gameRoot, FileLogger logger)
        {
            // A blank root falls back to the application's base directory.
            _gameRoot = string.IsNullOrWhiteSpace(gameRoot) ? AppContext.BaseDirectory : gameRoot;
            _logger = logger;
        }

        public string PendingLauncherPath
        {
            get { return Path.Combine(_gameRoot, PendingLauncherFileName); }
        }

        public bool HasPendingSelfUpdate()
        {
            return File.Exists(PendingLauncherPath);
        }

        public void ScheduleReplacementAndRestart()
        {
            if (!HasPendingSelfUpdate())
            {
                return;
            }

            var currentLauncherPath = Path.Combine(_gameRoot, LauncherFileName);
            var backupLauncherPath = Path.Combine(_gameRoot, BackupLauncherFileName);
            var tempDirectory = Path.Combine(_gameRoot, "AutoPatch");
            var scriptPath = Path.Combine(tempDirectory, ScriptFileName);

            Directory.CreateDirectory(tempDirectory);

            var processId = Process.GetCurrentProcess().Id;
            var script = BuildScript(processId, currentLauncherPath, PendingLauncherPath, backupLauncherPath, _gameRoot);
            // The script is written fresh on each call, overwriting any earlier copy at the same
            // path.
            File.WriteAllText(scriptPath, script, Encoding.Default);

            _logger.Info(string.Format(
                CultureInfo.InvariantCulture,
                "Launcher self-update scheduled. pending={0}",
                PendingLauncherFileName));

            var startInfo = new ProcessStartInfo
            {
                FileName = scriptPath,
                WorkingDirectory = _gameRoot,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // Returns as soon as the script is started without exiting the launcher, and the
            // script's wait loop cannot end until this process has exited.
            Process.Start(startInfo);
        }

        private static string BuildScript(
            int processId,
            string currentLauncherPath,
            string pendingLauncherPath,
            string backupLauncherPath,
            string workingDirectory)
        {
            var builder = new StringBuilder();
            builder.AppendLine("@echo off");
            builder.AppendLine("setlocal");
            builder.AppendLine("set \"PID=" + processId.ToString(CultureInfo.InvariantCulture) + "\"");
            builder.AppendLine("set \"CURRENT=" + EscapeForBatchVariable(currentLauncherPath) + "\"");
            builder.AppendLine("set \"PENDING=" + EscapeForBatchVariable(pendingLauncherPath) + "\"");
            builder.AppendLine("set \"BACKUP=" + EscapeForBatchVariable(backupLauncherPath) + "\"");
            builder.AppendLine("set \"WORKDIR=" + EscapeForBatchVariable(workingDirectory) + "\"");
            builder.AppendLine(":wait_for_launcher");
            // find returns errorlevel 0 when the id text appears in the tasklist output, so the
            // next block sleeps one second and checks again while the launcher is still running.
            builder.AppendLine("tasklist /FI \"PID eq %PID%\" 2>NUL | find \"%PID%\" >NUL");
            builder.AppendLine("if not errorlevel 1 (");
            builder.AppendLine("  timeout /t 1 /nobreak >NUL");
            builder.AppendLine("  goto wait_for_launcher");
            builder.AppendLine(")");
            // If the pending file disappeared while waiting, the script stops without touching the
            // current launcher.
            builder.AppendLine("if not exist \"%PENDING%\" exit /b 0");
            builder.AppendLine("if exist \"%BACKUP%\" del /f /q \"%BACKUP%\" >NUL 2>NUL");
            // The old backup is removed first, so the copy leaves exactly one backup, holding the
            // launcher being replaced.
            builder.AppendLine("if exist \"%CURRENT%\" copy /y \"%CURRENT%\" \"%BACKUP%\" >NUL 2>NUL");
            builder.AppendLine("move /y \"%PENDING%\" \"%CURRENT%\" >NUL");
            // A failed move leaves the old launcher in place and exits without restarting it.
            builder.AppendLine("if errorlevel 1 exit /b 1");
            builder.AppendLine("cd /d \"%WORKDIR%\" >NUL 2>NUL");
            builder.AppendLine("start \"\" \"%CURRENT%\"");
            builder.AppendLine("endlocal");
            // %~f0 expands to the script's own full path, so the script deletes itself as its last
            // step.
            builder.AppendLine("del /f /q \"%~f0\" >NUL 2>NUL");
            return builder.ToString();
        }

        private static string EscapeForBatchVariable(string value)
        {
            // Double quotes are removed because a quote inside a set "NAME=value" line would end
            // the quoted value early.
            return (value ?? string.Empty).Replace("\"", string.Empty);
        }
    }
}
