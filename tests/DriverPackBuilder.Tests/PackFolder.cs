/*
 * Sets up each test's temporary folders and points a DpbClass at them. Level1 and Level2 are
 * derived from the pack name and the OS code, and the log is written into the build folder. The
 * Write helpers create SoftPaq files under the input folder. Run drives one BackgroundWorker to
 * completion. Dispose closes the log before deleting the whole tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using IXVEVO.Libraries.TextLog;
using Xunit;

namespace IXVEVO.Libraries.DriverPackBuilder.Tests
{
    // A temporary folder of SoftPaqs and a build folder, with a DpbClass set up as the example sets it up
    internal class PackFolder : IDisposable
    {
        private string m_strRoot;

        private string m_strInputDirectory;
        public string InputDirectory
        {
            get { return m_strInputDirectory; }
        }

        private LogClass m_Log;
        public LogClass Log
        {
            get { return m_Log; }
        }

        private DpbClass m_Dpb;
        public DpbClass Dpb
        {
            get { return m_Dpb; }
        }

        public PackFolder(DpbClass.eOsBitness eOsBitness)
        {
            // A GUID without hyphens makes each instance's root unique, so tests never share
            // files.
            m_strRoot = Path.Combine(Path.GetTempPath(), "dpb-test-" + Guid.NewGuid().ToString("N"));
            m_strInputDirectory = Path.Combine(m_strRoot, "input");
            string strBuildDirectory = Path.Combine(m_strRoot, "build");
            Directory.CreateDirectory(m_strInputDirectory);
            Directory.CreateDirectory(strBuildDirectory);

            m_Log = new LogClass(Path.Combine(strBuildDirectory, "test.log"));
            m_Dpb = new DpbClass(m_Log);
            m_Dpb.InputDirectory = m_strInputDirectory;
            m_Dpb.BuildDirectory = strBuildDirectory;
            // Output and build are the same folder, so a zip built under OutputDirectory lands
            // beside Level1.
            m_Dpb.OutputDirectory = strBuildDirectory;
            m_Dpb.Name = "Test Pack";
            m_Dpb.OsBitness = eOsBitness;
            // OSSupport holds the enum name, for example "wt64", and OsBitnessText copies it. The
            // CSV test expects the display name for that code in its output.
            m_Dpb.OSSupport = new List<string> { eOsBitness.ToString() };
            m_Dpb.OsBitnessText = m_Dpb.OSSupport[0];
            // For "Test Pack" and wt64, this gives build/ReplaceInvalidCharacters("Test
            // Pack")/wt64. Level2 is not created here.
            m_Dpb.Level1 = Path.Combine(strBuildDirectory, DpbClass.ReplaceInvalidCharacters(m_Dpb.Name));
            m_Dpb.Level2 = Path.Combine(m_Dpb.Level1, eOsBitness.ToString());
        }

        // Writes the lines to a file below the input folder; returns its path
        public string WriteFile(string strRelativeFilename, params string[] arrayLines)
        {
            string strFilename = Path.Combine(m_strInputDirectory, strRelativeFilename);
            // Creating the parent folders lets callers pass nested paths such as
            // sp100/src/WT64/driver.inf.
            Directory.CreateDirectory(Path.GetDirectoryName(strFilename));
            // Each line is written with a line ending, and an existing file is overwritten.
            File.WriteAllLines(strFilename, arrayLines);
            return strFilename;
        }

        // The CVA file of SoftPaq strID in its own folder: its [Softpaq] section, then the lines given
        public string WriteCva(string strID, params string[] arrayLines)
        {
            // Every CVA written here starts with its own [Softpaq] section holding the ID, before
            // the caller's lines.
            List<string> listLines = new List<string> { "[Softpaq]", "SoftpaqNumber=" + strID };
            listLines.AddRange(arrayLines);
            return WriteFile(Path.Combine(strID, strID + ".cva"), listLines.ToArray());
        }

        // A DPB-compliant SoftPaq whose WT64 driver files stand in src/WT64
        public string WriteCompliantSoftPaq(string strID, string strTitle)
        {
            WriteFile(Path.Combine(strID, "src", "WT64", "driver.inf"), "[Version]");
            WriteFile(Path.Combine(strID, "src", "WT64", "driver.sys"), "sys");
            WriteFile(Path.Combine(strID, "src", "WT64", "notes.txt"), "notes");
            return WriteCva(strID, "[General]", "Version=1.0", "Category=Driver - Audio", "Type=Driver", "VendorName=Realtek Semiconductor",
                "[Software Title]", "US=" + strTitle, "[Private]", "DPBCompliant=Yes", "[WT64_INFPath]", "Path1=WT64");
        }

        // Starts the worker and waits for RunWorkerCompleted; returns its result
        public object Run(BackgroundWorker worker, object objArgument)
        {
            object objResult = null;
            ManualResetEvent eventCompleted = new ManualResetEvent(false);
            worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                // The exception text replaces the result when the worker throws, so the failure
                // shows up in the test's assertion.
                objResult = (e.Error != null) ? e.Error.ToString() : e.Result;
                eventCompleted.Set();
            };
            worker.RunWorkerAsync(objArgument);
            // The one-minute limit turns a hung worker into a failed assertion instead of a
            // blocked test run.
            Assert.True(eventCompleted.WaitOne(TimeSpan.FromMinutes(1)), "worker did not complete");
            return objResult;
        }

        public void Dispose()
        {
            // The log file lies inside the root, so it is closed before the recursive delete.
            m_Log.LogClose();
            Directory.Delete(m_strRoot, true);
        }
    }
}
