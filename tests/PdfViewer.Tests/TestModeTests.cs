/*
 * Runs the executable once per --test task and reads back the one log line named after that task.
 * Each test checks that the line's probe fields report 1 and that the process exits with code 0.
 * Input files come from T.Pdf or T.Locked in the shared temp folder.
 */
using System.IO;
using Xunit;

namespace PdfViewer.Tests {
    /// <summary>--test 의 작업마다 하나: exe를 시험 모드로 돌려 그 줄의 검사가 모두 1인지 본다.</summary>
    public class TestModeTests {
        [Fact]
        public void PerFileReportRendersAndFinds() {
            string a = T.Pdf("report.pdf", 3);
            // Three pages of three "Hello" lines give 9 hits, which is the count expected in
            // find=Hello:9.
            string log = T.TestMode(out int code, null, "find=Hello", a);
            string ok = T.Line(log, "OK");
            Assert.Equal(0, code);
            Assert.Contains("\tpages=3\t", ok);
            Assert.Contains("\tink=1\t", ok);
            Assert.Contains("\tfind=Hello:9:", ok);
            Assert.Contains("text0=Hello page 1", ok);
        }

        [Fact]
        public void PasswordFileFailsWithPassword() {
            string log = T.TestMode(out int code, null, T.Locked("locked-mode.pdf"));
            // TrimEnd removes the line ending that Line leaves on the text.
            Assert.EndsWith("err=4 PASSWORD", T.Line(log, "FAIL").TrimEnd());
        }

        [Fact]
        public void EditInsertsRotatesMovesHighlightsDeletesAndReopens() {
            string a = T.Pdf("edit-src.pdf", 3), b = T.Pdf("edit-ins.pdf", 2, word: "Insert"), o = Path.Combine(T.Dir, "edit-out.pdf");
            // Inserting the 2-page file into 3 pages gives after_insert=5; reopen_pages=4 shows
            // that a page is removed before saving.
            string log = T.TestMode(out int code, null, "insert=" + b, "edit=" + o, a);
            string e = T.Line(log, "EDIT");
            Assert.Equal(0, code);
            // The tab appended to e lets the last field match "\tkey\t" just like the others.
            foreach (string k in new[] { "inserted=2", "after_insert=5", "rot0=1", "move_ok=1", "erased=1", "hl_resize=1", "hl_move=1", "hl_undo=1", "hl_color=1", "hl_del=1", "reopen_pages=4", "reopen_hl0=1" })
                Assert.Contains("\t" + k + "\t", e + "\t");
        }

        /// <summary>
        /// Both keys run the same check: the file open in the viewer is saved over with one page
        /// fewer.
        /// </summary>
        [Theory]
        [InlineData("overwrite", "OVERWRITE")]
        [InlineData("lockedsave", "LOCKEDSAVE")]
        public void SaveOverOpenFileDropsLastPage(string key, string head) {
            string f = T.Pdf(key + ".pdf", 3);
            string line = T.Line(T.TestMode(out int code, null, key + "=" + f), head);
            Assert.Contains("before=3\tafter=2", line);
            // The regex requires ok=1 to end its field, so a longer value such as ok=10 does not
            // pass.
            Assert.Matches(@"\tok=1(\t|$)", line.TrimEnd());
            Assert.Equal(0, code);
        }

        [Fact]
        public void LightUndoRecordsSmallStepsAndPageSnapshot() {
            // Twelve pages of thirty noisy lines give a larger file; the noise digits come from
            // T.Pdf's fixed seed, so every run is the same.
            string f = T.Pdf("light.pdf", 12, 30, noise: true);
            string line = T.Line(T.TestMode(out int code, null, "lightundo=" + f), "LIGHTUNDO");
            Assert.Contains("page_snapshot=1", line);
            Assert.EndsWith("ok=1", line.TrimEnd());
            Assert.Equal(0, code);
        }

        [Fact]
        public void RecentProbeTellsPresentFromMissing() {
            string f = T.Pdf("recent.pdf", 1);
            // Two paths joined by '|': the first exists and the second is never created, so the
            // states read present, missing.
            string line = T.Line(T.TestMode(out int code, null, "recent=" + f + "|" + Path.Combine(T.Dir, "gone.pdf")), "RECENT");
            Assert.Contains("state=있음,없음", line);
            Assert.Equal(0, code);
        }

        [Fact]
        public void ReadCancelReadsWholeAndStopsOnCancel() {
            string f = T.Pdf("cancel.pdf", 2);
            // The variable is set only in the child's environment, not in the test process.
            string line = T.Line(T.TestMode(out int code, "IZ_TEST_SLOWREAD=50", "readcancel=" + f), "READCANCEL");
            Assert.Contains("full=1\tcanceled=1\tok=1", line);
            Assert.Equal(0, code);
        }

        [Fact]
        public void HlColorsKeepsFourNewestOpaqueAndRestoresFile() {
            // The path lies under the data folder that T's static constructor redirects, so the
            // real user settings are not touched.
            string ini = Path.Combine(T.Dir, "data", "TalleTo", "PDFViewer", "settings.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            File.WriteAllText(ini, "hl=FF010203\n");
            string line = T.Line(T.TestMode(out int code, null, "hlcolors"), "HLCOLORS");
            Assert.Contains("saved=445566,DDEEFF,AABBCC,778899\tok=1", line);
            // The file must read back unchanged after the run, showing that the task restores what
            // it altered.
            Assert.Equal("hl=FF010203\n", File.ReadAllText(ini));
            Assert.Equal(0, code);
        }
    }
}
