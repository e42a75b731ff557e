/*
 * Loads job, settings, advanced-settings and connection files from a folder into the static fields
 * of ClsData. Each file is read as text, and named values are pulled out with
 * libedbutil.Util.ReadMigrationSettings. Some values are file names, which then trigger a second
 * load: a hashtable of unchecked subfolders, a hashtable of mailbox credentials, or the folder
 * exclude list. The exclude list is built from a file split on "^split^" separators; if the file
 * is absent, defaults are written to it.
 */
using libedbutil;

namespace RemoveDuplicate
{
    public class ClsReadWriteSettings
    {
        /// <summary>
        /// Returns true only when the job file exists, has content, and every read completes. A
        /// missing or empty file returns false, and so does any exception, which is swallowed.
        /// </summary>
        public static bool ReadMigrationJobDetails(string sTmpPath)
        {
            try
            {
                if (libedbutil.Util.FileExists(libedbutil.Util.FormatFolderPath(sTmpPath) + ClsData.FILE_MIGRATION_JOB))
                {
                    string sLines = libedbutil.Util.ReadAllText(libedbutil.Util.FormatFolderPath(sTmpPath) + ClsData.FILE_MIGRATION_JOB);

                    if (!string.IsNullOrEmpty(sLines))
                    {
                        libedbutil.Util.ReadMigrationSettings("jobname", ref ClsData.sJobName, sLines);
                        libedbutil.Util.ReadMigrationSettings("stype", ref ClsData.OFFICE365_LIVEEXCHANGE, sLines);
                        libedbutil.Util.ReadMigrationSettings("mapfilename", ref ClsData.MAP_FILE_NAME, sLines);
                        libedbutil.Util.ReadMigrationSettings("apptype", ref ClsData.APPLICATION_TYPE, sLines);
                        // This read must come before the hashtable load: it may replace the
                        // default file name, and the load uses that name as given, not joined to
                        // sTmpPath.
                        libedbutil.Util.ReadMigrationSettings("fileuncheckfld", ref ClsData.BKPMGR_UNCHECK_SUBFLD_FILE, sLines);

                        libedbutil.Util.ReadHashtableFromFile(ClsData.BKPMGR_UNCHECK_SUBFLD_FILE, ref ClsData.HASH_TREE_UNCHECK_SUBFOLDERS_EXCLUDE_LIST);

                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Fills the trial flag and the operation type from the settings file. Returns false when
        /// the file is missing or empty, or on any swallowed exception.
        /// </summary>
        public static bool ReadMigrationSettings(string sTmpPath)
        {
            try
            {
                if (libedbutil.Util.FileExists(libedbutil.Util.FormatFolderPath(sTmpPath) + ClsData.FILE_MGR_SETTINGS))
                {
                    string sLines = libedbutil.Util.ReadAllText(libedbutil.Util.FormatFolderPath(sTmpPath) + ClsData.FILE_MGR_SETTINGS);

                    if (!string.IsNullOrEmpty(sLines))
                    {
                        string sData = "";
                        libedbutil.Util.ReadMigrationSettings("demo", ref sData, sLines);
                        // For example, "30" sets the flag true; "31", or an empty value left in
                        // sData, sets it false.
                        if (sData == "30")
                        {
                            ClsData.ALLOW_ONLY_30MAILS = true;
                        }
                        else
                        {
                            ClsData.ALLOW_ONLY_30MAILS = false;
                        }

                        libedbutil.Util.ReadMigrationSettings("lapptype", ref ClsData.OFFICE_OPER_TYPE, sLines);

                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns true on every path: when the file is missing or empty, and also after a
        /// swallowed exception. A caller cannot use the result to tell whether anything was loaded.
        /// </summary>
        public static bool ReadAdvancedSettings(string sTmpPath)
        {
            string sData = "";

            try
            {
                if (libedbutil.Util.FileExists(libedbutil.Util.FormatFolderPath(sTmpPath) + ClsData.FILE_ADV_SETTINGS))
                {
                    string sLines = libedbutil.Util.ReadAllText(libedbutil.Util.FormatFolderPath(sTmpPath) + ClsData.FILE_ADV_SETTINGS);

                    if (!string.IsNullOrEmpty(sLines))
                    {
                        // The exclude list is rebuilt only when the advanced-settings file has
                        // content. Otherwise BKP365_LST_ExcludeFolders keeps whatever it already
                        // held.
                        GetExcludedFoldersDetails(libedbutil.Util.FormatFolderPath(sTmpPath) + ClsData.BKP_EXCLUDELIST_FILE);

                        libedbutil.Util.ReadMigrationSettings("avdthrotl", ref sData, sLines);
                        if (sData == "1")
                        {
                            ClsData.AVOID_THROTTLE = true;
                        }
                        else
                        {
                            ClsData.AVOID_THROTTLE = false;
                        }
                        return true;
                    }
                }
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Unlike the other readers, this method has no try/catch, so read failures propagate to
        /// the caller. It returns false only when the file is missing or empty.
        /// </summary>
        public static bool ReadServerConSettings(string sTmpPath)
        {
            string sFilePath = libedbutil.Util.FormatFolderPath(sTmpPath) + ClsData.FILE_SRVR_CONN_DETAILS_SRC;

            if (libedbutil.Util.FileExists(sFilePath))
            {
                string sLines = libedbutil.Util.ReadAllText(sFilePath);

                if (!string.IsNullOrEmpty(sLines))
                {
                    string sMethOption = "";
                    libedbutil.Util.ReadMigrationSettings("conoption", ref sMethOption, sLines);
                    GetConnectionMethods(sMethOption);

                    libedbutil.Util.ReadMigrationSettings("ConnURL", ref ClsData.OFFICE365_SERVICE_URL, sLines);
                    libedbutil.Util.ReadMigrationSettings("admin", ref ClsData.OFFICE365_USER_NAME, sLines);
                    libedbutil.Util.ReadMigrationSettings("filecred", ref ClsData.CREDENTIAL_FILE_SRC, sLines);
                    libedbutil.Util.ReadMigrationSettings("fileoauthtoken", ref ClsData.FILE_O365_OAUTH_TOKEN_SRC, sLines);
                    libedbutil.Util.ReadMigrationSettings("muldomain", ref ClsData.FILE_EXCH_MUL_DOMAIN_SRC, sLines);
                    // sMethOption is reused here, so from this line on it holds the
                    // credential-file name rather than the connection option.
                    libedbutil.Util.ReadMigrationSettings("filemulcred", ref sMethOption, sLines);
                    GetSourceAndTargetMulUserCred(sMethOption);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stores the given name as the credential file before checking that the file exists, so
        /// the field changes even when nothing is loaded. bHostedExchangeSelectedSrc is only ever
        /// set to true here, never reset.
        /// </summary>
        private static void GetSourceAndTargetMulUserCred(string sInData)
        {
            ClsData.FILE_365_EXCH_MAILBOX_CRED_SRC = sInData;
            if (libedbutil.Util.FileExists(ClsData.FILE_365_EXCH_MAILBOX_CRED_SRC))
            {
                libedbutil.Util.ReadHashtableFromFile(ClsData.FILE_365_EXCH_MAILBOX_CRED_SRC, ref ClsData.HSH_365_EXCH_MAILBOX_WITH_CRED_SRC);

                if (ClsData.HSH_365_EXCH_MAILBOX_WITH_CRED_SRC.Count > 0)
                {
                    ClsData.bHostedExchangeSelectedSrc = true;
                }
            }
        }

        public static void GetConnectionMethods(string sInData)
        {
            if (!string.IsNullOrEmpty(sInData))
            {
                // Empty entries are dropped before the count check. For example,
                // "2^split^^split^x" yields two entries, fails the length test, and leaves all
                // three fields unchanged.
                string[] sList = sInData.Split(new string[] { "^split^" }, System.StringSplitOptions.RemoveEmptyEntries);
                if (sList.Length == 3)
                {
                    ClsData.O365_LIVEEXCH_CON_METHOD_SRC = sList[0];
                    ClsData.O365_LIVEEXCH_CON_OPTION_SRC = sList[1];
                    ClsData.O365_LIVEEXCH_AUTODISC_SRC = sList[2];

                    if (string.IsNullOrEmpty(ClsData.O365_LIVEEXCH_CON_METHOD_SRC))
                    {
                        ClsData.O365_LIVEEXCH_CON_METHOD_SRC = "1";
                    }
                    if (string.IsNullOrEmpty(ClsData.O365_LIVEEXCH_CON_OPTION_SRC))
                    {
                        ClsData.O365_LIVEEXCH_CON_OPTION_SRC = "1";
                    }
                }
            }
        }

        /// <summary>
        /// Clears and rebuilds the exclude list from the given file, creating that file with
        /// default names when it is absent. An exception stops the rebuild wherever it occurs and
        /// is swallowed, so the list may end up partly filled.
        /// </summary>
        public static void GetExcludedFoldersDetails(string sInFile)
        {
            try
            {
                ClsData.BKP365_LST_ExcludeFolders.Clear();

                if (System.IO.File.Exists(sInFile))
                {
                    string sFileContent = libedbutil.Util.binary_reader_encode(sInFile, System.Text.Encoding.UTF8);

                    if (!string.IsNullOrEmpty(sFileContent))
                    {
                        // Names are lowercased before the duplicate check. For example,
                        // "Inbox^split^INBOX^split^" adds only "inbox".
                        string[] lstInData = sFileContent.Split(new string[] { "^split^" }, System.StringSplitOptions.RemoveEmptyEntries);
                        foreach (string sData in lstInData)
                        {
                            if (!string.IsNullOrEmpty(sData))
                            {
                                if (!ClsData.BKP365_LST_ExcludeFolders.Contains(sData.ToLower()))
                                {
                                    ClsData.BKP365_LST_ExcludeFolders.Add(sData.ToLower());
                                }
                            }
                        }
                    }
                }
                else
                {
                    // When there is no file, two default names are added to the list and also
                    // written to the file with a trailing separator, so the next run reads them
                    // back from disk.
                    System.Text.StringBuilder strBldr = new System.Text.StringBuilder();

                    strBldr.Append("junk email");
                    strBldr.Append("^split^");
                    strBldr.Append("conversation history");
                    strBldr.Append("^split^");

                    if (!ClsData.BKP365_LST_ExcludeFolders.Contains("junk email"))
                    {
                        ClsData.BKP365_LST_ExcludeFolders.Add("junk email");
                    }

                    if (!ClsData.BKP365_LST_ExcludeFolders.Contains("conversation history"))
                    {
                        ClsData.BKP365_LST_ExcludeFolders.Add("conversation history");
                    }
                    libedbutil.Util.binary_writer_encode(sInFile, strBldr.ToString(), System.Text.Encoding.UTF8);

                    strBldr.Length = 0;
                    strBldr.Capacity = 0;
                }

                // Added whether or not the file existed, but never written to the file, so it is
                // re-added on every call.
                if (!ClsData.BKP365_LST_ExcludeFolders.Contains("personmetadata"))
                {
                    ClsData.BKP365_LST_ExcludeFolders.Add("personmetadata");
                }
            }
            catch { }
        }
    }
}
