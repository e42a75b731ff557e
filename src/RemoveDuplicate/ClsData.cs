/*
 * Holds the program's shared state as public static fields that any class can read or overwrite:
 * file names for job, settings, progress and token files, connection details, a shared Exchange
 * Web Services service object, run modes, counters, throttle values and error phrases.
 * ClsReadWriteSettings fills many of these fields from settings files, and lookups into the
 * hashtables and dictionaries depend on those loads happening first. The fields take no locks, so
 * any code touching them from more than one thread has to coordinate access itself.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;

namespace RemoveDuplicate
{
    public class ClsData
    {
        public static string PRODUCT_VERSION = "6.1.0.13";
        public static string RELEASE_DATE = "04-17-2025";

        public static string sJobName = "";
        public static string sAppDataJobFldFilePath = "jobpath.dat";
        public static string sAppDataJobFldPath = "";
        public static string FILE_MIGRATION_JOB = "mgrjob.dat";
        public static string FILE_MGR_SETTINGS = "mgrsettings.dat";
        public static string FILE_SRVR_CONN_DETAILS_SRC = "scondetailssrc.dat";
        public static string FILE_SRVR_CONN_DETAILS_DST = "scondetailsdst.dat";
        public static string FILE_ADV_SETTINGS = "advsettings.dat";
        public static string APPLICATION_TYPE = "";
        /// <summary>
        /// Static field initializers run in textual order, so ApplicationStartupPath must stay
        /// above sAppData and sAppData above sAppDataObleZoPath. Moving either dependent field
        /// above its source would make it read null, and the ToLower call below would throw while
        /// the type initializes.
        /// </summary>
        public static string ApplicationStartupPath = Application.StartupPath;
        public static string sAppData = libedbutil.Util.GetAppDataPath(ApplicationStartupPath);

        /// <summary>
        /// Both the path and the removed segment are lowercased, so the match ignores case. The
        /// resulting path is entirely lowercase, even when the segment is not present.
        /// </summary>
        public static string sAppDataObleZoPath = sAppData.ToLower().Replace("\\2defbd4a818b221".ToLower(), "");
        public static string MailTrace = "mailtrace.txt";
        public static bool CANCEL_OPERATION = false;
        public static bool DEBUG_APPLICATION = false;
        /// <summary>
        /// Starts true but is overwritten by ClsReadWriteSettings.ReadMigrationSettings once a
        /// non-empty settings file is read: it stays true only when the "demo" value is exactly
        /// "30".
        /// </summary>
        public static bool ALLOW_ONLY_30MAILS = true;
        public static string sRemoveDuplicateScript = "Remove-DuplicateItems.ps1";
        public static string FILE_O365_OAUTH_LOGIN_DETAILS_SRC = "encsrcdir.dat";
        public static string FILE_O365_OAUTH_TOKEN_SRC = "encsrco.dat";
        public static string FILE_O365_OAUTH_TOKEN = "tkn.dat";

        public static string FILE_PROGRESS_COUNT = "prcount.dat";
        public static string TMP_DUP_KEY_FOLDER = "DUPKEY";
        public static string OFFSET_FOLDER = "OFFSETFLD";

        public static string FILE_EXCLUDE_FLD = "rdexcl.dat";
        public static string REM_DUP_ERROR_FILE = "remduperr.dat";
        public static string REM_DUPLICATE_DATA_FILE = "remdup.dat";

        public static string BKP_EXESTARTED_FILE = "O365EXE.dat";

        public static string BKP_EXEPROGRESS_FILE = "o365prgs.dat";
        public static string CREDENTIAL_FILE_SRC = "";
        public static string sTokenExpirationSrc = "";
        public static bool ExtraMessageTest = false;
        public static string FILE_OAUTH_COMMAND = "oauthcmd.dat";
        public static string OFFICE365_SERVICE_URL = "";
        public static string FILE_TOKEN_EXPIRY_SRC = "exptokensrc";

        public static string sRegistrationType = "";
        public static string sMailboxAddress = "";
        public static string sClientId = "";
        public static string sTenantId = "";
        public static string sClientSecret = "";
        public static string sADMIN = "";
        public static string sUser = "";
        public static string sPassword = "";
        public static string sLoginType = "";
        public static bool O365_LOGIN_TYPE_SRC = true;
        public static int OAUTH_EXPIRY_MAX_MINUTES = 0;

        public static Hashtable HSH_REM_DUPLICATE = new Hashtable();

        public static Hashtable HSH_REM_DUP_MAILBOX_LIST = new Hashtable();
        public static string HSH_REM_DUP_MAILBOX_LIST_FILE = "remdupmblist.dat";

        /// <summary>
        /// Untyped hashtables; keys and values are plain objects, so readers must cast. This one is
        /// loaded by ReadMigrationJobDetails from the file whose name is stored under
        /// "fileuncheckfld" in the job file.
        /// </summary>
        public static Hashtable HASH_TREE_UNCHECK_SUBFOLDERS_EXCLUDE_LIST = new Hashtable();
        public static Hashtable BKP365_HSH_HIDDEN_FOLDERS = new Hashtable();
        public static System.Collections.Hashtable HSH_DONE_FOLDER_LIST_CUR_MB = new Hashtable();

        /// <summary>
        /// Holds lowercase folder names without duplicates. After GetExcludedFoldersDetails
        /// finishes without an exception, it also contains "personmetadata".
        /// </summary>
        public static List<string> BKP365_LST_ExcludeFolders = new List<string>();

        public static string OFFICE365_LIVEEXCHANGE = "";
        public static string sOffice365ErrorDesc = "";
        public static string o365MigrationError = "";
        public static string sMailboxnameSrc = "";
        public static bool bForceQuit = false;
        public static string sForceQuitErr = "";

        public static double CONST_THROTTLE_SIZE = 150;
        public static int CONST_THROTTLE_TIME = 60;
        public static string RELAUNCH_ERROR = "";
        /// <summary>
        /// DateTime.Now is captured when the type is initialized, which is the first time ClsData
        /// is touched, not when the process starts. The same applies to THROTTLE_TIME_LIST below.
        /// </summary>
        public static DateTime INIT_RLAUNCH_ERR_TIME = DateTime.Now;
        public static int INCREMENT_SECONDS = 30;
        public static int SEC_150_MB_TRF = 300;
        public static double THROTTLE_SIZE_LIST = 0;
        public static DateTime THROTTLE_TIME_LIST = DateTime.Now;

        public static bool bHostedExchangeSelectedSrc = false;
        public static string FILE_365_EXCH_MAILBOX_CRED_SRC = "mbxcredsrc.dat";
        public static string FILE_EXCH_MUL_DOMAIN_SRC = "muldomsrc.dat";
        /// <summary>
        /// Loaded by GetSourceAndTargetMulUserCred. A non-empty load also sets
        /// bHostedExchangeSelectedSrc to true.
        /// </summary>
        public static System.Collections.Hashtable HSH_365_EXCH_MAILBOX_WITH_CRED_SRC = new System.Collections.Hashtable();
        public static bool AVOID_THROTTLE = true;

        public static string MAP_FILE_NAME = "";
        public static string OFFICE365_USER_NAME = "";
        public static string OFFICE365_DOMAIN_PSD = "";
        public static string OFFICE365_EXCH_VER = "";
        public static string OFFICE365_EXCH_DOMAIN = "";
        public static string OFFICE_OPER_TYPE = "";
        /// <summary>
        /// The empty string goes through the EWS implicit string-to-Mailbox conversion, so this
        /// field starts as a Mailbox object with an empty address rather than null.
        /// </summary>
        public static Microsoft.Exchange.WebServices.Data.Mailbox OFFICE365_GPMAILBOX = "";
        public static string sMigrationFindResultError = "";
        public static string o365ExcludedFolder = "";
        public static string O365_LIVEEXCH_CON_METHOD_SRC = "";
        public static string O365_LIVEEXCH_CON_OPTION_SRC = "";
        public static string O365_LIVEEXCH_AUTODISC_SRC = "";
        /// <summary>
        /// One shared ExchangeService instance. No URL or credentials are set here; the service URL
        /// read from the connection file is kept separately in OFFICE365_SERVICE_URL.
        /// </summary>
        public static ExchangeService OFFICE365_SERVICE = new ExchangeService();
        public static FolderId DELETED_ITEMS_FOLDER_ID = null;

        public static string BKP_EXESTOP_FILE = "o365stop.dat";
        public static string BKP365_ERROR_FILE = "o365bkperror.dat";
        public static string FILE_DONE_MAILBOX = "donemb";
        public static string BKPMGR_UNCHECK_SUBFLD_FILE = "bkpmgrunchecklist.dat";
        public static string FILE_DONE_FOLDERS = "donefld";
        public static string FLD_MAILBOXWISE_LOG = "D3B3D843";
        public static long CheckForCancelCnt = 0;
        public static bool O365_LIVE_SSL_ERROR = false;

        public static bool bClassicMethod = false;
        public static bool OFFICE365_THREAD = false;
        public static bool ReEstablishConnectionForEWS = false;

        public static bool REPORT_HEADER = false;
        public static bool bRetainLogFile = false;
        /// <summary>
        /// Default run modes stored as strings. "MoveToDeletedItems" is spelled the same as the EWS
        /// DeleteMode member, and "Full", "Folder" and "Newest" are plain text values.
        /// </summary>
        public static string sDELETE_MODE = "MoveToDeletedItems";
        public static string sREM_MODE = "Full";
        public static string sCLEANUP_MODE = "Folder";
        public static string sRETAIN = "Newest";
        public static string PrvMailboxname = "";
        public static string sFolderClassToInclude = "";
        public static long TOTAL_ITEMS_REMOVED = 0;
        public static long TOTAL_ITEMS_REMOVED_FOLDERWISE = 0;
        public static long TOTAL_DUPLICATES_FOUND = 0;
        public static int LIST_PAGE_SIZE = 100;
        public static int MAX_DELETE_BATCH_SIZE = 50;

        public static string FILE_EXIT_PROCESS = "thexit";
        public static string FILE_EXIT_PROCESS_ITEMCNT = "prvcnt";
        public static string FILE_RETRY_CNT = "retrycnt";
        public static string BKP_EXCLUDELIST_FILE = "expexclude.dat";

        public static string o365ConnError = "";
        /// <summary>
        /// Plain object used only as a lock token; any code that locks on it shares one
        /// mutual-exclusion scope across the whole process.
        /// </summary>
        public static object threadLockRetryOnHang = new object();

        /// <summary>
        /// Calling Add on these dictionaries with a key already present throws ArgumentException.
        /// That exception's .NET message contains the phrase held in sError29.
        /// </summary>
        public static Dictionary<string, string> DUPLICATES_LIST = new Dictionary<string, string>();
        public static Dictionary<string, string> UNIQUE_LIST = new Dictionary<string, string>();
        public static Dictionary<string, string> DICT_FOLDER_CLASS = new Dictionary<string, string>();

        /// <summary>
        /// Short fragments of error text rather than full messages. Most are lowercase, but
        /// sError27 is upper case and sError53 contains a capital letter.
        /// </summary>
        public static string sError1 = "has no mailbox associated with it";

        public static string sError12 = "does not have a mailbox";
        public static string sError13 = "mailbox does not";
        public static string sError15 = "have a valid license";
        public static string sError2 = "no mailbox with such guid";
        public static string sError3 = "account does not have permission to impersonate";
        public static string sError4 = "unable to connect to the remote server";
        public static string sError5 = "could not create folder";
        public static string sError51 = "the specified folder could not be found in the store";
        public static string sError52 = "id is malformed";
        public static string sError53 = "the Id property must be set";
        public static string sError6 = "the server cannot service this request right now";
        public static string sError61 = "try later";
        public static string sError62 = "server unavailable";

        public static string sError63 = "try again later";
        public static string sError7 = "operation has timed out";
        public static string sError8 = "the request failed";
        public static string sError9 = "could not find file";
        public static string sError10 = "mailbox database is temporarily unavailable";

        public static string sError11 = "cannot open mailbox";
        public static string sError14 = "marked for removal";
        public static string sError16 = "does not match that of the local object";

        public static string sError23 = "cannot create a task in a non-task folder";
        public static string sError24 = "cannot create a calendar item in a non-calendar folder";
        public static string sError25 = "cannot create a contact in a non-contact folder";
        public static string sError26 = "exceeded maximum mailbox size";
        public static string sError27 = "TOKEN EXPIRED";
        public static string sError28 = "an internal server error occurred";
        public static string sError29 = "item with the same key has already been added";

        public static string sError30 = "pause";
        public static string sMailboxname = "";
        public static string sError22 = "could not create ssl/tls secure channel";
        public static string sError31 = "exceeded the maximum allowed limit";
        public static string sError35 = "managed folder property is corrupt or otherwise invalid";
        public static string sError36 = "managed folder";
        public static string sError37 = "corrupt or otherwise invalid";
        public static string sError32 = "property policytag is valid only for";
        /// <summary>
        /// The start of the standard .NET NullReferenceException message.
        /// </summary>
        public static string sError34 = "object reference not set";
    }
}
