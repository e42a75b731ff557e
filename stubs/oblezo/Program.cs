// Stand-in for the ObleZo front end, the host program that this repository lacks: it starts the
// RemoveDuplicate.exe named on its command line and ends once that back end, and any run of it
// that it started again after throttling, has ended.
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace oblezo
{
    class Program
    {
        static void Main(string[] args)
        {
            Process.Start(new ProcessStartInfo(Path.GetFullPath(args[0])) { UseShellExecute = false }).WaitForExit();
            while (libedbutil.Util.IsExeRunning(Path.GetFileNameWithoutExtension(args[0]), false))
            {
                Thread.Sleep(500);
            }
        }
    }
}
