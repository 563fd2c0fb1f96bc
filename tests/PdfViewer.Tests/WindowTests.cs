/*
 * Drives the real main window through opening (command line, password, drag and drop), zoom and
 * keys, search, select-and-copy and the recent list, plus the background renderer on its own. Each
 * test opens a window with T.Window, works it through T.Item, T.Key and T.Answer, and ends with
 * T.Close so unsaved changes are dropped.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PdfViewer.Tests {
    /// <summary>주 창: 열기·보기·찾기·선택과 복사·최근 파일.</summary>
    public class WindowTests {
        [Fact]
        public void CommandLineFileShowsFirstPageWithTitleAndThumbnails() {
            string a = T.Pdf("start.pdf", 3);
            // Changes the current directory for the whole process, so the relative name below
            // resolves inside the test folder.
            Directory.SetCurrentDirectory(T.Dir);
            var f = T.Window("start.pdf");                  // 상대 경로로 주어도 전체 경로를 든다
            Assert.Equal(a, f.path);
            Assert.Equal(a, Settings.Load().Recent[0]);
            Assert.Equal("start.pdf - " + AppInfo.Name, f.Text);
            Assert.Equal("1 / 3", f.pageBox.Text);
            Assert.Equal(3, f.thumbs.Items.Count);
            Assert.NotNull(f.Icon);
            T.Close(f);
        }

        [Fact]
        public void PasswordIsAskedAgainUntilRight() {
            string p = T.Locked("locked-window.pdf");
            var f = T.Window(T.Pdf("before-locked.pdf", 1));
            string second = null;
            // The wrong password is typed first; the second answer is armed before clicking OK
            // because the retry dialog opens inside that click.
            T.Answer((d, _) => {
                T.All(d).OfType<TextBox>().Single().Text = "wrong";
                T.Answer((d2, text) => { second = text; T.All(d2).OfType<TextBox>().Single().Text = "user"; T.Click(d2, "확인"); });
                T.Click(d, "확인");
            });
            // OpenFile returns only after both dialogs have been answered.
            Assert.True(f.OpenFile(p));
            Assert.Contains("암호가 맞지 않습니다", second);
            // T.Locked always produces a 2-page file.
            Assert.Equal(2, f.doc.Count);
            T.Close(f);
        }

        [Fact]
        public void RendererDropsSkippedJobsAndRendersTheRest() {
            using (var d = PdfDoc.Open(T.Pdf("render.pdf", 2), null, out _))
            using (var r = new Renderer(d)) {
                var done = new System.Collections.Concurrent.ConcurrentQueue<int>();
                var jobs = new System.Collections.Generic.List<RenderJob>();
                foreach (int p in new[] { 0, 1 })
                    jobs.Add(new RenderJob { Version = d.Version, Page = p, Scale = 0.5f, Skip = () => p == 0, Done = (j, bmp, sec) => { done.Enqueue(j.Page); bmp.Dispose(); } });
                r.WantMain(jobs);
                Assert.True(T.Pump(() => done.Count > 0));
                // The extra wait gives a wrongly rendered page 0 time to arrive before the queue
                // is checked.
                System.Threading.Thread.Sleep(100);
                Assert.Equal(new[] { 1 }, done.ToArray());
            }
        }

        [Fact]
        public void DroppedPdfOpens() {
            var f = T.Window(T.Pdf("drop-first.pdf", 1));
            string b = T.Pdf("dropped.pdf", 2);
            var e = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { b }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
            // The protected OnDragDrop handler is called directly with a file-drop payload instead
            // of a real mouse drag.
            typeof(Control).GetMethod("OnDragDrop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f.view, new object[] { e });
            // Opening may finish after the handler returns, so the check waits until both the path
            // and the page count have changed.
            Assert.True(T.Pump(() => f.path == b && f.doc.Count == 2));
            T.Close(f);
        }

        [Fact]
        public void ZoomFitsPageBoxAndKeysMoveTheView() {
            var f = T.Window(T.Pdf("zoom.pdf", 5));
            string z0 = f.zoomLabel.Text;
            // Zooming in by hand leaves every fit mode.
            T.Item(f, "＋").PerformClick();
            Assert.Equal(FitMode.None, f.view.Fit);
            Assert.NotEqual(z0, f.zoomLabel.Text);
            float zIn = f.view.CurrentZoom;
            T.Key(f, Keys.Control | Keys.OemMinus);
            Assert.True(f.view.CurrentZoom < zIn);
            T.Item(f, "쪽 맞춤").PerformClick();
            Assert.Equal(FitMode.Page, f.view.Fit);
            T.Item(f, "전체 폭").PerformClick();
            Assert.Equal(FitMode.AllWidth, f.view.Fit);
            T.Item(f, "폭 맞춤").PerformClick();
            Assert.Equal(FitMode.Width, f.view.Fit);
            f.pageBox.Focus();
            f.pageBox.Text = "4";
            T.Key(f, Keys.Enter);
            // CurrentPage counts from zero, so typing "4" gives 3.
            Assert.Equal(3, f.view.CurrentPage);
            Assert.Equal("4 / 5", f.pageBox.Text);
            T.Item(f, "오른쪽으로 돌리기").PerformClick();      // 4쪽만 넓어져 전체 폭의 배율이 쪽마다 달라진다
            T.Item(f, "전체 폭").PerformClick();
            f.view.GoToPage(0);
            // After the rotation, page 0's own zoom must be the one shown on the label, rounded to
            // a whole percent.
            Assert.Equal(System.Math.Round(f.view.CurrentZoom * 100) + "%", f.zoomLabel.Text);
            T.Close(f);
        }

        [Fact]
        public void SearchShowsHitsAndStepsBothWays() {
            var f = T.Window(T.Pdf("search.pdf", 3));
            f.findBox.Text = "line";
            T.Key(f, Keys.F3);
            // "line" occurs three times on each of three pages, so there are 9 hits.
            Assert.Equal("1 / 9", f.findLabel.Text);
            T.Key(f, Keys.F3);
            Assert.Equal("2 / 9", f.findLabel.Text);
            T.Key(f, Keys.Shift | Keys.F3);
            T.Key(f, Keys.Shift | Keys.F3);
            // Stepping back from hit 2 reaches 1 and then wraps round to 9.
            Assert.Equal("9 / 9", f.findLabel.Text);
            f.findBox.Text = "absent";
            T.Key(f, Keys.F3);
            Assert.Equal("찾지 못했습니다", f.findLabel.Text);
            T.Close(f);
        }

        [Fact]
        public void SelectAllThenCopyPutsPageTextOnClipboard() {
            var f = T.Window(T.Pdf("copy.pdf", 2));
            f.view.Focus();
            // Ctrl+A selects the text and Ctrl+C copies it.
            T.Key(f, Keys.Control | Keys.A);
            T.Key(f, Keys.Control | Keys.C);
            Assert.StartsWith("Hello page 1 line 1", Clipboard.GetText());
            T.Close(f);
        }

        [Fact]
        public void RecentMenuMarksDeletedFile() {
            string gone = T.Pdf("recent-gone.pdf", 1), kept = T.Pdf("recent-kept.pdf", 1);
            // Opening and closing the first file puts it in the recent list, so it sits behind the
            // file opened next.
            T.Close(T.Window(gone));
            var f = T.Window(kept);
            File.Delete(gone);
            f.recentBtn.ShowDropDown();
            var items = f.recentBtn.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToList();
            f.recentBtn.HideDropDown();
            // Newest first, each entry followed by two spaces and its present or missing state.
            Assert.Equal(kept + "  (있음)", items[0]);
            Assert.Equal(gone + "  (없음)", items[1]);
            string said = null;
            T.Answer((d, text) => { said = text; T.Click(d, "확인"); });
            // Choosing the missing entry shows an error, and the file already open stays open.
            T.Item(f, items[1]).PerformClick();
            Assert.Contains("파일을 읽을 수 없습니다", said);
            Assert.Equal(kept, f.path);
            T.Close(f);
        }
    }
}
