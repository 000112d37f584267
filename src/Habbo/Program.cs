/*
 * Launches an external program relative to the working directory, passing a .dcr file and external
 * parameters that name hosts, ports and text files.
 */
using System.Diagnostics;

namespace Habbo
{
    class Program
    {
        static void Main(string[] args)
        {
            // Both paths resolve against the current working directory. Main discards the returned
            // Process, so it neither waits nor checks the exit code.
            System.Diagnostics.Process.Start(@".\PJ101\SPR.exe", System.IO.Path.Combine("..", "v14", "habbo.dcr") + @" --setExternalParam ""src"" ""habbo.dcr"" --setExternalParam ""sw1"" ""site.url=/;url.prefix=/"" --setExternalParam ""sw2"" ""connection.info.host=hotel.example;connection.info.port=12321"" --setExternalParam ""sw3"" ""client.reload.url=/"" --setExternalParam ""sw4"" ""connection.mus.host=hotel.example;connection.mus.port=12322"" --setExternalParam ""sw5"" ""external.variables.txt=external_vars.txt;external.texts.txt=external_texts.txt"" --setTheRunMode Plugin --disableGoToNetPage --forceTheExitLock 0");
        }
    }
}
