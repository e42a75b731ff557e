/*
 * Provides file, settings and process helpers for the back ends: path formatting, trace and text
 * file writing, key=value parsing into strings and Hashtables, login file reading, MD5 hex digests
 * and a process check that also works under Mono. The helpers are static and keep no state.
 * KeyValueLines is the shared parser behind both settings readers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace libedbutil
{
    /// <summary>
    /// File, settings and process helpers shared by the ObleZo back ends. Every settings and table
    /// file is plain text, one key=value a line.
    /// </summary>
    public class Util
    {
        /// <summary>
        /// Trailing slashes of either kind are trimmed and one platform separator is added. "C:\a\"
        /// becomes "C:\a" followed by the separator, and "/tmp/x" becomes "/tmp/x/" on Linux.
        /// </summary>
        public static string FormatFolderPath(string sPath)
        {
            return sPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        }

        public static string GetAppDataPath(string sStartupPath)
        {
            // The argument is ignored. The result is always the roaming application-data folder
            // joined with two fixed subfolders.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObleZo", "2defbd4a818b221");
        }

        /// <summary>
        /// The folder is created if needed and a timestamped line is appended. Any failure is
        /// swallowed, so tracing never throws. bExtraMessage is not used and the ref path is not
        /// changed.
        /// </summary>
        public static void WriteTrace(string sMessage, ref string sAppDataPath, bool bExtraMessage, string sTraceFileName)
        {
            try
            {
                Directory.CreateDirectory(sAppDataPath);
                File.AppendAllText(FormatFolderPath(sAppDataPath) + sTraceFileName, "[" + DateTime.Now.ToString() + "] " + sMessage + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// The whole file is overwritten. Encoding.GetBytes adds no byte-order mark.
        /// </summary>
        public static void WriteTxtFile(string sPath, string sText, Encoding encoding)
        {
            binary_writer_encode(sPath, sText, encoding);
        }

        /// <summary>
        /// A missing file gives an empty string. bDecode is not used.
        /// </summary>
        public static string ReadTxtFile(string sPath, Encoding encoding, bool bDecode)
        {
            return File.Exists(sPath) ? File.ReadAllText(sPath, encoding) : "";
        }

        public static string ReadAllText(string sPath)
        {
            return File.ReadAllText(sPath);
        }

        public static bool FileExists(string sPath)
        {
            return File.Exists(sPath);
        }

        public static void DeleteFile(string sPath)
        {
            if (File.Exists(sPath))
            {
                File.Delete(sPath);
            }
        }

        public static void CreateDirectory(string sPath)
        {
            Directory.CreateDirectory(sPath);
        }

        public static string binary_reader_encode(string sPath, Encoding encoding)
        {
            return encoding.GetString(File.ReadAllBytes(sPath));
        }

        public static void binary_writer_encode(string sPath, string sText, Encoding encoding)
        {
            File.WriteAllBytes(sPath, encoding.GetBytes(sText));
        }

        /// <summary>
        /// Appends the text and a newline as UTF-8 without a byte-order mark.
        /// </summary>
        public static void WriteDataToUtf8(string sText, string sPath)
        {
            File.AppendAllText(sPath, sText + Environment.NewLine, new UTF8Encoding(false));
        }

        /// <summary>
        /// Gives value the text after the first '=' of the line whose key matches; a missing key
        /// leaves value as it was.
        /// </summary>
        public static void ReadMigrationSettings(string sKey, ref string sValue, string sLines)
        {
            // The loop does not stop at a match, so the last matching line wins ("a=1" then "a=2"
            // gives "2"). A value may contain '=': "k=a=b" gives "a=b".
            foreach (KeyValuePair<string, string> pair in KeyValueLines(sLines))
            {
                if (pair.Key == sKey)
                {
                    sValue = pair.Value;
                }
            }
        }

        public static void ReadHashtableFromFile(string sPath, ref Hashtable hshTable)
        {
            if (File.Exists(sPath))
            {
                // Keys already in the table are overwritten and other keys are kept. Keys and
                // values are stored as strings.
                foreach (KeyValuePair<string, string> pair in KeyValueLines(File.ReadAllText(sPath)))
                {
                    hshTable[pair.Key] = pair.Value;
                }
            }
        }

        public static bool VerifyHashForNullOrEmpty(ref Hashtable hshTable, string sKey, bool bCheckKey, bool bCheckNull, bool bCheckEmpty)
        {
            // The three flags are ignored. The result is true only when the key exists and its
            // value is a non-empty string, so a non-string value gives false.
            return hshTable.ContainsKey(sKey) && !string.IsNullOrEmpty(hshTable[sKey] as string);
        }

        /// <summary>
        /// A login file holds two lines: the SMTP address, then the password.
        /// </summary>
        public static void ReadLoginData(string sFolder, string sFileName, ref string sPassword, ref string sSmtpAddress)
        {
            string sPath = FormatFolderPath(sFolder) + sFileName;
            if (File.Exists(sPath))
            {
                // A one-line file sets the address and an empty password. A missing file leaves
                // both as they were.
                string[] sLines = File.ReadAllLines(sPath);
                sSmtpAddress = sLines.Length > 0 ? sLines[0] : "";
                sPassword = sLines.Length > 1 ? sLines[1] : "";
            }
        }

        public static string MD5(string sText)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // The UTF-8 bytes of the text are hashed into 32 lower-case hex characters.
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(sText)).Select(b => b.ToString("x2")));
            }
        }

        public static bool IsExeRunning(string sExeName, bool bCurrentUserOnly)
        {
            // bCurrentUserOnly is not used, so a matching process of any user counts. The name is
            // given without its extension.
            if (Process.GetProcessesByName(sExeName).Length > 0)
            {
                return true;
            }
            // Under Mono another program shows as mono-sgen; its name is that of the first assembly
            // on its command line.
            foreach (Process process in Process.GetProcessesByName("mono-sgen").Concat(Process.GetProcessesByName("mono")))
            {
                try
                {
                    // /proc cmdline is NUL-separated. The runtime's own entry and any leading "-"
                    // options are skipped: "mono\0--debug\0/opt/Tool.exe" gives "/opt/Tool.exe"
                    // and so "Tool". Where /proc is absent or the process has gone, the read
                    // throws and the process is skipped.
                    string sAssembly = File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0').Skip(1).FirstOrDefault(s => !s.StartsWith("-"));
                    if (string.Equals(Path.GetFileNameWithoutExtension(sAssembly), sExeName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        private static IEnumerable<KeyValuePair<string, string>> KeyValueLines(string sLines)
        {
            // Splitting on both '\r' and '\n' and dropping empty entries handles CRLF and LF files
            // alike. Lines with no '=' or with '=' first are skipped, and keys and values are not
            // trimmed.
            foreach (string sLine in sLines.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int iPos = sLine.IndexOf('=');
                if (iPos > 0)
                {
                    yield return new KeyValuePair<string, string>(sLine.Substring(0, iPos), sLine.Substring(iPos + 1));
                }
            }
        }
    }
}
