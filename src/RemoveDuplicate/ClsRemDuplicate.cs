/*
 * Loads the settings for one duplicate-removal run into the shared static fields of ClsData, then
 * hands control to DuplicateRemover.RemoveDuplicatesFromOffice365ExchangeMailbox. The settings
 * come from files in an app-data folder or a job folder. It also restores the removed-item count
 * and the throttle time left by an earlier run that stopped. The other helpers serve that run over
 * Exchange Web Services: they resolve a folder's display path, decide whether a folder is
 * included, collect hidden folders and give a folder a default class. Progress, error and report
 * text is written to files. CheckForCancel polls a stop file so a running loop can end or pause,
 * and most methods catch their own exceptions, so a failure shows up as a default return value or
 * a trace line.
 */
using libedbutil;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Exchange.WebServices.Data;

namespace RemoveDuplicate
{
    /// <summary>
    /// Every member is static and shares its state through ClsData, so the order in which callers
    /// set and read those fields matters more than any instance state.
    /// </summary>
    public class ClsRemDuplicate
    {
        /// <summary>
        /// Function to read all the process settings on DuplicateRemover start up
        /// </summary>
        /// <param name="sObleZoAppDataPath"></param>
        public static void ReadLoginDetailsAndRemoveDuplicates(string sObleZoAppDataPath)
        {
            // An exception that escapes the steps below lands in the last catch, which traces it
            // and writes its message to the error file. Two such cases are a non-numeric count in
            // the exit file and a failure inside the removal run.
            try
            {
                Util.WriteTrace("Inside ReadLoginDetails", ref ClsData.sAppData, false, ClsData.MailTrace);
                // The marker "1" goes into pstexelaunched.dat in the app-data folder before any
                // setting is read; Program.StartRemoveDup writes the same marker.
                Util.WriteTxtFile(Util.FormatFolderPath(sObleZoAppDataPath) + "pstexelaunched.dat", "1", Encoding.UTF8);
                // Read the Custom Path which contains AppData files
                if (Util.FileExists(sObleZoAppDataPath + ClsData.sAppDataJobFldFilePath))
                {
                    // When the override file exists, its whole text becomes the job folder. When
                    // the file is missing or its text is empty, the next check falls back to the
                    // app-data path, so the settings readers below get a non-empty folder.
                    ClsData.sAppDataJobFldPath = Util.ReadAllText(sObleZoAppDataPath + ClsData.sAppDataJobFldFilePath);
                }
                if(string.IsNullOrEmpty(ClsData.sAppDataJobFldPath))
                {
                    ClsData.sAppDataJobFldPath = sObleZoAppDataPath;
                }
                //read Migration runtime options
                ClsReadWriteSettings.ReadMigrationJobDetails(ClsData.sAppDataJobFldPath);
                // Read the Custom Path settings
                ClsReadWriteSettings.ReadMigrationSettings(ClsData.sAppDataJobFldPath);
                //Read Advanced Settings
                ClsReadWriteSettings.ReadAdvancedSettings(ClsData.sAppDataJobFldPath);
                //read Custom migration options
                if (Util.FileExists(Util.FormatFolderPath(ClsData.sAppDataJobFldPath) + ClsData.REM_DUPLICATE_DATA_FILE))
                {
                    // The data file is optional. Without it, HSH_REM_DUPLICATE keeps whatever it
                    // already holds, and if that is empty the whole block below is skipped and
                    // every option keeps its ClsData value.
                    Util.ReadHashtableFromFile(Util.FormatFolderPath(ClsData.sAppDataJobFldPath) + ClsData.REM_DUPLICATE_DATA_FILE, ref ClsData.HSH_REM_DUPLICATE);
                }
                if (ClsData.HSH_REM_DUPLICATE.Count > 0)
                {
                    //Get Login Type
                    if (ClsData.HSH_REM_DUPLICATE.ContainsKey("LOGIN"))
                    {
                        ClsData.sLoginType = ClsData.HSH_REM_DUPLICATE["LOGIN"].ToString();
                    }
                    // Only the exact, case-sensitive value "MODERN" turns off the classic method.
                    // Any other sLoginType, including one left over when the LOGIN key is missing,
                    // selects the classic method.
                    if (ClsData.sLoginType == "MODERN")
                    {
                        ClsData.bClassicMethod = false;
                    }
                    else
                    {
                        ClsData.bClassicMethod = true;
                    }
                    //Get Office365 or Exchange connection type
                    if (ClsData.HSH_REM_DUPLICATE.ContainsKey("CONN"))
                    {
                        ClsData.OFFICE365_LIVEEXCHANGE = ClsData.HSH_REM_DUPLICATE["CONN"].ToString();
                    }
                    //To Identify the the Migration Mode
                    if (Util.VerifyHashForNullOrEmpty(ref ClsData.HSH_REM_DUPLICATE, "DELETEMODE", true, true, true))
                    {
                        // These four options are copied only when VerifyHashForNullOrEmpty accepts
                        // the key, so a rejected or missing entry keeps the prior ClsData value.
                        ClsData.sDELETE_MODE = ClsData.HSH_REM_DUPLICATE["DELETEMODE"].ToString();
                    }
                    if (Util.VerifyHashForNullOrEmpty(ref ClsData.HSH_REM_DUPLICATE, "MODE", true, true, true))
                    {
                        ClsData.sREM_MODE = ClsData.HSH_REM_DUPLICATE["MODE"].ToString();
                    }
                    if (Util.VerifyHashForNullOrEmpty(ref ClsData.HSH_REM_DUPLICATE, "RETAIN", true, true, true))
                    {
                        ClsData.sRETAIN = ClsData.HSH_REM_DUPLICATE["RETAIN"].ToString();
                    }
                    if (Util.VerifyHashForNullOrEmpty(ref ClsData.HSH_REM_DUPLICATE, "MAP_FILE_NAME", true, true, true))
                    {
                        ClsData.MAP_FILE_NAME = ClsData.HSH_REM_DUPLICATE["MAP_FILE_NAME"].ToString();
                    }
                    // Limit EDB migration to 30 items per folder
                    string sDemoStatus = "D";
                    // With no DEMO key the status stays "D", so the per-folder limit is on by
                    // default; only a DEMO value other than "D" lifts it.
                    if (ClsData.HSH_REM_DUPLICATE.ContainsKey("DEMO"))
                    {
                        sDemoStatus = ClsData.HSH_REM_DUPLICATE["DEMO"].ToString();
                    }
                    if (sDemoStatus == "D")
                    {
                        ClsData.ALLOW_ONLY_30MAILS = true;
                    }
                    else
                    {
                        ClsData.ALLOW_ONLY_30MAILS = false;
                    }
                }
                // Two files record a run that stopped early: the exit file holds fields joined by
                // "^split^", and the item-count file holds fields joined by "###". Both are read
                // from the app-data folder, not the job folder.
                string sExitData = Util.ReadTxtFile(sObleZoAppDataPath + ClsData.FILE_EXIT_PROCESS, Encoding.UTF8, false);
                string sExitDataCnt = Util.ReadTxtFile(sObleZoAppDataPath + ClsData.FILE_EXIT_PROCESS_ITEMCNT, Encoding.UTF8, false);
                //RESUME
                if (!string.IsNullOrEmpty(sExitData))
                {
                    // Example: "x^split^1200" yields a removed count of 1200. RemoveEmptyEntries
                    // drops blank fields, so "^split^1200" gives a single field and the count is
                    // left unchanged.
                    string[] sMessageArr = sExitData.Split(new string[] { "^split^" }, StringSplitOptions.RemoveEmptyEntries);
                    if (sMessageArr.Length >= 2)
                    {
                        ClsData.TOTAL_ITEMS_REMOVED = Convert.ToInt64(sMessageArr[1]);
                    }
                    // Any non-empty exit file counts as a resume. It sets bRetainLogFile, so
                    // GenerateReport keeps the existing Report.txt instead of writing a new
                    // header.
                    ClsData.bRetainLogFile = true;
                    Util.WriteTrace("Backend::Auto restart migration backend exe: ", ref ClsData.sAppData, ClsData.ExtraMessageTest, ClsData.MailTrace);
                    try
                    {
                        if (!string.IsNullOrEmpty(sExitDataCnt))
                        {
                            // The count file needs at least five fields, in this order: removed
                            // count, previous mailbox name, throttle seconds, last error text and
                            // relaunch time in ticks. With fewer fields none are taken and the
                            // relaunch time becomes now; "1200###mbx1###30###err###<ticks>"
                            // restores 1200 items and 30 seconds.
                            string[] sMessageArrCnt = sExitDataCnt.Split(new string[] { "###" }, StringSplitOptions.RemoveEmptyEntries);
                            long iRelaunchTime = DateTime.Now.Ticks;
                            if (sMessageArrCnt.Length >= 5)
                            {
                                // When all five fields are present, this count overrides the one
                                // just taken from the exit file.
                                ClsData.TOTAL_ITEMS_REMOVED = Convert.ToInt64(sMessageArrCnt[0]);
                                ClsData.PrvMailboxname = sMessageArrCnt[1];
                                ClsData.CONST_THROTTLE_TIME = Convert.ToInt32(sMessageArrCnt[2]);
                                ClsData.RELAUNCH_ERROR = sMessageArrCnt[3];
                                iRelaunchTime = Convert.ToInt64(sMessageArrCnt[4]);
                            }
                            ClsData.INIT_RLAUNCH_ERR_TIME = new DateTime(iRelaunchTime);
                        }
                        //if error is throttling then only we need to relaunch by increasing the seconds
                        if (!string.IsNullOrEmpty(ClsData.RELAUNCH_ERROR))
                        {
                            if (DuplicateRemover.IsRelaunchOnThrottlingError(ClsData.RELAUNCH_ERROR))
                            {
                                // The search uses the en-US culture and ignores case, so the
                                // result does not depend on the machine's culture. A non-negative
                                // index means sError6 occurs in the error text.
                                int iRetIndex = new CultureInfo("en-US").CompareInfo.IndexOf(ClsData.RELAUNCH_ERROR, ClsData.sError6, CompareOptions.IgnoreCase);
                                // The throttle time grows only while it is below SEC_150_MB_TRF:
                                // an sError6 match jumps straight to that value, and any other
                                // throttling error adds INCREMENT_SECONDS. With, say, a limit of
                                // 100 and a step of 20, 40 becomes 60 on a plain throttling error
                                // or 100 on a match; at 100 or above it stays.
                                if (ClsData.CONST_THROTTLE_TIME < ClsData.SEC_150_MB_TRF)
                                {
                                    if (iRetIndex >= 0)
                                    {
                                        ClsData.CONST_THROTTLE_TIME = ClsData.SEC_150_MB_TRF;
                                    }
                                    else
                                    {
                                        ClsData.CONST_THROTTLE_TIME = ClsData.CONST_THROTTLE_TIME + ClsData.INCREMENT_SECONDS;
                                    }
                                }
                            }
                            Util.WriteTrace("THROTTLE_TIME: " + ClsData.CONST_THROTTLE_TIME.ToString() + " Seconds", ref ClsData.sAppData, false, ClsData.MailTrace);
                            // The throttle time is traced whenever an error text was restored,
                            // whether or not it counted as throttling. Clearing the error
                            // afterwards applies the adjustment once per relaunch.
                            ClsData.RELAUNCH_ERROR = "";
                        }

                    }
                    catch
                    {
                        // A malformed count file resets only the removed count; fields assigned
                        // before the failing one keep their new values.
                        ClsData.TOTAL_ITEMS_REMOVED = 0;
                    }
                }
                // Both exit files are deleted from sAppDataObleZoPath before the run starts. Their
                // content is therefore read once, and a later stop has to write fresh ones.
                Util.DeleteFile(Util.FormatFolderPath(ClsData.sAppDataObleZoPath) + ClsData.FILE_EXIT_PROCESS);
                Util.DeleteFile(Util.FormatFolderPath(ClsData.sAppDataObleZoPath) + ClsData.FILE_EXIT_PROCESS_ITEMCNT);
                string sErrorData = "";
                DuplicateRemover.RemoveDuplicatesFromOffice365ExchangeMailbox(sObleZoAppDataPath);
                if (!string.IsNullOrEmpty(sErrorData))
                {
                    Util.binary_writer_encode(Util.FormatFolderPath(sObleZoAppDataPath) + ClsData.REM_DUP_ERROR_FILE, sErrorData, Encoding.UTF8);
                }
            }
            catch (Exception ex1)
            {
                // Only the direct inner exception is used when one exists, not any deeper one; its
                // message becomes the error file text.
                Exception exInner = ex1.InnerException ?? ex1;
                Util.WriteTrace("Error inside ReadLoginDetails: " + exInner.ToString(), ref ClsData.sAppData, false, ClsData.MailTrace);
                Util.binary_writer_encode(Util.FormatFolderPath(sObleZoAppDataPath) + ClsData.REM_DUP_ERROR_FILE, exInner.Message, Encoding.UTF8);
            }
        }
        /// <summary>
        /// This function will return folder path from a Exchange Web Services
        /// </summary>
        /// <param name="service"></param>
        /// <param name="Folder"></param>
        /// <param name="sMailBoxName"></param>
        /// <returns></returns>
        public static string GetEWSFolderPath(ExchangeService service, Folder Folder, string sMailBoxName)
        {
            // An empty string is returned when the bind fails, the property is absent or any step
            // throws, and callers cannot tell these cases apart.
            string sItemPath = string.Empty;
            try
            {
                Object folderPath;
                var pidTagFolderPath = new ExtendedPropertyDefinition(0x66B5, MapiPropertyType.String);
                // The folder is bound again with first-class properties plus this extended string
                // property so that TryGetProperty can read it. This costs one server call per
                // folder.
                Folder boundFolder = Folder.Bind(service, Folder.Id, new PropertySet(BasePropertySet.FirstClassProperties) { pidTagFolderPath });
                // The value is turned into its UTF-16LE bytes as hex, and every FE-FF pair becomes
                // 5C-00, a backslash in UTF-16LE. The bytes are then decoded back, so the result
                // uses the backslash separators that DecideExcludeOrIncludeMigration compares
                // against.
                if (boundFolder.TryGetProperty(pidTagFolderPath, out folderPath))
                {
                    //replace the path separator and decode
                    sItemPath = Encoding.Unicode.GetString(HexStringToByteArray(BitConverter.ToString(Encoding.Unicode.GetBytes((string)folderPath)).Replace("FE-FF", "5C-00").Replace("-", "")));

                }
            }
            catch (Exception ex1)
            {
                Util.WriteTrace("Error in GetEWSFolderPath : " + ex1.Message, ref ClsData.sAppData, false, ClsData.MailTrace);
            }
            return sItemPath;
        }
        /// <summary>
        /// Decide if a folder needs to be migrated
        /// </summary>
        /// <param name="sFolderPath"></param>
        /// <returns></returns>
        public static bool DecideExcludeOrIncludeMigration(string sFolderPath, Microsoft.Exchange.WebServices.Data.Folder objFolder, Hashtable EXCLUDE_SUBFLD_LIST)
        {
            // The result starts false, so an empty exclusion list, a null folder or any exception
            // means "exclude". Only a folder whose ChildFolderCount is zero or less is included
            // without any check.
            bool bInclude = false;
            try
            {
                if (objFolder.ChildFolderCount <= 0)
                {
                    return true;
                }
                // EWS folder paths always use backslashes, whatever the local directory separator.
                sFolderPath = sFolderPath.TrimEnd('\\') + "\\";
                //Determine based on the whether the key exists
                foreach (string keyval in EXCLUDE_SUBFLD_LIST.Keys)
                {
                    // Substring matching means any key that contains this path as a prefix or
                    // infix leaves the folder out. The comparison ignores case.
                    if (keyval.ToLower().Contains(sFolderPath.ToLower()))
                    {
                        // Example: path "Inbox" becomes "Inbox\". A key "Inbox\Old" contains it
                        // and excludes Inbox, while a key "Inbox" alone does not, because it lacks
                        // the trailing backslash.
                        bInclude = false;
                        break;
                    }
                    else
                    {
                        // A non-matching key sets include, but the first matching key sets it back
                        // to false and ends the loop, so it stays true only if no key matched.
                        bInclude = true;
                    }
                }
                //Determine based on the values
                if (bInclude)
                {
                    try
                    {
                        // The second check looks up the path without its trailing backslash as an
                        // exact key, and a value of "true" in any letter case excludes the folder.
                        // A missing key returns null, ToString throws, and the empty catch leaves
                        // the folder included.
                        sFolderPath = sFolderPath.TrimEnd('\\');
                        if (EXCLUDE_SUBFLD_LIST[sFolderPath].ToString().ToLower() == "true")
                        {
                            bInclude = false;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return bInclude;
        }
        /// <summary>
        /// Returns all hidden folders
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        public static void FindHiddenFolders(ExchangeService service)
        {
            // Any failure, including a failed FindFolders call, is swallowed, and folders added
            // before it stay in BKP365_HSH_HIDDEN_FOLDERS.
            try
            {
                //https://social.msdn.microsoft.com/Forums/office/en-US/a53041c5-3bdb-49b0-b000-3b937bad312a/how-to-get-all-hidden-folders-from-ews-managed-api-using-c?forum=exchangesvrdevelopment
                //Get ID of hidden folder
                ExtendedPropertyDefinition pidTagAttrHidden = new ExtendedPropertyDefinition(0x10F4, MapiPropertyType.Boolean);

                //Folder View
                var view = new FolderView(Int32.MaxValue)
                {
                    PropertySet = new PropertySet(pidTagAttrHidden, FolderSchema.DisplayName),
                    Traversal = FolderTraversal.Deep
                };

                // The search root follows the source connection method, and the traversal is deep
                // in every case. "2" searches under the public folders root, "3" under the archive
                // recoverable items root, and any other value under the message folder root.
                FindFoldersResults findFolderResults = null;

                if (ClsData.O365_LIVEEXCH_CON_METHOD_SRC == "2")
                {
                    findFolderResults = service.FindFolders(WellKnownFolderName.PublicFoldersRoot, new SearchFilter.IsEqualTo(pidTagAttrHidden, true), view);
                }
                else if (ClsData.O365_LIVEEXCH_CON_METHOD_SRC == "3")
                {
                    findFolderResults = service.FindFolders(WellKnownFolderName.ArchiveRecoverableItemsRoot, new SearchFilter.IsEqualTo(pidTagAttrHidden, true), view);
                }
                else
                {
                    findFolderResults = service.FindFolders(WellKnownFolderName.MsgFolderRoot, new SearchFilter.IsEqualTo(pidTagAttrHidden, true), view);
                }

                // The view asks for Int32.MaxValue results in one page, so only this single
                // FindFolders result is walked and there is no paging loop.
                foreach (Folder hiddenFolder in findFolderResults)
                {
                    // Polling for cancel on every folder lets a stop request end the loop early,
                    // which leaves the hidden-folder table partly filled.
                    CheckForCancel();
                    if (ClsData.CANCEL_OPERATION)
                        break;

                    // Entries are keyed by folder Id with the display name as value, so repeated
                    // calls add no duplicates.
                    if (!ClsData.BKP365_HSH_HIDDEN_FOLDERS.Contains(hiddenFolder.Id))
                    {
                        ClsData.BKP365_HSH_HIDDEN_FOLDERS.Add(hiddenFolder.Id, hiddenFolder.DisplayName);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Return true if the folder name is one of the system folders
        /// (Sync Issues, Conflicts, Local Failures, Server Failures, Search Folders, Search subfolders)
        ///</summary>
        /// <param name="sFolderName"></param>
        public static bool ExcludeSystemFolders(string sFolderName)
        {
            try
            {
                // Matching is whole-name and case-insensitive through ToLower: "CONFLICTS"
                // matches, but "Conflicts 1" does not. A null or empty name returns false.
                if (!string.IsNullOrEmpty(sFolderName))
                {
                    if (sFolderName.ToLower() == "Sync Issues".ToLower() ||
                        sFolderName.ToLower() == "Conflicts".ToLower() ||
                        sFolderName.ToLower() == "Local Failures".ToLower() ||
                        sFolderName.ToLower() == "Server Failures".ToLower() ||
                        sFolderName.ToLower() == "Search Folders".ToLower() ||
                        sFolderName.ToLower() == "Search subfolders".ToLower()
                        )
                    {
                        return true;
                    }

                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// This function will check if folder class is Null then to assign default value
        /// </summary>
        /// <param name="folderEws"></param>
        public static string AssignFolderClass(ref Microsoft.Exchange.WebServices.Data.Folder folderEws)
        {
            // The folder's own class is returned when set. Otherwise a class is inferred from the
            // display name (calendar, contacts or tasks, ignoring case), with IPF.Note as the
            // fallback. Any exception, such as a null folder or a null display name, also gives
            // IPF.Note, and the ref parameter is never reassigned.
            string sFolderClass = "";
            try
            {
                sFolderClass = folderEws.FolderClass;
                if (string.IsNullOrEmpty(folderEws.FolderClass))
                {
                    if (folderEws.DisplayName.ToLower() == "calendar")
                    {
                        sFolderClass = "IPF.Appointment";
                    }
                    else if (folderEws.DisplayName.ToLower() == "contacts")
                    {
                        sFolderClass = "IPF.Contact";
                    }
                    else if (folderEws.DisplayName.ToLower() == "tasks")
                    {
                        sFolderClass = "IPF.Task";
                    }
                    else
                    {
                        sFolderClass = "IPF.Note";
                    }
                }
            }
            catch
            {
                sFolderClass = "IPF.Note";
            }
            return sFolderClass;
        }
        /// <summary>
        /// Function to Convert a Hex String to ByteArray
        /// </summary>
        /// <param name="HexString"></param>
        /// <returns></returns>
        public static byte[] HexStringToByteArray(String HexString)
        {
            // The array is sized before the loop at half the length, rounded down. On odd-length
            // input, Substring throws on the final single digit and the catch returns the bytes
            // filled so far: "5C00" gives {0x5C, 0x00} and "5C0" gives {0x5C}. A non-hex pair
            // stops conversion and leaves the remaining bytes zero, while null input throws before
            // the try.
            byte[] bytes = new byte[HexString.Length / 2];
            try
            {
                for (int i = 0; i < HexString.Length; i += 2)
                {
                    bytes[i / 2] = Convert.ToByte(HexString.Substring(i, 2), 16);
                }
            }
            catch { }
            return bytes;
        }
        /// <summary>
        /// To Track Cancellations as User for ObleZo to Pause or Cancel Remove duplicates. 
        /// </summary>
        public static void CheckForCancel()
        {
            try
            {
                // The stop file is read only when the counter is a multiple of ten, which is the
                // 1st, 11th, 21st call and so on. This makes one file read per ten calls.
                if (ClsData.CheckForCancelCnt % 10 == 0)
                {
                    string sFileData = Util.ReadTxtFile(Util.FormatFolderPath(ClsData.sAppDataObleZoPath) + ClsData.BKP_EXESTOP_FILE, Encoding.UTF8, false);
                    // "1" sets CANCEL_OPERATION, which each loop must check itself, as
                    // FindHiddenFolders does. "2" hands off to
                    // DuplicateRemover.RelaunchExeOnThreadHang with a pause request, and any other
                    // content changes nothing.
                    if (sFileData == "1")
                    {
                        ClsData.CANCEL_OPERATION = true;
                    }
                    else if (sFileData == "2")
                    {
                        DuplicateRemover.RelaunchExeOnThreadHang(true, "pause");
                    }
                }
                // The counter is incremented after the check, so the very first call reads the
                // file.
                ClsData.CheckForCancelCnt++;
            }
            catch { }
        }
        /// <summary>
        /// This function will format the error lines wrt tags and write the data into the error file to be shown in frmMigrationStatus
        /// </summary>
        /// <param name="sErrorDsc"></param>
        public static void ErrorDataFormatting(string sErrorDsc)
        {
            try
            {
                // The description is written unchanged. The builder is then emptied and its
                // capacity dropped, and any write failure is swallowed.
                StringBuilder sbuilder = new StringBuilder();
                sbuilder.Append(sErrorDsc);
                Util.WriteTxtFile(Util.FormatFolderPath(ClsData.sAppDataObleZoPath) + ClsData.BKP365_ERROR_FILE, sbuilder.ToString(), Encoding.UTF8);
                sbuilder.Length = 0;
                sbuilder.Capacity = 0;
            }
            catch { }
        }
        /// <summary>
        /// This function will generate the log file data and write the data into the report file and also into mailboxwise error report file
        /// </summary>
        public static void GenerateReport(string sFolderPath, string s365Mailbox, bool bOnlyHeader, Hashtable HSH_REM_DUP_MAILBOX_LIST, string sData)
        {
            // The method runs in two modes. With bOnlyHeader it starts a new Report.txt for the
            // job; without it, it appends timestamped status lines to a per-mailbox log and clears
            // most of the ClsData status fields it writes.
            StringBuilder sbuilder = new StringBuilder();
            string sSmtpAddress = "";
            string sPassword = "";
            // The report folder is StartupPath\Session\OFFICE_OPER_TYPE\sJobName\, created here. A
            // creation failure is ignored, and later writes still target the same path.
            string sAdditionalPath = Util.FormatFolderPath(Application.StartupPath) + Util.FormatFolderPath("Session") + Util.FormatFolderPath(ClsData.OFFICE_OPER_TYPE);
            sAdditionalPath = Util.FormatFolderPath(sAdditionalPath) + Util.FormatFolderPath(ClsData.sJobName);
            try
            {
                System.IO.Directory.CreateDirectory(sAdditionalPath);
            }
            catch { }
            // A resumed run, marked by bRetainLogFile from the exit file, skips the header so the
            // earlier Report.txt is kept. In that case a header-only call writes nothing at all.
            if (bOnlyHeader && !ClsData.bRetainLogFile)
            {
                Util.DeleteFile(sAdditionalPath + "Report.txt");
                // The user's address for the header comes from temp.dat in the app-data folder.
                Util.ReadLoginData(Util.FormatFolderPath(ClsData.sAppDataObleZoPath), "temp.dat", ref sPassword, ref sSmtpAddress);
                sbuilder.Append("[ObleZo Operation Details]");
                sbuilder.Append(Environment.NewLine);
                sbuilder.Append(Environment.NewLine);
                sbuilder.Append("User Email Address: " + sSmtpAddress);
                sbuilder.Append(Environment.NewLine);
                sbuilder.Append("App Version: " + ClsData.PRODUCT_VERSION);
                sbuilder.Append(Environment.NewLine);
                sbuilder.Append("Release Date: " + ClsData.RELEASE_DATE);
                sbuilder.Append(Environment.NewLine);
                sbuilder.Append("********************************************************************************");
                sbuilder.Append(Environment.NewLine);
                sbuilder.Append(Environment.NewLine);

                //Change sData
                if (ClsData.OFFICE365_LIVEEXCHANGE == "365")
                {
                    // In header mode the caller's sData is replaced: "365" gives the Office 365
                    // wording and any other connection value the Exchange wording.
                    sData = "Remove Duplicates from Office 365 Mailbox";
                }
                else
                {
                    sData = "Remove Duplicates from Exchange Mailbox";
                }

                if (!string.IsNullOrEmpty(sData))
                {
                    sbuilder.Append("[Operation Type: " + sData + "]");
                    sbuilder.Append(Environment.NewLine);
                    sData = "";
                }
                if (ClsData.OFFICE365_LIVEEXCHANGE == "365")
                {
                    // Only "365" and "LIVE" add a user line; any other connection value leaves it
                    // out.
                    sData = "[Office 365 User: " + ClsData.OFFICE365_USER_NAME + "]";
                }
                else if (ClsData.OFFICE365_LIVEEXCHANGE == "LIVE")
                {
                    sData = "[Exchange Server User: " + ClsData.OFFICE365_USER_NAME + "]";
                }
                if (!string.IsNullOrEmpty(sData))
                {
                    sbuilder.Append(sData);
                    sbuilder.Append(Environment.NewLine);
                    sData = "";
                }
                sbuilder.Append("[Start Time: " + DateTime.Now.ToString() + "]");
                sbuilder.Append(Environment.NewLine);
                string sMachineName = "";
                try
                {
                    sMachineName = System.Net.Dns.GetHostName();
                }
                catch { }
                sbuilder.Append("[Computer Name:" + sMachineName + "]");
                sbuilder.Append(Environment.NewLine);
                sbuilder.Append("********************************************************************************");
                sbuilder.Append(Environment.NewLine);
                sbuilder.Append(Environment.NewLine);

                sbuilder.Append("[List of Mailboxes / Folders Selected to Remove Duplicates]");
                sbuilder.Append(Environment.NewLine);
                sbuilder.Append("********************************************************************************");
                sbuilder.Append(Environment.NewLine);

                // Mailbox keys are sorted with the default string comparer, and each is printed as
                // the part before the first "^split^". For example, "mbx1^split^Inbox" prints
                // "[mbx1]", and empty keys are skipped.
                List<string> SrcLst = new List<string>();
                if (HSH_REM_DUP_MAILBOX_LIST != null)
                {
                    foreach (string sKey in HSH_REM_DUP_MAILBOX_LIST.Keys)
                    {
                        SrcLst.Add(sKey);
                    }

                    SrcLst.Sort();

                    foreach (string SrcFld in SrcLst)
                    {
                        if (!string.IsNullOrEmpty(SrcFld))
                        {
                            string[] add_data = SrcFld.Split(new string[] { "^split^" }, StringSplitOptions.RemoveEmptyEntries);
                            sbuilder.Append("[" + add_data[0] + "]");
                            sbuilder.Append(Environment.NewLine);
                        }
                    }
                }
                sbuilder.Append(Environment.NewLine);
                if (!ClsData.AVOID_THROTTLE)
                {
                    sbuilder.Append("Allow ObleZo to automatically manage migration throttling : false");
                }
                else
                {
                    sbuilder.Append("Allow ObleZo to automatically manage migration throttling : true");
                }

                sbuilder.Append(Environment.NewLine);
                sbuilder.Append("********************************************************************************");
                sbuilder.Append(Environment.NewLine);
                sbuilder.Append(Environment.NewLine);
                sbuilder.Append("[Operation Details]");
                sbuilder.Append(Environment.NewLine);
                sbuilder.Append("********************************************************************************");
                sbuilder.Append(Environment.NewLine);

                //When password is valid, check for connection error
                if (!string.IsNullOrEmpty(ClsData.o365ConnError))
                {
                    // A pending connection error is written to Report.txt before the header text
                    // and then cleared, so it does not also reach a mailbox log.
                    Util.WriteDataToUtf8("[" + DateTime.Now.ToString() + "] [" + ClsData.o365ConnError + "]", sAdditionalPath + "Report.txt");
                    ClsData.o365ConnError = "";
                }
                Util.WriteDataToUtf8(sbuilder.ToString(), sAdditionalPath + "Report.txt");
            }
            //Write retry folders
            if (!bOnlyHeader)
            {
                string smailboxwise_dir = Util.FormatFolderPath(sAdditionalPath) + Util.FormatFolderPath(ClsData.FLD_MAILBOXWISE_LOG);
                Util.CreateDirectory(smailboxwise_dir);
                string LogFilePath;
                string sMailboxNameSrc;
                //Write mailbox wise log file
                if (ClsData.O365_LIVEEXCH_CON_METHOD_SRC == "2")
                {
                    sMailboxNameSrc = "Public Folders".ToLower();
                }
                else
                {
                    //To make the key unique for multiple user migrations
                    sMailboxNameSrc = ClsData.sMailboxnameSrc.ToLower();
                }
                // The log name is Util.MD5 of the lowercased mailbox name twice followed by
                // MAP_FILE_NAME, so mailbox "Mbx1" with map file "m" hashes "mbx1mbx1m". Public
                // folder runs use the fixed name "public folders", so all of them with the same
                // map file share one log.
                LogFilePath = Util.FormatFolderPath(smailboxwise_dir) + Util.MD5(sMailboxNameSrc + sMailboxNameSrc + ClsData.MAP_FILE_NAME);

                if (!string.IsNullOrEmpty(sData))
                {
                    Util.WriteDataToUtf8("[" + DateTime.Now.ToString() + "] [" + sData + "]", LogFilePath);
                }

                // Unlike the fields below, o365MigrationError is not cleared here, so it is logged
                // and traced again on every later call while it stays set.
                if (!string.IsNullOrEmpty(ClsData.o365MigrationError))
                {
                    Util.WriteDataToUtf8("[" + DateTime.Now.ToString() + "] [Error in Removing duplicates from: " + s365Mailbox + " Description: " + ClsData.o365MigrationError + "]", LogFilePath);
                    Util.WriteTrace("Error in Removing duplicates from: " + s365Mailbox + " Description: " + ClsData.o365MigrationError, ref ClsData.sAppData, false, ClsData.MailTrace);
                }
                //Error in Migration
                if (!string.IsNullOrEmpty(ClsData.o365ConnError))
                {
                    // Each of the following fields is cleared right after it is written, so each
                    // message appears once in the mailbox log.
                    Util.WriteDataToUtf8("[" + DateTime.Now.ToString() + "] [" + ClsData.o365ConnError + "]", LogFilePath);
                    ClsData.o365ConnError = "";
                }
                if (!string.IsNullOrEmpty(ClsData.sMigrationFindResultError))
                {
                    Util.WriteDataToUtf8("[" + DateTime.Now.ToString() + "] [Error: Unable to remove duplicates from [" + sFolderPath + "]: " + s365Mailbox + " Description: " + ClsData.sMigrationFindResultError + "]", LogFilePath);
                    ClsData.sMigrationFindResultError = "";
                }
                if (!string.IsNullOrEmpty(ClsData.o365ExcludedFolder))
                {
                    Util.WriteDataToUtf8("[" + DateTime.Now.ToString() + "] [You have excluded the folder '" + ClsData.o365ExcludedFolder + "' To include, use the 'Settings' option.]", LogFilePath);
                    ClsData.o365ExcludedFolder = "";
                }
                if (!string.IsNullOrEmpty(ClsData.sForceQuitErr))
                {
                    Util.WriteDataToUtf8("[" + DateTime.Now.ToString() + "] [Error in Migrating To: : " + ClsData.sMailboxnameSrc + "Error: " + ClsData.sForceQuitErr, LogFilePath);
                    ClsData.sForceQuitErr = "";
                }
            }
        }
        /// <summary>
        /// This function will format the required data for the progress bar and write the data into the progress file to be shown in frmMigrationStatus
        /// </summary>
        public static void ProgressDataFormatting(string sSubjectName, string sFolderPath, string sTotal, string sDst)
        {
            try
            {
                // Paths are normalized for display: backslashes become slashes, "%2f" becomes "/",
                // doubled slashes collapse once, "%25" becomes "%", and trailing slashes are
                // dropped. "Inbox\Sub%2fA\" becomes "Inbox/Sub/A", and because "%2f" is decoded
                // before "%25", "%252f" ends as the literal text "%2f".
                sFolderPath = sFolderPath.Replace('\\', '/').Replace("%2f", "/").Replace("%2F", "/").Replace("//", "/");
                sFolderPath = sFolderPath.Replace("%25", "%");
                sFolderPath = sFolderPath.TrimEnd('/');
                // A null folder path or subject throws in these Replace calls, and the catch drops
                // the whole update.
                sSubjectName = sSubjectName.Replace("%2f", "/").Replace("%2F", "/");
                sSubjectName = sSubjectName.Replace("%25", "%");
                StringBuilder sbuilder = new StringBuilder();

                // The record always has four slots joined by "^split^", in the order folder,
                // subject, total, destination, tagged FLD:, SUB:, TOT: and DST:. An empty value
                // leaves its slot empty so positions stay fixed, for example
                // "FLD:Inbox^split^^split^TOT:50^split^".
                if (!string.IsNullOrEmpty(sFolderPath))
                {
                    sbuilder.Append("FLD:");
                    sbuilder.Append(sFolderPath);
                }
                sbuilder.Append("^split^");
                if (!string.IsNullOrEmpty(sSubjectName))
                {
                    sbuilder.Append("SUB:");
                    sbuilder.Append(sSubjectName);
                }
                sbuilder.Append("^split^");
                if (!string.IsNullOrEmpty(sTotal))
                {
                    sbuilder.Append("TOT:");
                    sbuilder.Append(sTotal);
                }
                sbuilder.Append("^split^");
                if (!string.IsNullOrEmpty(sDst))
                {
                    // The destination wording follows the source connection method: "2" gives
                    // public folder mailbox, "3" archive mailbox, and anything else primary
                    // mailbox.
                    if (ClsData.O365_LIVEEXCH_CON_METHOD_SRC == "2")
                        sbuilder.Append("DST:Processing public folder mailbox " + sDst);
                    else if (ClsData.O365_LIVEEXCH_CON_METHOD_SRC == "3")
                        sbuilder.Append("DST:Processing archive mailbox " + sDst);
                    else
                        sbuilder.Append("DST:Processing primary mailbox " + sDst);

                }
                Util.WriteTxtFile(Util.FormatFolderPath(ClsData.sAppDataObleZoPath) + ClsData.BKP_EXEPROGRESS_FILE, sbuilder.ToString(), Encoding.UTF8);
                sbuilder.Length = 0;
                sbuilder.Capacity = 0;
            }
            catch { }
        }
    }
}
