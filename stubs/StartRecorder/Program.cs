// Stand-in for the executables that the launchers start (PlayMain.exe, AutoPatch.exe,
// PJ101\SPR.exe, the game executables, Main.exe): copied under each of those names, it appends the name it
// was started under, its working folder and each argument to "started.txt" beside itself, and exits.
using System;
using System.IO;
using System.Text;

namespace StartRecorder
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var exe = Environment.GetCommandLineArgs()[0];
            var record = new StringBuilder();
            record.AppendLine("exe=" + Path.GetFileName(exe));
            record.AppendLine("cwd=" + Directory.GetCurrentDirectory());
            foreach (var arg in args)
            {
                record.AppendLine("arg=" + arg);
            }

            record.AppendLine();
            // The folder comes from the full path, since a start by a relative Windows path such as
            // .\PJ101\SPR.exe leaves Mono's base directory at the caller's folder.
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(exe)), "started.txt"), record.ToString());
        }
    }
}
