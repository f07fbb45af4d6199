/*
 * Exercises DpbClass on temporary SoftPaq trees. Analyze sorts SoftPaqs into candidates and
 * rejects. Build copies DPB folders into Level2, Compress zips Level1, and the Generate methods
 * write the readme, CSV, manifest and schema. Each test writes CVA, .dpb and driver files through
 * a PackFolder, then runs a worker through PackFolder.Run or calls a method directly. It then
 * asserts on the returned result, the lists and counters of DpbClass, and the files produced.
 * Tests that call Generate methods create Level2 first, because those methods write into it.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using IXVEVO.Libraries.Cva;
using Xunit;

namespace IXVEVO.Libraries.DriverPackBuilder.Tests
{
    // One test a job of DpbClass, run through its workers as the example runs them
    public class DpbJobTests
    {
        /// <summary>
        /// Version, category and type are fixed, so tests vary only status, ID, name and DPB
        /// directory. CvaFilename is derived as the ID plus ".cva", for example "sp400.cva".
        /// </summary>
        private static DpbClass.SummaryRecord Summary(string strStatus, string strSoftPaqID, string strName, string strDpbDirectory)
        {
            DpbClass.SummaryRecord sr = new DpbClass.SummaryRecord();
            sr.Status = strStatus;
            sr.SoftPaqID = strSoftPaqID;
            sr.Name = strName;
            sr.Version = "1.0";
            sr.Category = "Driver - Audio";
            sr.Type = "Driver";
            sr.CvaFilename = strSoftPaqID + ".cva";
            sr.DpbDirectory = strDpbDirectory;
            sr.Message = "";
            return sr;
        }

        [Fact]
        public void AnalyzeTakesCompliantSoftPaqsAndRejectsTheOthers()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64))
            {
                // sp100 is marked compliant in its CVA. sp300 has a path section but no
                // DPBCompliant=Yes, so it is expected among the rejects.
                pf.WriteCompliantSoftPaq("sp100", "Audio Driver");
                // A .dpb file without paths leaves the CVA's paths in force
                pf.WriteFile(Path.Combine("sp100", "sp100.dpb"), "[General]", "VendorName=Realtek");
                pf.WriteFile(Path.Combine("sp300", "x64", "util.inf"), "[Version]");
                pf.WriteCva("sp300", "[Software Title]", "US=Utility", "[WT64_INFPath]", "Path1=x64");

                // Analyze takes no argument, and a null result means it finished without an error
                // message.
                object objResult = pf.Run(pf.Dpb.backgroundWorker_Analyze, null);

                Assert.Null(objResult);
                Assert.Equal(new string[] { "sp100" }, pf.Dpb.ListCandidateSoftPaqs.Select(br => br.SoftPaqID));
                Assert.Equal("Yes", pf.Dpb.ListCandidateSoftPaqs[0].DpbCompliant);
                Assert.Equal(new string[] { "sp300" }, pf.Dpb.ListRejectedSoftPaqs.Select(br => br.SoftPaqID));

                // The summary line is expected to read title, version, category, type, compliance
                // and ID, each followed by a comma.
                pf.Dpb.LogAnalyzeSummary();
                // Closing releases the writer's handle before the file is read back.
                pf.Log.LogClose();
                Assert.Contains("Audio Driver, 1.0, Driver - Audio, Driver, Yes, sp100, ", File.ReadAllText(pf.Log.LogFilename));
            }
        }

        [Fact]
        public void BuildCopiesDpbFoldersOfTheChosenExtensionsWithCvaAndDpbFiles()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64))
            {
                string strCva1 = pf.WriteCompliantSoftPaq("sp100", "Audio Driver");
                // No DPB information in this CVA: the paths and the vendor come from the .dpb file beside it
                string strCva2 = pf.WriteCva("sp200", "[General]", "Category=Driver - Chipset", "[Software Title]", "US=Chipset");
                pf.WriteFile(Path.Combine("sp200", "sp200.dpb"), "[General]", "VendorName=Intel Corporation", "[Private]", "DPBCompliant=Yes", "[WT64_INFPath]", "1=Drivers");
                pf.WriteFile(Path.Combine("sp200", "Drivers", "chipset.inf"), "[Version]");
                // Extensions are given without dots and in mixed case. "SYS" is expected to pick
                // up driver.sys, and notes.txt is expected to be left out.
                pf.Dpb.Extensions = new string[] { "inf", "SYS" };

                // Build's argument is the array of CVA file paths to process.
                object objResult = pf.Run(pf.Dpb.backgroundWorker_Build, new string[] { strCva1, strCva2 });

                Assert.Null(objResult);
                // The destination is Level2, then the lowercased category word, then the first
                // eight characters of the lowercased vendor name with any trailing space kept,
                // then the SoftPaq ID. For sp200 that gives "chipset" and "intel co".
                string strAudio = Path.Combine(pf.Dpb.Level2, "audio", "realtek ", "sp100");
                // The DPB path WT64 is found under the SoftPaq's src folder. For sp200 the folder
                // Drivers sits directly in the SoftPaq folder. Both are expected under their own
                // names in the destination.
                Assert.True(File.Exists(Path.Combine(strAudio, "WT64", "driver.inf")));
                Assert.True(File.Exists(Path.Combine(strAudio, "WT64", "driver.sys")));
                Assert.False(File.Exists(Path.Combine(strAudio, "WT64", "notes.txt")));
                Assert.True(File.Exists(Path.Combine(strAudio, "sp100.cva")));
                string strChipset = Path.Combine(pf.Dpb.Level2, "chipset", "intel co", "sp200");
                Assert.True(File.Exists(Path.Combine(strChipset, "Drivers", "chipset.inf")));
                Assert.True(File.Exists(Path.Combine(strChipset, "sp200.cva")));
                Assert.True(File.Exists(Path.Combine(strChipset, "sp200.dpb")));
                Assert.Equal(2, pf.Dpb.SoftPaqsInDriverPack);
                Assert.Equal(0, pf.Dpb.SoftPaqsNotInDriverPack);
            }
        }

        [Fact]
        public void BuildListsASoftPaqWhoseDpbFolderIsMissingAsNotInDriverPack()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64))
            {
                string strCva1 = pf.WriteCompliantSoftPaq("sp100", "Audio Driver");
                // sp400's path names a folder that is never created.
                string strCva2 = pf.WriteCva("sp400", "[Private]", "DPBCompliant=Yes", "[WT64_INFPath]", "Path1=Missing");

                object objResult = pf.Run(pf.Dpb.backgroundWorker_Build, new string[] { strCva1, strCva2 });

                // A message result reports partial failure, while sp100 is still built and
                // counted.
                Assert.Equal("At least one SoftPaq or DPB directory was not processed", objResult);
                Assert.Equal(1, pf.Dpb.SoftPaqsInDriverPack);
                // The skipped SoftPaq is recorded under its CVA path.
                Assert.Equal(strCva2, Assert.Single(pf.Dpb.ListDirectoriesNotInDriverPack).CvaFilename);
            }
        }

        [Fact]
        public void AnalyzeOfAMissingInputFolderReturnsWhy()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64))
            {
                // Points the input at a subfolder that does not exist.
                pf.Dpb.InputDirectory = Path.Combine(pf.InputDirectory, "missing");

                object objResult = pf.Run(pf.Dpb.backgroundWorker_Analyze, null);

                Assert.Equal(string.Format("Input directory [{0}] does not exists", pf.Dpb.InputDirectory), objResult);
                // Besides returning the message, Analyze is expected to set AnalyzeCancel.
                Assert.True(pf.Dpb.AnalyzeCancel);
            }
        }

        [Fact]
        public void DpbPathsFallBackFromAReleaseToItsBaseOsAndToThePackName()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64_1909))
            {
                // cfBase has the base OS section and a section named after the pack. cfRelease
                // adds a section for the 1909 release. cfNone has paths but is not marked
                // compliant.
                CvaFile cfBase = new CvaFile(pf.Log, pf.WriteFile("base.cva", "[Private]", "DPBCompliant=Yes", "[WT64_INFPath]", "1=Base", "[Test Pack_INFPath]", "1=Named"));
                CvaFile cfRelease = new CvaFile(pf.Log, pf.WriteFile("release.cva", "[Private]", "DPBCompliant=Yes", "[WT64_INFPath]", "1=Base", "[WT64_1909_INFPath]", "1=Release"));
                CvaFile cfNone = new CvaFile(pf.Log, pf.WriteFile("none.cva", "[WT64_INFPath]", "1=Base"));

                // With no release section, the base OS section is used. When a release section
                // exists it wins, and a non-compliant CVA yields null even though it has paths.
                Assert.Equal(new string[] { "Base" }, pf.Dpb.GetDpbPaths(cfBase));
                Assert.Equal(new string[] { "Release" }, pf.Dpb.GetDpbPaths(cfRelease));
                Assert.Null(pf.Dpb.GetDpbPaths(cfNone));

                // With no OS set, the lookup falls back to the pack name plus "_INFPath". Renaming
                // the pack to end in "wt64" is expected to select the WT64 section instead.
                pf.Dpb.OsBitness = DpbClass.eOsBitness.none;
                Assert.Equal(new string[] { "Named" }, pf.Dpb.GetDpbPaths(cfBase));
                pf.Dpb.Name = "Pack wt64";
                Assert.Equal(new string[] { "Base" }, pf.Dpb.GetDpbPaths(cfBase));
            }
        }

        [Fact]
        public void CompressZipsTheDriverPackTree()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64))
            {
                // The tree has a file at the root of Level2 and one in a subfolder, so the zip
                // must keep both depths.
                Directory.CreateDirectory(Path.Combine(pf.Dpb.Level2, "audio"));
                File.WriteAllText(Path.Combine(pf.Dpb.Level2, "readme.txt"), "readme");
                File.WriteAllText(Path.Combine(pf.Dpb.Level2, "audio", "driver.inf"), "[Version]");
                // GetNewZipFilename returns only a file name, so it is joined to OutputDirectory.
                string strZip = Path.Combine(pf.Dpb.OutputDirectory, pf.Dpb.GetNewZipFilename());

                // The arguments are the zip path and the folder to compress. Compressing Level1
                // prefixes every entry with the Level2 folder name "wt64/", and entries use
                // forward slashes.
                string[] arrayFinish = (string[])pf.Run(pf.Dpb.backgroundWorker_Compress, new string[] { strZip, pf.Dpb.Level1 });

                // The first element is expected to echo the zip path and the third to be empty.
                Assert.Equal(strZip, arrayFinish[0]);
                Assert.Equal("", arrayFinish[2]);
                using (ZipArchive zip = ZipFile.OpenRead(strZip))
                {
                    // Entries are sorted before comparing because the assertion does not depend on
                    // the order in the archive.
                    Assert.Equal(new string[] { "wt64/audio/driver.inf", "wt64/readme.txt" }, zip.Entries.Select(entry => entry.FullName).OrderBy(s => s));
                    using (StreamReader reader = new StreamReader(zip.GetEntry("wt64/audio/driver.inf").Open()))
                    {
                        Assert.Equal("[Version]", reader.ReadToEnd());
                    }
                }
            }
        }

        [Fact]
        public void ReadMeListsOsNamesAndSortedDriversThenTheNotes()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64))
            {
                pf.WriteCompliantSoftPaq("sp100", "Zeta Driver");
                pf.WriteCompliantSoftPaq("sp200", "Alpha Driver");
                Assert.Null(pf.Run(pf.Dpb.backgroundWorker_Analyze, null));
                // OSSupport is replaced after Analyze with two OS codes. The readme is expected to
                // list each code's display name in list order.
                pf.Dpb.OSSupport = new List<string> { "wt64", "w764" };
                Directory.CreateDirectory(pf.Dpb.Level2);

                pf.Dpb.GenerateReadMeFile();
                string strReadMe = File.ReadAllText(pf.Dpb.ReadMeFilename);

                Assert.Contains("OS supported:\nWindows 10 64-bit\nWindows 7 64-bit\n", strReadMe);
                // Drivers are sorted by title, not by ID: sp200 "Alpha" comes before sp100 "Zeta".
                Assert.Contains("Alpha Driver, version 1.0\nZeta Driver, version 1.0\n", strReadMe);
                Assert.Contains("Notes:", strReadMe);

                // Deleting the readme means the second read sees only the output of the second
                // generation.
                File.Delete(pf.Dpb.ReadMeFilename);
                // AppendToReadme names a text file whose lines are expected after the driver list
                // and a blank line.
                pf.Dpb.AppendToReadme = pf.WriteFile("notes.txt", "Our own notes");
                pf.Dpb.GenerateReadMeFile();
                strReadMe = File.ReadAllText(pf.Dpb.ReadMeFilename);

                Assert.EndsWith("Zeta Driver, version 1.0\n\nOur own notes\n", strReadMe);
            }
        }

        [Fact]
        public void ContentsFileListsEachSoftPaqByStatus()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64))
            {
                // The quotes and comma in the title test CSV quoting: the field is wrapped in
                // quotes and its inner quotes are doubled.
                pf.WriteCompliantSoftPaq("sp100", "Audio Driver \"HD\", Realtek");
                pf.WriteCva("sp300", "[Software Title]", "US=Utility");
                Assert.Null(pf.Run(pf.Dpb.backgroundWorker_Analyze, null));
                // The result lists are filled by hand here instead of by running Build.
                pf.Dpb.ListSuccessfulDirectories.Add(Summary("Success", "sp100", "Audio Driver \"HD\", Realtek", "audio"));
                pf.Dpb.ListFailedDirectories.Add(Summary("Failed", "sp400", "Video", ""));
                Directory.CreateDirectory(pf.Dpb.Level2);

                pf.Dpb.GenerateCommaSeparatedValuesFile();
                string strCsv = File.ReadAllText(Path.Combine(pf.Dpb.Level2, "Driver_Pack_Contents.csv"));

                Assert.Contains("Driver Pack Name:,Test Pack\n", strCsv);
                Assert.Contains("OS-Bitness: [Windows 10 64-bit]\n", strCsv);
                Assert.Contains("SoftPaq Candidates for Driver Pack:,1\n", strCsv);
                // The version is written after an apostrophe. sp300 has no version, so only the
                // apostrophe remains in its row.
                Assert.Contains(",,Candidate,sp100,\"Audio Driver \"\"HD\"\", Realtek\",'1.0,Driver\n", strCsv);
                Assert.Contains(",,Rejected,sp300,Utility,',\n", strCsv);
                Assert.Contains(",,Success,sp100,\"Audio Driver \"\"HD\"\", Realtek\",'1.0,audio\n", strCsv);
                Assert.Contains(",,Failed,sp400,Video,'1.0,\n", strCsv);
                // A non-empty failed list is expected to add this line.
                Assert.Contains("At least one SoftPaq failed.", strCsv);
            }
        }

        [Fact]
        public void ManifestGroupsDirectoriesBySoftPaqAndValidatesAgainstItsSchema()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64))
            {
                // The ampersand here and the angle brackets in the title check that the manifest
                // escapes XML characters.
                pf.Dpb.Name = "Drivers & Tools";
                pf.Dpb.ListSuccessfulDirectories.Add(Summary("Success", "sp100", "Audio <HD>", "audio/WT64"));
                // Two directories of sp100 are expected in one SoftPaq element, in the order they
                // were added.
                pf.Dpb.ListSuccessfulDirectories.Add(Summary("Success", "sp100", "Audio <HD>", "audio/Common"));
                pf.Dpb.ListSuccessfulDirectories.Add(Summary("Success", "sp200", "Chipset", "chipset/Drivers"));
                Directory.CreateDirectory(pf.Dpb.Level2);

                pf.Dpb.GenerateManifestXmlFile();
                pf.Dpb.GenerateManifestXsdFile();

                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                // The manifest is validated against the schema generated beside it. With no
                // validation handler set, XmlReader throws on the first error, which fails the
                // test.
                settings.Schemas.Add(null, Path.Combine(pf.Dpb.Level2, "HPDriverPackManifest.xsd"));
                XmlDocument doc = new XmlDocument();
                using (XmlReader reader = XmlReader.Create(Path.Combine(pf.Dpb.Level2, "HPDriverPackManifest.xml"), settings))
                {
                    doc.Load(reader);
                }
                XmlNodeList listSoftPaqs = doc.SelectNodes("/HPDriverPack/IncludedSoftPaq/SoftPaq");
                Assert.Equal(2, listSoftPaqs.Count);
                Assert.Equal("sp100", listSoftPaqs[0].SelectSingleNode("SoftPaqNumber").InnerText);
                Assert.Equal("Audio <HD>", listSoftPaqs[0].SelectSingleNode("SoftPaqTitle").InnerText);
                Assert.Equal(new string[] { "audio/WT64", "audio/Common" }, listSoftPaqs[0].SelectNodes("IncludedDir/Dir").Cast<XmlNode>().Select(n => n.InnerText));
                Assert.Equal("Drivers & Tools", doc.SelectSingleNode("/HPDriverPack/Info/DriverPackTitle").InnerText);
            }
        }

        [Fact]
        public void SaveLogFileCopiesTheLogIntoTheDriverPack()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64))
            {
                pf.Log.LogStatus("marker line");
                Directory.CreateDirectory(pf.Dpb.Level2);

                // The log is copied while the LogClass writer is still open.
                pf.Dpb.SaveLogFile();

                Assert.Contains("marker line", File.ReadAllText(Path.Combine(pf.Dpb.Level2, "DriverPackBuilder.log")));
            }
        }

        [Fact]
        public void NewZipFilenameIsTheNameWithOsBitnessAndTime()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64_1909))
            {
                // Spaces are trimmed at the ends, and the inner space, colon and slash are
                // expected to become underscores: " My Pack: A/B " becomes "My_Pack__A_B". The OS
                // code and a timestamp with hyphens follow it.
                pf.Dpb.Name = " My Pack: A/B ";

                Assert.Matches(@"^My_Pack__A_B_wt64_1909_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.zip$", pf.Dpb.GetNewZipFilename());
            }
        }
    }
}
