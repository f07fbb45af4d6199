/*
 * Builds a driver pack from package folders described by .cva files, in stages run on the public
 * BackgroundWorkers: analyze sorts every .cva under InputDirectory into candidate and rejected
 * lists, build copies the driver folders of the .cva files it is given into a Level2 tree of
 * category, vendor, package ID and driver path, and compress zips a folder. The stages share the
 * instance's settings, record lists and cancel flags. OsBitness must be set before analyze and
 * build, as it selects which paths each .cva offers. After a build, the Generate methods and
 * SaveLogFile write report files into Level2, and each refuses to overwrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.ComponentModel;
using IXVEVO.Libraries.Cva;
using IXVEVO.Libraries.TextLog;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace IXVEVO.Libraries.DriverPackBuilder
{
    /// <summary>
    /// Holds one driver-pack job: callers set the directory, name and OS properties, start the
    /// workers with RunWorkerAsync, and read the public lists once a worker has completed. The
    /// DoWork methods add to the shared lists on a thread-pool thread without locking, so reading
    /// or changing those lists while a worker runs is not coordinated. Only m_OSSupport is ever
    /// cleared, so the record lists keep growing if the same instance runs analyze or build more
    /// than once.
    /// </summary>
    public class DpbClass
    {
        private const string constHPCaption = "IXVEVO";
        private const string constApplicationName = "IXVEVO Driver Pack Builder Engine";
        private string[] arrayDefaultExtensions = { "cab", "cat", "dll", "exe", "inf", "msi", "sys", "??_" };
        private const string constReadMeFilename = "readme.txt";
        private const string constContentsFilename = "Driver_Pack_Contents.csv";
        private const string constManifestXmlFilename = "HPDriverPackManifest.xml";
        private const string constManifestXsdFilename = "HPDriverPackManifest.xsd";
        /// <summary>
        /// Upper bound on the vendor folder name in CalculateTargetDirectory. The name is cut to
        /// this many characters before ReplaceInvalidCharacters and lowercasing, so 'Acme:Devices'
        /// becomes 'Acme:Dev' and then 'acme_dev'. Replacement never lengthens a name, because each
        /// invalid character maps to at most one character.
        /// </summary>
        private const int constMaxVendorNameDirectory = 8;

        /// <summary>
        /// Log supplied to the constructor and used by every method for routine entry and exit,
        /// status, warnings and exceptions. Errors are logged rather than thrown, so after a call
        /// the log is the only record of why a file or folder was skipped. SaveLogFile closes it
        /// before copying its file.
        /// </summary>
        private LogClass m_Log;

        /// <summary>
        /// Cancel flags polled between units of work: analyze checks its flag before each .cva,
        /// build before each .cva and inside CopyDirectory between entries, compress after each
        /// zipped file. The analyze and build workers also set their own flag when validation
        /// fails, and no worker resets a flag, so the caller must set it back to false before
        /// starting that stage again or the next run stops at its first check.
        /// </summary>
        private bool m_bAnalyzeCancel;
        private bool m_bBuildCancel;
        private bool m_bCompressCancel;

        /// <summary>
        /// Category folder names tried in this order by GetCategoryDirectory, which picks the first
        /// one contained in the package's category text, ignoring case. 'Display/Graphics'
        /// therefore lands in 'display', not 'graphics', and text matching none of them goes to
        /// 'other'. Reordering the entries changes where such mixed categories are placed.
        /// </summary>
        private string[] m_arrayCategories = { "audio", "chipset", "controller", "display", "graphics", "keyboard", "network", "storage" };

        /// <summary>
        /// Platform lines written, trimmed and one per line, under 'Platforms Supported:' in the
        /// readme. The setter stores the caller's list itself, so later changes to that list show
        /// up in the readme.
        /// </summary>
        private List<string> m_ProductSupport = new List<string>();
        public List<string> ProductSupport
        {
            get { return m_ProductSupport; }
            set { m_ProductSupport = value; }
        }
        /// <summary>
        /// Path of a text file whose lines replace the built-in notes at the end of the readme. An
        /// empty string, or a path with no existing file, makes GenerateReadMeFile write the
        /// built-in notes instead.
        /// </summary>
        private string m_AppendToReadme = "";
        public string AppendToReadme
        {
            get { return m_AppendToReadme; }
            set { m_AppendToReadme = value; }
        }

        /// <summary>
        /// Holds display strings, not OS codes: the OSSupport setter converts each code through
        /// TransferOSBitToString before storing it, and GenerateReadMeFile writes these strings as
        /// they are.
        /// </summary>
        private List<string> m_OSSupport = new List<string>();

        // Need a separate one because the string is not always same between the value in CSV files and the value in Public release
        private string TransferOSBitToString(string stros)
        {
            // ToUpper makes the lookup case-insensitive, so 'wt64_1809' and 'WT64_1809' both give
            // 'Windows 10 RS5 64-bit'. Codes without a case, including WE8132 and POSREADY732
            // which do have eOsBitness members, come out as 'Unknown OS-Bitness' rather than
            // raising an error.
            switch (stros.ToUpper())
            {
                case "W732":
                    return "Windows 7 32-bit";
                case "W764":
                    return "Windows 7 64-bit";
                case "W832":
                    return "Windows 8 32-bit";
                case "W864":
                    return "Windows 8 64-bit";
                case "W8132":
                    return "Windows 8.1 32-bit";
                case "W8164":
                    return "Windows 8.1 64-bit";
                case "WT32":
                    return "Windows 10 32-bit";
                case "WT64":
                    return "Windows 10 64-bit";
                case "WT64_1507":
                    return "Windows 10 TH1 64-bit";
                case "WT64_1511":
                    return "Windows 10 TH2 64-bit";
                case "WT64_1607":
                    return "Windows 10 RS1 64-bit";
                case "WT64_1703":
                    return "Windows 10 RS2 64-bit";
                case "WT64_1709":
                    return "Windows 10 RS3 64-bit";
                case "WT64_1803":
                    return "Windows 10 RS4 64-bit";
                case "WT64_1809":
                    return "Windows 10 RS5 64-bit";
                case "WT64_1903":
                    return "Windows 10 RS6 64-bit";
                case "WT64_1909":
                    return "Windows 10 RS7 64-bit";
                case "WT64_2004":
                    return "Windows 10 20H1 64-bit";
                case "WT64_2009":
                    return "Windows 10 20H2 64-bit";
                case "WT32_1507":
                    return "Windows 10 TH1 32-bit";
                case "WT32_1511":
                    return "Windows 10 TH2 32-bit";
                case "WT32_1607":
                    return "Windows 10 RS1 32-bit";
                case "WT32_1703":
                    return "Windows 10 RS2 32-bit";
                case "WT32_1709":
                    return "Windows 10 RS3 32-bit";
                case "WTIOT32":
                    return "Windows 10 IOT 32-bit";
                case "WTIOT64":
                    return "Windows 10 IOT 64-bit";
                case "WTIOT64_1507":
                    return "Windows 10 IOT TH1 64-bit";
                case "WTIOT64_1607":
                    return "Windows 10 IOT RS1 64-bit";
                case "WTIOT64_1809":
                    return "Windows 10 IOT RS5 64-bit";
                default:
                    return "Unknown OS-Bitness";
            }
        }

        /// <summary>
        /// The getter hands out the stored list of display strings; the setter does not keep the
        /// caller's list but clears the stored one and refills it with converted text. Example:
        /// setting { "W764", "wt64" } leaves { "Windows 7 64-bit", "Windows 10 64-bit" }.
        /// </summary>
        public List<string> OSSupport
        {
            get { return m_OSSupport; }
            set 
            {
                m_OSSupport.Clear();
                foreach (string item in value)
                {
                    m_OSSupport.Add(TransferOSBitToString(item));
                }
            }
        }

        private string m_strName = "";
        /// <summary>
        /// Driver pack title. Besides the zip name, the CSV and the manifest title,
        /// SetArrayPathsUsingName uses it as the prefix of a path key and searches it for 'wt32' or
        /// 'wt64', so the chosen title can change which driver folders are found.
        /// </summary>
        public string Name
        {
            get { return m_strName; }
            set { m_strName = value; }
        }

        private string m_strAuthor = "";
        /// <summary>
        /// Author text written to the contents CSV and, escaped, to the manifest.
        /// </summary>
        public string Author
        {
            get { return m_strAuthor; }
            set { m_strAuthor = value; }
        }

        private string m_strLevel1 = "";
        /// <summary>
        /// Root folder the build worker creates with MakeDirectory before creating Level2; the
        /// build stops with 'Unable to create directory' if this fails.
        /// </summary>
        public string Level1
        {
            get { return m_strLevel1; }
            set { m_strLevel1 = value; }
        }

        private string m_strLevel2 = "";
        /// <summary>
        /// Folder that receives the driver pack and every report file. The build worker deletes it
        /// with all its contents if it already exists and then recreates it, and the Generate
        /// methods and SaveLogFile all expect it to exist and write into it after trimming.
        /// </summary>
        public string Level2
        {
            get { return m_strLevel2; }
            set { m_strLevel2 = value; }
        }

        private string m_strInputDirectory = "";
        /// <summary>
        /// Folder searched recursively for .cva files by the analyze worker; the build worker only
        /// checks that it exists and uses it in messages.
        /// </summary>
        public string InputDirectory
        {
            get { return m_strInputDirectory; }
            set { m_strInputDirectory = value; }
        }

        private string m_strBuildDirectory = "";
        /// <summary>
        /// Must name an existing folder before analyze or build runs; both workers fail with a
        /// message otherwise. Analyze checks it under the label 'output directory' but writes
        /// nothing there, and build uses it only for that check and a status message.
        /// </summary>
        public string BuildDirectory
        {
            get { return m_strBuildDirectory; }
            set { m_strBuildDirectory = value; }
        }

        private string m_strOutputDirectory = "";
        public string OutputDirectory
        {
            get { return m_strOutputDirectory; }
            set { m_strOutputDirectory = value; }
        }

        public bool AnalyzeCancel
        {
            get { return m_bAnalyzeCancel; }
            set { m_bAnalyzeCancel = value; }
        }

        public bool BuildCancel
        {
            get { return m_bBuildCancel; }
            set { m_bBuildCancel = value; }
        }

        public bool CompressCancel
        {
            get { return m_bCompressCancel; }
            set { m_bCompressCancel = value; }
        }

        private eOsBitness m_eOsBitness = eOsBitness.none;
        /// <summary>
        /// Target OS and bitness. GetDpbPaths switches on it to choose which path key to read from
        /// each .cva or .dpb file, and GetNewZipFilename appends its member name. Left at none, no
        /// case matches and the paths come only from the Name-based lookup.
        /// </summary>
        public eOsBitness OsBitness
        {
            get { return m_eOsBitness; }
            set { m_eOsBitness = value; }
        }

        private string m_strOsBitnessText = "";
        /// <summary>
        /// Free text written on the OS-Bitness line of the contents CSV and nowhere else in this
        /// class.
        /// </summary>
        public string OsBitnessText
        {
            get { return m_strOsBitnessText; }
            set { m_strOsBitnessText = value; }
        }

        private string[] m_arrayExtensions = { "*" };
        /// <summary>
        /// Extensions, without dots, of files CopyDirectory copies. FileExtensionsIsInList treats
        /// an empty array, or '*' as the first element, as 'copy everything'; a '*' later in the
        /// array is compared like any other extension.
        /// </summary>
        public string[] Extensions
        {
            get { return m_arrayExtensions; }
            set { m_arrayExtensions = value; }
        }

        /// <summary>
        /// Public so the caller can attach ProgressChanged and RunWorkerCompleted handlers and
        /// start each stage with RunWorkerAsync. Cancellation support is not enabled on them, so
        /// stopping works only through the Cancel properties.
        /// </summary>
        public BackgroundWorker backgroundWorker_Analyze;
        public BackgroundWorker backgroundWorker_Build;
        public BackgroundWorker backgroundWorker_Compress;

        /// <summary>
        /// Filled by the caller through ListSelectedSoftPaqs; this class reads it only to write the
        /// 'selected' section of the contents CSV, and that section is left out when the list is
        /// empty.
        /// </summary>
        private List<string> m_listSelectedSoftPaqs = new List<string>();
        private List<string> m_listHash = new List<string>();
        private List<BuildRecord> m_listDownloadFailed = new List<BuildRecord>();
        private List<string> m_listDownloadFailedSoftPaqs = new List<string>();
        private List<string> m_listDownloadFailedCvas = new List<string>();
        /// <summary>
        /// Like the selected list, filled by the caller and read here only for the 'downloaded'
        /// section of the contents CSV.
        /// </summary>
        private List<string> m_listDownloadedSoftPaqs = new List<string>();
        /// <summary>
        /// Packages the analyze worker accepted: they had DPB paths for the current OsBitness and
        /// at least one .inf file below their .cva folder. GenerateReadMeFile replaces this field
        /// with a copy sorted by Name, so the CSV written afterwards sees the sorted order, and a
        /// reference obtained earlier through ListCandidateSoftPaqs no longer tracks the field.
        /// </summary>
        private List<BuildRecord> m_listCandidateSoftPaqs = new List<BuildRecord>();
        /// <summary>
        /// Packages the analyze worker turned down, either because they had no DPB paths for the
        /// current OsBitness or because no .inf file was found below them.
        /// </summary>
        private List<BuildRecord> m_listRejectedSoftPaqs = new List<BuildRecord>();
        /// <summary>
        /// One record per driver folder the build copied; LogBuildStatus adds to it and
        /// SoftPaqsInDriverPack counts it.
        /// </summary>
        private List<DriverPackRecord> m_listDirectoriesInDriverPack = new List<DriverPackRecord>();
        /// <summary>
        /// One record per folder or package the build could not process, added by LogBuildError; a
        /// package with several paths can appear both here and in the in-pack list.
        /// </summary>
        private List<DriverPackRecord> m_listDirectoriesNotInDriverPack = new List<DriverPackRecord>();
        /// <summary>
        /// Summary rows read by the contents CSV, the manifest and LogBuildSummary. The manifest
        /// merges only consecutive rows with the same SoftPaqID into one element, so rows for a
        /// package should be kept together.
        /// </summary>
        private List<SummaryRecord> m_listSuccessfulDirectories = new List<SummaryRecord>();
        private List<SummaryRecord> m_listFailedDirectories = new List<SummaryRecord>();

        public string ReadMeFilename
        {
            // Combines Level2 without trimming it, while GenerateReadMeFile trims Level2 first;
            // the two paths agree only when Level2 has no surrounding spaces.
            get { return Path.Combine(m_strLevel2, constReadMeFilename); }
        }

        public List<string> ListSelectedSoftPaqs
        {
            get { return m_listSelectedSoftPaqs; }
        }
        public List<string> ListHash
        {
            get { return m_listHash; }
        }
        public List<BuildRecord> ListDownloadedFailed
        {
            get { return m_listDownloadFailed; }
        }
        public List<string> ListDownloadedFailedSoftPaqs
        {
            get { return m_listDownloadFailedSoftPaqs; }
        }
        public List<string> ListDownloadedFailedCvas
        {
            get { return m_listDownloadFailedCvas; }
        }
        public List<string> ListDownloadedSoftPaqs
        {
            get { return m_listDownloadedSoftPaqs; }
        }
        public List<BuildRecord> ListCandidateSoftPaqs
        {
            get { return m_listCandidateSoftPaqs; }
        }
        public List<BuildRecord> ListRejectedSoftPaqs
        {
            get { return m_listRejectedSoftPaqs; }
        }
        public List<DriverPackRecord> ListDirectoriesInDriverPack
        {
            get { return m_listDirectoriesInDriverPack; }
        }
        public List<DriverPackRecord> ListDirectoriesNotInDriverPack
        {
            get { return m_listDirectoriesNotInDriverPack; }
        }
        public int SoftPaqsInDriverPack
        {
            get { return SoftPaqCount(m_listDirectoriesInDriverPack); }
        }
        public int SoftPaqsNotInDriverPack
        {
            get { return SoftPaqCount(m_listDirectoriesNotInDriverPack); }
        }
        public List<SummaryRecord> ListSuccessfulDirectories
        {
            get { return m_listSuccessfulDirectories; }
        }
        public List<SummaryRecord> ListFailedDirectories
        {
            get { return m_listFailedDirectories; }
        }

        public DpbClass(LogClass log)
        {
            // Each stage has its own worker so analyze, build and compress can be started and
            // watched separately. Progress reporting is switched on because every DoWork method
            // calls ReportProgress, which throws when WorkerReportsProgress is false.
            backgroundWorker_Analyze = new BackgroundWorker();
            backgroundWorker_Analyze.WorkerReportsProgress = true;
            backgroundWorker_Analyze.DoWork += new DoWorkEventHandler(backgroundWorker_Analyze_DoWork);

            backgroundWorker_Build = new BackgroundWorker();
            backgroundWorker_Build.WorkerReportsProgress = true;
            backgroundWorker_Build.DoWork += new DoWorkEventHandler(backgroundWorker_Build_DoWork);

            backgroundWorker_Compress = new BackgroundWorker();
            backgroundWorker_Compress.WorkerReportsProgress = true;
            backgroundWorker_Compress.DoWork += new DoWorkEventHandler(backgroundWorker_Compress_DoWork);

            m_Log = log;
        }

        public string GetNewZipFilename()
        {
            // Builds a name of the form <Name>_<OsBitness>_yyyy-MM-dd_HH-mm-ss.zip from the local
            // clock. Example: Name ' My Pack: A ' trims to 'My Pack: A', ReplaceInvalidCharacters
            // turns the colon into '_' giving 'My Pack_ A', spaces become underscores giving
            // 'My_Pack__A', and with OsBitness wt64 the result starts 'My_Pack__A_wt64_'. Any
            // exception yields an empty string, which callers must treat as failure.
            string strNewZipFilename = "";

            try
            {
                DateTime dt = DateTime.Now;
                strNewZipFilename = DpbClass.ReplaceInvalidCharacters(m_strName.Trim());
                strNewZipFilename = strNewZipFilename.Replace(' ', '_');
                strNewZipFilename = strNewZipFilename + "_" + m_eOsBitness.ToString();
                // Seconds are the finest unit, so two calls within the same second return the same
                // name.
                strNewZipFilename = strNewZipFilename + "_" + dt.ToString("yyyy-MM-dd_HH-mm-ss");
                strNewZipFilename = strNewZipFilename + ".zip";
            }
            catch (Exception)
            {
                strNewZipFilename = "";
            }

            return strNewZipFilename;
        }

        public string GetBuildDirectory()
        {
            return m_strBuildDirectory;
        }

        public void GenerateReadMeFile()
        {
            // Writes readme.txt into Level2 with platform, OS and driver sections followed by
            // notes. Nothing is thrown: a blank or missing Level2, or an existing readme, is
            // logged as an error and the method returns without writing, so an earlier file is
            // never overwritten.
            string strRoutineName = "GenerateReadMeFile()";
            m_Log.LogRoutineIn(strRoutineName);
            StreamWriter sw = null;
            try
            {
                string strDir = m_strLevel2.Trim();
                if (!String.IsNullOrEmpty(strDir))
                {
                    if (Directory.Exists(strDir))
                    {
                        string strReadMeFilename = Path.Combine(strDir, constReadMeFilename);
                        if (!String.IsNullOrEmpty(strReadMeFilename))
                        {
                            if (!File.Exists(strReadMeFilename))
                            {
                                try
                                {
                                    // File.CreateText writes UTF-8. From here on a failure is
                                    // caught by the inner handler, which leaves the partly written
                                    // file on disk; because an existing readme is refused, a retry
                                    // only logs 'already exists' until that file is removed.
                                    sw = File.CreateText(strReadMeFilename);

                                    // Write Platforms
                                    sw.WriteLine(String.Format("Platforms Supported:"));
                                    foreach (string item in ProductSupport)
                                    {
                                        // The ':s' specifier is ignored for strings, which do not
                                        // implement IFormattable, so the item is inserted as is;
                                        // the same holds for the other string arguments formatted
                                        // this way in this class.
                                        sw.WriteLine(String.Format("{0:s}", item.Trim()));
                                    }
                                    sw.WriteLine(String.Format(""));
                                    
                                    // Write OSes
                                    sw.WriteLine(String.Format("OS supported:"));
                                    foreach (string item in OSSupport)
                                    {
                                        sw.WriteLine(String.Format("{0:s}", item.Trim()));
                                    }
                                    sw.WriteLine(String.Format(""));
                                    
                                    // Write Drivers
                                    sw.WriteLine(String.Format("Provides the following drivers:"));
                                    sw.WriteLine(String.Format(""));
                                    // Replaces the field with a new list ordered by Name; OrderBy
                                    // is stable, so packages with equal names keep their analyze
                                    // order. The CSV written after the readme inherits this order.
                                    m_listCandidateSoftPaqs = m_listCandidateSoftPaqs.OrderBy(s => s.Name).ToList();
                                    foreach (BuildRecord br in m_listCandidateSoftPaqs)
                                    {
                                        sw.WriteLine(String.Format("{0:s}, version {1:s}", br.Name, br.Version));
                                    }
                                    sw.WriteLine(String.Format(""));

                                    // Append notes if there are any
                                    if (AppendToReadme == "" || !File.Exists(AppendToReadme))
                                    {
                                        // A null AppendToReadme also reaches these built-in notes:
                                        // it is not equal to the empty string, but File.Exists
                                        // returns false for null.
                                        sw.WriteLine(String.Format("Notes:"));
                                        sw.WriteLine(String.Format("1) Some communication technology device drivers such as Broadcom, UART, Bluetooth, and NXP that are not included in the driver pack. Please go to"));
                                        sw.WriteLine(String.Format("www.vendor.example to download and install the full setup package."));
                                        sw.WriteLine(String.Format(""));
                                        sw.WriteLine(String.Format("2) Verify that the Microsoft SCCM environment has all cumulative updates installed. Issue may be encountered if the environment is not up to date."));
                                        sw.WriteLine(String.Format(""));
                                        sw.WriteLine(String.Format("3) A fingerprint driver is included for Windows security authentication only. For full use of IXVEVO Client Security Manager, download and install the full setup"));
                                        sw.WriteLine(String.Format("package found on the products software download page."));
                                        sw.WriteLine(String.Format(""));
                                        sw.WriteLine(String.Format("4) A reboot may be required for USB 3.0 drivers to function properly."));
                                        sw.WriteLine(String.Format(""));
                                        sw.WriteLine(String.Format("IXVEVO Manageability website"));
                                        sw.WriteLine(String.Format("http://www.vendor.example/go/clientmanagement"));
                                        sw.WriteLine(String.Format(""));
                                    }
                                    else
                                    {
                                        // Copies the notes file line by line until Peek returns -1
                                        // at the end of the stream. ReadLine strips each line
                                        // ending and WriteLine adds the writer's own, so the copy
                                        // uses the platform newline whatever the source used.
                                        using (StreamReader reader = new StreamReader(AppendToReadme))
                                        {
                                            // write each line of source text to ReadMe file
                                            while (reader.Peek() >= 0)
                                            {
                                                sw.WriteLine(reader.ReadLine());
                                            }
                                        }
                                    }

                                    // Finish
                                    sw.Flush();
                                    // Closing and nulling the writer marks success, so the block
                                    // below only closes it again when the inner catch ran after
                                    // the file had been created.
                                    sw.Close();
                                    sw = null;
                                }
                                catch (Exception e)
                                {
                                    m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
                                }
                                if (sw != null)
                                {
                                    sw.Flush();
                                    sw.Close();
                                }
                            }
                            else
                            {
                                m_Log.LogError(String.Format("ReadMe file [{0:s}] already exists", strReadMeFilename));
                            }
                        }
                        else
                        {
                            m_Log.LogError(String.Format("Invalid ReadMe file calculated"));
                        }
                    }
                    else
                    {
                        m_Log.LogError(String.Format("Directory [{0:s}] does not exist", strDir));
                    }
                }
                else
                {
                    m_Log.LogError(String.Format("Invalid ReadMe file calculated"));
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            m_Log.LogRoutineOut(strRoutineName);
        }

        public void GenerateCommaSeparatedValuesFile()
        {
            // Writes Driver_Pack_Contents.csv into Level2 under the same rules as the readme:
            // Level2 must exist, an existing file is refused, and failures are only logged. The
            // file starts with label,value rows, then one section per non-empty list, each with a
            // title and count row, a header row and data rows; header and data rows both begin
            // with two empty cells, keeping the table indented under its title.
            string strRoutineName = "GenerateCommaSeparatedValuesFile()";
            m_Log.LogRoutineIn(strRoutineName);
            StreamWriter sw = null;
            try
            {
                string strDir = m_strLevel2.Trim();
                if (!String.IsNullOrEmpty(strDir))
                {
                    if (Directory.Exists(strDir))
                    {
                        string strContentsFilename = Path.Combine(strDir, constContentsFilename);
                        if (!String.IsNullOrEmpty(strContentsFilename))
                        {
                            if (!File.Exists(strContentsFilename))
                            {
                                try
                                {
                                    sw = File.CreateText(strContentsFilename);

                                    sw.WriteLine(String.Format("IXVEVO Driver Pack Contents File"));
                                    sw.WriteLine(String.Format(""));
                                    sw.WriteLine(String.Format("Driver Pack Name:,{0:s}", ConvertToCSVField(m_strName.Trim())));
                                    // Date and time use the current culture's long formats through
                                    // ToLongDateString and ToLongTimeString, so the text varies
                                    // with the machine's regional settings; ConvertToCSVField
                                    // quotes the date when that format contains a comma.
                                    sw.WriteLine(String.Format("Date Created:,{0:s}", ConvertToCSVField(DateTime.Now.ToLongDateString())));
                                    sw.WriteLine(String.Format("Time Created:,'{0:s}", ConvertToCSVField(DateTime.Now.ToLongTimeString())));
                                    sw.WriteLine(String.Format("Author:,{0:s}", ConvertToCSVField(m_strAuthor.Trim())));
                                    // Unlike the neighbouring rows this one has no comma after the
                                    // label and does not go through ConvertToCSVField, so the
                                    // label and the text land together in the first cell.
                                    sw.WriteLine(String.Format("OS-Bitness: [{0:s}]", m_strOsBitnessText));
                                    sw.WriteLine(String.Format("Input Directory:,{0:s}", ConvertToCSVField(m_strInputDirectory.Trim())));
                                    sw.WriteLine(String.Format("Output Directory:,{0:s}", ConvertToCSVField(m_strLevel2.Trim())));
                                    sw.WriteLine(String.Format(""));

                                    if (m_listSelectedSoftPaqs.Count > 0)
                                    {
                                        // '{0:d}' formats the int count as plain decimal digits.
                                        sw.WriteLine(String.Format("SoftPaq IDs selected for Driver Pack Build:,{0:d}", m_listSelectedSoftPaqs.Count));
                                        sw.WriteLine(String.Format(",,Status,SoftPaq #"));
                                        foreach (string item in m_listSelectedSoftPaqs)
                                        {
                                            sw.WriteLine(String.Format(",,Selected,{0:s}", item));
                                        }
                                        sw.WriteLine(String.Format(""));
                                    }

                                    if (m_listDownloadedSoftPaqs.Count > 0)
                                    {
                                        sw.WriteLine(String.Format("SoftPaq IDs successfully downloaded for Driver Pack:,{0:d}", m_listDownloadedSoftPaqs.Count));
                                        sw.WriteLine(String.Format(",,Status,SoftPaq #"));
                                        foreach (string item in m_listDownloadedSoftPaqs)
                                        {
                                            sw.WriteLine(String.Format(",,Downloaded,{0:s}", item));
                                        }
                                        sw.WriteLine(String.Format(""));
                                    }

                                    if (m_listCandidateSoftPaqs.Count > 0)
                                    {
                                        sw.WriteLine(String.Format("SoftPaq Candidates for Driver Pack:,{0:d}", m_listCandidateSoftPaqs.Count));
                                        sw.WriteLine(String.Format(",,Status,SoftPaq #,Name,Version,Type"));
                                        foreach (BuildRecord br in m_listCandidateSoftPaqs)
                                        {
                                            // Name, version and type pass through
                                            // ConvertToCSVField, while SoftPaqID is written
                                            // without that quoting step.
                                            sw.WriteLine(String.Format(",,Candidate,{0:s},{1:s},'{2:s},{3:s}", br.SoftPaqID, ConvertToCSVField(br.Name), ConvertToCSVField(br.Version), ConvertToCSVField(br.Type)));
                                        }
                                        sw.WriteLine(String.Format(""));
                                    }

                                    if (m_listRejectedSoftPaqs.Count > 0)
                                    {
                                        sw.WriteLine(String.Format("Rejected SoftPaq Candidates for Driver Pack:,{0:d}", m_listRejectedSoftPaqs.Count));
                                        sw.WriteLine(String.Format(",,Status,SoftPaq #,Name,Version,Type"));
                                        foreach (BuildRecord br in m_listRejectedSoftPaqs)
                                        {
                                            sw.WriteLine(String.Format(",,Rejected,{0:s},{1:s},'{2:s},{3:s}", br.SoftPaqID, ConvertToCSVField(br.Name), ConvertToCSVField(br.Version), ConvertToCSVField(br.Type)));
                                        }
                                        sw.WriteLine(String.Format(""));
                                    }

                                    // Set when any summary row in either list has Status 'failed'
                                    // in any letter case; its only effect is the closing note that
                                    // points to the log file.
                                    bool bFailedSoftPaqsEncountered = false;
                                    if (m_listSuccessfulDirectories.Count > 0)
                                    {
                                        sw.WriteLine(String.Format("SoftPaqs/DPB directories in Driver Pack:,{0:d}", m_listSuccessfulDirectories.Count));
                                        sw.WriteLine(String.Format(",,Status,SoftPaq #,Name,Version,Directory Path"));
                                        foreach (SummaryRecord sr in m_listSuccessfulDirectories)
                                        {
                                            sw.WriteLine(String.Format(",,{0:s},{1:s},{2:s},'{3:s},{4:s}", sr.Status, sr.SoftPaqID, ConvertToCSVField(sr.Name), ConvertToCSVField(sr.Version), ConvertToCSVField(sr.DpbDirectory)));
                                            if (sr.Status.ToLower() == "failed")
                                            {
                                                bFailedSoftPaqsEncountered = true;
                                            }
                                        }
                                        sw.WriteLine(String.Format(""));
                                    }

                                    if (m_listFailedDirectories.Count > 0)
                                    {
                                        sw.WriteLine(String.Format("SoftPaqs/DPB directories not in Driver Pack:,{0:d}", m_listFailedDirectories.Count));
                                        sw.WriteLine(String.Format(",,Status,SoftPaq #,Name,Version,Directory Path"));
                                        foreach (SummaryRecord sr in m_listFailedDirectories)
                                        {
                                            sw.WriteLine(String.Format(",,{0:s},{1:s},{2:s},'{3:s},{4:s}", sr.Status, sr.SoftPaqID, ConvertToCSVField(sr.Name), ConvertToCSVField(sr.Version), ConvertToCSVField(sr.DpbDirectory)));
                                            if (sr.Status.ToLower() == "failed")
                                            {
                                                bFailedSoftPaqsEncountered = true;
                                            }
                                        }
                                        sw.WriteLine(String.Format(""));
                                    }

                                    if (bFailedSoftPaqsEncountered)
                                    {
                                        sw.WriteLine(String.Format("At least one SoftPaq failed."));
                                        sw.WriteLine(String.Format("Please refer to Driver Pack Builder log file for more information."));
                                        sw.WriteLine(String.Format(""));
                                    }

                                    // GetExecutingAssembly returns the assembly containing this
                                    // class, so the version is the library's own, not that of the
                                    // program hosting it. The same value goes into the manifest's
                                    // GeneratedBy element.
                                    sw.WriteLine(String.Format("Generated by {0:s} Version {1:s}", constApplicationName, Assembly.GetExecutingAssembly().GetName().Version.ToString()));
                                    sw.WriteLine(String.Format("\"Copyright (c) 2013 IXVEVO Company, L.P.\""));
                                    sw.WriteLine(String.Format(""));

                                    sw.Flush();
                                    sw.Close();
                                    sw = null;
                                }
                                catch (Exception e)
                                {
                                    m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
                                }
                                if (sw != null)
                                {
                                    sw.Flush();
                                    sw.Close();
                                }

                            }
                            else
                            {
                                m_Log.LogError(String.Format("Contents file [{0:s}] already exists", strContentsFilename));
                            }
                        }
                        else
                        {
                            m_Log.LogError(String.Format("Invalid Contents file calculated"));
                        }
                    }
                    else
                    {
                        m_Log.LogError(String.Format("Directory [{0:s}] does not exist", strDir));
                    }
                }
                else
                {
                    m_Log.LogError(String.Format("Invalid Contents file calculated"));
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            m_Log.LogRoutineOut(strRoutineName);
        }

        public void SaveLogFile()
        {
            // Copies the log file into Level2 as DriverPackBuilder.log. The log is closed first so
            // its content is complete when copied; anything logged afterwards, including this
            // method's own errors and exit entry, is not in the copy, so this call belongs at the
            // end of a run.
            string strRoutineName = "SaveLogFile()";
            m_Log.LogRoutineIn(strRoutineName);
            try
            {
                m_Log.LogClose();

                string strDir = m_strLevel2.Trim();
                if (!String.IsNullOrEmpty(strDir))
                {
                    if (Directory.Exists(strDir))
                    {
                        string strFilename = Path.Combine(strDir, "DriverPackBuilder.log");
                        if (!String.IsNullOrEmpty(strFilename))
                        {
                            if (!File.Exists(strFilename))
                            {
                                // The existence check above already refuses an existing file, so
                                // the overwrite argument only matters if one appears between the
                                // check and the copy.
                                File.Copy(m_Log.LogFilename, strFilename, true);
                            }
                            else
                            {
                                m_Log.LogError(String.Format("Log file [{0:s}] already exists", strFilename));
                            }
                        }
                        else
                        {
                            m_Log.LogError(String.Format("Invalid log file calculated"));
                        }
                    }
                    else
                    {
                        m_Log.LogError(String.Format("Directory [{0:s}] does not exist", strDir));
                    }
                }
                else
                {
                    m_Log.LogError(String.Format("Invalid log file calculated"));
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            m_Log.LogRoutineOut(strRoutineName);
        }

        public void GenerateManifestXmlFile()
        {
            // Writes the manifest by hand, line by line, rather than through an XML writer. Free
            // text from Name, Author and the summary rows passes through SecurityElement.Escape,
            // which replaces <, >, &, double and single quotes with entities; the tool name and
            // version are written unescaped. The same Level2 and no-overwrite rules as the other
            // report files apply.
            string strRoutineName = "GenerateManifestXmlFile()";
            m_Log.LogRoutineIn(strRoutineName);
            StreamWriter sw = null;
            try
            {
                string strDir = m_strLevel2.Trim();
                if (!String.IsNullOrEmpty(strDir))
                {
                    if (Directory.Exists(strDir))
                    {
                        string strManifestXmlFilename = Path.Combine(strDir, constManifestXmlFilename);
                        if (!String.IsNullOrEmpty(strManifestXmlFilename))
                        {
                            if (!File.Exists(strManifestXmlFilename))
                            {
                                try
                                {
                                    sw = File.CreateText(strManifestXmlFilename);

                                    // The declaration names utf-8, which matches the encoding
                                    // File.CreateText uses, and it must be the first text in the
                                    // file.
                                    sw.WriteLine(String.Format("{0:s}<?xml version=\"1.0\" encoding=\"utf-8\"?>", PadLeft(0)));
                                    // The schema is referenced by file name only, so a validator
                                    // looks for the XSD beside the manifest, where
                                    // GenerateManifestXsdFile writes it; schemaVersion '1.0'
                                    // satisfies the digits-dot-digits pattern that schema imposes
                                    // on the root element.
                                    sw.WriteLine(String.Format("{0:s}<HPDriverPack schemaVersion=\"1.0\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"{1:s}\">",
                                        PadLeft(0), constManifestXsdFilename));
                                    sw.WriteLine(String.Format("{0:s}<Info>", PadLeft(2)));
                                    sw.WriteLine(String.Format("{0:s}<DriverPackTitle>{1:s}</DriverPackTitle>", PadLeft(4), SecurityElement.Escape(Name)));
                                    // Unlike the string placeholders, '{1:s}' here formats a
                                    // DateTime, and 's' is the sortable pattern
                                    // yyyy-MM-ddTHH:mm:ss. After ToUniversalTime the value is UTC
                                    // but carries no 'Z' suffix, which still fits the schema's
                                    // xs:dateTime type.
                                    sw.WriteLine(String.Format("{0:s}<CreatedTime>{1:s}</CreatedTime>", PadLeft(4), System.DateTime.Now.ToUniversalTime()));
                                    sw.WriteLine(String.Format("{0:s}<Author>{1:s}</Author>", PadLeft(4), SecurityElement.Escape(Author)));
                                    sw.WriteLine(String.Format("{0:s}<GeneratedBy>", PadLeft(4)));
                                    sw.WriteLine(String.Format("{0:s}<Tool>{1:s}</Tool>", PadLeft(6), constApplicationName));
                                    string strVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                                    sw.WriteLine(String.Format("{0:s}<Version>{1:s}</Version>", PadLeft(6), strVersion));
                                    sw.WriteLine(String.Format("{0:s}</GeneratedBy>", PadLeft(4)));
                                    sw.WriteLine(String.Format("{0:s}</Info>", PadLeft(2)));

                                    sw.WriteLine(String.Format("{0:s}<IncludedSoftPaq>", PadLeft(2)));
                                    // Groups summary rows into SoftPaq elements by comparing each
                                    // row's SoftPaqID with the previous one. Example: rows (A,
                                    // dir1), (A, dir2), (B, dir3) produce one SoftPaq for A with
                                    // two Dir entries, then one for B with one. Only consecutive
                                    // rows are merged, so an A row coming again after B starts a
                                    // second SoftPaq element for A.
                                    string strCurrentSoftPaqID = "";
                                    foreach (SummaryRecord sr in m_listSuccessfulDirectories)
                                    {
                                        if (strCurrentSoftPaqID != sr.SoftPaqID)
                                        {
                                            if (!String.IsNullOrEmpty(strCurrentSoftPaqID))
                                            {
                                                sw.WriteLine(String.Format("{0:s}</IncludedDir>", PadLeft(6)));
                                                sw.WriteLine(String.Format("{0:s}</SoftPaq>", PadLeft(4)));
                                            }
                                            strCurrentSoftPaqID = sr.SoftPaqID;
                                            sw.WriteLine(String.Format("{0:s}<SoftPaq>", PadLeft(4)));
                                            sw.WriteLine(String.Format("{0:s}<SoftPaqNumber>{1:s}</SoftPaqNumber>", PadLeft(6), SecurityElement.Escape(sr.SoftPaqID)));
                                            sw.WriteLine(String.Format("{0:s}<SoftPaqTitle>{1:s}</SoftPaqTitle>", PadLeft(6), SecurityElement.Escape(sr.Name)));
                                            sw.WriteLine(String.Format("{0:s}<Version>{1:s}</Version>", PadLeft(6), SecurityElement.Escape(sr.Version)));
                                            sw.WriteLine(String.Format("{0:s}<IncludedDir>", PadLeft(6)));
                                            sw.WriteLine(String.Format("{0:s}<Dir>{1:s}</Dir>", PadLeft(8), SecurityElement.Escape(sr.DpbDirectory)));
                                        }
                                        else
                                        {
                                            sw.WriteLine(String.Format("{0:s}<Dir>{1:s}</Dir>", PadLeft(8), SecurityElement.Escape(sr.DpbDirectory)));
                                        }
                                    }
                                    // Closes the last open group; with no rows nothing was opened
                                    // and IncludedSoftPaq stays empty, which the schema allows
                                    // through minOccurs 0.
                                    if (!String.IsNullOrEmpty(strCurrentSoftPaqID))
                                    {
                                        sw.WriteLine(String.Format("{0:s}</IncludedDir>", PadLeft(6)));
                                        sw.WriteLine(String.Format("{0:s}</SoftPaq>", PadLeft(4)));
                                    }
                                    sw.WriteLine(String.Format("{0:s}</IncludedSoftPaq>", PadLeft(2)));
                                    sw.WriteLine(String.Format("{0:s}</HPDriverPack>", PadLeft(0)));


                                    sw.Flush();
                                    sw.Close();
                                    sw = null;
                                }
                                catch (Exception e)
                                {
                                    m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
                                }
                                if (sw != null)
                                {
                                    sw.Flush();
                                    sw.Close();
                                }
                            }
                            else
                            {
                                m_Log.LogError(String.Format("Manifest file [{0:s}] already exists", strManifestXmlFilename));
                            }
                        }
                        else
                        {
                            m_Log.LogError(String.Format("Invalid Manifest file calculated"));
                        }
                    }
                    else
                    {
                        m_Log.LogError(String.Format("Directory [{0:s}] does not exist", strDir));
                    }
                }
                else
                {
                    m_Log.LogError(String.Format("Invalid Manifest file calculated"));
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            m_Log.LogRoutineOut(strRoutineName);
        }

        public void GenerateManifestXsdFile()
        {
            // Writes the fixed schema for the manifest into Level2, one array entry per line,
            // under the same existence and no-overwrite checks as the other report files. The
            // element names and nesting here must stay in step with what GenerateManifestXmlFile
            // writes, or the manifest stops validating.
            string strRoutineName = "GenerateManifestXsdFile()";
            m_Log.LogRoutineIn(strRoutineName);

            // The schema is kept as literal lines; the doubled backslashes are C# escapes, so the
            // schemaVersion pattern reaches the file as \d{1,5}\.\d{1,5}.
            string[] arrayManifestXsdFile = new string[]
            {
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>",
                "<!--W3C Schema generated by XMLSpy v2008 rel. 2 sp1 (http://www.altova.com)-->",
                "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">",
                "\t<xs:element name=\"SoftPaqTitle\" type=\"xs:string\"/>",
                "\t<xs:element name=\"Version\" type=\"xs:string\"/>",
                "\t<xs:element name=\"SoftPaqNumber\" type=\"xs:string\"/>",
                "\t<xs:element name=\"Dir\" type=\"xs:string\"/>",
                "\t<xs:element name=\"IncludedDir\">",
                "\t\t<xs:complexType>",
                "\t\t\t<xs:annotation>",
                "\t\t\t\t<xs:documentation>The list of locations to driver files in a SoftPaq</xs:documentation>",
                "\t\t\t</xs:annotation>",
                "\t\t\t<xs:sequence>",
                "\t\t\t\t<xs:element ref=\"Dir\" minOccurs=\"0\" maxOccurs=\"unbounded\"/>",
                "\t\t\t</xs:sequence>",
                "\t\t</xs:complexType>",
                "\t</xs:element>",
                "\t<xs:element name=\"SoftPaq\">",
                "\t\t<xs:complexType>",
                "\t\t\t<xs:sequence>",
                "\t\t\t\t<xs:element ref=\"SoftPaqNumber\"/>",
                "\t\t\t\t<xs:element ref=\"SoftPaqTitle\"/>",
                "\t\t\t\t<xs:element ref=\"Version\"/>",
                "\t\t\t\t<xs:element ref=\"IncludedDir\"/>",
                "\t\t\t</xs:sequence>",
                "\t\t</xs:complexType>",
                "\t</xs:element>",
                "\t<xs:element name=\"DriverPackTitle\" type=\"xs:string\"/>",
                "\t<xs:element name=\"CreatedTime\" type=\"xs:dateTime\"/>",
                "\t<xs:element name=\"Author\" type=\"xs:string\"/>",
                "\t<xs:element name=\"Tool\" type=\"xs:string\"/>",
                "\t<xs:element name=\"GeneratedBy\">",
                "\t\t<xs:complexType>",
                "\t\t\t<xs:sequence>",
                "\t\t\t\t<xs:element ref=\"Tool\"/>",
                "\t\t\t\t<xs:element ref=\"Version\"/>",
                "\t\t\t</xs:sequence>",
                "\t\t</xs:complexType>",
                "\t</xs:element>",
                "\t<xs:element name=\"Info\">",
                "\t\t<xs:complexType>",
                "\t\t\t<xs:annotation>",
                "\t\t\t\t<xs:documentation>The general information about an IXVEVO driver pack</xs:documentation>",
                "\t\t\t</xs:annotation>",
                "\t\t\t<xs:sequence>",
                "\t\t\t\t<xs:element ref=\"DriverPackTitle\"/>",
                "\t\t\t\t<xs:element ref=\"CreatedTime\"/>",
                "\t\t\t\t<xs:element ref=\"Author\"/>",
                "\t\t\t\t<xs:element ref=\"GeneratedBy\"/>",
                "\t\t\t</xs:sequence>",
                "\t\t</xs:complexType>",
                "\t</xs:element>",
                "\t<xs:element name=\"IncludedSoftPaq\">",
                "\t\t<xs:complexType>",
                "\t\t\t<xs:sequence>",
                "\t\t\t\t<xs:element ref=\"SoftPaq\" minOccurs=\"0\" maxOccurs=\"unbounded\"/>",
                "\t\t\t</xs:sequence>",
                "\t\t</xs:complexType>",
                "\t</xs:element>",
                "\t<xs:element name=\"HPDriverPack\">",
                "\t\t<xs:annotation>",
                "\t\t\t<xs:documentation>All the information about an IXVEVO driver pack</xs:documentation>",
                "\t\t</xs:annotation>",
                "\t\t<xs:complexType>",
                "\t\t\t<xs:sequence>",
                "\t\t\t\t<xs:element ref=\"Info\"/>",
                "\t\t\t\t<xs:element ref=\"IncludedSoftPaq\"/>",
                "\t\t\t</xs:sequence>",
                "\t\t\t<xs:attribute name=\"schemaVersion\" use=\"required\">",
                "\t\t\t\t<xs:simpleType>",
                "\t\t\t\t\t<xs:restriction base=\"xs:string\">",
                "\t\t\t\t\t\t<xs:pattern value=\"\\d{1,5}\\.\\d{1,5}\"/>",
                "\t\t\t\t\t</xs:restriction>",
                "\t\t\t\t</xs:simpleType>",
                "\t\t\t</xs:attribute>",
                "\t\t</xs:complexType>",
                "\t</xs:element>",
                "</xs:schema>"
            };

            StreamWriter sw = null;
            try
            {
                string strDir = m_strLevel2.Trim();
                if (!String.IsNullOrEmpty(strDir))
                {
                    if (Directory.Exists(strDir))
                    {
                        string strManifestXsdFilename = Path.Combine(strDir, constManifestXsdFilename);
                        if (!String.IsNullOrEmpty(strManifestXsdFilename))
                        {
                            if (!File.Exists(strManifestXsdFilename))
                            {
                                try
                                {
                                    sw = File.CreateText(strManifestXsdFilename);
                                    foreach (string str in arrayManifestXsdFile)
                                    {
                                        sw.WriteLine(str);
                                    }

                                    sw.Flush();
                                    sw.Close();
                                    sw = null;
                                }
                                catch (Exception e)
                                {
                                    m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
                                }
                                if (sw != null)
                                {
                                    sw.Flush();
                                    sw.Close();
                                }

                            }
                            else
                            {
                                m_Log.LogError(String.Format("Manifest file [{0:s}] already exists", strManifestXsdFilename));
                            }
                        }
                        else
                        {
                            m_Log.LogError(String.Format("Invalid Manifest XSD file calculated"));
                        }
                    }
                    else
                    {
                        m_Log.LogError(String.Format("Directory [{0:s}] does not exist", strDir));
                    }
                }
                else
                {
                    m_Log.LogError(String.Format("Invalid Manifest XSD file calculated"));
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);
        }

        private string PadLeft(int iPad)
        {
            // Returns iPad spaces for indenting manifest lines; the manifest uses steps of two,
            // from 0 for the root up to 8 for Dir.
            return "".PadLeft(iPad);
        }

        // ---------------------------------------------------------------------
        // FUNCTIONS RUN BY BACKGROUNDWORKERS
        //
        private void backgroundWorker_Analyze_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread. On success e.Result stays null; every validation failure or
            // exception puts a message in e.Result and sets the analyze cancel flag. A
            // cancellation seen in the loop only logs a warning and leaves e.Result null, so the
            // completed handler cannot tell it from a full run by the result alone.
            string strRoutineName = "backgroundWorker_Analyze_DoWork()";
            m_Log.LogRoutineIn(strRoutineName);

            try
            {
                // Verify that user entered appropriate values
                string strInputDir = m_strInputDirectory.Trim();
                // The build folder only has to exist here; nothing is written to it during
                // analysis.
                string strOutputDir = m_strBuildDirectory.Trim();
                if (!String.IsNullOrEmpty(strInputDir))
                {
                    if (Directory.Exists(strInputDir))
                    {
                        if (!String.IsNullOrEmpty(strOutputDir))
                        {
                            if (Directory.Exists(strOutputDir))
                            {
                                m_Log.LogStatus(String.Format("Analyzing directory: [{0:s}]", strInputDir));
                                string[] arrayCvaFilenames = Directory.GetFiles(strInputDir, "*.cva", SearchOption.AllDirectories);
                                if (arrayCvaFilenames.Length > 0)
                                {
                                    m_Log.LogStatus(String.Format("Number of CVA files found: [{0:d}]", arrayCvaFilenames.Length));
                                    foreach (string strFoundCvaFilename in arrayCvaFilenames)
                                    {
                                        if (!m_bAnalyzeCancel)
                                        {
                                            m_Log.LogStatus(String.Format("Analyzing [{0:s}]...", strFoundCvaFilename));
                                            CvaFile cf = new CvaFile(m_Log, strFoundCvaFilename);

                                            // Check to see if SoftPaq is DPB-compliant
                                            BuildRecord br = new BuildRecord();

                                            br.Name = cf.Key_SoftwareTitle_US;
                                            m_Log.LogStatus(String.Format("  Name: [{0:s}]", br.Name));

                                            br.Version = cf.Key_General_Version;
                                            m_Log.LogStatus(String.Format("  Version: [{0:s}]", br.Version));

                                            br.Category = cf.Key_General_Category;
                                            m_Log.LogStatus(String.Format("  Category: [{0:s}]", br.Category));

                                            br.Type = cf.Key_General_Type;
                                            m_Log.LogStatus(String.Format("  Type: [{0:s}]", br.Type));

                                            // The package ID comes from the .cva file name rather
                                            // than its contents, so '...\sp100\sp100.cva' gives
                                            // 'sp100'.
                                            br.SoftPaqID = Path.GetFileNameWithoutExtension(strFoundCvaFilename);
                                            m_Log.LogStatus(String.Format("  SoftPaqID: [{0:s}]", br.SoftPaqID));

                                            br.CvaFilename = strFoundCvaFilename;

                                            // Compliance depends on OsBitness: the package counts
                                            // only if its .cva or .dpb lists at least one path for
                                            // that OS, so changing OsBitness between analyze and
                                            // build leaves the candidate list out of step with
                                            // what build will find.
                                            bool bDpbCompliant = IsSoftPaqDpbCompliantFromCvaOrDpbFile(cf);
                                            br.DpbCompliant = (bDpbCompliant) ? "Yes" : "No";
                                            m_Log.LogStatus(String.Format("  DPB Compliant: [{0:s}]", br.DpbCompliant));

                                            // The .inf search covers the whole subtree of the
                                            // folder holding the .cva, so a .cva lying above other
                                            // package folders also sees their .inf files. A
                                            // package becomes a candidate only if it is compliant
                                            // and at least one .inf exists; failing either sends
                                            // it to the rejected list.
                                            string[] arrayInfs = Directory.GetFiles(Path.GetDirectoryName(strFoundCvaFilename), "*.inf", SearchOption.AllDirectories);
                                            if (bDpbCompliant  && (arrayInfs.Length > 0))
                                            {
                                                m_listCandidateSoftPaqs.Add(br);
                                            }
                                            else
                                            {
                                                m_listRejectedSoftPaqs.Add(br);
                                            }
                                            // Progress carries neither a percentage nor state;
                                            // each call just marks one more analysed file, so a
                                            // handler has to count calls or read the two list
                                            // counts.
                                            backgroundWorker_Analyze.ReportProgress(0);
                                        }
                                        else
                                        {
                                            m_Log.LogWarning(String.Format("User cancellation detected"));
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    string strResult = String.Format("No CVA files found in directory [{0:s}]", strInputDir);
                                    e.Result = strResult;
                                    // Setting the cancel flag here, together with the message in
                                    // e.Result, is how the caller learns that the run failed
                                    // before any file was read.
                                    m_bAnalyzeCancel = true;
                                }
                            }
                            else
                            {
                                string strResult = String.Format("Output directory [{0:s}] does not exists", strOutputDir);
                                e.Result = strResult;
                                m_bAnalyzeCancel = true;
                            }
                        }
                        else
                        {
                            string strResult = String.Format("Invalid output directory");
                            e.Result = strResult;
                            m_bAnalyzeCancel = true;
                        }
                    }
                    else
                    {
                        string strResult = String.Format("Input directory [{0:s}] does not exists", strInputDir);
                        e.Result = strResult;
                        m_bAnalyzeCancel = true;
                    }
                }
                else
                {
                    string strResult = String.Format("Invalid input directory");
                    e.Result = strResult;
                    m_bAnalyzeCancel = true;
                }
            }
            catch (Exception eLog)
            {
                // Any exception, whether from file enumeration or from reading a .cva, ends the
                // whole analysis; the lists keep whatever was added before it.
                e.Result = eLog.Message;
                m_bAnalyzeCancel = true;
            }

            m_Log.LogRoutineOut(strRoutineName);
        }

        private void backgroundWorker_Build_DoWork(object sender, DoWorkEventArgs e)
        {
            // Expects e.Argument to be a string[] of .cva paths. For each .cva it finds the DPB
            // paths for OsBitness, and for each path it resolves the source folder, builds the
            // target folder under Level2, copies the tree, then copies the .cva and .dpb beside
            // it. Each path ends in one call to LogBuildStatus or LogBuildError, which keep the
            // in-pack and not-in-pack lists and report progress, unless an exception escapes to
            // the outer catch.
            string strRoutineName = "backgroundWorker_Build_DoWork()";
            m_Log.LogRoutineIn(strRoutineName);

            // Null means a clean build. LogBuildError overwrites it with a generic failure
            // message, and a later cancellation or fatal error overwrites that in turn.
            e.Result = null;

            bool bOkayToContinue = false;

            try
            {
                // All four folders are trimmed before use. Level1 and Level2 are not checked for
                // being blank, so a blank value reaches MakeDirectory, where
                // Directory.CreateDirectory throws on an empty path, MakeDirectory returns false
                // and the build stops with 'Unable to create directory'.
                string strInputDir = m_strInputDirectory.Trim();
                string strBuildDir = m_strBuildDirectory.Trim();
                string strRoot = m_strLevel1.Trim();
                string strOutputDir = m_strLevel2.Trim();

                if (!String.IsNullOrEmpty(strInputDir))
                {
                    if (Directory.Exists(strInputDir))
                    {
                        if (!String.IsNullOrEmpty(strBuildDir))
                        {
                            if (Directory.Exists(strBuildDir))
                            {
                                m_Log.LogStatus(String.Format("Building Driver Pack on directory: [{0:s}]", strBuildDir));
                                // An existing Level2 is deleted with all its contents, report
                                // files included, and recreated below, so when the deletion
                                // succeeds the no-overwrite checks in the Generate methods pass
                                // for the new build. The result of ClearDirectory is not checked;
                                // if deletion stops partway, the leftovers stay and MakeDirectory
                                // still succeeds on the existing folder.
                                if (Directory.Exists(strOutputDir))
                                {
                                    ClearDirectory(strOutputDir);
                                    bOkayToContinue = true;
                                }
                                else
                                {
                                    bOkayToContinue = true;
                                }

                                if (bOkayToContinue)
                                {
                                    // Level1 is created first and must succeed before Level2 is
                                    // attempted; either failure stops the build with a message and
                                    // sets the build cancel flag.
                                    if (MakeDirectory(strRoot))
                                    {
                                        m_Log.LogStatus(String.Format("Level 1 directory [{0:s}] created successfully.", strRoot));
                                        if (MakeDirectory(strOutputDir))
                                        {
                                            m_Log.LogStatus(String.Format("Level 2 directory [{0:s}] created successfully.", strOutputDir));
                                            // A non-array argument makes the cast throw, and a
                                            // null one fails on Length; both end in the outer
                                            // catch with the exception message as the result.
                                            string[] arrayCvaFilesForDriverPack = (string[])(e.Argument);
                                            if (arrayCvaFilesForDriverPack.Length > 0)
                                            {
                                                m_Log.LogStatus(String.Format("Number of DPB-Compliant SoftPaqs to be processed: [{0:d}]", arrayCvaFilesForDriverPack.Length));
                                                // Counts distinct .cva files handled, not folders;
                                                // LogBuildStatus and LogBuildError increment it the
                                                // first time a .cva name appears in either record
                                                // list.
                                                int iNumberSoftPaqsProcessed = 0;
                                                foreach (string strCvaFile in arrayCvaFilesForDriverPack)
                                                {

                                                    if (!m_bBuildCancel)
                                                    {
                                                        // The .cva is parsed again here rather than taken
                                                        // from the analyze records, so changes made to the
                                                        // file between the two stages take effect.
                                                        CvaFile cf = new CvaFile(m_Log, strCvaFile);
                                                        m_Log.LogStatus(String.Format("Processing [{0:s}]...", strCvaFile));

                                                        string strCvaDirectory = Path.GetDirectoryName(strCvaFile);
                                                        m_Log.LogStatus(String.Format("Softpag number in cva [{0:s}]...", cf.Key_Softpaq_Number));
                                                        // The folder holding the .cva must contain the
                                                        // package number read from the file, compared
                                                        // without regard to case; a folder '...\SP100'
                                                        // matches number 'sp100'. Otherwise the whole
                                                        // package gets one failure record with an empty
                                                        // folder.
                                                        if (strCvaDirectory.ToUpper().Contains(cf.Key_Softpaq_Number.ToUpper()))
                                                        {
                                                            string strSourceDirectory;
                                                            //
                                                            // First calculate the DPB Path using the CVA file...
                                                            //
                                                            string[] arrayDpbPaths = GetDpbPathsFromCvaOrDpbFile(cf);
                                                            // A null and an empty path array end the same way,
                                                            // in one failure record for the package.
                                                            if (arrayDpbPaths != null)
                                                            {
                                                                if (arrayDpbPaths.Length > 0)
                                                                {
                                                                    // A package can list several DPB paths; each is
                                                                    // resolved and copied separately and produces its
                                                                    // own record, so one package can end up partly in
                                                                    // and partly out of the pack.
                                                                    foreach(string strDpbPath in arrayDpbPaths)
                                                                    {
                                                                        // A path whose source folder is not found fails
                                                                        // alone; the loop goes on with the package's
                                                                        // remaining paths.
                                                                        if (CalculateSourceDirectory(strCvaDirectory, cf, strDpbPath, out strSourceDirectory))
                                                                        {
                                                                            m_Log.LogStatus(String.Format("Source Directory [{0:s}]...", strSourceDirectory));

                                                                            string strTargetRootDirectory;
                                                                            string strTargetDirectory;
                                                                            // The target is Level2\category\vendor\package
                                                                            // ID\DPB path; strTargetRootDirectory receives the
                                                                            // package ID level, where the .cva and .dpb are
                                                                            // copied.
                                                                            if (CalculateTargetDirectory(strOutputDir, cf, strDpbPath, out strTargetRootDirectory, out strTargetDirectory))
                                                                            {
                                                                                m_Log.LogStatus(String.Format("Target Directory [{0:s}]...", strTargetDirectory));

                                                                                // The .cva and .dpb are copied only after the tree
                                                                                // copy succeeds, so a failed tree copy leaves them
                                                                                // uncopied by this path.
                                                                                if (CopyDirectory(strSourceDirectory, strTargetDirectory))
                                                                                {

                                                                                    //
                                                                                    // Copy CVA and DPB file
                                                                                    //
                                                                                    string strSourceFilename;
                                                                                    // The .cva goes into the package ID folder once;
                                                                                    // later paths of the same package find it there and
                                                                                    // count that as success. On success the out value is
                                                                                    // the path of that copy, and it becomes the record's
                                                                                    // CvaFilename, while failures before this point
                                                                                    // record the input .cva path.
                                                                                    if (CopyFileToDirectoryIfNecessary(strCvaFile, strTargetRootDirectory, out strSourceFilename))
                                                                                    {
                                                                                        // Copy DPB file from the CVA file
                                                                                        string strSourceDpbFile = Path.ChangeExtension(strCvaFile, ".dpb");
                                                                                        string strTargetDpbFile;
                                                                                        // The .dpb sits beside the .cva with the same base
                                                                                        // name. A missing .dpb is not an error here, because
                                                                                        // CopyFileToDirectoryIfNecessary logs a warning and
                                                                                        // returns true.
                                                                                        if (CopyFileToDirectoryIfNecessary(strSourceDpbFile, strTargetRootDirectory, out strTargetDpbFile))
                                                                                        {
                                                                                            LogBuildStatus(String.Format("Directory [{0:s}] copied successfully.", strTargetDirectory), strSourceFilename, strTargetDirectory, ref iNumberSoftPaqsProcessed, arrayCvaFilesForDriverPack.Length);
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            LogBuildError(String.Format("DPB file [{0:s}] was not copied successfully.", strSourceDpbFile), strSourceFilename, strTargetDirectory, ref iNumberSoftPaqsProcessed, arrayCvaFilesForDriverPack.Length, ref e);
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        LogBuildError(String.Format("CVA file [{0:s}] was not copied successfully.", strCvaFile), strSourceFilename, strTargetDirectory, ref iNumberSoftPaqsProcessed, arrayCvaFilesForDriverPack.Length, ref e);
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    LogBuildError(String.Format("Copying to directory [{0:s}] failed.", strTargetDirectory), strCvaFile, strTargetDirectory, ref iNumberSoftPaqsProcessed, arrayCvaFilesForDriverPack.Length, ref e);
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                LogBuildError(String.Format("Building directory structure failed for directory [{0:s}]", strTargetDirectory), strCvaFile, strTargetDirectory, ref iNumberSoftPaqsProcessed, arrayCvaFilesForDriverPack.Length, ref e);
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            LogBuildError(String.Format("Could not find a valid DPB directory [{0:s}].", strSourceDirectory), strCvaFile, "", ref iNumberSoftPaqsProcessed, arrayCvaFilesForDriverPack.Length, ref e);
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    LogBuildError(String.Format("Could not find a valid DPB directory for SoftPaq [{0:s}].", strCvaFile), strCvaFile, "", ref iNumberSoftPaqsProcessed, arrayCvaFilesForDriverPack.Length, ref e);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                LogBuildError(String.Format("Could not find a valid DPB directory for SoftPaq [{0:s}].", strCvaFile), strCvaFile, "", ref iNumberSoftPaqsProcessed, arrayCvaFilesForDriverPack.Length, ref e);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            LogBuildError(String.Format("Could not find a valid root directory for SoftPaq [{0:s}].", strCvaFile), strCvaFile, "", ref iNumberSoftPaqsProcessed, arrayCvaFilesForDriverPack.Length, ref e);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Stops before the next .cva; folders already copied
                                                        // stay in Level2 and the records made so far remain
                                                        // in the lists.
                                                        string strResult = String.Format("User cancellation detected.");
                                                        m_Log.LogWarning(strResult);
                                                        e.Result = strResult;
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Reached when the caller passes an empty array; by
                                                // then Level1 and Level2 have already been created
                                                // and Level2 emptied.
                                                string strResult = String.Format("No DPB-Compliant SoftPaqs found in directory [{0:s}]", strInputDir);
                                                e.Result = strResult;
                                                m_bBuildCancel = true;
                                            }
                                        }
                                        else
                                        {
                                            string strResult = String.Format("Unable to create directory [{0:s}]", strOutputDir);
                                            e.Result = strResult;
                                            m_bBuildCancel = true;
                                        }
                                    }
                                    else
                                    {
                                        string strResult = String.Format("Unable to create directory [{0:s}]", strRoot);
                                        e.Result = strResult;
                                        m_bBuildCancel = true;
                                    }
                                }
                                else
                                {
                                    string strResult = String.Format("User cancellation detected.");
                                    m_Log.LogWarning(strResult);
                                    e.Result = strResult;
                                }
                            }
                            else
                            {
                                string strResult = String.Format("Output directory [{0:s}] does not exists.", strBuildDir);
                                e.Result = strResult;
                                m_bBuildCancel = true;
                            }
                        }
                        else
                        {
                            string strResult = String.Format("Invalid output directory.");
                            e.Result = strResult;
                            m_bBuildCancel = true;
                        }
                    }
                    else
                    {
                        string strResult = String.Format("Input directory [{0:s}] does not exists.", strInputDir);
                        e.Result = strResult;
                        m_bBuildCancel = true;
                    }
                }
                else
                {
                    string strResult = String.Format("Invalid input directory.");
                    e.Result = strResult;
                    m_bBuildCancel = true;
                }
            }
            catch (Exception eLog)
            {
                e.Result = eLog.Message;
                m_bBuildCancel = true;
            }

            m_Log.LogRoutineOut(strRoutineName);
        }

        private void backgroundWorker_Compress_DoWork(object sender, DoWorkEventArgs e)
        {
            // Expects e.Argument to be a string[] with the zip path at index 0 and the folder to
            // compress at index 1. On completion e.Result is a three-element array of zip path,
            // folder and reason, the reason empty after a normal finish and filled after a cancel.
            // If an exception is caught, e.Result stays null and the partly written zip file is
            // left in place.
            string strRoutineName = "backgroundWorker_Compress_DoWork()";

            e.Result = null;
            // A null argument or one with fewer than two entries throws here, before the try block
            // and before LogRoutineIn, so the exception reaches the BackgroundWorker, which passes
            // it to the completed handler through the Error property of its event arguments.
            string[] arrayArgument = (string[])e.Argument;
            const int INDEX_ZIP_FILENAME = 0;
            const int INDEX_COMPRESS_DIRECTORY = 1;
            string strZipFilename = arrayArgument[INDEX_ZIP_FILENAME];
            string strCompressDirectory = arrayArgument[INDEX_COMPRESS_DIRECTORY];
            const int INDEX_REASON = 2;
            // Index 0 is the zip path, index 1 the compressed folder and index 2 the cancel
            // reason; the completed handler reads them by these positions.
            string[] arrayFinish = new string[]
            {
                strZipFilename, // Normal
                strCompressDirectory, // Cancel
                "" // Cancel Reason
            };

            ZipOutputStream zipOutputStream = null;
            m_Log.LogRoutineIn(strRoutineName);
            try
            {
                m_Log.LogStatus(String.Format("Start adding files to zip [{0:s}]", strZipFilename));

                // Create the output file - make sure it exists
                string strParent = Path.GetDirectoryName(strZipFilename);
                // Creates the zip's parent folder if needed; its result is not checked, and a
                // folder that still cannot be created makes File.Create throw into the catch
                // below.
                MakeDirectory(strParent);

                zipOutputStream = new ZipOutputStream(File.Create(strZipFilename));
                zipOutputStream.SetLevel(9);  // 0 - store only to 9 - means best compression
                // A null password writes the entries without encryption.
                zipOutputStream.Password = null;

                // Entry names are the file paths with the first strCompressDirectory.Length
                // characters removed, making them relative to that folder. Example: folder
                // 'C:\out\pack' and file 'C:\out\pack\audio\a.inf' give '\audio\a.inf', which
                // CleanName turns into 'audio/a.inf'. The zip path must lie outside this folder:
                // the file list is taken after the zip is created, so a zip inside it would be
                // listed and opened for reading while still being written.
                int folderOffset = strCompressDirectory.Length;

                List<string> listOfFiles = new List<string>();

                // Lists every file in the whole tree up front, so files added during compression
                // are not included and the progress total stays fixed.
                listOfFiles.AddRange(Directory.GetFiles(strCompressDirectory, "*", System.IO.SearchOption.AllDirectories));
                string[] filenames = listOfFiles.ToArray();
                int iNumFile = 0;

                foreach (string filename in filenames)
                {
                    FileInfo fi = new FileInfo(filename);

                    string entryName = filename.Substring(folderOffset); // Makes the name in zip based on the folder
                    // Removes drive from name and fixes slash direction
                    entryName = ZipEntry.CleanName(entryName);

                    m_Log.LogStatus(String.Format("Adding [{0:s}] to zipfile...", entryName));

                    ZipEntry newEntry = new ZipEntry(entryName);
                    newEntry.DateTime = fi.LastWriteTime; // Note the zip format stores 2 second granularity

                    newEntry.Size = fi.Length;
                    zipOutputStream.PutNextEntry(newEntry);

                    // Zip the file in buffered chunks
                    // the "using" will close the stream even if an exception occurs
                    byte[] buffer = new byte[4096];
                    using (FileStream streamReader = File.OpenRead(filename))
                    {
                        // StreamUtils.Copy moves the file into the current entry in chunks the
                        // size of the 4096-byte buffer, so memory use stays at one buffer however
                        // large the file is; the using block closes the source even when copying
                        // throws.
                        StreamUtils.Copy(streamReader, zipOutputStream, buffer);
                    }
                    zipOutputStream.CloseEntry();
                    buffer = null;

                    // Report progress
                    object[] obj = new object[] { ++iNumFile, filenames.Length };
                    // Progress state is { files done, total files }; the percentage argument is
                    // always 0, so a handler must compute progress from the state.
                    backgroundWorker_Compress.ReportProgress(0, obj);

                    // Cancellation is checked only after a file is fully added, so a cancelled
                    // archive is still closed with complete entries and stays on disk holding the
                    // files added so far.
                    if (m_bCompressCancel)
                    {
                        break;
                    }
                }
                // With IsStreamOwner set, closing the zip stream also closes the FileStream from
                // File.Create, releasing the file.
                zipOutputStream.IsStreamOwner = true;
                zipOutputStream.Close();
                if (!m_bCompressCancel)
                {
                    // Normal finish
                    e.Result = arrayFinish;
                }
                else
                {
                    // Cancel finish
                    arrayFinish[INDEX_REASON] = "Compression cancelled by user";
                    e.Result = arrayFinish;
                }

            }
            catch (Exception exLog)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, exLog.Message));
            }
            finally
            {
                // Runs on both the normal and the exception path, so the file handle is released
                // even after a failure, and 'End adding' is logged whenever the stream was opened.
                if (zipOutputStream != null)
                {
                    zipOutputStream.Close();
                    m_Log.LogStatus(String.Format("End adding files to zip [{0:s}]", strZipFilename));
                }
            }

            m_Log.LogRoutineOut(strRoutineName);
        }

        // ---------------------------------------------------------------------
        // INTERNAL FUNCTIONS
        //
        public bool IsSoftPaqDpbCompliantFromCvaOrDpbFile(CvaFile cf)
        {
            // Public check used by the analyze worker: a package is DPB-compliant when
            // GetDpbPathsFromCvaOrDpbFile returns at least one path for the current OsBitness. A
            // null result and an empty array both count as not compliant, and an exception leaves
            // the answer false.
            string strRoutineName = "IsSoftPaqDpbCompliantFromCvaOrDpbFile()";
            m_Log.LogRoutineIn(strRoutineName);

            bool bDpbCompliant = false;

            try
            {
                string[] arrayDpbPaths = GetDpbPathsFromCvaOrDpbFile(cf);

                if ((arrayDpbPaths != null) && (arrayDpbPaths.Length > 0))
                {
                    m_Log.LogStatus(String.Format("SoftPaq [{0:s}] DPB-compliant", cf.Key_SoftwareTitle_US));
                    bDpbCompliant = true;
                }
                else
                {
                    m_Log.LogStatus(String.Format("SoftPaq [{0:s}] is NOT DPB-compliant", cf.Key_SoftwareTitle_US));
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);

            return bDpbCompliant;
        }

        private string[] GetDpbPathsFromCvaOrDpbFile(CvaFile cf)
        {
            // Combines two sources: paths from the .cva itself, then paths from a .dpb file with
            // the same base name beside it. A non-empty .dpb result replaces the .cva result
            // entirely. Example: the .cva gives { 'a' } and the .dpb gives { 'b', 'c' }, so the
            // result is { 'b', 'c' }; if the .dpb yields nothing or is missing, { 'a' } stands.
            // The result can be null when neither source has paths.
            string strRoutineName = "GetDpbPathsFromCvaOrDpbFile()";
            m_Log.LogRoutineIn(strRoutineName);

            string[] arrayDpbPaths = null;

            try
            {
                // First search through the CVA file for the correct path
                arrayDpbPaths = GetDpbPaths(cf);
                if ((arrayDpbPaths != null) && (arrayDpbPaths.Length > 0))
                {
                    m_Log.LogStatus(String.Format("DPB Paths were found in CVA file [{0:s}]", cf.Filename));
                }

                // Second search through the cva's accompanying DPB file for the correct path
                string strExpectedDpbFile = Path.ChangeExtension(cf.Filename, ".dpb");
                if (!String.IsNullOrEmpty(strExpectedDpbFile))
                {
                    if (File.Exists(strExpectedDpbFile))
                    {
                        // The .dpb is read with the same CvaFile class and GetDpbPaths applies the
                        // same rules to it, including the DPB-compliant flag check, so a .dpb
                        // without that flag contributes no paths.
                        CvaFile cfDpb = new CvaFile(m_Log, strExpectedDpbFile);
                        string[] arrayDpbFilePaths = GetDpbPaths(cfDpb);
                        if ((arrayDpbFilePaths != null) && (arrayDpbFilePaths.Length > 0))
                        {
                            arrayDpbPaths = arrayDpbFilePaths;
                            m_Log.LogStatus(String.Format("DPB Paths were found in DPB file [{0:s}]", cfDpb.Filename));
                        }
                    }
                    else
                    {
                        m_Log.LogWarning(String.Format("DPB info file [{0:s}] does not exist", strExpectedDpbFile));
                    }
                }
                else
                {
                    m_Log.LogWarning(String.Format("Invalid DPB info file. This is an unexpected error."));
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);

            return arrayDpbPaths;
        }

        public string[] GetDpbPaths(CvaFile cf)
        {
            // Returns null when the file lacks the private DPB-compliant flag. Otherwise OsBitness
            // picks the path property to read, and for release-specific Windows 10 and IoT values
            // an empty list falls back to the general list of the same family and bitness. A null
            // result from the switch, which includes OsBitness none, is replaced by the Name-based
            // lookup.
            string strRoutineName = "GetDpbPaths()";
            m_Log.LogRoutineIn(strRoutineName);

            string[] arrayDpbPaths = null;

            try
            {
                if (cf.Key_Private_DPBCompliant)
                {
                    // Writes an empty status line, setting this package's messages apart in the
                    // log.
                    m_Log.LogStatus(String.Format(""));

                    // Set default paths to the main one
                    switch (m_eOsBitness)
                    {
                        case eOsBitness.w732:
                            arrayDpbPaths = cf.Key_W732_Paths;
                            break;
                        case eOsBitness.w764:
                            arrayDpbPaths = cf.Key_W764_Paths;
                            break;
                        case eOsBitness.w832:
                            arrayDpbPaths = cf.Key_W832_Paths;
                            break;
                        case eOsBitness.w864:
                            arrayDpbPaths = cf.Key_W864_Paths;
                            break;
                        case eOsBitness.w8132:
                            arrayDpbPaths = cf.Key_W8132_Paths;
                            break;
                        case eOsBitness.w8164:
                            arrayDpbPaths = cf.Key_W8164_Paths;
                            break;
                        case eOsBitness.wt32:
                            arrayDpbPaths = cf.Key_WT32_Paths;
                            break;
                        case eOsBitness.wt64:
                            arrayDpbPaths = cf.Key_WT64_Paths;
                            break;
                        // Example of the fallback: with OsBitness wt32_1507 and nothing under its
                        // own key, the general WT32 paths are used instead. The fallback tests
                        // only for an empty array, not for null.
                        case eOsBitness.wt32_1507:
                            arrayDpbPaths = cf.Key_WT32_1507_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT32_Paths;
                            }
                            break;
                        case eOsBitness.wt64_1507:
                            arrayDpbPaths = cf.Key_WT64_1507_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT64_Paths;
                            }
                            break;
                        case eOsBitness.wt32_1511:
                            arrayDpbPaths = cf.Key_WT32_1511_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT32_Paths;
                            }
                            break;
                        case eOsBitness.wt64_1511:
                            arrayDpbPaths = cf.Key_WT64_1511_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT64_Paths;
                            }
                            break;
                        case eOsBitness.wt32_1607:
                            arrayDpbPaths = cf.Key_WT32_1607_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT32_Paths;
                            }
                            break;
                        case eOsBitness.wt64_1607:
                            arrayDpbPaths = cf.Key_WT64_1607_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT64_Paths;
                            }
                            break;
                        case eOsBitness.wt32_1703:
                            arrayDpbPaths = cf.Key_WT32_1703_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT32_Paths;
                            }
                            break;
                        case eOsBitness.wt64_1703:
                            arrayDpbPaths = cf.Key_WT64_1703_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT64_Paths;
                            }
                            break;
                        case eOsBitness.wt64_1709:
                            arrayDpbPaths = cf.Key_WT64_1709_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT64_Paths;
                            }
                            break;
                        case eOsBitness.wt64_1803:
                            arrayDpbPaths = cf.Key_WT64_1803_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT64_Paths;
                            }
                            break;
                        case eOsBitness.wt64_1809:
                            arrayDpbPaths = cf.Key_WT64_1809_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT64_Paths;
                            }
                            break;
                        case eOsBitness.wt64_1903:
                            arrayDpbPaths = cf.Key_WT64_1903_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT64_Paths;
                            }
                            break;
                        case eOsBitness.wt64_1909:
                            arrayDpbPaths = cf.Key_WT64_1909_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT64_Paths;
                            }
                            break;
                        case eOsBitness.wt64_2004:
                            arrayDpbPaths = cf.Key_WT64_2004_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT64_Paths;
                            }
                            break;
                        case eOsBitness.wt64_2009:
                            arrayDpbPaths = cf.Key_WT64_2009_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WT64_Paths;
                            }
                            break;
                        // The wtiot32 and wtiot64 values, the we values and the posready values
                        // read only their own key and have no fallback.
                        case eOsBitness.wtiot32:
                            arrayDpbPaths = cf.Key_WTIOT32_Paths;
                            break;
                        case eOsBitness.wtiot64:
                            arrayDpbPaths = cf.Key_WTIOT64_Paths;
                            break;
                        case eOsBitness.wtiot64_1507:
                            arrayDpbPaths = cf.Key_WTIOT64_1507_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WTIOT64_Paths;
                            }
                            break;
                        case eOsBitness.wtiot64_1607:
                            arrayDpbPaths = cf.Key_WTIOT64_1607_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WTIOT64_Paths;
                            }
                            break;
                        case eOsBitness.wtiot64_1809:
                            arrayDpbPaths = cf.Key_WTIOT64_1809_Paths;
                            if (arrayDpbPaths.Length == 0)
                            {
                                arrayDpbPaths = cf.Key_WTIOT64_Paths;
                            }
                            break;
                        case eOsBitness.we8132:
                            arrayDpbPaths = cf.Key_WE8132_Paths;
                            break;
                        case eOsBitness.we8164:
                            arrayDpbPaths = cf.Key_WE8164_Paths;
                            break;
                        case eOsBitness.posready732:
                            arrayDpbPaths = cf.Key_POSREADY732_Paths;
                            break;
                        case eOsBitness.posready764:
                            arrayDpbPaths = cf.Key_POSREADY764_Paths;
                            break;
                        // OsBitness none and any value without a case leave the paths null, which
                        // sends the lookup to SetArrayPathsUsingName below.
                        default:
                            break;
                    }

                    // if still null then use the name for Path
                    if (arrayDpbPaths == null)
                    {
                        // Only null triggers the Name-based lookup; an empty array from one of the
                        // cases above is kept as it is.
                        arrayDpbPaths = SetArrayPathsUsingName(cf);
                    }

                    // The title is used only in log text, with the file name standing in when the
                    // title is empty.
                    string strName = (!String.IsNullOrEmpty(cf.Key_SoftwareTitle_US)) ? cf.Key_SoftwareTitle_US : cf.Filename;
                    if ((arrayDpbPaths != null) && (arrayDpbPaths.Length > 0))
                    {
                        m_Log.LogStatus(String.Format("SoftPaq [{0:s}] paths for OS-Bitness [{1:s}] found", strName, m_eOsBitness.ToString()));
                    }
                    else
                    {
                        m_Log.LogWarning(String.Format("SoftPaq [{0:s}] has no OS-Bitness paths for [{1:s}]", strName, m_eOsBitness.ToString()));
                    }
                }
                else // No DPB Information
                {
                    m_Log.LogWarning(String.Format("File [{0:s}] does not contain DPB information", cf.Filename));
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);

            return arrayDpbPaths;
        }

        private string[] SetArrayPathsUsingName(CvaFile cf)
        {
            // Looks up paths by the key '<Name>_INFPath', where Name is the driver pack's title,
            // not the package's. Example: Name 'Pack_WT64' looks for 'Pack_WT64_INFPath'; if that
            // yields nothing, the lowercased name contains 'wt64', so the general WT64 paths are
            // added. 'wt32' is tested first, so a title containing both picks the 32-bit paths.
            // The result is an array, empty if nothing matched.
            List<string> listPaths = new List<string>();
            listPaths.AddRange(cf.GetDpbPaths(Name + "_INFPath"));
            if (listPaths.Count == 0)
            {
                if (Name.ToLower().Contains("wt32"))
                {
                    listPaths.AddRange(cf.Key_WT32_Paths);
                }
                else if (Name.ToLower().Contains("wt64"))
                {
                    listPaths.AddRange(cf.Key_WT64_Paths);
                }
            }
            return listPaths.ToArray();
        }

        private bool CopyDirectory(string strSourceDirectory, string strTargetDirectory)
        {
            // Copies a folder tree recursively: it makes sure the target exists, recurses into
            // each subfolder, then copies the files whose extensions pass FileExtensionsIsInList.
            // The first failing subfolder or file stops the rest and returns false. A build cancel
            // leaves the loops early without changing the result. Because folders are created
            // before any file is checked, subfolders holding no matching files still appear as
            // empty folders in the pack.
            string strRoutineName = "CopyDirectory()";
            m_Log.LogRoutineIn(strRoutineName);

            bool bResult = true;

            try
            {
                // Paths over 240 characters only draw a warning; the copy is attempted anyway.
                if (strSourceDirectory.Length > 240)
                {
                    m_Log.LogWarning(String.Format("Length of directory [{0:s]}] is over 240 characters long.", strSourceDirectory));
                }

                if (strTargetDirectory.Length > 240)
                {
                    m_Log.LogWarning(String.Format("Length of directory [{0:s]}] is over 240 characters long.", strTargetDirectory));
                }

                if (!Directory.Exists(strTargetDirectory))
                {
                    if (MakeDirectory(strTargetDirectory))
                    {
                        if (Directory.Exists(strTargetDirectory))
                        {
                            m_Log.LogStatus(String.Format("Successfully created relative directory [{0:s}]", strTargetDirectory));
                        }
                        else
                        {
                            return bResult;
                        }
                    }
                }

                //
                // Now Create all of the directories to match the source directory
                //
                string[] arrayDirectories = Directory.GetDirectories(strSourceDirectory, "*.*", System.IO.SearchOption.TopDirectoryOnly);
                foreach (string strNewSourceDirectory in arrayDirectories)
                {
                    if (m_bBuildCancel)
                    {
                        break;
                    }
                    string strSourceDirectoryName = Path.GetFileName(strNewSourceDirectory);
                    // Path.GetFileName on a folder path returns its last segment, so each
                    // subfolder keeps its own name under the target.
                    string strNewTargetDirectory = Path.Combine(strTargetDirectory, strSourceDirectoryName);

                    try
                    {
                        if (CopyDirectory(strNewSourceDirectory, strNewTargetDirectory))
                        {
                            m_Log.LogStatus(String.Format("Source Directory [{0:s}] copied successfully to Target Directory [{1:s}]", strNewSourceDirectory, strNewTargetDirectory));
                        }
                        else
                        {
                            m_Log.LogError(String.Format("Error copying Source Directory [{0:s}] to Target Directory [{1:s}]", strNewSourceDirectory, strNewTargetDirectory));
                            bResult = false;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
                        bResult = false;
                        break;
                    }
                }

                //
                // Now copy all of the files to match the source directory
                //
                if (bResult)
                {
                    // '*.*' also matches files without an extension. For those, Path.GetExtension
                    // returns an empty string, Substring(1) in FileExtensionsIsInList throws, its
                    // catch returns false, and the file is skipped with a warning unless the
                    // extension list accepts everything.
                    string[] arrayFiles = Directory.GetFiles(strSourceDirectory, "*.*", System.IO.SearchOption.TopDirectoryOnly);
                    foreach (string strNewSourceFilePath in arrayFiles)
                    {
                        if (m_bBuildCancel)
                        {
                            break;
                        }
                        if (!FileExtensionsIsInList(strNewSourceFilePath))
                        {
                            m_Log.LogWarning(String.Format("Source File [{0:s}] not copied because extension is not in list.", strNewSourceFilePath));
                        }
                        else
                        {
                            string strSourceFilename = Path.GetFileName(strNewSourceFilePath);
                            string strNewTargetFilePath = Path.Combine(strTargetDirectory, strSourceFilename);

                            try
                            {
                                // Copying refuses to overwrite, so an existing target file throws
                                // and fails the folder. Since Level2 is emptied before the build,
                                // this happens when two DPB paths of one package overlap: copying
                                // 'x' already brings 'x\y', so a later path 'x\y' finds its files
                                // present.
                                File.Copy(strNewSourceFilePath, strNewTargetFilePath);
                                m_Log.LogStatus(String.Format("Source File [{0:s}] copied successfully to Target File [{1:s}].", strNewSourceFilePath, strNewTargetFilePath));
                            }
                            catch (Exception e)
                            {
                                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
                                bResult = false;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    m_Log.LogError(String.Format("Target Directory [{0:s}] already exists. This is an unexpected error.", strTargetDirectory));
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);

            return bResult;
        }

        private bool FileExtensionsIsInList(string strFilename)
        {
            // Compares the file's extension, lowercased and without its dot, against each list
            // entry lowercased. Example: with { "inf", "sys" }, 'Driver.INF' gives '.inf', then
            // 'inf', which matches. A list whose first entry is '*', or an empty list, accepts
            // every file. Any exception returns false, so the file is skipped.
            string strRoutineName = "FileExtensionsIsInList()";
            m_Log.LogRoutineIn(strRoutineName);

            bool bFound = false;

            try
            {
                if (m_arrayExtensions.Length > 0)
                {
                    if (m_arrayExtensions[0] != "*")
                    {
                        string strFileExtension = Path.GetExtension(strFilename).ToLower();
                        strFileExtension = strFileExtension.Substring(1); // Remove dot
                        foreach (string strExtension in m_arrayExtensions)
                        {
                            if (strExtension.ToLower() == strFileExtension)
                            {
                                bFound = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        bFound = true;
                    }
                }
                else
                {
                    bFound = true;
                }

            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);
            return bFound;
        }

        private bool MakeDirectory(string strDirectory)
        {
            // Directory.CreateDirectory creates every missing parent and does nothing if the
            // folder already exists, so this returns true for existing folders too and callers use
            // it to make sure a folder exists. Invalid names, access problems and similar
            // exceptions return false after logging.
            string strRoutineName = "MakeDirectory()";
            m_Log.LogRoutineIn(strRoutineName);

            bool bResult = false;
            try
            {
                if (Directory.CreateDirectory(strDirectory).Exists)
                {
                    m_Log.LogStatus(String.Format("Directory [{0:s}] created successfully.", strDirectory));
                    bResult = true;
                }
                else
                {
                    m_Log.LogError(String.Format("Could not create directory [{0:s}]", strDirectory));
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);
            return bResult;
        }

        private bool ClearDirectory(string strDirectory)
        {
            // Empties the folder through DeleteAllSubDirectoriesInThisDirectory and then deletes
            // the folder itself; the non-recursive Directory.Delete throws if anything is left,
            // which the catch turns into false. Returns true only when the folder is gone
            // afterwards.
            string strRoutineName = "ClearDirectory()";
            m_Log.LogRoutineIn(strRoutineName);

            bool bResult = false;

            try
            {
                if (Directory.Exists(strDirectory))
                {
                    DeleteAllSubDirectoriesInThisDirectory(strDirectory);
                    Directory.Delete(strDirectory);
                    if (!Directory.Exists(strDirectory))
                    {
                        bResult = true;
                    }
                }
                else
                {
                    m_Log.LogError(String.Format("Directory [{0:s}] does not exist", strDirectory));
                }
            }
            catch (DirectoryNotFoundException e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            m_Log.LogRoutineOut(strRoutineName);

            return bResult;
        }

        private bool DeleteAllSubDirectoriesInThisDirectory(string strDirectory)
        {
            // Deletes depth first: each subfolder is emptied by the recursive call and then
            // removed, and only after all subfolders are gone are this folder's own files deleted.
            // Setting the attributes to Directory alone clears flags such as read-only on the
            // folder before it is deleted. A failure throws out of the loop, leaving later
            // subfolders untouched and returning false.
            string strRoutineName = "DeleteAllSubDirectoriesInThisDirectory()";
            m_Log.LogRoutineIn(strRoutineName);

            bool bResult = false;

            try
            {
                if (Directory.Exists(strDirectory))
                {
                    m_Log.LogStatus(String.Format("Deleting all subdirectories in [{0:s}]", strDirectory));
                    string[] subDirs = Directory.GetDirectories(strDirectory);
                    foreach (string subDir in subDirs)
                    {
                        DeleteAllSubDirectoriesInThisDirectory(subDir);
                        File.SetAttributes(subDir, System.IO.FileAttributes.Directory);
                        Directory.Delete(subDir);
                        m_Log.LogStatus(String.Format("Directory [{0:s}] deleted successfully", subDir));
                    }
                    if (DeleteAllFilesInThisDirectory(strDirectory))
                    {
                        bResult = true;
                    }
                }
                else
                {
                    m_Log.LogError(String.Format("Directory [{0:s}] does not exist", strDirectory));
                }
            }
            catch (FileNotFoundException e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            catch (DirectoryNotFoundException e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);

            return bResult;
        }

        private bool DeleteAllFilesInThisDirectory(string strDirectory)
        {
            // Deletes only the files directly in this folder, not in subfolders. Setting
            // attributes to Normal first clears read-only, which would otherwise make File.Delete
            // fail. A missing folder returns false without a log entry, unlike the other helpers.
            string strRoutineName = "DeleteAllFilesInThisDirectory()";
            m_Log.LogRoutineIn(strRoutineName);

            bool bResult = false;

            try
            {
                if (Directory.Exists(strDirectory))
                {
                    m_Log.LogStatus(String.Format("Deleting all files in [{0:s}]", strDirectory));
                    string[] subFiles = System.IO.Directory.GetFiles(strDirectory, "*.*");
                    foreach (string subFile in subFiles)
                    {
                        File.SetAttributes(subFile, FileAttributes.Normal);
                        File.Delete(subFile);
                        m_Log.LogStatus(String.Format("File [{0:s}] deleted successfully", subFile));
                    }
                    bResult = true;
                }
            }
            catch (FileNotFoundException e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            catch (DirectoryNotFoundException e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            m_Log.LogRoutineOut(strRoutineName);

            return bResult;
        }

        private bool CalculateSourceDirectory(string strSourceDirectory, CvaFile cf, string strDpbDirectory, out string strNewSourceDirectory)
        {
            // Finds the source folder for one DPB path by trying the package folder joined with
            // the path, then the same under a 'src' subfolder; the first that exists wins.
            // Example: folder 'C:\in\sp100' with path 'drv\x64' tries 'C:\in\sp100\drv\x64' and
            // then 'C:\in\sp100\src\drv\x64'. Combining with the empty first entry leaves the
            // folder unchanged. On failure the out value holds the last path tried, for the
            // caller's error message.
            string strRoutineName = "CalculateSourceDirectory()";
            m_Log.LogRoutineIn(strRoutineName);

            bool bResult = false;

            strNewSourceDirectory = "";
            try
            {
                // Validate the source directory
                if (Directory.Exists(strSourceDirectory))
                {
                    m_Log.LogStatus(String.Format("Starting SoftPaq Root Directory [{0:s}]...", strSourceDirectory));
                    //
                    // Now Calculate the source directory
                    //

                    // Check if DPB Directory Name is valid...
                    if (!String.IsNullOrEmpty(strDpbDirectory))
                    {
                        m_Log.LogStatus(String.Format("DPB Directory found: [{0:s}]", strDpbDirectory));
                        string[] arraySubDirectories = { "", "src" };
                        foreach (string subDirectory in arraySubDirectories)
                        {
                            string strTestDirectory = Path.Combine(strSourceDirectory, subDirectory);
                            // If the DPB path is rooted, for example starting with a backslash,
                            // Path.Combine drops the package folder and the path is resolved from
                            // the drive root instead.
                            strTestDirectory = Path.Combine(strTestDirectory, strDpbDirectory);
                            // Check if this directory exist...
                            if (!String.IsNullOrEmpty(strTestDirectory))
                            {
                                if (Directory.Exists(strTestDirectory))
                                {
                                    m_Log.LogStatus(String.Format("Calculated source directory [{0:s}] found.", strTestDirectory));
                                    strNewSourceDirectory = strTestDirectory;
                                    bResult = true;
                                    break;
                                }
                                else
                                {
                                    // Soft failure... always keep last failure for reporting purposes
                                    m_Log.LogError(String.Format("Calculated source directory [{0:s}] does not exist.", strTestDirectory));
                                    strNewSourceDirectory = strTestDirectory;
                                }
                            }
                            else
                            {
                                // Soft failure... always keep last failure for reporting purposes
                                m_Log.LogError(String.Format("Invalid calculated DPB directory. This is an unexpected error."));
                            }
                        }
                    }
                    else
                    {
                        m_Log.LogError(String.Format("No DPB directory found. This is an unexpected error."));
                    }
                }
                else
                {
                    m_Log.LogError(String.Format("Directory [{0:s}] does not exist", strSourceDirectory));
                }
            }
            catch (FileNotFoundException e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            catch (DirectoryNotFoundException e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);

            return bResult;
        }

        private bool CalculateTargetDirectory(string strTargetDirectory, CvaFile cf, string strDpbDirectory, out string strTargetRootDirectory, out string strNewTargetDirectory)
        {
            // Creates the target folder chain and returns both its package level and its full
            // depth. Example: Level2 'D:\pack', category 'Driver - Network', vendor
            // 'Acme:Devices', package number 'sp100.exe' and DPB path 'src\x64' give
            // 'D:\pack\network\acme_dev\sp100' as the root and
            // 'D:\pack\network\acme_dev\sp100\src\x64' as the target. Category and vendor names
            // pass through ReplaceInvalidCharacters; the package ID and DPB parts do not.
            string strRoutineName = "CalculateTargetDirectory()";
            m_Log.LogRoutineIn(strRoutineName);

            bool bResult = false;

            strTargetRootDirectory = "";
            strNewTargetDirectory = "";
            try
            {
                // Validate target directory
                if (Directory.Exists(strTargetDirectory))
                {
                    //
                    // Calculate category directory
                    //
                    string strCategoryDirectory = GetCategoryDirectory(cf);
                    // GetCategoryDirectory returns 'other' rather than an empty string for unknown
                    // categories, so this check fails only when reading the category throws.
                    if (!String.IsNullOrEmpty(strCategoryDirectory))
                    {
                        strCategoryDirectory = ReplaceInvalidCharacters(strCategoryDirectory);
                        string strNewDirectory = Path.Combine(strTargetDirectory, strCategoryDirectory);
                        if (MakeDirectory(strNewDirectory))
                        {
                            m_Log.LogStatus(String.Format("Directory [{0:s} created successfully", strNewDirectory));

                            //
                            // Calculate vendor directory
                            //
                            string strVendorName = GetVendorName(cf);
                            // GetVendorName returns 'Other' when no vendor is known, so such
                            // packages go under 'other' after lowercasing. The result of creating
                            // the vendor folder is not checked, since the package ID folder below
                            // is created together with any missing parents.
                            if (!String.IsNullOrEmpty(strVendorName))
                            {
                                if (strVendorName.Length > constMaxVendorNameDirectory)
                                {
                                    strVendorName = strVendorName.Substring(0, constMaxVendorNameDirectory);  // Limited to eight(8) character directories because some vendors do not limit and cause problems with deployment tool 
                                }
                                strVendorName = ReplaceInvalidCharacters(strVendorName).ToLower();
                                strNewDirectory = Path.Combine(strNewDirectory, strVendorName);
                                MakeDirectory(strNewDirectory);
                            }

                            //
                            // Add SoftPaqID
                            //
                            string strSoftPaqID = GetSoftPaqID(cf);
                            if (!String.IsNullOrEmpty(strSoftPaqID))
                            {
                                strNewDirectory = Path.Combine(strNewDirectory, strSoftPaqID);

                                // The package ID level becomes the target root, where the .cva and
                                // .dpb are later copied, even if creating the deeper DPB folders
                                // then fails.
                                if (MakeDirectory(strNewDirectory))
                                {
                                    strTargetRootDirectory = strNewDirectory;

                                    // Create DPB Directory Structure
                                    if (!String.IsNullOrEmpty(strDpbDirectory))
                                    {
                                        m_Log.LogStatus(String.Format("DPB Directory found: [{0:s}]", strDpbDirectory));
                                        // The path is split on backslashes only and each part
                                        // created in turn. Empty parts, from a leading, doubled or
                                        // trailing backslash, do no harm because Path.Combine with
                                        // an empty second part returns the first unchanged;
                                        // forward slashes stay inside a part and are treated as
                                        // separators by the file system calls.
                                        char[] arraySeparator = { '\\' };
                                        string[] arrayNamesFromCva = strDpbDirectory.Split(arraySeparator);
                                        foreach (string directoryPath in arrayNamesFromCva)
                                        {
                                            strNewDirectory = Path.Combine(strNewDirectory, directoryPath);
                                            if (!String.IsNullOrEmpty(strNewDirectory))
                                            {
                                                if (!MakeDirectory(strNewDirectory))
                                                {
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                m_Log.LogError(String.Format("Invalid directory found. This is an unexpected error."));
                                                break;
                                            }
                                        }
                                        // Success is judged by the final folder: if a part could
                                        // not be created, the loop stopped with that part already
                                        // in strNewDirectory, which then does not exist, and the
                                        // method returns false.
                                        if (Directory.Exists(strNewDirectory))
                                        {
                                            m_Log.LogStatus(String.Format("Calculated target directory [{0:s}] created.", strNewDirectory));
                                            strNewTargetDirectory = strNewDirectory;
                                            bResult = true;
                                        }
                                        else
                                        {
                                            m_Log.LogError(String.Format("Directory [{0:s}] could not be created. This is an unexpected error.", strNewDirectory));
                                        }

                                    }
                                    else
                                    {
                                        m_Log.LogError(String.Format("No DPB directory found. This is an unexpected error."));
                                    }
                                }
                                else
                                {
                                    m_Log.LogError(String.Format("Could not create directory [{0:s}]", strNewDirectory));
                                }
                            }
                            else
                            {
                                m_Log.LogError(String.Format("Invalid SoftPaq ID directory calculated"));
                            }
                        }
                        else
                        {
                            m_Log.LogError(String.Format("Could not create directory [{0:s}]", strNewDirectory));
                        }
                    }
                    else
                    {
                        m_Log.LogError(String.Format("Invalid category directory calculated"));
                    }
                }
                else
                {
                    m_Log.LogError(String.Format("Directory [{0:s}] does not exist", strTargetDirectory));
                }
            }
            catch (FileNotFoundException e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            catch (DirectoryNotFoundException e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);

            return bResult;
        }

        private bool CopyFileToDirectoryIfNecessary(string strSourceFilename, string strTargetDirectory, out string strTargetFilename)
        {
            // Copies a file into a folder under its own name unless a file of that name is already
            // there. It returns true when the file was copied, when the target already existed,
            // which is left as it is, and when the source does not exist; it returns false for a
            // blank source name, a copy that left no target, or an exception. The out value is set
            // once the target path is known, so it stays empty when the source is missing.
            string strRoutineName = "CopyFileToDirectoryIfNecessary()";
            m_Log.LogRoutineIn(strRoutineName);

            bool bResult = false;

            strTargetFilename = "";

            try
            {
                // Validate CVA file
                if (!String.IsNullOrEmpty(strSourceFilename))
                {
                    if (File.Exists(strSourceFilename))
                    {
                        string strCopyFile = Path.GetFileName(strSourceFilename);
                        if (!String.IsNullOrEmpty(strCopyFile))
                        {
                            strTargetFilename = Path.Combine(strTargetDirectory, strCopyFile);
                            if (!String.IsNullOrEmpty(strTargetFilename))
                            {
                                if (!File.Exists(strTargetFilename))
                                {
                                    File.Copy(strSourceFilename, strTargetFilename);
                                    if (File.Exists(strTargetFilename))
                                    {
                                        m_Log.LogStatus(String.Format("File [{0:s}] copied successfully to [{1:s}]", strSourceFilename, strTargetFilename));
                                        bResult = true;
                                    }
                                    else
                                    {
                                        m_Log.LogError(String.Format("Error copying file [{0:s}] to [{1:s}]", strSourceFilename, strTargetFilename));
                                    }
                                }
                                else
                                {
                                    m_Log.LogWarning(String.Format("Target file [{0:s}] already exists", strTargetFilename));
                                    bResult = true;
                                }
                            }
                            else
                            {
                                m_Log.LogError(String.Format("Invalid target filename calculated"));
                            }
                        }
                        else
                        {
                            m_Log.LogError(String.Format("Invalid filename calculated from source filename [{0:s}]", strSourceFilename));
                        }
                    }
                    else
                    {
                        m_Log.LogWarning(String.Format("Source filename [{0:s}] does not exist", strSourceFilename));
                        bResult = true;
                    }
                }
                else
                {
                    m_Log.LogError(String.Format("Invalid source filename "));
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);

            return bResult;
        }

        private string GetVendorName(CvaFile cf)
        {
            // Uses the vendor name from the .cva, then from the .dpb beside it, then 'Other'. The
            // caller lowercases it, so the fallback folder is 'other'. An exception while reading
            // either file keeps whichever value was set last, 'Other' unless a vendor had been
            // found.
            string strRoutineName = "GetVendorName()";
            m_Log.LogRoutineIn(strRoutineName);

            string strVendorDirectoryName = "Other";
            // bias directory to a vendor
            try
            {
                string strVendorName = cf.Key_General_VendorName;
                if (String.IsNullOrEmpty(strVendorName))
                {
                    string strExpectedDpbFile = Path.ChangeExtension(cf.Filename, ".dpb");
                    CvaFile cfDpb = new CvaFile(m_Log, strExpectedDpbFile);
                    strVendorName = cfDpb.Key_General_VendorName;
                }

                if (!String.IsNullOrEmpty(strVendorName))
                {
                    strVendorDirectoryName = strVendorName;
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);

            return strVendorDirectoryName;
        }

        private string GetCategoryDirectory(CvaFile cf)
        {
            // Returns the first entry of m_arrayCategories contained in the category text,
            // compared without case, else 'other'. Example: 'Driver-Keyboard, Mouse and Input
            // Devices' gives 'keyboard'. If the category text is null, ToLower throws after
            // 'other' was assigned, so the result is still 'other'; an empty string comes back
            // only if reading the category itself throws.
            string strRoutineName = "GetCategoryDirectory()";
            m_Log.LogRoutineIn(strRoutineName);

            string strCategoryDirectoryName = "";

            try
            {
                string strCategory = cf.Key_General_Category;
                strCategoryDirectoryName = "other";
                foreach (string str in m_arrayCategories)
                {
                    if (strCategory.ToLower().Contains(str.ToLower()))
                    {
                        strCategoryDirectoryName = str.ToLower();
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);

            return strCategoryDirectoryName;
        }

        private string GetSoftPaqID(CvaFile cf)
        {
            // Path.GetFileNameWithoutExtension drops any folder part and the last extension, so
            // 'sp100.exe' and 'sp100' both give 'sp100'. A null number gives null, which the
            // caller rejects as an invalid ID.
            string strRoutineName = "GetSoftPaqID()";
            m_Log.LogRoutineIn(strRoutineName);

            string strSoftPaqDirectoryName = "";

            try
            {
                strSoftPaqDirectoryName = Path.GetFileNameWithoutExtension(cf.Key_Softpaq_Number);
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);

            return strSoftPaqDirectoryName;
        }

        /// <summary>
        /// Records one copied folder and reports build progress. Example: a package with three
        /// paths adds one to the processed count on its first record and three records in all.
        /// Progress state is { packages processed, packages given, total records in both lists }.
        /// </summary>
        private void LogBuildStatus(string strMessage, string strCvaFilename, string strTargetDirectory, ref int iNumberSoftPaqsProcessed, int iMax)
        {
            // Count only SoftPaqs processed - not DPB nor IMSB
            if ((m_listDirectoriesInDriverPack.Find(d => d.CvaFilename == strCvaFilename)) == null &&
            (m_listDirectoriesNotInDriverPack.Find(d => d.CvaFilename == strCvaFilename)) == null)
            {
                ++iNumberSoftPaqsProcessed;
            }
            DriverPackRecord dpr = new DriverPackRecord();
            dpr.CvaFilename = strCvaFilename;
            dpr.DpbDirectory = strTargetDirectory;
            dpr.Message = strMessage;
            m_listDirectoriesInDriverPack.Add(dpr);
            object[] obj = new object[] { iNumberSoftPaqsProcessed, iMax, m_listDirectoriesInDriverPack.Count + m_listDirectoriesNotInDriverPack.Count };
            backgroundWorker_Build.ReportProgress(0, obj);
        }

        private void LogBuildError(string strMessage, string strCvaFilename, string strTargetDirectory, ref int iNumberSoftPaqsProcessed, int iMax, ref DoWorkEventArgs e)
        {
            // Same bookkeeping as LogBuildStatus but into the not-in-pack list, plus an error log
            // entry. It also overwrites e.Result with a generic message, so any failure leaves a
            // non-null result unless a later cancellation or fatal error replaces it. Failure
            // records carry the .cva path passed in and, when the target was not yet known, an
            // empty folder.
            m_Log.LogError(strMessage);

            // Count only SoftPaqs processed - not DPB nor IMSB
            if ((m_listDirectoriesInDriverPack.Find(d => d.CvaFilename == strCvaFilename)) == null &&
            (m_listDirectoriesNotInDriverPack.Find(d => d.CvaFilename == strCvaFilename)) == null)
            {
                ++iNumberSoftPaqsProcessed;
            }

            DriverPackRecord dpr = new DriverPackRecord();
            dpr.CvaFilename = strCvaFilename;
            dpr.DpbDirectory = strTargetDirectory;
            dpr.Message = strMessage;
            m_listDirectoriesNotInDriverPack.Add(dpr);
            object[] obj = new object[] { iNumberSoftPaqsProcessed, iMax, m_listDirectoriesInDriverPack.Count + m_listDirectoriesNotInDriverPack.Count };
            backgroundWorker_Build.ReportProgress(0, obj);
            e.Result = String.Format("At least one SoftPaq or DPB directory was not processed");

        }

        public static string ReplaceInvalidCharacters(string strFilename)
        {
            // Makes text usable as a file or folder name: each of / \ " * < > ? : | becomes '_', a
            // line feed becomes a space and a carriage return is removed. The two arrays pair up
            // by index and must stay the same length. Example: 'A/B: C' followed by CR LF gives
            // 'A_B_ C ' with a trailing space. A null input makes Replace throw, the empty catch
            // swallows it, and null is returned.
            string strResult = strFilename;

            try
            {
                string[] arrayInvalidCharacters = { "/", "\\", "\"", "*", "<", ">", "?", ":", "|", "\n", "\r" };
                string[] arrayReplacementCharacters = { "_", "_", "_", "_", "_", "_", "_", "_", "_", " ", "" };

                for (int i = 0; i < arrayInvalidCharacters.Length; ++i)
                {
                    strResult = strResult.Replace(arrayInvalidCharacters[i], arrayReplacementCharacters[i]);
                }
            }
            catch
            {
            }
            return strResult;
        }

        private int SoftPaqCount(List<DriverPackRecord> list)
        {
            // Counts runs of consecutive records with the same non-empty CvaFilename, not distinct
            // names. Example: a, a, b, a counts 3; a, empty, a counts 1 because empty names are
            // skipped without resetting the previous name. The build adds all records of one
            // package in a row, so runs match packages when the list is filled that way.
            string strRoutineName = "SoftPaqCount()";
            int iCount = 0;

            m_Log.LogRoutineIn(strRoutineName);
            try
            {
                string strPreviousCvaFilename = "";
                foreach (DriverPackRecord dpr in list)
                {
                    if (!String.IsNullOrEmpty(dpr.CvaFilename) && (dpr.CvaFilename != strPreviousCvaFilename))
                    {
                        ++iCount;
                        strPreviousCvaFilename = dpr.CvaFilename;
                    }
                }
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }

            m_Log.LogRoutineOut(strRoutineName);
            return iCount;

        }

        private string ConvertToCSVField(string strField)
        {
            // Quotes the field only when it contains a comma, doubling any quotes inside it.
            // Example: Audio, "HD" becomes "Audio, ""HD""". Text with quotes or line breaks but no
            // comma is written unchanged. A null field throws from IndexOf, which ends in the
            // writer's catch.
            string strResult = strField;

            // Quote only if there is a comma in the text
            if (strResult.IndexOf(",") >= 0)
            {
                strResult = String.Format("\"{0:s}\"", strResult.Replace("\"", "\"\""));
            }

            return strResult;
        }

        /// <summary>
        /// Value type for one analysed package, so a copy taken from a list is independent and
        /// changing it does not change the list entry. CompareTo orders by Name with
        /// string.Compare, which is culture-sensitive and sorts null first, and is the order
        /// List.Sort uses when given no comparer.
        /// </summary>
        public struct BuildRecord : IComparable<BuildRecord>
        {
            public string Name;
            public string Version;
            public string Category;
            public string Type;
            public string SoftPaqID;
            public string CvaFilename;
            /// <summary>
            /// Holds 'Yes' or 'No' as text, set by the analyze worker.
            /// </summary>
            public string DpbCompliant;

            public int CompareTo(BuildRecord other)
            {
                return string.Compare(this.Name,other.Name);
            }
        }

        /// <summary>
        /// Indexes the two arrays below; the enum members, the column names and the justification
        /// flags must stay in the same order, which is also the field order LogAnalyzeSummary
        /// prints.
        /// </summary>
        public enum BuildColumnNames { Name, Version, Category, Type, DpbCompliant, SoftPaqID, CvaFilename };
        private string[] m_arrayBuildColumnNames =
        {
            "Name",
            "Version",
            "Category",
            "Type",
            "DPB-Compliant",
            "SoftPaq #",
            "CVA"
        };
        /// <summary>
        /// Every column is marked left-justified; each flag pairs with the column name at the same
        /// index.
        /// </summary>
        private bool[] m_arrayBuildColumnRightJustify =
        {
            false, // BuildColumnNames.Name
            false, // BuildColumnNames.Version
            false, // BuildColumnNames.Category
            false, // BuildColumnNames.Type
            false, // BuildColumnNames.DpbCompliant
            false, // BuildColumnNames.SoftPaqID
            false, // BuildColumnNames.CvaFilename
        };
        /// <summary>
        /// Returns the array itself, so a caller that writes into it changes the column names for
        /// every later summary.
        /// </summary>
        public string[] ArrayBuildColumnNames
        {
            get { return m_arrayBuildColumnNames; }
        }
        public bool[] ArrayBuildColumnRightJustify
        {
            get { return m_arrayBuildColumnRightJustify; }
        }

        /// <summary>
        /// Indexes m_arraySummaryColumnNames and m_arraySummaryColumnRightJustify; the names are
        /// built from these members with ToString, so renaming a member renames its column.
        /// </summary>
        public enum SummaryColumnNames { Status, Name, Version, Category, Type, SoftPaqID, CvaFilename, Directory, Message };
        private string[] m_arraySummaryColumnNames =
        {
            SummaryColumnNames.Status.ToString(),
            SummaryColumnNames.Name.ToString(),
            SummaryColumnNames.Version.ToString(),
            SummaryColumnNames.Category.ToString(),
            SummaryColumnNames.Type.ToString(),
            SummaryColumnNames.SoftPaqID.ToString(),
            SummaryColumnNames.CvaFilename.ToString(),
            SummaryColumnNames.Directory.ToString(),
            SummaryColumnNames.Message.ToString()
        };
        private bool[] m_arraySummaryColumnRightJustify =
        {
            false, // SummaryColumnNames.Status
            false, // SummaryColumnNames.Name
            false, // SummaryColumnNames.Version
            false, // SummaryColumnNames.Category
            false, // SummaryColumnNames.Type
            false, // SummaryColumnNames.SoftPaqID
            false, // SummaryColumnNames.CvaFilename
            false, // SummaryColumnNames.Directory
            false  // SummaryColumnNames.Message
        };
        
        public string[] ArraySummaryColumnNames
        {
            get { return m_arraySummaryColumnNames; }
        }
        public bool[] ArraySummaryColumnRightJustify
        {
            get { return m_arraySummaryColumnRightJustify; }
        }

        /// <summary>
        /// Values after none (-1) are numbered implicitly from 0 in declaration order, so inserting
        /// a member anywhere but the end shifts every later number. The member names appear in the
        /// zip file name and in log messages, so renaming one changes those texts.
        /// </summary>
        public enum eOsBitness
        {
            none = -1,
            w732 = 0,
            w764,
            w832,
            w864,
            w8132,
            w8164,
            wt32,
            wt64,
            wt32_1507,
            wt64_1507,
            wt32_1511,
            wt64_1511,
            wt32_1607,
            wt64_1607,
            wt32_1703,
            wt64_1703,
            wtiot32,
            wtiot64,
            wtiot64_1507,
            wtiot64_1607,
            wtiot64_1809,
            we8132,
            we8164,
            posready732,
            posready764,
            wt64_1709,
            wt64_1803,
            wt64_1809,
            wt64_1903,
            wt64_1909,
            wt64_2004,
            wt64_2009
        }
        public void LogAnalyzeSummary()
        {
            // Logs candidates and rejects as comma-separated text blocks. The header joins the
            // column names with ', ' and each record becomes one line ending in a newline; an
            // empty list still logs the header with no rows.
            string strRoutineName = "LogAnalyzeSummary()";
            string strValues = "";
            m_Log.LogRoutineIn(strRoutineName);

            try
            {
                string strColumns = "";
                foreach (string str in m_arrayBuildColumnNames)
                {
                    strColumns += String.Format("{0:s}, ", str);
                }
                // Removes the trailing ', ' left by the loop; the column array is fixed at seven
                // names, so the string is never shorter than two characters here.
                strColumns = strColumns.Substring(0, strColumns.Length - 2);

                foreach (BuildRecord br in m_listCandidateSoftPaqs)
                {
                    strValues += String.Format("{0:s}, {1:s}, {2:s}, {3:s}, {4:s}, {5:s}, {6:s}\n",
                        br.Name, br.Version, br.Category, br.Type, br.DpbCompliant, br.SoftPaqID, br.CvaFilename);
                }
                m_Log.LogStatus(String.Format("** START ** Candidate SoftPaqs for Driver Pack\n{0:s}\n{1:s}", strColumns, strValues));
                m_Log.LogStatus(String.Format("**  END  ** Candidate SoftPaqs for Driver Pack"));

                strValues = "";
                foreach (BuildRecord br in m_listRejectedSoftPaqs)
                {
                    strValues += String.Format("{0:s}, {1:s}, {2:s}, {3:s}, {4:s}, {5:s}, {6:s}\n",
                        br.Name, br.Version, br.Category, br.Type, br.DpbCompliant, br.SoftPaqID, br.CvaFilename);
                }
                m_Log.LogStatus(String.Format("** START ** Rejected SoftPaqs\n{0:s}\n{1:s}", strColumns, strValues));
                m_Log.LogStatus(String.Format("**  END  ** Rejected SoftPaqs"));
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            m_Log.LogRoutineOut(strRoutineName);
        }

        public void LogBuildSummary()
        {
            // Same layout as LogAnalyzeSummary for the successful and failed summary rows; the
            // trimmed header is built once and reused for both blocks, and each row prints the
            // fields from Status through CvaFilename.
            string strRoutineName = "LogBuildSummary()";
            string strValues = "";
            m_Log.LogRoutineIn(strRoutineName);

            try
            {
                string strColumns = "";
                foreach (string str in m_arraySummaryColumnNames)
                {
                    strColumns += String.Format("{0:s}, ", str);
                }

                foreach (SummaryRecord sr in m_listSuccessfulDirectories)
                {
                    strValues += String.Format("{0:s}, {1:s}, {2:s}, {3:s}, {4:s}, {5:s}, {6:s}\n",
                        sr.Status, sr.Name, sr.Version, sr.Category, sr.Type, sr.SoftPaqID, sr.CvaFilename);
                }
                strColumns = strColumns.Substring(0, strColumns.Length - 2);
                m_Log.LogStatus(String.Format("** START ** Successful SoftPaqs in Driver Pack\n{0:s}\n{1:s}", strColumns, strValues));
                m_Log.LogStatus(String.Format("**  END  ** Successful SoftPaqs in Driver Pack"));

                strValues = "";
                foreach (SummaryRecord sr in m_listFailedDirectories)
                {
                    strValues += String.Format("{0:s}, {1:s}, {2:s}, {3:s}, {4:s}, {5:s}, {6:s}\n",
                        sr.Status, sr.Name, sr.Version, sr.Category, sr.Type, sr.SoftPaqID, sr.CvaFilename);
                }
                m_Log.LogStatus(String.Format("** START ** Failed SoftPaqs in Driver Pack\n{0:s}\n{1:s}", strColumns, strValues));
                m_Log.LogStatus(String.Format("**  END  ** Failed SoftPaqs in Driver Pack"));
            }
            catch (Exception e)
            {
                m_Log.LogException(String.Format("[{0:s}] - {1:s}", strRoutineName, e.Message));
            }
            m_Log.LogRoutineOut(strRoutineName);
        }

        /// <summary>
        /// One build record per attempted folder. CvaFilename ties records to their package for
        /// counting, DpbDirectory is the target folder or empty when the failure came before a
        /// target was worked out, and Message is the text that was logged.
        /// </summary>
        public class DriverPackRecord
        {
            public string CvaFilename;
            public string DpbDirectory;
            public string Message;
        }

        public class SummaryRecord
        {
            public string Status;
            public string Name;
            public string Version;
            public string Category;
            public string Type;
            public string SoftPaqID;
            public string CvaFilename;
            public string DpbDirectory;
            public string Message;
        }

    }
}
