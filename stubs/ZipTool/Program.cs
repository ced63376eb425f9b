// Stand-in for the Windows 7-Zip command line (7za.exe) that the updater downloads and runs, which
// can't run here: it hands its arguments to Debian's 7-Zip (7zz) and returns its exit code. Windows
// paths in the arguments have their backslashes turned into slashes.
using System.Diagnostics;
using System.Linq;

namespace ZipToolStub
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            string arguments = string.Join(" ", args.Select(a => "\"" + a.Replace('\\', '/') + "\""));
            ProcessStartInfo info = new ProcessStartInfo("7zz", arguments);
            info.UseShellExecute = false;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
