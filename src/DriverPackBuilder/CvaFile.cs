using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.Libraries.TextLog;

namespace IXVEVO.Libraries.Cva
{
    // Reads a SoftPaq's CVA file, or the DPB file beside it: [Section] lines, then Key=Value lines
    public class CvaFile
    {
        private LogClass m_Log;

        // Entries of each section in file order; section names match without regard to case
        private Dictionary<string, List<KeyValuePair<string, string>>> m_dictSections = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);

        private string m_strFilename = "";
        public string Filename
        {
            get { return m_strFilename; }
        }

        /// <summary>
        /// Parses the whole file up front, so later lookups never touch the disk. A missing file
        /// only logs a warning. An I/O error is logged and swallowed. Either way the object keeps
        /// no sections, or only those read before the error, and every getter returns "" or an
        /// empty array.
        /// </summary>
        public CvaFile(LogClass log, string strFilename)
        {
            string strRoutineName = "CvaFile()";
            m_Log = log;
            m_Log.LogRoutineIn(strRoutineName);

            m_strFilename = strFilename;

            try
            {
                if (File.Exists(strFilename))
                {
                    List<KeyValuePair<string, string>> listEntries = null;
                    // Each line is trimmed before it is classified, so indented headers and
                    // entries are accepted.
                    foreach (string strLine in File.ReadAllLines(strFilename))
                    {
                        string str = strLine.Trim();
                        // A header needs both brackets after trimming. "[General" without its
                        // closing bracket falls through and is dropped, since it has no '='.
                        if (str.StartsWith("[") && str.EndsWith("]"))
                        {
                            string strSection = str.Substring(1, str.Length - 2).Trim();
                            // A section name seen again reuses its list. Entries from repeated
                            // headers therefore merge in file order instead of replacing the
                            // earlier ones.
                            if (!m_dictSections.TryGetValue(strSection, out listEntries))
                            {
                                listEntries = new List<KeyValuePair<string, string>>();
                                m_dictSections.Add(strSection, listEntries);
                            }
                        }
                        else
                        {
                            int iEquals = str.IndexOf('=');
                            // Lines before the first header are dropped, as are lines without '='
                            // and lines starting with '=' (empty key). The split is at the first
                            // '=', so "Path=a=b" gives key "Path" and value "a=b".
                            if ((listEntries != null) && (iEquals > 0))
                            {
                                listEntries.Add(new KeyValuePair<string, string>(str.Substring(0, iEquals).Trim(), str.Substring(iEquals + 1).Trim()));
                            }
                        }
                    }
                }
                else
                {
                    m_Log.LogWarning(String.Format("File [{0:s}] does not exist", strFilename));
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);
        }

        // Value of the first entry named strKey in section strSection, "" when absent
        private string GetValue(string strSection, string strKey)
        {
            string strValue = "";
            List<KeyValuePair<string, string>> listEntries;
            if (m_dictSections.TryGetValue(strSection, out listEntries))
            {
                foreach (KeyValuePair<string, string> kvp in listEntries)
                {
                    // Keys match without regard to case, and only the first match is returned. A
                    // duplicate key later in the section is never seen.
                    if (String.Equals(kvp.Key, strKey, StringComparison.OrdinalIgnoreCase))
                    {
                        strValue = kvp.Value;
                        break;
                    }
                }
            }
            return strValue;
        }

        // Values of all the entries of section strSection in file order, whatever their keys
        public string[] GetDpbPaths(string strSection)
        {
            List<string> listPaths = new List<string>();
            List<KeyValuePair<string, string>> listEntries;
            if (m_dictSections.TryGetValue(strSection, out listEntries))
            {
                foreach (KeyValuePair<string, string> kvp in listEntries)
                {
                    // Keys are not read at all. Entries 1=src\x64 and 2=src\x86 yield both paths
                    // in that order, and a repeated key still contributes its value.
                    listPaths.Add(kvp.Value);
                }
            }
            return listPaths.ToArray();
        }

        public string Key_SoftwareTitle_US
        {
            get { return GetValue("Software Title", "US"); }
        }

        public string Key_General_Version
        {
            get { return GetValue("General", "Version"); }
        }

        public string Key_General_Category
        {
            get { return GetValue("General", "Category"); }
        }

        public string Key_General_Type
        {
            get { return GetValue("General", "Type"); }
        }

        public string Key_General_VendorName
        {
            get { return GetValue("General", "VendorName"); }
        }

        public string Key_Softpaq_Number
        {
            get { return GetValue("Softpaq", "SoftpaqNumber"); }
        }

        public bool Key_Private_DPBCompliant
        {
            get
            {
                // Values were trimmed while parsing, so "Yes", "TRUE" and "1" all count. Anything
                // else, or a missing key, means not compliant. DpbClass.GetDpbPaths then ignores
                // every path section of this file.
                string strValue = GetValue("Private", "DPBCompliant").ToLower();
                return (strValue == "yes") || (strValue == "true") || (strValue == "1");
            }
        }

        /// <summary>
        /// Each *_Paths property reads the section named after the OS code plus "_INFPath". The
        /// section header in the file must match that name, ignoring case.
        /// </summary>
        public string[] Key_W732_Paths
        {
            get { return GetDpbPaths("W732_INFPath"); }
        }

        public string[] Key_W764_Paths
        {
            get { return GetDpbPaths("W764_INFPath"); }
        }

        public string[] Key_W832_Paths
        {
            get { return GetDpbPaths("W832_INFPath"); }
        }

        public string[] Key_W864_Paths
        {
            get { return GetDpbPaths("W864_INFPath"); }
        }

        public string[] Key_W8132_Paths
        {
            get { return GetDpbPaths("W8132_INFPath"); }
        }

        public string[] Key_W8164_Paths
        {
            get { return GetDpbPaths("W8164_INFPath"); }
        }

        public string[] Key_WT32_Paths
        {
            get { return GetDpbPaths("WT32_INFPath"); }
        }

        public string[] Key_WT64_Paths
        {
            get { return GetDpbPaths("WT64_INFPath"); }
        }

        public string[] Key_WT32_1507_Paths
        {
            get { return GetDpbPaths("WT32_1507_INFPath"); }
        }

        public string[] Key_WT64_1507_Paths
        {
            get { return GetDpbPaths("WT64_1507_INFPath"); }
        }

        public string[] Key_WT32_1511_Paths
        {
            get { return GetDpbPaths("WT32_1511_INFPath"); }
        }

        public string[] Key_WT64_1511_Paths
        {
            get { return GetDpbPaths("WT64_1511_INFPath"); }
        }

        public string[] Key_WT32_1607_Paths
        {
            get { return GetDpbPaths("WT32_1607_INFPath"); }
        }

        public string[] Key_WT64_1607_Paths
        {
            get { return GetDpbPaths("WT64_1607_INFPath"); }
        }

        public string[] Key_WT32_1703_Paths
        {
            get { return GetDpbPaths("WT32_1703_INFPath"); }
        }

        public string[] Key_WT64_1703_Paths
        {
            get { return GetDpbPaths("WT64_1703_INFPath"); }
        }

        public string[] Key_WT64_1709_Paths
        {
            get { return GetDpbPaths("WT64_1709_INFPath"); }
        }

        public string[] Key_WT64_1803_Paths
        {
            get { return GetDpbPaths("WT64_1803_INFPath"); }
        }

        public string[] Key_WT64_1809_Paths
        {
            get { return GetDpbPaths("WT64_1809_INFPath"); }
        }

        public string[] Key_WT64_1903_Paths
        {
            get { return GetDpbPaths("WT64_1903_INFPath"); }
        }

        public string[] Key_WT64_1909_Paths
        {
            get { return GetDpbPaths("WT64_1909_INFPath"); }
        }

        public string[] Key_WT64_2004_Paths
        {
            get { return GetDpbPaths("WT64_2004_INFPath"); }
        }

        public string[] Key_WT64_2009_Paths
        {
            get { return GetDpbPaths("WT64_2009_INFPath"); }
        }

        public string[] Key_WTIOT32_Paths
        {
            get { return GetDpbPaths("WTIOT32_INFPath"); }
        }

        public string[] Key_WTIOT64_Paths
        {
            get { return GetDpbPaths("WTIOT64_INFPath"); }
        }

        public string[] Key_WTIOT64_1507_Paths
        {
            get { return GetDpbPaths("WTIOT64_1507_INFPath"); }
        }

        public string[] Key_WTIOT64_1607_Paths
        {
            get { return GetDpbPaths("WTIOT64_1607_INFPath"); }
        }

        public string[] Key_WTIOT64_1809_Paths
        {
            get { return GetDpbPaths("WTIOT64_1809_INFPath"); }
        }

        public string[] Key_WE8132_Paths
        {
            get { return GetDpbPaths("WE8132_INFPath"); }
        }

        public string[] Key_WE8164_Paths
        {
            get { return GetDpbPaths("WE8164_INFPath"); }
        }

        public string[] Key_POSREADY732_Paths
        {
            get { return GetDpbPaths("POSREADY732_INFPath"); }
        }

        public string[] Key_POSREADY764_Paths
        {
            get { return GetDpbPaths("POSREADY764_INFPath"); }
        }
    }
}
