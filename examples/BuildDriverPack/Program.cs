/*
 * Runs a DpbClass through analyze, build, report generation and compress from the command line,
 * with each background worker waited on in turn. Main configures the engine from the arguments.
 * RunWorker starts a worker and blocks until its completion handler stores either the exception
 * message or the worker result. Between build and compress, GetSummaryRecord turns each
 * DriverPackRecord into a summary record, matched to its analyzed candidate by SoftPaqID. Order
 * matters: analyze fills the candidates that both the build argument and the summary lookup depend
 * on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using IXVEVO.Libraries.DriverPackBuilder;
using IXVEVO.Libraries.TextLog;

namespace IXVEVO.Examples.BuildDriverPack
{
    // Drives every job of DpbClass the way a caller does:
    // BuildDriverPack <folder of extracted SoftPaqs> <build folder> <OS-bitness> [driver pack name]
    public class Program
    {
        public static int Main(string[] args)
        {
            // Exit codes: 2 for too few arguments, 1 when analyze fails, and 0 otherwise, even if
            // build or compress reported a problem.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: BuildDriverPack <folder of extracted SoftPaqs> <build folder> <OS-bitness, such as wt64 or wt64_1909> [driver pack name]");
                return 2;
            }

            string strBuildDirectory = Path.GetFullPath(args[1]);
            // The parse ignores case, so "WT64" matches. An unknown name throws and ends the
            // program.
            DpbClass.eOsBitness eOsBitness = (DpbClass.eOsBitness)Enum.Parse(typeof(DpbClass.eOsBitness), args[2], true);
            string strName = (args.Length > 3) ? args[3] : "Driver Pack";

            // The folder must exist before the log file is opened inside it.
            Directory.CreateDirectory(strBuildDirectory);
            LogClass log = new LogClass(Path.Combine(strBuildDirectory, "BuildDriverPack.log"));
            DpbClass dpb = new DpbClass(log);
            dpb.InputDirectory = Path.GetFullPath(args[0]);
            dpb.BuildDirectory = strBuildDirectory;
            dpb.OutputDirectory = strBuildDirectory;
            dpb.Name = strName;
            dpb.OsBitness = eOsBitness;
            dpb.OSSupport = new List<string> { eOsBitness.ToString() };
            dpb.OsBitnessText = dpb.OSSupport[0];
            // Level1 is the build folder joined with the name after ReplaceInvalidCharacters.
            // Level2 nests the bitness under it, for example ...\wt64.
            dpb.Level1 = Path.Combine(strBuildDirectory, DpbClass.ReplaceInvalidCharacters(strName));
            dpb.Level2 = Path.Combine(dpb.Level1, eOsBitness.ToString());

            // Analyze
            object objResult = RunWorker(dpb.backgroundWorker_Analyze, null);
            // Any non-null result counts as failure, because RunWorker returns either an exception
            // message or whatever analyze put in its result.
            if (objResult != null)
            {
                Console.WriteLine(String.Format("Analyze: {0}", objResult));
                return 1;
            }
            Console.WriteLine(String.Format("Candidate SoftPaqs: {0:d}, rejected SoftPaqs: {1:d}", dpb.ListCandidateSoftPaqs.Count, dpb.ListRejectedSoftPaqs.Count));

            // Build
            List<string> listCvaFilenames = new List<string>();
            // The CVA filenames of all candidates become the build worker's argument array.
            foreach (DpbClass.BuildRecord br in dpb.ListCandidateSoftPaqs)
            {
                listCvaFilenames.Add(br.CvaFilename);
            }
            objResult = RunWorker(dpb.backgroundWorker_Build, listCvaFilenames.ToArray());
            // A build problem is only printed, and the run carries on to the reports.
            if (objResult != null)
            {
                Console.WriteLine(String.Format("Build: {0}", objResult));
            }
            Console.WriteLine(String.Format("SoftPaqs in driver pack: {0:d}, not in driver pack: {1:d}", dpb.SoftPaqsInDriverPack, dpb.SoftPaqsNotInDriverPack));

            // The engine reads the summary lists; its caller fills them
            foreach (DpbClass.DriverPackRecord dpr in dpb.ListDirectoriesInDriverPack)
            {
                dpb.ListSuccessfulDirectories.Add(GetSummaryRecord(dpb, dpr, "Success"));
            }
            foreach (DpbClass.DriverPackRecord dpr in dpb.ListDirectoriesNotInDriverPack)
            {
                dpb.ListFailedDirectories.Add(GetSummaryRecord(dpb, dpr, "Failed"));
            }

            dpb.LogAnalyzeSummary();
            dpb.LogBuildSummary();
            dpb.GenerateReadMeFile();
            dpb.GenerateCommaSeparatedValuesFile();
            dpb.GenerateManifestXmlFile();
            dpb.GenerateManifestXsdFile();
            dpb.SaveLogFile();

            // Compress
            objResult = RunWorker(dpb.backgroundWorker_Compress, new string[] { Path.Combine(dpb.OutputDirectory, dpb.GetNewZipFilename()), dpb.Level1 });
            string[] arrayFinish = objResult as string[];
            // Success needs a string array whose index 2 is empty, and index 0 holds the zip path.
            // An error message string from RunWorker is not an array, so it falls to "failed, see
            // the log".
            if ((arrayFinish != null) && String.IsNullOrEmpty(arrayFinish[2]))
            {
                Console.WriteLine(String.Format("Driver pack: {0}", arrayFinish[0]));
            }
            else
            {
                Console.WriteLine(String.Format("Compress: {0}", (arrayFinish != null) ? arrayFinish[2] : "failed, see the log"));
            }
            return 0;
        }

        /// <summary>
        /// The SoftPaqID is the CVA file name without its extension, so "sp1.cva" gives "sp1". The
        /// first candidate with that ID supplies the name, version, category and type. Without a
        /// match those stay empty strings rather than null.
        /// </summary>
        private static DpbClass.SummaryRecord GetSummaryRecord(DpbClass dpb, DpbClass.DriverPackRecord dpr, string strStatus)
        {
            DpbClass.SummaryRecord sr = new DpbClass.SummaryRecord();
            sr.Status = strStatus;
            sr.SoftPaqID = Path.GetFileNameWithoutExtension(dpr.CvaFilename);
            sr.Name = "";
            sr.Version = "";
            sr.Category = "";
            sr.Type = "";
            foreach (DpbClass.BuildRecord br in dpb.ListCandidateSoftPaqs)
            {
                if (br.SoftPaqID == sr.SoftPaqID)
                {
                    sr.Name = br.Name;
                    sr.Version = br.Version;
                    sr.Category = br.Category;
                    sr.Type = br.Type;
                    break;
                }
            }
            sr.CvaFilename = dpr.CvaFilename;
            sr.DpbDirectory = dpr.DpbDirectory;
            sr.Message = dpr.Message;
            return sr;
        }

        // Starts the worker and waits for RunWorkerCompleted; returns its result
        private static object RunWorker(BackgroundWorker worker, object objArgument)
        {
            object objResult = null;
            ManualResetEvent eventCompleted = new ManualResetEvent(false);
            // Each call adds a new handler that captures this call's result variable and event.
            worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                // Error is checked first because reading Result after a failed run throws.
                objResult = (e.Error != null) ? e.Error.Message : e.Result;
                eventCompleted.Set();
            };
            worker.RunWorkerAsync(objArgument);
            // In a console app there is no synchronization context, so the completion handler runs
            // on a pool thread and this wait cannot block it.
            eventCompleted.WaitOne();
            return objResult;
        }
    }
}
