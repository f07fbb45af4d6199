/*
 * Checks how CvaFile reads CVA files: section and key names match whatever their case, and values
 * are trimmed. Absent keys, files and sections read as empty, and path sections are returned in
 * file order. The last test checks that LogClass keeps writing to the same file after LogClose.
 */
using System.IO;
using IXVEVO.Libraries.Cva;
using Xunit;

namespace IXVEVO.Libraries.DriverPackBuilder.Tests
{
    public class CvaFileAndLogTests
    {
        [Fact]
        public void CvaKeysMatchWhateverTheirCaseAndAbsentKeysReadEmpty()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64))
            {
                // Section and key names are written in mixed case, and the title is padded with
                // spaces. The assertions expect case-insensitive matching and trimmed values, and
                // "" for keys that are not present.
                string strCva = pf.WriteFile("sp1.cva", "[software title]", "  us =  Audio Driver  ", "[GENERAL]", "version=2.1", "[private]", "dpbcompliant=yes");
                CvaFile cf = new CvaFile(pf.Log, strCva);

                Assert.Equal("Audio Driver", cf.Key_SoftwareTitle_US);
                Assert.Equal("2.1", cf.Key_General_Version);
                Assert.Equal("", cf.Key_General_VendorName);
                Assert.Equal("", cf.Key_Softpaq_Number);
                Assert.True(cf.Key_Private_DPBCompliant);

                // A DPBCompliant value of No is expected to make the flag false.
                CvaFile cfNotCompliant = new CvaFile(pf.Log, pf.WriteFile("sp2.cva", "[Private]", "DPBCompliant=No"));
                Assert.False(cfNotCompliant.Key_Private_DPBCompliant);
            }
        }

        [Fact]
        public void MissingCvaFileReadsEmpty()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64))
            {
                // Nothing is written at this path. CvaFile is expected to build without throwing,
                // still report the path as Filename, and read every key as empty.
                string strMissing = Path.Combine(pf.InputDirectory, "sp404.dpb");
                CvaFile cf = new CvaFile(pf.Log, strMissing);

                Assert.Equal(strMissing, cf.Filename);
                Assert.Equal("", cf.Key_General_VendorName);
                Assert.False(cf.Key_Private_DPBCompliant);
                Assert.Empty(cf.Key_WT64_Paths);
            }
        }

        [Fact]
        public void DpbPathsKeepFileOrderAndAnAbsentSectionHasNone()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64))
            {
                // The path section appears twice, in different case. Paths are expected in file
                // order, not key order, so Path2 comes before Path1. The entries of the repeated
                // section follow after them.
                string strCva = pf.WriteFile("sp1.cva", "[WT64_INFPath]", "Path2=Second", "Path1=First", "[Private]", "DPBCompliant=Yes", "[wt64_infpath]", "X=Third");
                CvaFile cf = new CvaFile(pf.Log, strCva);

                Assert.Equal(new string[] { "Second", "First", "Third" }, cf.Key_WT64_Paths);
                Assert.Empty(cf.Key_WT32_Paths);
                // A section name that does not appear in the file yields an empty result.
                Assert.Empty(cf.GetDpbPaths("Test Pack_INFPath"));
            }
        }

        [Fact]
        public void LogIsStillWrittenAfterLogClose()
        {
            using (PackFolder pf = new PackFolder(DpbClass.eOsBitness.wt64))
            {
                pf.Log.LogStatus("before close");
                pf.Log.LogClose();
                // The text is captured after the first close so it can be compared with the text
                // after the reopen.
                string strClosed = File.ReadAllText(pf.Log.LogFilename);

                pf.Log.LogError("after close");
                pf.Log.LogClose();
                string strText = File.ReadAllText(pf.Log.LogFilename);

                Assert.Contains("before close", strClosed);
                // Requiring the later text to start with the earlier one shows that the reopen
                // appended to the file and did not truncate it.
                Assert.StartsWith(strClosed, strText);
                Assert.Matches(@"ERROR +after close", strText);
            }
        }
    }
}
