/*
 * Removes duplicate items from the Office 365 or Exchange mailboxes listed in the job and reports
 * the outcome. RemoveDuplicatesFromOffice365ExchangeMailbox connects with the job's credentials
 * and runs each mailbox through RemoveDuplicatesFromMailbox. That method walks the mailbox's
 * folders, and RemoveDuplicatesFromFolder reads each folder's items, keeps one per duplicate key
 * and deletes the rest in batches. Progress, totals and errors live in shared ClsData fields, and
 * every loop stops once ClsData.CANCEL_OPERATION is set. A throttling error writes resume files,
 * ends the run and starts the program again, which picks up at the mailbox it stopped in.
 */
using libedbutil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Exchange.WebServices.Data;

namespace RemoveDuplicate
{
    public class DuplicateRemover
    {
        /// <summary>
        /// Connects with the job's server settings and removes the duplicates from each selected mailbox
        /// </summary>
        /// <param name="sObleZoAppDataPath"></param>
        public static void RemoveDuplicatesFromOffice365ExchangeMailbox(string sObleZoAppDataPath)
        {
            // The shared service object is reconfigured for each mailbox, so its Credentials and
            // ImpersonatedUserId are left as the last mailbox set them.
            ExchangeService service = ClsData.OFFICE365_SERVICE;
            // Until it reaches a mailbox, a resumed run is still at the one it resumes from.
            ClsData.sMailboxnameSrc = ClsData.PrvMailboxname;
            // A relaunched run waits out the throttle time, counted from the error that relaunched it.
            while (ClsData.bRetainLogFile && ClsData.AVOID_THROTTLE && !ClsData.CANCEL_OPERATION && (DateTime.Now - ClsData.INIT_RLAUNCH_ERR_TIME).TotalSeconds < ClsData.CONST_THROTTLE_TIME)
            {
                // The wait checks for cancel about every 100 ms, so a cancel during the throttle
                // pause is seen quickly.
                ClsRemDuplicate.CheckForCancel();
                System.Threading.Thread.Sleep(100);
            }
            try
            {
                ClsReadWriteSettings.ReadServerConSettings(ClsData.sAppDataJobFldPath);
                // Entries read from the file are added to the table or overwrite it; a missing
                // file leaves the table as it was.
                Util.ReadHashtableFromFile(Util.FormatFolderPath(ClsData.sAppDataJobFldPath) + ClsData.HSH_REM_DUP_MAILBOX_LIST_FILE, ref ClsData.HSH_REM_DUP_MAILBOX_LIST);
                service.Url = new Uri(ClsData.OFFICE365_SERVICE_URL);
                if (ClsData.bClassicMethod)
                {
                    // If the login file is absent, the password and user keep the values they
                    // already had.
                    Util.ReadLoginData(ClsData.sAppDataJobFldPath, ClsData.CREDENTIAL_FILE_SRC, ref ClsData.sPassword, ref ClsData.sUser);
                    service.Credentials = new WebCredentials(ClsData.OFFICE365_USER_NAME, ClsData.sPassword);
                }
                else
                {
                    // A missing token file reads as an empty string, so the token is empty rather
                    // than an exception being thrown here.
                    service.Credentials = new OAuthCredentials(Util.ReadTxtFile(Util.FormatFolderPath(ClsData.sAppDataJobFldPath) + ClsData.FILE_O365_OAUTH_TOKEN_SRC, Encoding.UTF8, false).Trim());
                }
                // Binding the admin's own root tells a failed sign-in before any mailbox is touched.
                Folder.Bind(service, WellKnownFolderName.MsgFolderRoot);
            }
            catch (Exception ex1)
            {
                // A connection is judged successful only when o365ConnError is empty, so the field
                // must be empty on entry or the run stops after the header even on a good
                // connection.
                ClsData.o365ConnError = "Unable to connect: " + ex1.Message;
                ClsRemDuplicate.ErrorDataFormatting(ClsData.o365ConnError);
            }
            bool bConnected = string.IsNullOrEmpty(ClsData.o365ConnError);
            // The header is written once; it carries a connection error ahead of it.
            ClsRemDuplicate.GenerateReport("", "", true, ClsData.HSH_REM_DUP_MAILBOX_LIST, "");
            if (!bConnected)
                return;
            // The admin credentials are kept so that a mailbox after a hosted one goes back to
            // them.
            ExchangeCredentials adminCredentials = service.Credentials;
            List<string> lstMailboxes = ClsData.HSH_REM_DUP_MAILBOX_LIST.Keys.Cast<string>().Select(s => s.Split(new string[] { "^split^" }, StringSplitOptions.None)[0]).OrderBy(s => s).ToList();
            // A resumed run starts at the mailbox it stopped in.
            foreach (string sMailbox in lstMailboxes.Skip(Math.Max(0, lstMailboxes.IndexOf(ClsData.PrvMailboxname))))
            {
                ClsRemDuplicate.CheckForCancel();
                if (ClsData.CANCEL_OPERATION)
                    break;
                // A hosted mailbox that has stored credentials signs in as itself with no
                // impersonation. Every other mailbox is opened by the admin account impersonating
                // its SMTP address.
                bool bHosted = ClsData.bHostedExchangeSelectedSrc && ClsData.HSH_365_EXCH_MAILBOX_WITH_CRED_SRC.ContainsKey(sMailbox);
                service.Credentials = bHosted ? new WebCredentials(sMailbox, ClsData.HSH_365_EXCH_MAILBOX_WITH_CRED_SRC[sMailbox].ToString()) : adminCredentials;
                service.ImpersonatedUserId = bHosted ? null : new ImpersonatedUserId(ConnectingIdType.SmtpAddress, sMailbox);
                RemoveDuplicatesFromMailbox(service, sMailbox);
            }
        }
        /// <summary>
        /// Walks every folder under the connection method's root
        /// </summary>
        private static void RemoveDuplicatesFromMailbox(ExchangeService service, string sMailbox)
        {
            // The current mailbox is recorded so that RelaunchExeOnThreadHang writes it into the
            // resume file.
            ClsData.sMailboxnameSrc = sMailbox;
            try
            {
                // The set is cleared before FindHiddenFolders so entries from the previous mailbox
                // do not remain.
                ClsData.BKP365_HSH_HIDDEN_FOLDERS.Clear();
                ClsRemDuplicate.FindHiddenFolders(service);
                // Method "3" uses the archive's root and its deleted items. Method "2" walks the
                // public folder root but takes the deleted items of the mailbox. Any other value
                // uses the mailbox root.
                bool bArchive = ClsData.O365_LIVEEXCH_CON_METHOD_SRC == "3";
                ClsData.DELETED_ITEMS_FOLDER_ID = Folder.Bind(service, bArchive ? WellKnownFolderName.ArchiveDeletedItems : WellKnownFolderName.DeletedItems).Id;
                WellKnownFolderName rootFolder = ClsData.O365_LIVEEXCH_CON_METHOD_SRC == "2" ? WellKnownFolderName.PublicFoldersRoot : bArchive ? WellKnownFolderName.ArchiveMsgFolderRoot : WellKnownFolderName.MsgFolderRoot;
                // A single deep search with a page size of Int32.MaxValue returns the whole folder
                // tree without further paging.
                foreach (Folder folder in service.FindFolders(rootFolder, new FolderView(Int32.MaxValue) { Traversal = FolderTraversal.Deep }))
                {
                    ClsRemDuplicate.CheckForCancel();
                    if (ClsData.CANCEL_OPERATION)
                        break;
                    RemoveDuplicatesFromFolder(service, folder, sMailbox);
                }
            }
            catch (Exception ex1)
            {
                // The error is reported for this mailbox and then reset so the next report does
                // not carry it. If the text is a throttling error, the relaunch sets
                // CANCEL_OPERATION and the mailbox loop stops; otherwise the loop goes on to the
                // next mailbox.
                ClsData.o365MigrationError = ex1.Message;
                ClsRemDuplicate.ErrorDataFormatting(ex1.Message);
                ClsRemDuplicate.GenerateReport("", sMailbox, false, ClsData.HSH_REM_DUP_MAILBOX_LIST, "");
                ClsData.o365MigrationError = "";
                RelaunchOnThrottlingError(ex1.Message);
            }
        }
        /// <summary>
        /// Finds the folder's duplicates, keeps one item of each group and deletes the rest in batches
        /// </summary>
        private static void RemoveDuplicatesFromFolder(ExchangeService service, Folder folder, string sMailbox)
        {
            // The path is built outside the try, so a failure here goes to the mailbox-level catch
            // and ends that mailbox.
            string sFolderPath = ClsRemDuplicate.GetEWSFolderPath(service, folder, sMailbox);
            try
            {
                // Hidden folders, system folders and the deleted items folder are skipped without
                // a report line; skipping deleted items keeps moved duplicates from being scanned
                // again.
                if (ClsData.BKP365_HSH_HIDDEN_FOLDERS.Contains(folder.Id) || ClsRemDuplicate.ExcludeSystemFolders(folder.DisplayName) || folder.Id.Equals(ClsData.DELETED_ITEMS_FOLDER_ID))
                    return;
                // The match is on the lower-cased display name, so the exclude list has to hold
                // lower-case names.
                if (ClsData.BKP365_LST_ExcludeFolders.Contains(folder.DisplayName.ToLower()))
                {
                    ClsData.o365ExcludedFolder = sFolderPath;
                    ClsRemDuplicate.GenerateReport(sFolderPath, sMailbox, false, ClsData.HSH_REM_DUP_MAILBOX_LIST, "");
                    return;
                }
                if (ClsData.HASH_TREE_UNCHECK_SUBFOLDERS_EXCLUDE_LIST.Count > 0 && !ClsRemDuplicate.DecideExcludeOrIncludeMigration(sFolderPath, folder, ClsData.HASH_TREE_UNCHECK_SUBFOLDERS_EXCLUDE_LIST))
                    return;
                Util.WriteTrace("Removing duplicates from " + sFolderPath + " (" + ClsRemDuplicate.AssignFolderClass(ref folder) + ")", ref ClsData.sAppData, false, ClsData.MailTrace);
                // The per-folder counters are reset, so duplicates are matched only within one
                // folder and never across folders.
                ClsData.TOTAL_ITEMS_REMOVED_FOLDERWISE = 0;
                ClsData.UNIQUE_LIST.Clear();
                ClsData.DUPLICATES_LIST.Clear();
                ClsRemDuplicate.ProgressDataFormatting("", sFolderPath, ClsData.TOTAL_ITEMS_REMOVED.ToString(), sMailbox);
                List<Item> lstItems = new List<Item>();
                // Each page starts at the offset the server returned. With 250 items and a page
                // size of 100, the pages start at 0, 100 and 200, and the third page reports no
                // more items.
                ItemView view = new ItemView(ClsData.LIST_PAGE_SIZE, 0);
                FindItemsResults<Item> results;
                do
                {
                    ClsRemDuplicate.CheckForCancel();
                    // A cancel while paging leaves the folder without a report line.
                    if (ClsData.CANCEL_OPERATION)
                        return;
                    results = service.FindItems(folder.Id, view);
                    lstItems.AddRange(results.Items);
                    view.Offset = results.NextPageOffset ?? 0;
                } while (results.MoreAvailable);
                // The first item met of each group is kept: the newest or the oldest by received time.
                IEnumerable<Item> lstOrdered = ClsData.sRETAIN == "Oldest" ? lstItems.OrderBy(i => i.DateTimeReceived) : lstItems.OrderByDescending(i => i.DateTimeReceived);
                // OrderBy is stable, so items with the same received time keep the server's order.
                foreach (Item item in lstOrdered)
                {
                    string sKey = DuplicateKey(item);
                    // For three items with one key received at times 1, 2 and 3 and Newest
                    // retained, the order is 3, 2, 1. Item 3 is kept and items 2 and 1 are marked
                    // as duplicates.
                    if (!ClsData.UNIQUE_LIST.ContainsKey(sKey))
                    {
                        ClsData.UNIQUE_LIST.Add(sKey, item.Id.UniqueId);
                        continue;
                    }
                    // This count includes duplicates beyond the demo cap, even though those are
                    // not deleted.
                    ClsData.TOTAL_DUPLICATES_FOUND++;
                    // The demo removes at most 30 items a folder.
                    if (!ClsData.ALLOW_ONLY_30MAILS || ClsData.DUPLICATES_LIST.Count < 30)
                    {
                        ClsData.DUPLICATES_LIST.Add(item.Id.UniqueId, sKey);
                    }
                }
                // The delete mode is parsed ignoring case. An unknown name throws, and the catch
                // below reports it for the folder.
                DeleteMode deleteMode = (DeleteMode)Enum.Parse(typeof(DeleteMode), ClsData.sDELETE_MODE, true);
                List<ItemId> lstIds = ClsData.DUPLICATES_LIST.Keys.Select(s => new ItemId(s)).ToList();
                // With 120 ids and a batch size of 50, the batches cover items 0–49, 50–99 and
                // 100–119.
                for (int i = 0; i < lstIds.Count; i += ClsData.MAX_DELETE_BATCH_SIZE)
                {
                    ClsRemDuplicate.CheckForCancel();
                    if (ClsData.CANCEL_OPERATION)
                        break;
                    // Only responses with Success are counted, so items the server failed to
                    // delete do not raise the totals.
                    int iRemoved = service.DeleteItems(lstIds.Skip(i).Take(ClsData.MAX_DELETE_BATCH_SIZE), deleteMode, SendCancellationsMode.SendToNone, AffectedTaskOccurrence.AllOccurrences).Count(r => r.Result == ServiceResult.Success);
                    ClsData.TOTAL_ITEMS_REMOVED += iRemoved;
                    ClsData.TOTAL_ITEMS_REMOVED_FOLDERWISE += iRemoved;
                    ClsRemDuplicate.ProgressDataFormatting("", sFolderPath, ClsData.TOTAL_ITEMS_REMOVED.ToString(), sMailbox);
                }
                ClsRemDuplicate.GenerateReport(sFolderPath, sMailbox, false, ClsData.HSH_REM_DUP_MAILBOX_LIST, ClsData.TOTAL_ITEMS_REMOVED_FOLDERWISE + " duplicate items removed from " + sFolderPath);
            }
            catch (Exception ex1)
            {
                // The search error is passed to the report through this shared field, and the
                // relaunch check then runs.
                ClsData.sMigrationFindResultError = ex1.Message;
                ClsRemDuplicate.GenerateReport(sFolderPath, sMailbox, false, ClsData.HSH_REM_DUP_MAILBOX_LIST, "");
                RelaunchOnThrottlingError(ex1.Message);
            }
        }
        /// <summary>
        /// "Full" compares item class, subject, sender, sent and received times and size; any other mode subject, sender and sent time
        /// </summary>
        private static string DuplicateKey(Item item)
        {
            // Items that are not email messages, or that have no sender, get an empty sender in
            // the key.
            string sSender = (item as EmailMessage)?.Sender?.Address ?? "";
            if (ClsData.sREM_MODE == "Full")
            {
                // Times are compared as ticks, i.e. to 100 ns. Two items match only when every
                // field matches exactly.
                return string.Join("^split^", item.ItemClass, item.Subject, sSender, item.DateTimeSent.Ticks, item.DateTimeReceived.Ticks, item.Size);
            }
            // Any mode other than the exact, case-sensitive "Full" uses this shorter key, so
            // copies with different sizes or received times still match.
            return string.Join("^split^", item.Subject, sSender, item.DateTimeSent.Ticks);
        }
        private static void RelaunchOnThrottlingError(string sError)
        {
            if (IsRelaunchOnThrottlingError(sError))
            {
                RelaunchExeOnThreadHang(false, sError);
            }
        }
        /// <summary>
        /// True when the error text holds one of the server's throttling messages, ignoring case
        /// </summary>
        public static bool IsRelaunchOnThrottlingError(string sError)
        {
            // The error text is searched for each of the four throttling strings anywhere in it.
            return new[] { ClsData.sError6, ClsData.sError61, ClsData.sError62, ClsData.sError63 }.Any(s => sError.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// Leaves the resume files that the next start reads and ends this run; unless pausing, starts the program again
        /// </summary>
        public static void RelaunchExeOnThreadHang(bool bPause, string sReason)
        {
            // The lock allows one caller at a time. The first caller sets CANCEL_OPERATION, so any
            // later caller returns without writing the files again.
            lock (ClsData.threadLockRetryOnHang)
            {
                if (ClsData.CANCEL_OPERATION)
                    return;
                string sAppDataPath = Util.FormatFolderPath(ClsData.sAppDataObleZoPath);
                // The first file holds "reason^split^total removed". The second holds total
                // removed, current mailbox, throttle time, reason and the current ticks, joined by
                // "###".
                Util.WriteTxtFile(sAppDataPath + ClsData.FILE_EXIT_PROCESS, sReason + "^split^" + ClsData.TOTAL_ITEMS_REMOVED, Encoding.UTF8);
                Util.WriteTxtFile(sAppDataPath + ClsData.FILE_EXIT_PROCESS_ITEMCNT, string.Join("###", ClsData.TOTAL_ITEMS_REMOVED, ClsData.sMailboxnameSrc, ClsData.CONST_THROTTLE_TIME, sReason, DateTime.Now.Ticks), Encoding.UTF8);
                // Setting CANCEL_OPERATION stops the mailbox, folder, paging and batch loops at
                // their next check.
                ClsData.CANCEL_OPERATION = true;
                if (!bPause)
                {
                    // The new instance can only take the mutex once this one lets it go.
                    try { Program.exemutex.ReleaseMutex(); } catch { }
                    // The new process starts while this one is still winding down through its
                    // cancel checks.
                    System.Diagnostics.Process.Start(Application.ExecutablePath);
                }
            }
        }
    }
}
