/*
 * Exercises the duplicate remover end to end against the sample store. Each test builds a fresh
 * Job and edits its settings files. It then either runs the cleanup in-process through Job.Run or
 * launches it under mono through Job.Start. Results are read back from store.xml as comma-joined
 * item ids per folder, from the status files the program leaves in the app-data folder, and from
 * the report and per-mailbox log under the job's Session folder. ClsData statics and
 * XDG_CONFIG_HOME are process-wide, which is why parallel runs are disabled and why a test must
 * set any ClsData field after new Job, whose constructor reruns the type initializer.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using libedbutil;
using Xunit;

namespace RemoveDuplicate.Tests
{
    public class JobTests
    {
        private const string Alice = "alice@contoso.com";
        private const string Bob = "bob@contoso.com";

        /// <summary>
        /// Archive is not excluded here, so besides Alice's a2, a3, p2 and s2 its duplicate r2 also
        /// lands in Deleted Items after the existing d1 and d2, and O365EXE.dat reading END marks a
        /// completed front-end run.
        /// </summary>
        [Fact]
        public void FrontEndStartRemovesTheSampleDuplicatesAndMarksTheEnd()
        {
            Job job = new Job();
            // WaitForExit returns false after 60 s, so a hung run fails the test instead of
            // blocking it.
            Assert.True(job.Start().WaitForExit(60000));
            Assert.Equal("END", job.Read("O365EXE.dat"));
            Assert.Equal("d1,d2,a2,a3,p2,s2,r2", job.Items(Alice, "Deleted Items"));
            Assert.Equal("b2", job.Items(Bob, "Deleted Items"));
        }

        [Fact]
        public void WithoutTheFrontEndTheProgramEndsItself()
        {
            // A store that is a FIFO nobody writes blocks the cleanup, so only the monitor can end the run.
            Job job = new Job();
            File.Delete(job.AppData + "store.xml");
            System.Diagnostics.Process.Start("mkfifo", job.AppData + "store.xml").WaitForExit();
            System.Diagnostics.Process backEnd = job.Start("RemoveDuplicate.exe", "");
            bool bEnded = backEnd.WaitForExit(30000);
            // Killing on timeout keeps a stuck process from outliving the test, and the assert
            // comes after so the failure still shows.
            if (!bEnded)
                backEnd.Kill();
            Assert.True(bEnded);
            // Ending itself, the program leaves its own process id in O365EXE.dat instead of END.
            Assert.Equal(backEnd.Id.ToString(), job.Read("O365EXE.dat"));
        }

        [Fact]
        public void DuplicatesAreRemovedAndNearDuplicatesAndLeftOutFoldersStay()
        {
            Job job = new Job();
            // Pointing fileuncheckfld at a file that lists Archive=true excludes Archive, so r1
            // and r2 stay.
            job.Set("mgrjob.dat", "fileuncheckfld", job.AppData + "unchecked.dat");
            File.WriteAllText(job.AppData + "unchecked.dat", "\\Top of Information Store\\Archive=true\n");
            job.Run();
            Assert.Equal("a1,a4,a5,a6", job.Items(Alice, "Inbox"));
            Assert.Equal("p1", job.Items(Alice, "Projects"));
            Assert.Equal("s1", job.Items(Alice, "Sent Items"));
            Assert.Equal("r1,r2", job.Items(Alice, "Archive"));
            Assert.Equal("h1,h2", job.Items(Alice, "Hidden Cache"));
            Assert.Equal("y1,y2", job.Items(Alice, "Sync Issues"));
            Assert.Equal("j1,j2", job.Items(Alice, "Junk Email"));
            Assert.Equal("d1,d2,a2,a3,p2,s2", job.Items(Alice, "Deleted Items"));
            Assert.Equal("b1", job.Items(Bob, "Inbox"));
            // Five removed: a2, a3, p2 and s2 from Alice plus b2 from Bob; a4 to a6 are near
            // duplicates and stay, as do the copies in Hidden Cache, Sync Issues and Junk Email.
            Assert.Equal(5, ClsData.TOTAL_ITEMS_REMOVED);

            string sReport = File.ReadAllText(job.ReportFolder(Application.StartupPath) + "Report.txt");
            Assert.Contains("[Operation Type: Remove Duplicates from Office 365 Mailbox]", sReport);
            Assert.Contains("[" + Alice + "]" + Environment.NewLine + "[" + Bob + "]", sReport);
            // Each mailbox log sits in the D3B3D843 subfolder, named by Util.MD5 of the address
            // written twice.
            string sLog = File.ReadAllText(job.ReportFolder(Application.StartupPath) + "D3B3D843" + Path.DirectorySeparatorChar + Util.MD5(Alice + Alice));
            Assert.Contains("[2 duplicate items removed from \\Top of Information Store\\Inbox]", sLog);
            Assert.Contains("[1 duplicate items removed from \\Top of Information Store\\Inbox\\Projects]", sLog);
            Assert.Contains("[1 duplicate items removed from \\Top of Information Store\\Sent Items]", sLog);
            Assert.Contains("You have excluded the folder '\\Top of Information Store\\Junk Email'", sLog);
            Assert.DoesNotContain("from \\Top of Information Store\\Archive]", sLog);
            // The progress file keeps the last state: Bob's mailbox with the running total of 5,
            // fields joined by ^split^ and the folder path written with forward slashes.
            Assert.StartsWith("FLD:/Top of Information Store/Inbox^split^^split^TOT:5^split^DST:Processing primary mailbox " + Bob, job.Read("o365prgs.dat"));
        }

        /// <summary>
        /// Quick mode leaves two Inbox items: a5 in both cases, plus a4 when the newest is retained
        /// or a1 when the oldest is. Hard delete sends nothing to Deleted Items, so Alice's keeps
        /// only d1 and d2 and Bob's is empty, which Items returns as an empty string.
        /// </summary>
        [Theory]
        [InlineData("Newest", "a4,a5")]
        [InlineData("Oldest", "a1,a5")]
        public void QuickModeKeepsTheRetainedCopyAndHardDeleteTakesTheRestOut(string sRetain, string sKept)
        {
            Job job = new Job();
            job.Set("remdup.dat", "MODE", "Quick");
            job.Set("remdup.dat", "RETAIN", sRetain);
            job.Set("remdup.dat", "DELETEMODE", "HardDelete");
            job.Set("remdup.dat", "LOGIN", "MODERN");
            // The job's folder, named without a trailing separator.
            File.WriteAllText(job.AppData + "jobpath.dat", job.AppData.TrimEnd(Path.DirectorySeparatorChar));
            job.Run();
            Assert.Equal(sKept, job.Items(Alice, "Inbox"));
            Assert.Equal("d1,d2", job.Items(Alice, "Deleted Items"));
            Assert.Equal("", job.Items(Bob, "Deleted Items"));
        }

        [Fact]
        public void DemoRemovesAtMostThirtyItemsAFolderAcrossPagesAndBatches()
        {
            Job job = new Job();
            XDocument store = job.Store;
            // Bob's Inbox, found as the parent of b1, holds b1 and b2, and 38 copies of b1 make 40
            // items, renamed x0 to x39 so the ids are unique. Of these 39 are duplicates, which
            // with Alice's five gives 44 found, and the demo limit removes 30 and leaves 10.
            XElement inbox = store.Descendants("item").Single(i => (string)i.Attribute("id") == "b1").Parent;
            for (int i = 0; i < 38; i++)
                inbox.Add(new XElement(inbox.Element("item")));
            foreach (var item in inbox.Elements("item").Select((e, n) => new { e, n }))
                item.e.SetAttributeValue("id", "x" + item.n);
            store.Save(job.AppData + "store.xml");
            // Set after new Job, whose constructor resets ClsData; pages of 7 and batches of 8
            // make the 30 removals cross several pages and batches.
            ClsData.LIST_PAGE_SIZE = 7;
            ClsData.MAX_DELETE_BATCH_SIZE = 8;
            job.Run();
            Assert.Equal(10, job.Items(Bob, "Inbox").Split(',').Length);
            Assert.Equal(30, job.Items(Bob, "Deleted Items").Split(',').Length);
            Assert.Equal(5 + 39, ClsData.TOTAL_DUPLICATES_FOUND);
        }

        /// <summary>
        /// For CLASSIC the test writes a user and a wrong password to cred.dat, for MODERN a wrong
        /// token to token.dat; either way the 401 is written to o365bkperror.dat and the report,
        /// and the store is untouched.
        /// </summary>
        [Theory]
        [InlineData("CLASSIC", "cred.dat", "admin@contoso.com\nwrong")]
        [InlineData("MODERN", "token.dat", "wrong-token")]
        public void AFailedSignInIsReportedAndNothingIsRemoved(string sLogin, string sSecretFile, string sSecret)
        {
            Job job = new Job();
            job.Set("remdup.dat", "LOGIN", sLogin);
            File.WriteAllText(job.AppData + sSecretFile, sSecret);
            RunAndAssertNothingRemoved(job);
            Assert.Contains("(401) Unauthorized", job.Read("o365bkperror.dat"));
            Assert.Contains("(401) Unauthorized", File.ReadAllText(job.ReportFolder(Application.StartupPath) + "Report.txt"));
        }

        [Fact]
        public void StopFileOneCancels()
        {
            Job job = new Job();
            File.WriteAllText(job.AppData + "o365stop.dat", "1");
            RunAndAssertNothingRemoved(job);
            // Cancelling leaves no thexit file, unlike a pause.
            Assert.Null(job.Read("thexit"));
        }

        [Fact]
        public void StopFileTwoPausesAndAStartResumesWithTheCarriedCount()
        {
            Job job = new Job();
            File.WriteAllText(job.AppData + "o365stop.dat", "2");
            RunAndAssertNothingRemoved(job);
            Assert.Equal("pause^split^0", job.Read("thexit"));
            // prvcnt holds count###mailbox###throttle time###state###ticks; with nothing processed
            // the count is 0 and the mailbox field is empty.
            Assert.Matches("^0######60###pause###[0-9]+$", job.Read("prvcnt"));

            // Resumed later than the throttle time, in the second mailbox, with 5 items removed before.
            job = new Job();
            File.WriteAllText(job.AppData + "thexit", "pause^split^5");
            File.WriteAllText(job.AppData + "prvcnt", "5###" + Bob + "###60###pause###" + DateTime.Now.AddMinutes(-2).Ticks);
            job.Run();
            Assert.Equal("a1,a2,a3,a4,a5,a6", job.Items(Alice, "Inbox"));
            Assert.Equal("b1", job.Items(Bob, "Inbox"));
            // Resuming at Bob skips Alice's mailbox, so her Inbox keeps a1 to a6 while b2 goes;
            // the total is the carried 5 plus 1, and a finished run deletes thexit and prvcnt.
            Assert.Equal(6, ClsData.TOTAL_ITEMS_REMOVED);
            Assert.Null(job.Read("thexit"));
            Assert.Null(job.Read("prvcnt"));
        }

        [Fact]
        public void AFolderErrorIsLoggedAndTheRunGoesOn()
        {
            Job job = new Job();
            SetFolderError(job, "The mailbox database is temporarily unavailable.");
            job.Run();
            Assert.Equal("a1,a2,a3,a4,a5,a6", job.Items(Alice, "Inbox"));
            // The failing Inbox keeps every item, yet its subfolder Projects is still cleaned, as
            // is Bob's mailbox, and no thexit is left.
            Assert.Equal("p1", job.Items(Alice, "Projects"));
            Assert.Equal("b1", job.Items(Bob, "Inbox"));
            Assert.Null(job.Read("thexit"));
            Assert.Contains("[Error: Unable to remove duplicates from [\\Top of Information Store\\Inbox]: " + Alice + " Description: The mailbox database is temporarily unavailable.]",
                File.ReadAllText(job.ReportFolder(Application.StartupPath) + "D3B3D843" + Path.DirectorySeparatorChar + Util.MD5(Alice + Alice)));
        }

        [Fact]
        public void AThrottlingErrorStartsTheProgramAgainWithTheThrottleTimeRaised()
        {
            Job job = new Job();
            SetFolderError(job, "The server cannot service this request right now. Try again later.");
            System.Diagnostics.Process oblezo = job.Start();
            // Polls up to 300 times at 100 ms, about 30 s, until the throttling error's thexit
            // appears.
            for (int i = 0; i < 300 && job.Read("thexit") == null; i++)
                System.Threading.Thread.Sleep(100);
            // The relaunched run waits out the throttle time; a pause then leaves what it carries.
            File.WriteAllText(job.AppData + "o365stop.dat", "2");
            Assert.True(oblezo.WaitForExit(60000));
            // The carried throttle time has risen from 60 to 300, the mailbox is Alice's, and no
            // O365EXE.dat marks an end.
            Assert.Matches("^0###" + Alice + "###300###pause###[0-9]+$", job.Read("prvcnt"));
            Assert.Null(job.Read("O365EXE.dat"));
            Assert.Equal("a1,a2,a3,a4,a5,a6", job.Items(Alice, "Inbox"));
        }

        [Fact]
        public void SettingsLinesSplitAtTheFirstEqualsSignAndAMissingKeyKeepsTheValue()
        {
            string sValue = "kept";
            // The line is split at the first '=' only, so the URL keeps its own a=b, and CRLF line
            // ends are handled.
            Util.ReadMigrationSettings("ConnURL", ref sValue, "admin=a\r\nConnURL=file:///s.xml?a=b\r\n");
            Assert.Equal("file:///s.xml?a=b", sValue);
            // A key absent from the text leaves the ref value as it was.
            Util.ReadMigrationSettings("filecred", ref sValue, "admin=a\n");
            Assert.Equal("file:///s.xml?a=b", sValue);
        }

        [Fact]
        public void ThrottlingMessagesAreKnownIgnoringCase()
        {
            // Matching ignores case, and a temporarily unavailable database is a plain folder
            // error, not throttling, so it brings no relaunch.
            Assert.True(DuplicateRemover.IsRelaunchOnThrottlingError("SERVER UNAVAILABLE"));
            Assert.False(DuplicateRemover.IsRelaunchOnThrottlingError("The mailbox database is temporarily unavailable."));
        }

        private static void RunAndAssertNothingRemoved(Job job)
        {
            // Compares the whole store's XML text before and after, so any change to any item
            // fails.
            string sStore = job.Store.ToString();
            job.Run();
            Assert.Equal(sStore, job.Store.ToString());
        }

        private static void SetFolderError(Job job, string sError)
        {
            XDocument store = job.Store;
            // First picks the first Inbox in document order, Alice's; the message set here is what
            // the program reports, and errorcount is set to 1.
            XElement inbox = store.Descendants("folder").First(f => (string)f.Attribute("name") == "Inbox");
            inbox.SetAttributeValue("error", sError);
            inbox.SetAttributeValue("errorcount", 1);
            store.Save(job.AppData + "store.xml");
        }
    }
}
