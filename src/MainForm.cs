/*
 * Builds the main viewer window and connects its toolbar buttons, shortcut keys, thumbnail list
 * and drag-and-drop to a PdfDoc that is shown through a DocView and drawn by a Renderer. To open a
 * file, its bytes are read on a worker task and then opened, asking again for a password for as
 * long as the engine reports a password error. SetDoc then swaps in the new document and renderer,
 * and FollowDoc resets the search, thumbnails, title and buttons. Every edit (highlight, rotate,
 * move, insert, delete, undo) ends in AfterEdit, so the view and list always follow the document.
 * ConfirmSave runs before opening another file, closing the window or launching a sibling app, and
 * thumbVer stops thumbnail work that has gone stale.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfViewer {
    /// <summary>마우스 도구. Select가 기본(글자 선택·끌어 옮기기).</summary>
    enum Tool { Select, Highlight, Eraser }

    /// <summary>맞춤: 없음, 가장 넓은 쪽의 폭, 모든 쪽을 같은 폭으로, 현재 쪽 전체.</summary>
    enum FitMode { None, Width, AllWidth, Page }

    /// <summary>공용 글꼴과 작은 대화 상자.</summary>
    static class Ui {
        public static readonly Font BigFont = new Font("Malgun Gothic", 14f);

        /// <summary>글과 단추 몇 개로 묻는다. 고른 단추의 순번, 창을 그냥 닫으면 -1.
        /// input이 있으면 글 아래에 둔다(첫 단추가 Enter, 마지막 단추가 Esc).</summary>
        public static int Choose(IWin32Window owner, string text, TextBox input, params string[] buttons) {
            // The dialog sizes itself around a top-down column: the text label (wrapping at 440
            // pixels), the optional input box, then the button row.
            using (var f = new Form { Text = AppInfo.Name, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                                      MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoSize = true,
                                      AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12) }) {
                var col = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Location = new Point(12, 12) };
                col.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(0, 0, 0, 10) });
                if (input != null) { input.Width = 300; col.Controls.Add(input); }
                var row = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
                // pick stays -1 unless a button handler sets it, so closing the window from the
                // title bar returns -1. Esc clicks the last button and so returns that button's
                // index.
                int pick = -1;
                for (int i = 0; i < buttons.Length; i++) {
                    // k copies the loop index so that each handler keeps its own value; capturing
                    // i would make every button report buttons.Length.
                    int k = i;
                    var b = new Button { Text = buttons[i], AutoSize = true };
                    b.Click += (s, e) => { pick = k; f.Close(); };
                    row.Controls.Add(b);
                    // With a single button, that button is both the Accept and the Cancel button,
                    // so Enter and Esc both return 0.
                    if (i == 0) f.AcceptButton = b;
                    if (i == buttons.Length - 1) f.CancelButton = b;
                }
                col.Controls.Add(row);
                f.Controls.Add(col);
                f.ShowDialog(owner);
                return pick;
            }
        }

        /// <summary>암호를 묻는다. 취소하면 null.</summary>
        public static string AskPassword(IWin32Window owner, string text) {
            var box = new TextBox { UseSystemPasswordChar = true };
            // Only the first button (also Enter) returns the typed text, which may be empty. Esc,
            // the second button and closing the window all give null.
            return Choose(owner, text, box, "확인", "취소") == 0 ? box.Text : null;
        }
    }

    /// <summary>주 창: 열기·보기·찾기·복사, 형광펜·쪽 편집·되돌리기·저장, 형제 앱·기본 앱·정보.</summary>
    sealed class MainForm : Form {
        /// <summary>
        /// Built-in highlight colours, paired by index with PresetNames; Presets[0] is the colour
        /// set at startup.
        /// </summary>
        static readonly Color[] Presets = { Color.FromArgb(255, 236, 61), Color.FromArgb(255, 140, 190), Color.FromArgb(140, 230, 120), Color.FromArgb(120, 200, 255) };
        static readonly string[] PresetNames = { "노랑", "분홍", "연두", "하늘" };
        const string PdfFilter = "PDF 파일 (*.pdf)|*.pdf";

        /// <summary>
        /// Shared settings. The recent files list and the custom colours are written back through
        /// SaveSettings after each change.
        /// </summary>
        readonly Settings settings;
        /// <summary>
        /// The raw demo argument, or null. RunDemo parses it after the first page has been shown.
        /// </summary>
        readonly string demo;
        internal readonly DocView view = new DocView { Dock = DockStyle.Fill };
        internal readonly ListView thumbs = new ListView { Dock = DockStyle.Left, Width = 170, View = View.LargeIcon, MultiSelect = true, HideSelection = false, AllowDrop = true };
        readonly ImageList thumbImages = new ImageList { ImageSize = new Size(104, 104), ColorDepth = ColorDepth.Depth32Bit };
        internal readonly ToolStripStatusLabel status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        internal readonly TextBox pageBox = new TextBox { Width = 70 }, findBox = new TextBox { Width = 150 };
        internal readonly Label findLabel = new Label { AutoSize = true, Margin = new Padding(3, 6, 3, 0) };
        internal readonly ToolStripLabel zoomLabel = new ToolStripLabel();
        internal readonly ToolStripDropDownButton recentBtn = new ToolStripDropDownButton("최근 파일"), colorBtn = new ToolStripDropDownButton("색"), menuBtn = new ToolStripDropDownButton("메뉴");
        internal ToolStripButton saveBtn, undoBtn, selectBtn, hlBtn, eraserBtn, hlDelBtn;
        internal ToolStripMenuItem defaultItem;

        /// <summary>
        /// The current document, null until a file opens. Most handlers return early while it is
        /// null.
        /// </summary>
        internal PdfDoc doc;
        Renderer renderer;
        /// <summary>
        /// Full path the document was opened from or last saved to.
        /// </summary>
        internal string path;
        /// <summary>
        /// The search text whose hits are loaded into the view. FollowDoc clears it, so the next
        /// Find searches again after an edit.
        /// </summary>
        string lastFind;
        /// <summary>
        /// Makes sure the demo runs only once, even though FirstShown can fire again for later
        /// documents.
        /// </summary>
        bool demoDone;
        /// <summary>
        /// Incremented on every thumbnail reload and when the form closes. Background thumbnail
        /// work compares its captured value with this and stops once it differs. It is volatile
        /// because the worker reads it while the UI thread writes it.
        /// </summary>
        volatile int thumbVer;

        public MainForm(Settings settings, string file, string demo) {
            this.settings = settings;
            this.demo = demo;
            Text = AppInfo.Name;
            Icon = AppInfo.AppIcon;
            ClientSize = new Size(1100, 780);
            StartPosition = FormStartPosition.CenterScreen;
            AllowDrop = true;
            view.AllowDrop = true;

            var bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            Btn(bar, "열기", "PDF 열기 (Ctrl+O)", OpenDialog);
            bar.Items.Add(recentBtn);
            // The list is rebuilt each time it opens, so existence checks and newly added files
            // are current.
            recentBtn.DropDownOpening += (s, e) => BuildRecent();
            BuildRecent();
            saveBtn = Btn(bar, "저장", "저장 (Ctrl+S)", () => Save());
            undoBtn = Btn(bar, "되돌리기", "되돌리기 (Ctrl+Z)", Undo);
            bar.Items.Add(new ToolStripSeparator());
            Btn(bar, "－", "축소 (Ctrl+-)", () => view.ZoomStep(-1));
            bar.Items.Add(zoomLabel);
            Btn(bar, "＋", "확대 (Ctrl++)", () => view.ZoomStep(1));
            Btn(bar, "폭 맞춤", "가장 넓은 쪽을 창 폭에 맞춤", () => view.SetFit(FitMode.Width));
            Btn(bar, "전체 폭", "모든 쪽을 같은 폭으로", () => view.SetFit(FitMode.AllWidth));
            Btn(bar, "쪽 맞춤", "한 쪽 전체를 창에 맞춤", () => view.SetFit(FitMode.Page));
            bar.Items.Add(new ToolStripSeparator());
            bar.Items.Add(menuBtn);
            menuBtn.DropDownItems.Add("다른 이름으로 저장 (Ctrl+Shift+S)", null, (s, e) => SaveAs());
            defaultItem = new ToolStripMenuItem("기본 PDF 앱으로 설정", null, (s, e) => MakeDefault());
            menuBtn.DropDownItems.Add(defaultItem);
            menuBtn.DropDownItems.Add("정보", null, (s, e) => About());
            // The checkmark is recomputed each time the menu opens. Any failure while querying the
            // default app leaves it unchecked.
            menuBtn.DropDownOpening += (s, e) => { try { defaultItem.Checked = DefaultApp.IsDefault(); } catch { defaultItem.Checked = false; } };

            // 쪽·찾기 칸은 도구 막대 밖에 둔다(Mono의 ToolStrip은 얹은 입력 칸을 제자리에 그리지 못한다)
            var boxes = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false };
            boxes.Controls.Add(new Label { Text = "쪽", AutoSize = true, Margin = new Padding(3, 6, 0, 0) });
            boxes.Controls.Add(pageBox);
            boxes.Controls.Add(new Label { Text = "찾기", AutoSize = true, Margin = new Padding(8, 6, 0, 0) });
            boxes.Controls.Add(findBox);
            boxes.Controls.Add(findLabel);
            // bar is added before boxes, and docking places later controls first, so boxes takes
            // the right edge and bar fills the rest of the row.
            var top = new Panel { Dock = DockStyle.Top, Height = 28 };
            bar.Dock = DockStyle.Fill;
            top.Controls.Add(bar);
            top.Controls.Add(boxes);

            var edit = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            selectBtn = Btn(edit, "선택", "글자 선택", () => SetTool(Tool.Select));
            hlBtn = Btn(edit, "형광펜", "끌어서 형광펜, 눌러서 고르기", () => SetTool(Tool.Highlight));
            eraserBtn = Btn(edit, "지우개", "누른 곳의 형광펜을 지움", () => SetTool(Tool.Eraser));
            edit.Items.Add(colorBtn);
            colorBtn.DropDownOpening += (s, e) => BuildColors();
            hlDelBtn = Btn(edit, "삭제", "고른 형광펜 삭제 (Delete)", () => view.DeleteSelectedHighlight());
            edit.Items.Add(new ToolStripSeparator());
            Btn(edit, "왼쪽으로 돌리기", "고른 쪽(없으면 현재 쪽)을 왼쪽으로", () => RotatePages(-1));
            Btn(edit, "오른쪽으로 돌리기", "고른 쪽(없으면 현재 쪽)을 오른쪽으로", () => RotatePages(1));
            Btn(edit, "쪽 삭제", "고른 쪽(없으면 현재 쪽) 삭제", DeletePages);
            Btn(edit, "끼워 넣기", "다른 PDF를 현재 쪽 뒤에 넣기", InsertPdf);
            edit.Items.Add(new ToolStripSeparator());
            // One button per linked app. The foreach variable is a new variable on every pass, so
            // each button launches its own app.
            foreach (LinkedApp a in Apps.All) Btn(edit, a.Feature, a.Name, () => RunApp(a));

            var strip = new StatusStrip();
            strip.Items.Add(status);
            thumbs.LargeImageList = thumbImages;

            // 도킹은 나중에 넣은 것부터 자리를 잡으므로 채우는 보기를 맨 먼저 넣는다
            Controls.Add(view);
            Controls.Add(thumbs);
            Controls.Add(edit);
            Controls.Add(top);
            Controls.Add(strip);

            view.PageChanged += UpdatePage;
            // Runs when the page changes as well as when the zoom changes.
            view.PageChanged += UpdateZoom;     // 전체 폭에서는 쪽마다 배율이 다르다
            view.ZoomChanged += UpdateZoom;
            view.Edited += AfterEdit;
            view.FirstShown += OnFirstShown;
            view.HlSelectionChanged += () => hlDelBtn.Enabled = view.HasHlSelection;
            // The item index is the page index, because LoadThumbs adds items in page order
            // starting at 0.
            thumbs.MouseClick += (s, e) => { var it = thumbs.GetItemAt(e.X, e.Y); if (it != null) view.GoToPage(it.Index); };
            // A thumbnail drag carries the selected page indices as int[]. DragOver accepts only
            // that payload, so outside data is never treated as a page move.
            thumbs.ItemDrag += (s, e) => { int[] sel = thumbs.SelectedIndices.Cast<int>().ToArray(); if (sel.Length > 0) thumbs.DoDragDrop(sel, DragDropEffects.Move); };
            thumbs.DragOver += (s, e) => e.Effect = e.Data.GetDataPresent(typeof(int[])) ? DragDropEffects.Move : DragDropEffects.None;
            // The drop point arrives in screen coordinates and is converted to list coordinates
            // before MovePagesTo compares it with item bounds.
            thumbs.DragDrop += (s, e) => { if (e.Data.GetData(typeof(int[])) is int[] sel) MovePagesTo(sel, thumbs.PointToClient(new Point(e.X, e.Y))); };
            foreach (Control c in new Control[] { this, view }) {
                c.DragEnter += (s, e) => e.Effect = DroppedPdf(e.Data) != null ? DragDropEffects.Copy : DragDropEffects.None;
                // BeginInvoke lets the drop event return before OpenFile shows its prompts and
                // progress dialog.
                c.DragDrop += (s, e) => { string f = DroppedPdf(e.Data); if (f != null) BeginInvoke(new Action(() => OpenFile(f))); };
            }

            // Starting state: select tool, first preset colour, and controls set up for having no
            // document.
            SetTool(Tool.Select);
            SetColor(Presets[0]);
            UpdateAll();
            DefaultApp.RefreshIfRegistered();
            // A file given at startup is opened only once the window is shown, so its dialogs have
            // a visible owner.
            if (file != null) Shown += (s, e) => OpenFile(file);
        }

        /// <summary>
        /// Returns the button so that callers which enable or check it later can keep a reference.
        /// </summary>
        static ToolStripButton Btn(ToolStrip bar, string text, string tip, Action click) {
            var b = new ToolStripButton(text) { ToolTipText = tip };
            b.Click += (s, e) => click();
            bar.Items.Add(b);
            return b;
        }

        void Error(string msg) { Ui.Choose(this, msg, null, "확인"); }

        /// <summary>
        /// Failures while writing settings are ignored; the in-memory settings stay as they are.
        /// </summary>
        void SaveSettings() { try { settings.Save(); } catch { } }

        static string DroppedPdf(IDataObject data) {
            // Picks the first dropped path ending in .pdf, ignoring case; null when no file list
            // is present or none match. For example, dropping a.txt and B.PDF yields B.PDF.
            return (data.GetData(DataFormats.FileDrop) as string[])?.FirstOrDefault(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));
        }

        // ===== 열기 =====

        // PDF 하나를 고르게 한다. 취소하면 null.
        string PickPdf(string title) {
            using (var d = new OpenFileDialog { Filter = PdfFilter, Title = title })
                return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
        }

        void OpenDialog() {
            string f = PickPdf("PDF 열기");
            if (f != null) OpenFile(f);
        }

        /// <summary>
        /// Returns true only when a new document has been set.
        /// </summary>
        internal bool OpenFile(string file) {
            // The unsaved-changes prompt comes first, so cancelling it leaves the current document
            // untouched.
            if (!ConfirmSave()) return false;
            // 프로그램이 엔진을 불러오지 않았으면(풀어 놓을 필요가 있었으면) 여기서 불러온다
            try { Native.LoadEngine(); } catch (Exception ex) { Error(ex.Message); return false; }
            // The bytes are read once, so password retries reuse them instead of reading the file
            // again.
            byte[] data = ReadWithProgress(file);
            if (data == null) return false;
            string pw = null;
            // Loops until the document opens, a non-password error occurs, or the password prompt
            // is cancelled. The first pass tries with no password.
            while (true) {
                uint err;
                PdfDoc d = PdfDoc.FromBytes(data, pw, out err);
                if (d != null) { SetDoc(d, file); return true; }
                if (err != Native.FPDF_ERR_PASSWORD) { Error("PDF 파일을 열 수 없습니다 (오류 " + err + ").\n" + file); return false; }
                // The wrong-password line is added only after a password has been tried, because
                // pw is null on the first pass.
                pw = Ui.AskPassword(this, (pw == null ? "" : "암호가 맞지 않습니다.\n") + Path.GetFileName(file) + " 파일은 암호가 걸려 있습니다. 암호를 넣어 주세요.");
                if (pw == null) return false;
            }
        }

        // 작업 스레드에서 읽고, 잠깐 안에 끝나지 않으면 진행 창(취소 단추)을 띄운다. 취소·실패면 null.
        byte[] ReadWithProgress(string file) {
            var cts = new CancellationTokenSource();
            // The read callback writes done and total on the worker while the timer reads them.
            // total starts at 1 and is clamped to at least 1, so the percentage never divides by
            // zero.
            long done = 0, total = 1;
            Task<byte[]> t = Task.Run(() => PdfDoc.ReadFile(file, (n, all) => { done = n; total = Math.Max(1, all); }, cts.Token));
            // Waits up to 200 ms, so a fast read never shows the dialog. Exceptions are ignored
            // here and come back through t.Result.
            try { t.Wait(200); } catch { }
            if (!t.IsCompleted) {
                // With no control box, the dialog can only end through Cancel or when the read
                // finishes.
                using (var dlg = new Form { Text = "여는 중 — " + Path.GetFileName(file), FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false,
                                            StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, ClientSize = new Size(380, 90) })
                using (var tick = new System.Windows.Forms.Timer { Interval = 50 }) {
                    var bar = new ProgressBar { Bounds = new Rectangle(12, 14, 356, 22), Maximum = 1000 };
                    var cancel = new Button { Text = "취소", Bounds = new Rectangle(288, 50, 80, 28) };
                    cancel.Click += (s, e) => cts.Cancel();
                    dlg.Controls.Add(bar);
                    dlg.Controls.Add(cancel);
                    // Every 50 ms the bar maps progress to 0..1000; for example, 3 MB read out of
                    // 12 MB gives 250. The dialog closes itself once the task has finished, failed
                    // or been cancelled.
                    tick.Tick += (s, e) => { bar.Value = (int)Math.Min(1000, done * 1000 / total); if (t.IsCompleted) dlg.Close(); };
                    tick.Start();
                    dlg.ShowDialog(this);
                }
            }
            // t.Result rethrows a worker failure wrapped in AggregateException. A cancellation
            // only sets a status note, while any other failure shows an error.
            try { return t.Result; }
            catch (AggregateException ex) {
                if (ex.InnerException is OperationCanceledException) status.Text = "열기를 취소했습니다.";
                else Error("파일을 읽을 수 없습니다: " + ex.InnerException.Message);
                return null;
            }
        }

        void SetDoc(PdfDoc d, string file) {
            // The view is switched to the new document and renderer before the old document is
            // disposed.
            PdfDoc old = doc;
            renderer?.Dispose();
            doc = d;
            path = Path.GetFullPath(file);   // 상대 경로로 받아도 최근 파일·형제 앱에는 전체 경로를 넘긴다
            renderer = new Renderer(d);
            view.SetDoc(d, renderer);
            old?.Dispose();
            // The full path goes into the recent list, and the list is saved right away.
            settings.AddRecent(path);
            SaveSettings();
            status.Text = path;
            FollowDoc();
            view.Focus();
        }

        void BuildRecent() {
            recentBtn.DropDownItems.Clear();
            string[] paths = settings.Recent.ToArray();
            // An empty list shows a single disabled placeholder item.
            if (paths.Length == 0) { recentBtn.DropDownItems.Add(new ToolStripMenuItem("최근 파일이 없습니다") { Enabled = false }); return; }
            // One bool task per path, matched by index.
            Task<bool>[] states = RecentProbe.Start(paths, 150);
            for (int i = 0; i < paths.Length; i++) {
                string p = paths[i];
                Task<bool> t = states[i];
                var it = new ToolStripMenuItem(RecentText(p, t));
                it.Click += (s, e) => OpenFile(p);
                // 확인이 늦게 끝나면 그때 글을 고친다
                if (!t.IsCompleted) t.ContinueWith(_ => { try { BeginInvoke(new Action(() => it.Text = RecentText(p, t))); } catch { } });
                recentBtn.DropDownItems.Add(it);
            }
        }

        static string RecentText(string p, Task<bool> t) {
            // For example, "x.pdf  (있음)" when the probe returned true, "(없음)" when it returned
            // false, and "(확인중)" while it is still pending.
            return p + "  (" + (t.IsCompleted ? (t.Result ? "있음" : "없음") : "확인중") + ")";
        }

        // ===== 보기·찾기·복사 =====

        void UpdateAll() { UpdateTitle(); UpdatePage(); UpdateZoom(); UpdateUndo(); hlDelBtn.Enabled = view.HasHlSelection; }

        void UpdateTitle() {
            // "* " marks unsaved changes, for example "* a.pdf - " followed by the app name.
            Text = doc == null ? AppInfo.Name : (doc.Dirty ? "* " : "") + Path.GetFileName(path) + " - " + AppInfo.Name;
        }

        /// <summary>
        /// Shows the page number one-based; CurrentPage 0 of 12 pages shows "1 / 12".
        /// </summary>
        void UpdatePage() { pageBox.Text = doc == null ? "" : (view.CurrentPage + 1) + " / " + doc.Count; }

        /// <summary>
        /// A CurrentZoom of 1.25 shows "125%".
        /// </summary>
        void UpdateZoom() { zoomLabel.Text = Math.Round(view.CurrentZoom * 100) + "%"; }

        /// <summary>
        /// Save is enabled whenever a document is open, even one without changes. Undo is enabled
        /// only when the document can undo.
        /// </summary>
        void UpdateUndo() { undoBtn.Enabled = doc != null && doc.CanUndo; saveBtn.Enabled = doc != null; }

        void OnFirstShown(double sec) {
            // sec is the time reported for the first page; the second figure counts from program
            // start.
            status.Text = "첫 쪽 " + sec.ToString("0.000") + "초, 시작부터 " + (DateTime.Now - AppInfo.StartTime).TotalSeconds.ToString("0.00") + "초";
            if (demo != null && !demoDone) { demoDone = true; RunDemo(); }
        }

        void GoToTypedPage() {
            int n;
            // Only the part before any '/' is parsed, so "7" and "7 / 12" both go to index 6. Text
            // that cannot be parsed just restores the box.
            if (int.TryParse(pageBox.Text.Split('/')[0].Trim(), out n)) view.GoToPage(n - 1);
            UpdatePage();
            view.Focus();
        }

        internal void Find(int dir) {
            if (doc == null || findBox.Text.Length == 0) return;
            // Hits are recomputed only when the text differs from the last search. Otherwise F3,
            // Shift+F3 and Enter just step through the existing hits in direction dir.
            if (findBox.Text != lastFind) { lastFind = findBox.Text; view.SetHits(doc.FindAll(lastFind)); }
            view.NextHit(dir);
            // Shows the hit position one-based, for example "3 / 10".
            findLabel.Text = view.HitCount == 0 ? "찾지 못했습니다" : (view.HitIndex + 1) + " / " + view.HitCount;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Inside the page and find boxes, Ctrl+Z, Ctrl+C and Ctrl+A are passed through to the
            // box.
            bool inBox = findBox.Focused || pageBox.Focused;
            switch (keyData) {
                case Keys.Control | Keys.O: OpenDialog(); return true;
                case Keys.Control | Keys.S: Save(); return true;
                case Keys.Control | Keys.Shift | Keys.S: SaveAs(); return true;
                // Plus arrives as the numpad key, as the main-row key, or with Shift depending on
                // the keyboard, so all three zoom in.
                case Keys.Control | Keys.Add: case Keys.Control | Keys.Oemplus: case Keys.Control | Keys.Shift | Keys.Oemplus: view.ZoomStep(1); return true;
                case Keys.Control | Keys.Subtract: case Keys.Control | Keys.OemMinus: view.ZoomStep(-1); return true;
                case Keys.F3: Find(1); return true;
                case Keys.Shift | Keys.F3: Find(-1); return true;
                // Enter acts only in the two boxes; anywhere else it goes on to normal processing.
                case Keys.Enter:
                    if (findBox.Focused) { Find(1); return true; }
                    if (pageBox.Focused) { GoToTypedPage(); return true; }
                    break;
                // 입력 칸 안에서는 칸 자신의 되돌리기·복사·전체 선택
                case Keys.Control | Keys.Z: if (inBox) break; Undo(); return true;
                case Keys.Control | Keys.C: if (inBox) break; CopySelection(); return true;
                case Keys.Control | Keys.A: if (inBox) break; view.SelectAllOnPage(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void CopySelection() {
            string t = view.SelectedText;
            // An empty selection copies nothing, so the clipboard keeps what it held before.
            if (t.Length > 0) Clipboard.SetText(t);
        }

        // ===== 형광펜 =====

        void SetTool(Tool t) {
            // Leaving the highlight tool drops the highlight selection.
            if (view.Tool == Tool.Highlight && t != Tool.Highlight) view.ClearHlSelection();
            view.Tool = t;
            selectBtn.Checked = t == Tool.Select;
            hlBtn.Checked = t == Tool.Highlight;
            eraserBtn.Checked = t == Tool.Eraser;
        }

        /// <summary>
        /// A 16x16 square with a gray outline. The outline ends at 15 because DrawRectangle covers
        /// width + 1 pixels. The caller owns the bitmap.
        /// </summary>
        static Bitmap Swatch(Color c) {
            var b = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(b)) {
                using (var br = new SolidBrush(c)) g.FillRectangle(br, 0, 0, 16, 16);
                g.DrawRectangle(Pens.Gray, 0, 0, 15, 15);
            }
            return b;
        }

        void SetColor(Color c) {
            view.HighlightColor = c;
            // The previous swatch is disposed before it is replaced.
            colorBtn.Image?.Dispose();
            colorBtn.Image = Swatch(c);
        }

        // 정해 둔 색, 사용자가 고른 색(최근 것부터 네 개), 다른 색…
        void BuildColors() {
            colorBtn.DropDownItems.Clear();
            // Presets keep their names. Custom colours are labelled as hex RGB with alpha masked
            // off; for example, ARGB FF1478DC becomes "#1478DC".
            var colors = Presets.Select((c, i) => new { c, name = PresetNames[i] })
                .Concat(settings.HlCustom.Select(v => new { c = Color.FromArgb(v), name = "#" + (v & 0xFFFFFF).ToString("X6") }));
            foreach (var x in colors) {
                Color c = x.c;
                // Colours are compared by ARGB because Color equality also compares names.
                var it = new ToolStripMenuItem(x.name, Swatch(c), (s, e) => SetColor(c)) { Checked = c.ToArgb() == view.HighlightColor.ToArgb() };
                colorBtn.DropDownItems.Add(it);
            }
            colorBtn.DropDownItems.Add(new ToolStripSeparator());
            colorBtn.DropDownItems.Add("다른 색…", null, (s, e) => PickColor());
        }

        void PickColor() {
            using (var d = new ColorDialog { Color = view.HighlightColor, FullOpen = true }) {
                // Only OK applies a colour; cancelling keeps the current one.
                if (d.ShowDialog(this) != DialogResult.OK) return;
                UseCustomColor(d.Color);
            }
        }

        internal void UseCustomColor(Color c) {
            // The colour is added to the custom list first, then HlCustom[0] is applied as the
            // active colour.
            settings.AddHlCustom(c.ToArgb());
            SaveSettings();
            SetColor(Color.FromArgb(settings.HlCustom[0]));
        }

        // ===== 쪽 =====

        // 섬네일: 앞 400쪽을 104픽셀 칸에 맞춰 작업 스레드에서 그린다
        void LoadThumbs() {
            // Taking a new version makes any running thumbnail loop stop.
            int ver = ++thumbVer;
            // d is captured, so the worker keeps drawing the document it started with.
            PdfDoc d = doc;
            int n = d == null ? 0 : Math.Min(d.Count, 400);
            thumbs.BeginUpdate();
            thumbs.Items.Clear();
            thumbImages.Images.Clear();
            // Blank 104x104 placeholders let the list show every item at once; item i uses image
            // i.
            for (int i = 0; i < n; i++) {
                thumbImages.Images.Add(new Bitmap(104, 104));
                thumbs.Items.Add(new ListViewItem((i + 1).ToString(), i));
            }
            thumbs.EndUpdate();
            if (n == 0) return;
            Task.Run(() => {
                for (int i = 0; i < n && ver == thumbVer; i++) {
                    Bitmap b = Thumb(d, i);
                    // A failed render ends the loop, leaving later thumbnails blank.
                    if (b == null) return;
                    int k = i;
                    // The image is replaced on the UI thread only if the version is still current.
                    // BeginInvoke throws once the window handle is gone, which ends the loop.
                    try { BeginInvoke(new Action(() => { if (ver == thumbVer) { thumbImages.Images[k] = b; thumbs.Invalidate(); } })); }
                    catch { return; }
                }
            });
        }

        static Bitmap Thumb(PdfDoc d, int i) {
            // The page is fitted into 104x104. A 612x792 page gives scale min(0.170, 0.131) =
            // 0.131, about 80x104, centred at x = (104 - 80) / 2 = 12.
            float scale = Math.Min(104f / d.Sizes[i].Width, 104f / d.Sizes[i].Height);
            using (Bitmap page = d.Render(i, scale, Rectangle.Empty)) {
                if (page == null) return null;
                var b = new Bitmap(104, 104);
                using (Graphics g = Graphics.FromImage(b)) {
                    int x = (104 - page.Width) / 2, y = (104 - page.Height) / 2;
                    g.DrawImage(page, x, y, page.Width, page.Height);
                    g.DrawRectangle(Pens.Silver, x, y, page.Width - 1, page.Height - 1);
                }
                return b;
            }
        }

        List<int> SelectedPages() {
            List<int> s = thumbs.SelectedIndices.Cast<int>().ToList();
            // With no thumbnails selected, commands act on the current page.
            return s.Count > 0 ? s : new List<int> { view.CurrentPage };
        }

        void RotatePages(int quarter) {
            // quarter is -1 for left and +1 for right. AfterEdit runs only when Rotate reports a
            // change.
            if (doc != null && doc.Rotate(SelectedPages(), quarter)) AfterEdit();
        }

        void DeletePages() {
            if (doc == null) return;
            List<int> ps = SelectedPages();
            // Deletion is refused when it would remove every page.
            if (ps.Count >= doc.Count) { Error("모든 쪽을 지울 수는 없습니다. 한 쪽 이상은 남아야 합니다."); return; }
            if (doc.DeletePages(ps)) AfterEdit();
        }

        // 끌어 놓은 곳보다 위에 있는 섬네일 수가 곧 새 자리다
        internal void MovePagesTo(int[] pages, Point at) {
            if (doc == null) return;
            // Only Y is compared. A drop below the centre of item 0 but above the centre of item 1
            // gives before = 1.
            int before = thumbs.Items.Cast<ListViewItem>().Count(it => it.Bounds.Top + it.Bounds.Height / 2 < at.Y);
            if (doc.MovePages(pages, before)) AfterEdit();
        }

        void InsertPdf() {
            if (doc == null) return;
            string f = PickPdf("끼워 넣을 PDF");
            if (f != null) InsertFile(f);
        }

        internal void InsertFile(string file) {
            string err;
            // Inserts after the current page. An error text is shown when InsertPdf returns a
            // negative value, and AfterEdit runs in both cases.
            if (doc.InsertPdf(file, view.CurrentPage + 1, out err) < 0) Error(err);
            AfterEdit();
        }

        // 편집 뒤: 보기·섬네일·제목·되돌리기 단추가 문서를 따른다
        void AfterEdit() {
            view.DocChanged();
            FollowDoc();
        }

        // 새 문서나 바뀐 문서: 찾기 결과를 비우고 섬네일·제목·단추를 다시 맞춘다
        void FollowDoc() {
            lastFind = null;
            findLabel.Text = "";
            LoadThumbs();
            UpdateAll();
        }

        // ===== 되돌리기·저장 =====

        void Undo() {
            // Only an undo that took effect refreshes the view.
            if (doc != null && doc.Undo()) AfterEdit();
        }

        internal bool Save() {
            if (doc == null) return false;
            // A document without a path goes through Save As.
            return path == null ? SaveAs() : SaveTo(path);
        }

        bool SaveAs() {
            if (doc == null) return false;
            // The dialog suggests the current file name. Returns false when cancelled or when the
            // write fails.
            using (var d = new SaveFileDialog { Filter = PdfFilter, DefaultExt = "pdf", FileName = Path.GetFileName(path) })
                return d.ShowDialog(this) == DialogResult.OK && SaveTo(d.FileName);
        }

        internal bool SaveTo(string file) {
            // Locked is set for the write and always cleared by finally. A failed write leaves
            // path and the unsaved state as they were.
            doc.Locked = true;
            try { doc.SaveTo(file); }
            catch (Exception ex) { Error("저장하지 못했습니다: " + ex.Message); return false; }
            finally { doc.Locked = false; }
            // 새 경로에 저장했으면 이제 그 파일을 들고, 최근 파일에 넣는다
            if (file != path) { path = file; settings.AddRecent(file); SaveSettings(); }
            status.Text = "저장했습니다: " + file;
            // Refreshes the title so the "* " marker follows the saved state.
            UpdateTitle();
            return true;
        }

        // 저장하지 않은 변경이 있으면 묻는다. 계속해도 되면 true.
        internal bool ConfirmSave() {
            if (doc == null || !doc.Dirty) return true;
            int c = Ui.Choose(this, Path.GetFileName(path) + "에 저장하지 않은 변경 내용이 있습니다. 저장할까요?", null, "저장", "저장 안 함", "취소");
            // Index 0 continues only if the save succeeds, 1 continues without saving, and Cancel
            // (2) or closing the dialog (-1) stops.
            return c == 0 ? Save() : c == 1;
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Closing is cancelled when the prompt is cancelled or the save fails.
            if (!ConfirmSave()) e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // Incrementing the version stops thumbnail work before the window's resources go away.
            thumbVer++;
            renderer?.Dispose();
            base.OnFormClosed(e);
        }

        // ===== 형제 앱·기본 앱·정보·데모 =====

        internal void RunApp(LinkedApp a) {
            // The unsaved-changes prompt comes before the sibling app is found or launched.
            if (!ConfirmSave()) return;
            FoundApp f = Apps.Find(a);
            if (f == null) {
                if (Ui.Choose(this, a.Name + " 앱이 없어 " + a.Feature + " 기능을 쓸 수 없습니다.\n안내 페이지를 열까요?", null, "안내 페이지 열기", "닫기") == 0)
                    OpenUrl(a.GuideUrl);
                return;
            }
            // 연 파일이 없으면 인자 없이 띄운다
            try { Apps.Launch(f, a, path, path == null ? "" : null); status.Text = a.Name + " 앱을 띄웠습니다."; }
            catch (Exception ex) { Error(a.Name + " 앱을 띄우지 못했습니다: " + ex.Message); }
        }

        void OpenUrl(string url) {
            // Shell execute opens the address with the system's default handler.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Error("페이지를 열지 못했습니다: " + url + "\n" + ex.Message); }
        }

        void MakeDefault() {
            try { DefaultApp.Register(); DefaultApp.OpenSettings(); }
            catch (Exception ex) { Error("기본 PDF 앱으로 등록하지 못했습니다: " + ex.Message); }
        }

        void About() {
            using (var f = new Form { Text = AppInfo.Name + " 정보", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                                      MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(380, 170) })
            using (Image logo = AppInfo.Logo) {
                // logo is disposed when the dialog closes, because it sits in the using block.
                f.Controls.Add(new PictureBox { Image = logo, Bounds = new Rectangle(16, 16, 64, 64), SizeMode = PictureBoxSizeMode.Zoom });
                f.Controls.Add(new Label { Text = AppInfo.Name, Font = new Font(Font, FontStyle.Bold), ForeColor = AppInfo.Navy, Bounds = new Rectangle(96, 18, 270, 22) });
                f.Controls.Add(new Label { Text = AppInfo.VersionText + " " + AppInfo.KindText, ForeColor = AppInfo.Dim, Bounds = new Rectangle(96, 44, 270, 20) });
                var home = new LinkLabel { Text = "홈페이지", Bounds = new Rectangle(96, 72, 120, 20) };
                home.LinkClicked += (s, e) => OpenUrl(AppInfo.PageUrl);
                var qna = new LinkLabel { Text = "묻고 답하기", Bounds = new Rectangle(220, 72, 140, 20) };
                qna.LinkClicked += (s, e) => OpenUrl(AppInfo.QnaUrl);
                var ok = new Button { Text = "확인", Bounds = new Rectangle(284, 126, 80, 28), DialogResult = DialogResult.OK };
                f.Controls.AddRange(new Control[] { home, qna, ok });
                f.AcceptButton = ok;
                f.ShowDialog(this);
            }
        }

        // --demo=P,X,Y,H,DX,DY[,1]: 첫 쪽이 보이면 그 점의 형광펜을 손잡이 H로 (DX, DY)만큼 끈다. 읽을 수 없으면 하지 않는다.
        void RunDemo() {
            string[] p = demo.Split(',');
            // Needs six or seven fields; anything else does nothing.
            if (p.Length < 6 || p.Length > 7) return;
            var v = new float[p.Length];
            for (int i = 0; i < p.Length; i++)
                if (!float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return;
            // For "0,100,200,2,30,-10": page 0, point (100, 200), handle 2, dragged by (30, -10).
            // The seventh flag is true only when it is exactly "1".
            RectangleF r = view.DemoHl((int)v[0], new PointF(v[1], v[2]), (int)v[3], v[4], v[5], p.Length == 7 && p[6] == "1");
            var inv = CultureInfo.InvariantCulture;
            // Reports the resulting rectangle with at most one decimal place.
            status.Text = "데모: " + r.X.ToString("0.#", inv) + ", " + r.Y.ToString("0.#", inv) + ", " + r.Width.ToString("0.#", inv) + " x " + r.Height.ToString("0.#", inv);
        }
    }
}
