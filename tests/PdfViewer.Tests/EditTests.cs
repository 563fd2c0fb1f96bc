/*
 * xUnit tests that drive MainForm through its internal members, buttons and shortcut keys, then
 * check the document. Where saving is involved, they reopen the written file with PdfDoc.Open.
 * They cover a custom highlight colour surviving save and restart; selecting, moving, deleting and
 * erasing a highlight; rotating, moving, inserting and deleting pages with undo; failed and
 * successful SaveTo; and the unsaved-changes prompt on close.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PdfViewer.Tests {
    /// <summary>주 창: 형광펜, 쪽 편집, 되돌리기, 저장.</summary>
    public class EditTests {
        [Fact]
        public void CustomColourHighlightIsSavedAndColourOfferedAfterRestart() {
            string a = T.Pdf("hl-colour.pdf", 2);
            var f = T.Window(a);
            f.UseCustomColor(Color.FromArgb(20, 120, 220));
            f.hlBtn.PerformClick();
            T.Drag(f, new PointF(60, 60), new PointF(260, 90));
            Assert.Equal(1, f.doc.HighlightCount(0));
            Assert.StartsWith("* ", f.Text);
            T.Key(f, Keys.Control | Keys.S);
            Assert.False(f.doc.Dirty);
            T.Close(f);
            using (var d = PdfDoc.Open(a, null, out _)) {
                Color c = d.HighlightColorOf(0, 0);
                // Each channel may differ by up to 2 after the colour is stored in the file.
                Assert.True(System.Math.Abs(c.R - 20) <= 2 && System.Math.Abs(c.G - 120) <= 2 && System.Math.Abs(c.B - 220) <= 2, c.ToString());
            }
            var g = T.Window(a);
            g.colorBtn.ShowDropDown();
            // "#1478DC" is (20, 120, 220) in hex: 0x14, 0x78, 0xDC.
            Assert.Contains(g.colorBtn.DropDownItems.Cast<ToolStripItem>(), i => i.Text == "#1478DC");
            g.colorBtn.HideDropDown();
            T.Close(g);
        }

        [Fact]
        public void HighlightIsSelectedMovedDeletedAndErased() {
            var f = T.Window(T.Pdf("hl-edit.pdf", 1));
            f.doc.AddHighlight(0, new RectangleF(60, 60, 200, 30), Color.Yellow);
            f.view.DocChanged();
            f.hlBtn.PerformClick();
            T.Drag(f, new PointF(100, 75), new PointF(140, 115));          // 안쪽을 끌어 옮긴다
            Assert.True(f.view.HasHlSelection && f.hlDelBtn.Enabled);
            // Dragging from (100, 75) to (140, 115) moves the highlight by (40, 40), so its left
            // edge goes from 60 to 100.
            Assert.True(f.doc.HighlightAt(0, new PointF(280, 110), out var moved) >= 0);
            Assert.Equal(100, moved.X, 0);
            f.selectBtn.PerformClick();                                     // 형광펜을 떠나면 고른 것이 풀린다
            Assert.False(f.view.HasHlSelection || f.hlDelBtn.Enabled);
            f.hlBtn.PerformClick();
            // A press without movement selects the highlight under the point.
            T.Drag(f, new PointF(200, 110), new PointF(200, 110));          // 누르기만 하면 고른다
            f.hlDelBtn.PerformClick();
            Assert.Equal(0, f.doc.HighlightCount(0));
            // Ctrl+Z brings back the deleted highlight.
            T.Key(f, Keys.Control | Keys.Z);
            Assert.Equal(1, f.doc.HighlightCount(0));
            f.eraserBtn.PerformClick();
            T.Drag(f, new PointF(200, 110), new PointF(200, 110));
            Assert.Equal(0, f.doc.HighlightCount(0));
            T.Close(f);
        }

        [Fact]
        public void PagesRotateMoveInsertAndDeleteWithUndo() {
            var f = T.Window(T.Pdf("pages.pdf", 3));
            T.Item(f, "오른쪽으로 돌리기").PerformClick();
            // One right turn reads as rotation 1.
            Assert.Equal(1, f.doc.RotationOf(0));
            Assert.True(f.undoBtn.Enabled);
            T.Key(f, Keys.Control | Keys.Z);
            Assert.Equal(0, f.doc.RotationOf(0));
            f.thumbs.Items[2].Selected = true;
            // A drop just inside the top of the first item counts no items above, so page 3 moves
            // to index 0.
            f.MovePagesTo(new[] { 2 }, new Point(5, f.thumbs.Items[0].Bounds.Top + 2));   // 마지막 쪽을 맨 앞으로 끌어 놓는다
            Assert.StartsWith("Hello page 3", f.doc.GetText(0, 0, 12));
            // Undoes the move, so page 1 is current again and the insert lands at index 1, making
            // 3 + 2 = 5 pages.
            T.Key(f, Keys.Control | Keys.Z);
            f.InsertFile(T.Pdf("pages-insert.pdf", 2, word: "Insert"));
            Assert.Equal(5, f.doc.Count);
            Assert.StartsWith("Insert page 1", f.doc.GetText(1, 0, 13));
            Assert.Equal(5, f.thumbs.Items.Count);
            foreach (ListViewItem it in f.thumbs.Items) it.Selected = true;
            string said = null;
            T.Answer((d, text) => { said = text; T.Click(d, "확인"); });
            T.Item(f, "쪽 삭제").PerformClick();
            // Deleting all five pages is refused and the count stays at 5.
            Assert.Contains("모든 쪽을 지울 수는 없습니다", said);
            Assert.Equal(5, f.doc.Count);
            f.thumbs.SelectedItems.Clear();
            f.thumbs.Items[1].Selected = true;
            T.Item(f, "쪽 삭제").PerformClick();
            Assert.Equal(4, f.doc.Count);
            Assert.Equal(4, f.thumbs.Items.Count);
            T.Close(f);
        }

        [Fact]
        public void FailedSaveKeepsChangesAndSaveAsHoldsNewPath() {
            string a = T.Pdf("save-src.pdf", 2), b = Path.Combine(T.Dir, "save-as.pdf");
            var f = T.Window(a);
            T.Item(f, "왼쪽으로 돌리기").PerformClick();
            string said = null;
            T.Answer((d, text) => { said = text; T.Click(d, "확인"); });
            // A missing folder makes the write fail; the document stays modified.
            Assert.False(f.SaveTo(Path.Combine(T.Dir, "no-such-dir", "x.pdf")));
            Assert.Contains("저장하지 못했습니다", said);
            Assert.True(f.doc.Dirty);
            Assert.True(f.SaveTo(b));
            // Saving to a new path adopts it, clears "* " from the title and puts the path first
            // in the stored recent list.
            Assert.Equal(b, f.path);
            Assert.Equal("save-as.pdf - " + AppInfo.Name, f.Text);
            Assert.Equal(b, Settings.Load().Recent[0]);
            T.Close(f);
            // One left turn reads back as rotation 3.
            using (var d = PdfDoc.Open(b, null, out _)) Assert.Equal(3, d.RotationOf(0));
        }

        [Fact]
        public void ClosingWithChangesAsksFirst() {
            var f = T.Window(T.Pdf("close.pdf", 2));
            T.Item(f, "오른쪽으로 돌리기").PerformClick();
            T.Answer((d, _) => T.Click(d, "취소"));
            // Cancel keeps the window open; choosing 저장 then saves the rotation and lets it close.
            f.Close();
            Assert.False(f.IsDisposed);
            T.Answer((d, _) => T.Click(d, "저장"));
            f.Close();
            Assert.True(f.IsDisposed);
            using (var d = PdfDoc.Open(Path.Combine(T.Dir, "close.pdf"), null, out _)) Assert.Equal(1, d.RotationOf(0));
        }
    }
}
