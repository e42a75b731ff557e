using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RemoveDuplicate;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoveDuplicate.Tests
{
    /// <summary>
    /// One job of the front end: a fresh app-data folder (through XDG_CONFIG_HOME) holding the
    /// sample's settings files and store, and a fresh ClsData.
    /// </summary>
    public class Job
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "remdup-" + Guid.NewGuid().ToString("N"));
        public readonly string AppData;

        public Job()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            typeof(ClsData).TypeInitializer.Invoke(null, null);
            AppData = libedbutil.Util.FormatFolderPath(ClsData.sAppDataObleZoPath);
            Directory.CreateDirectory(AppData);
            foreach (string sFile in Directory.GetFiles(Path.Combine(Bin, "sample")))
            {
                File.Copy(sFile, AppData + Path.GetFileName(sFile));
            }
            Set("scondetailssrc.dat", "ConnURL", new Uri(AppData + "store.xml").AbsoluteUri);
            Set("mgrjob.dat", "jobname", Path.GetFileName(Root));
        }

        /// <summary>Session/type/job beside the exe, where the program writes the reports.</summary>
        public string ReportFolder(string sStartupPath) => Path.Combine(sStartupPath, "Session", "RemoveDuplicate", Path.GetFileName(Root)) + Path.DirectorySeparatorChar;

        /// <summary>Sets key=value in one of the job's settings files.</summary>
        public void Set(string sFile, string sKey, string sValue)
        {
            File.WriteAllLines(AppData + sFile, File.ReadAllLines(AppData + sFile).Where(l => !l.StartsWith(sKey + "=")).Concat(new[] { sKey + "=" + sValue }));
        }

        public void Run()
        {
            ClsRemDuplicate.ReadLoginDetailsAndRemoveDuplicates(AppData);
        }

        /// <summary>Runs the program through the oblezo stand-in, as the front end starts it.</summary>
        public Process Start(string sExe = "oblezo.exe", string sArgs = " RemoveDuplicate.exe")
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(Bin, sExe) + sArgs) { UseShellExecute = false, WorkingDirectory = Bin };
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Root;
            return Process.Start(info);
        }

        public XDocument Store => XDocument.Load(AppData + "store.xml");

        /// <summary>The ids of the items in a folder of a mailbox, in store order.</summary>
        public string Items(string sMailbox, string sFolder)
        {
            XElement mailbox = Store.Root.Elements("mailbox").Single(m => (string)m.Attribute("address") == sMailbox);
            return string.Join(",", mailbox.Descendants("folder").Single(f => (string)f.Attribute("name") == sFolder).Elements("item").Select(i => (string)i.Attribute("id")));
        }

        public string Read(string sFile) => File.Exists(AppData + sFile) ? File.ReadAllText(AppData + sFile) : null;
    }
}
