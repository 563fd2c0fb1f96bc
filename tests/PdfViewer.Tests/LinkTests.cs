/*
 * Checks the main window's links outward: starting a copy of the executable as the print app, the
 * dialog for a missing app, default-app registration, the about box, and the demo switch that
 * moves a highlight when the window opens. Several tests change process-wide settings and restore
 * them in finally blocks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PdfViewer.Tests {
    /// <summary>주 창: 형제 앱, 기본 앱, 정보 창, 데모 스위치.</summary>
    public class LinkTests {
        [Fact]
        public void PrintStartsBetaCopyBesideViewerOnOpenFile() {
            // The copy sits beside the viewer under the name the print item looks for; its .config
            // is copied with it.
            string dir = Path.GetDirectoryName(T.Exe), copy = Path.Combine(dir, "Iz_pdfPrint_v1.0.exe"), log = Path.Combine(T.Dir, "print.txt");
            File.Copy(T.Exe, copy, true);
            File.Copy(T.Exe + ".config", copy + ".config", true);
            string before = Apps.Print.ArgsBefore;
            // ArgsBefore is static, so it is restored in finally even when an assertion fails.
            Apps.Print.ArgsBefore = "--test log=" + Apps.Quote(log) + " ";     // 사본이 시험 모드로 그 파일을 열고 기록을 남긴다
            try {
                var f = T.Window(T.Pdf("to print.pdf", 2));
                T.Item(f, "인쇄").PerformClick();
                // Allows 20 seconds because a separate process has to start, open the file and
                // write its log.
                Assert.True(T.Pump(() => File.Exists(log) && File.ReadAllText(log).Contains("OK\tto print.pdf"), 20000));
                T.Close(f);
            } finally {
                Apps.Print.ArgsBefore = before;
                File.Delete(copy);
                File.Delete(copy + ".config");
            }
        }

        [Fact]
        public void MissingAppNamesItAndOffersGuide() {
            // The variable is set in this process and cleared in finally, so later tests see the
            // apps again.
            Environment.SetEnvironmentVariable("IZ_TEST_NOAPPS", "1");
            try {
                var f = T.Window(T.Pdf("no-app.pdf", 1));
                string said = null;
                // Armed before the click, because the click blocks inside the modal dialog until
                // the answer closes it.
                T.Answer((d, text) => { said = text; T.Click(d, "닫기"); });
                T.Item(f, "TXT로 바꾸기").PerformClick();
                Assert.Contains("Iz PDF to TXT", said);
                Assert.Contains("TXT로 바꾸기", said);
                Assert.Contains("안내 페이지 열기", said);
                T.Close(f);
            } finally { Environment.SetEnvironmentVariable("IZ_TEST_NOAPPS", null); }
        }

        [Fact]
        public void DefaultAppItemRegistersOrShowsWhyNot() {
            var f = T.Window(T.Pdf("default.pdf", 1));
            string said = "";
            T.Answer((d, text) => { said = text; T.Click(d, "확인"); });
            f.defaultItem.PerformClick();
            // The result is ignored: when registration succeeds no dialog may appear, and the
            // assertion below accepts either outcome.
            T.Pump(() => said.Length > 0, 2000);
            // Mono는 REG_NONE 값을 거부해 등록이 두 번째 단계에서 멈춘다(README)
            Assert.True(DefaultApp.IsRegistered() || said.Contains("기본 PDF 앱으로 등록하지 못했습니다"), said);
            T.Close(f);
        }

        [Fact]
        public void AboutShowsNameVersionAndLogo() {
            var f = T.Window(T.Pdf("about.pdf", 1));
            string said = null; Image logo = null;
            // Single throws unless the dialog holds exactly one picture box.
            T.Answer((d, text) => { said = text; logo = T.All(d).OfType<PictureBox>().Single().Image; d.Close(); });
            T.Item(f, "정보").PerformClick();
            Assert.Contains(AppInfo.Name, said);
            Assert.Contains("V1.1.2.0 베타판", said);
            Assert.NotNull(logo);
            T.Close(f);
        }

        [Fact]
        public void DemoMovesHighlightAndShowsRectangle() {
            string a = T.Pdf("demo.pdf", 1);
            // The highlight is saved into the file before the window opens, so the demo acts on
            // stored data.
            using (var d = PdfDoc.Open(a, null, out _)) { d.AddHighlight(0, new RectangleF(40, 40, 200, 20), Color.Yellow); d.SaveTo(a); }
            var f = T.Window(a, "0,100,50,8,30,40,1");
            Assert.StartsWith("데모: 70", f.status.Text);                 // 화면 픽셀로 끌어 소수점 아래는 조금 다를 수 있다
            Assert.EndsWith(", 80, 200 x 20", f.status.Text);
            // The highlight now covers (260,95) and no longer covers (50,45), a point inside its
            // starting rectangle, so it was moved; the status suffix shows the 200 x 20 size is
            // unchanged.
            Assert.True(f.doc.HighlightAt(0, new PointF(260, 95), out _) >= 0);
            Assert.True(f.doc.HighlightAt(0, new PointF(50, 45), out _) < 0);
            T.Close(f);
        }
    }
}
