/*
 * Starts either a windowless self-test or the viewer window. On the interactive path, the native
 * engine is loaded up front unless extraction is still pending. Each extra file argument is
 * launched as a separate process of the same executable, and the main form gets the first file
 * plus an optional demo value. Test mode opens each listed PDF and times opening, first-page
 * rendering, thumbnail renders, search and text extraction, then runs the requested scenarios in a
 * fixed order. Each scenario appends tab-separated lines to one shared StringBuilder and returns 0
 * or 1, and the sum becomes the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PdfViewer {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            // "--test" must be the very first argument. Everything after it is passed on, so test
            // mode never enables visual styles or starts a message loop.
            if (args.Length >= 1 && args[0] == "--test") return TestMode(args.Skip(1).ToArray());

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // A load failure shows its message and returns 1 before any window exists. When
            // NeedsExtract reports true, no load is attempted here.
            if (!Native.NeedsExtract()) {
                try { Native.LoadEngine(); }
                catch (Exception ex) {
                    MessageBox.Show(ex.Message, "ZaltaBex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }

            // Any argument starting with "--" counts as an option, never as a file. Files keep
            // their command-line order, and only the first one is opened in this window.
            var files = args.Where(a => !a.StartsWith("--")).ToList();
            // "--demo=" is 7 characters long, so Substring(7) is the value. If the option appears
            // several times, only the first counts; without it, demo is null.
            string demo = args.Where(a => a.StartsWith("--demo=")).Select(a => a.Substring(7)).FirstOrDefault();
            foreach (string extra in files.Skip(1)) {     // 나머지는 자기 창으로
                // The path is wrapped in quotes so a path with spaces reaches the child as one
                // argument. Launch failures are swallowed so the remaining files and this window
                // still open.
                try { Process.Start(new ProcessStartInfo(AppInfo.ExePath, "\"" + extra + "\"") { UseShellExecute = false }); }
                catch { }
            }
            // FirstOrDefault gives null when no file was named, and the form is then started
            // without a document.
            Application.Run(new MainForm(Settings.Load(), files.FirstOrDefault(), demo));
            return 0;
        }

        /// <summary>
        /// Rounds to three decimals in invariant culture, so 1.23456 seconds logs as "1.235" with a
        /// dot whatever the user's locale.
        /// </summary>
        static string F(double v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }

        // --test [log=file] [find=word] [insert=words.pdf] [edit=out.pdf] [hlcolors] <pdf>...
        // 실제 창을 띄우지 않는 비대화형 시험: 페이지별 렌더, 검색, 삽입·이동·삭제·저장을 순서대로 수행해 결과를 기록
        static int TestMode(string[] args) {
            // A null option means its scenario was not requested.
            string log = null, find = null, insert = null, edit = null, overwrite = null, lockedSave = null, readOnly = null, lightUndo = null, recent = null, readCancel = null, apps = null;
            bool register = false, hlColors = false;
            var files = new List<string>();
            foreach (var a in args) {
                int q = a.IndexOf('=');
                // The split is at the first '=', so "find=a=b" gives key "find" and value "a=b".
                // Keys are compared in lower case. An argument without '=', or starting with '=',
                // keeps an empty key and its whole text. An unrecognized key=value adds only the
                // part after '=' as a file.
                string k = q > 0 ? a.Substring(0, q).ToLowerInvariant() : "", v = q > 0 ? a.Substring(q + 1) : a;
                if (k == "log") log = v;
                else if (k == "find") find = v;
                else if (k == "insert") insert = v;
                else if (k == "edit") edit = v;
                else if (k == "overwrite") overwrite = v;
                else if (k == "lockedsave") lockedSave = v;
                else if (k == "readonly") readOnly = v;
                else if (k == "lightundo") lightUndo = v;
                else if (k == "recent") recent = v;
                else if (k == "readcancel") readCancel = v;
                else if (k == "apps") apps = v;
                else if (k == "" && v == "register") register = true;
                else if (k == "" && v == "hlcolors") hlColors = true;
                else files.Add(v);
            }
            var sb = new StringBuilder();
            int bad = 0;
            try {
                // In test mode the engine is always loaded. A failure falls to the outer catch,
                // which logs ERROR and counts one failure.
                Native.LoadEngine();
                sb.AppendLine("ZaltaBex " + AppInfo.VersionText + " " + AppInfo.KindText + " test engine=" + Native.EngineVersion + " engine_sec=" + F(Native.ExtractSec) + " path=" + Native.EnginePath);
                foreach (var path in files) {
                    var sw = DateTime.Now;
                    PdfDoc d;
                    // A null password is passed. A file that fails to open is logged as FAIL, with
                    // a PASSWORD tag when the engine reports that error, and it does not increase
                    // the failure count.
                    try { uint err; d = PdfDoc.Open(path, null, out err); if (d == null) { sb.AppendLine("FAIL\t" + path + "\terr=" + err + (err == Native.FPDF_ERR_PASSWORD ? " PASSWORD" : "")); continue; } }
                    catch (Exception ex) { sb.AppendLine("FAIL\t" + path + "\texc=" + ex.Message); continue; }
                    using (d) {
                        double open = (DateTime.Now - sw).TotalSeconds;
                        sw = DateTime.Now;
                        // 96/72 maps PDF points to 96-dpi pixels, so a 612-point-wide page renders
                        // about 816 pixels wide. The bitmap is disposed at once because only the
                        // time matters.
                        float zoom = 96f / 72f;
                        using (d.Render(0, zoom, Rectangle.Empty, false)) { }   // 첫 화면
                        double first = (DateTime.Now - sw).TotalSeconds;
                        bool ink;
                        // A half-scale render of page 0 is checked for any non-white pixel, to
                        // tell blank output from real content.
                        using (var bmp = d.Render(0, 0.5f, Rectangle.Empty, false)) ink = HasInk(bmp);
                        // 섬네일용 축소 렌더 (최대 400페이지)
                        sw = DateTime.Now;
                        // The scale is the smaller of the two ratios, so the longer side fits 104
                        // pixels. A 612x792 page gives min(0.170, 0.131) = 0.131, about 80x104. At
                        // most 400 pages are timed.
                        int n = Math.Min(d.Count, 400);
                        for (int i = 0; i < n; i++) using (d.Render(i, Math.Min(104f / d.Sizes[i].Width, 104f / d.Sizes[i].Height), Rectangle.Empty, false)) { }
                        double thumbs = (DateTime.Now - sw).TotalSeconds;
                        string found = "";
                        if (find != null) {
                            sw = DateTime.Now;
                            var hits = d.FindAll(find);
                            found = "\tfind=" + find + ":" + hits.Count + ":" + F((DateTime.Now - sw).TotalSeconds);
                        }
                        // Takes at most 30 characters of page 0. CR, LF and tab become spaces so
                        // the record stays on one line and its tab-separated fields do not shift.
                        string txt = d.GetText(0, 0, Math.Min(30, d.CharCount(0))).Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
                        sb.AppendLine("OK\t" + Path.GetFileName(path) + "\tpages=" + d.Count + "\tbytes=" + d.FileBytes + "\topen=" + F(open) + "\tfirst=" + F(first)
                            + "\tthumbs" + n + "=" + F(thumbs) + "\tink=" + (ink ? 1 : 0) + found
                            + "\tsize0=" + d.Sizes[0].Width.ToString("0") + "x" + d.Sizes[0].Height.ToString("0") + "\ttext0=" + txt);
                    }
                }
                // The edit scenario uses only the first file, and only if at least one was given.
                // The scenarios run after all per-file records, in this order.
                if (edit != null && files.Count > 0) bad += EditTest(sb, files[0], insert, edit);
                if (overwrite != null) bad += OverwriteTest(sb, overwrite);
                if (lockedSave != null) bad += LockedSaveTest(sb, lockedSave);
                if (readOnly != null) bad += ReadOnlyTest(sb, readOnly);
                if (register) bad += RegisterTest(sb);
                if (lightUndo != null) bad += LightUndoTest(sb, lightUndo);
                if (recent != null) bad += RecentTest(sb, recent);
                if (readCancel != null) bad += ReadCancelTest(sb, readCancel);
                if (apps != null) bad += AppsTest(sb, apps, files.FirstOrDefault());
                if (hlColors) bad += HlColorsTest(sb);
            } catch (Exception ex) { sb.AppendLine("ERROR\t" + ex); bad++; }
            // The log is written as UTF-8 without a byte-order mark.
            if (log != null) File.WriteAllText(log, sb.ToString(), new UTF8Encoding(false));
            else Console.Write(sb.ToString());
            // The exit code counts failed scenarios, plus one for an uncaught error. Files that
            // failed to open are not included.
            return bad;
        }

        /// <summary>
        /// Samples every second pixel in each direction, a quarter of the image. A pixel counts as
        /// ink when any channel is below 200, so the yellow (255,236,61) counts through its blue
        /// channel. An all-white bitmap returns false.
        /// </summary>
        static bool HasInk(Bitmap b) {
            for (int y = 0; y < b.Height; y += 2)
                for (int x = 0; x < b.Width; x += 2) {
                    var c = b.GetPixel(x, y);
                    if (c.R < 200 || c.G < 200 || c.B < 200) return true;
                }
            return false;
        }

        // 삽입 → 회전 → 이동 → 삭제/되돌리기 → 저장 → 다시 열어 확인
        static int EditTest(StringBuilder sb, string src, string insert, string outPath) {
            int bad = 0;
            // The open result is used without a null check.
            var d = PdfDoc.Open(src, null, out _);
            int n0 = d.Count;
            string err;
            int added = 0;
            var sw = DateTime.Now;
            // Inserts the other PDF after the first page. The error text is not logged, but the
            // inserted count is.
            if (insert != null) added = d.InsertPdf(insert, 1, out err);
            int n1 = d.Count;
            // 회전
            var size0 = d.Sizes[0];
            // Rotates page 0 by one step. The sizes before and after are logged for comparison,
            // and the reopen check later expects rotation 1 on page 0.
            d.Rotate(new[] { 0 }, 1);
            var size1 = d.Sizes[0];
            int rot0 = d.RotationOf(0);
            // 이동: 마지막 페이지를 맨 앞으로 → 마지막 페이지 문자열이 1페이지에 등장
            string first = d.GetText(0, 0, Math.Min(20, d.CharCount(0)));
            string last = d.GetText(d.Count - 1, 0, Math.Min(20, d.CharCount(d.Count - 1)));
            d.MovePages(new[] { d.Count - 1 }, 0);
            bool moved = d.GetText(0, 0, Math.Min(20, d.CharCount(0))) == last;
            // Moving page 0 to index Count puts it back at the end, so the original first page
            // must lead again.
            d.MovePages(new[] { 0 }, d.Count);   // 되돌림
            bool back = d.GetText(0, 0, Math.Min(20, d.CharCount(0))) == first;
            // 형광펜
            d.AddHighlight(0, new RectangleF(40, 40, 200, 20), Color.FromArgb(0xFF, 0xEC, 0x3D));
            d.AddHighlight(0, new RectangleF(40, 90, 120, 20), Color.FromArgb(0xFF, 0x8C, 0xBE));
            int hl = d.HighlightCount(0);
            bool hlDel = d.RemoveHighlightAt(0, new PointF(100, 100));
            int hl2 = d.HighlightCount(0);
            // 형광펜 크기 바꾸기·이동, 이동은 한 번의 되돌리기로 돌아온다
            RectangleF hrR;
            // Point (100,50) hits the remaining yellow highlight. Its index is used to resize it
            // to 300x40.
            int hrI = d.HighlightAt(0, new PointF(100, 50), out hrR);
            int hrM = hrI >= 0 ? d.MoveHighlight(0, hrI, new RectangleF(40, 40, 300, 40)) : -1;
            // Point (320,75) lies only in the enlarged rectangle (x 40–340, y 40–80), since the
            // old one ended at x 240, y 60. A count of 1 shows the resize replaced the highlight
            // rather than adding one.
            int hlG = d.HighlightAt(0, new PointF(320, 75), out var hrT);
            bool hrResize = hrM >= 0 && hlG >= 0 && Math.Abs(hrT.Width - 300f) < 2 && Math.Abs(hrT.Height - 40f) < 2 && d.HighlightCount(0) == 1;
            // After the move to (60,140), point (200,160) must hit it and point (200,60), inside
            // the old place, must not.
            bool hrMove = (hlG >= 0 ? d.MoveHighlight(0, hlG, new RectangleF(60, 140, 300, 40)) : -1) >= 0
                && d.HighlightAt(0, new PointF(200, 160), out _) >= 0 && d.HighlightAt(0, new PointF(200, 60), out _) < 0 && d.HighlightCount(0) == 1;
            // A single Undo must bring back the enlarged rectangle from before the move, not the
            // original small one.
            d.Undo();
            bool hrUndo = d.HighlightAt(0, new PointF(320, 75), out _) >= 0 && d.HighlightAt(0, new PointF(200, 160), out _) < 0;
            // 크기를 바꿔도 색은 그대로이고, 지우면 하나만 남는다
            d.AddHighlight(0, new RectangleF(40, 220, 100, 20), Color.FromArgb(255, 140, 190));
            int hrC0 = d.HighlightAt(0, new PointF(60, 230), out _);
            int hrCm = hrC0 >= 0 ? d.MoveHighlight(0, hrC0, new RectangleF(40, 220, 200, 30)) : -1;
            var hrCol = hrCm >= 0 ? d.HighlightColorOf(0, hrCm) : Color.Empty;
            bool hrColOk = Math.Abs(hrCol.R - 0xFF) <= 2 && Math.Abs(hrCol.G - 0x8C) <= 2 && Math.Abs(hrCol.B - 0xBE) <= 2;
            // Removing it must leave only the enlarged yellow highlight.
            bool hrRem = hrCm >= 0 && d.RemoveHighlight(0, hrCm) && d.HighlightCount(0) == 1;
            // Delete, Undo, then delete again, so the saved file has one page fewer than before
            // this step.
            int bp = d.Count;
            d.DeletePages(new[] { 1 });
            int cut = d.Count;
            d.Undo();
            int back2 = d.Count;
            d.DeletePages(new[] { 1 });
            double edit = (DateTime.Now - sw).TotalSeconds;
            sw = DateTime.Now;
            d.SaveTo(outPath);
            double save = (DateTime.Now - sw).TotalSeconds;
            int nFinal = d.Count;
            // The document is closed before the output file is reopened.
            d.Dispose();
            var chk = PdfDoc.Open(outPath, null, out _);
            string reopen;
            if (chk == null) { reopen = "reopen=FAIL"; bad++; }
            else using (chk) {
                int r = chk.RotationOf(0), h = chk.HighlightCount(0);
                bool ink;
                using (var bmp = chk.Render(0, 0.5f, Rectangle.Empty, false)) ink = HasInk(bmp);
                reopen = "reopen_pages=" + chk.Count + "\treopen_rot0=" + r + "\treopen_hl0=" + h + "\treopen_ink=" + (ink ? 1 : 0);
                // One failure is counted if the page count differs from nFinal, page 0 is not at
                // rotation 1, or page 0 does not hold exactly one highlight. Ink is logged only.
                if (chk.Count != nFinal || r != 1 || h != 1) bad++;
            }
            sb.AppendLine("EDIT\tsrc_pages=" + n0 + "\tinserted=" + added + "\tafter_insert=" + n1
                + "\tsize_before=" + size0.Width.ToString("0") + "x" + size0.Height.ToString("0")
                + "\tsize_after_rot=" + size1.Width.ToString("0") + "x" + size1.Height.ToString("0")
                + "\trot0=" + rot0
                + "\tmove_ok=" + (moved && back ? 1 : 0) + "\thl_added=" + hl + "\terased=" + (hlDel ? 1 : 0) + "\thl_left=" + hl2
                + "\thl_resize=" + (hrResize ? 1 : 0) + "\thl_move=" + (hrMove ? 1 : 0) + "\thl_undo=" + (hrUndo ? 1 : 0)
                + "\thl_color=" + (hrColOk ? 1 : 0) + "\thl_del=" + (hrRem ? 1 : 0) + "\thl_rgb=" + hrCol.R + "," + hrCol.G + "," + hrCol.B
                + "\tdel=" + bp + "->" + cut + "\tundo=" + back2 + "\texpected=" + nFinal
                + "\tedit_sec=" + F(edit) + "\tsave_sec=" + F(save) + "\t" + reopen);
            return bad;
        }

        /// <summary>
        /// Removes the last page and saves straight over the given file, which changes the file.
        /// The file is reopened to expect one page fewer, and a failed reopen counts as -1.
        /// </summary>
        static int OverwriteTest(StringBuilder sb, string file) {
            var d = PdfDoc.Open(file, null, out _);
            int before = d.Count;
            d.DeletePages(new[] { before - 1 });
            d.SaveTo(file);                    // 원래 파일에 그대로 저장
            d.Dispose();
            var chk = PdfDoc.Open(file, null, out _);
            int after = chk?.Count ?? -1;
            chk?.Dispose();
            sb.AppendLine("OVERWRITE\tbefore=" + before + "\tafter=" + after + "\tok=" + (after == before - 1 ? 1 : 0));
            return after == before - 1 ? 0 : 1;
        }

        // 다른 곳에서 읽기로 열어 둔 채로도 같은 파일에 저장되어야 한다
        static int LockedSaveTest(StringBuilder sb, string file) {
            var d = PdfDoc.Open(file, null, out _);
            int before = d.Count;
            d.DeletePages(new[] { before - 1 });
            string err = ""; bool saved = false, direct = false;
            // A second handle keeps the file open for reading, sharing read and write, for the
            // whole save. LastSaveDirect is logged but does not decide the result.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                try { d.SaveTo(file); saved = true; direct = d.LastSaveDirect; }
                catch (Exception ex) { err = ex.GetType().Name + ": " + ex.Message; }
            }
            d.Dispose();
            var chk = PdfDoc.Open(file, null, out _);
            int after = chk?.Count ?? -1;
            chk?.Dispose();
            bool ok = saved && after == before - 1;
            sb.AppendLine("LOCKEDSAVE\tbefore=" + before + "\tafter=" + after + "\tsaved=" + (saved ? 1 : 0) + "\tdirect=" + (direct ? 1 : 0) + "\tok=" + (ok ? 1 : 0) + "\terr=" + err);
            return ok ? 0 : 1;
        }

        // 읽기 전용 파일에는 저장이 막히고, 읽기 전용을 풀면 저장된다
        static int ReadOnlyTest(StringBuilder sb, string file) {
            // With the read-only attribute set, the first save must throw. After the attribute is
            // cleared, the same unsaved document must save and lose its last page.
            File.SetAttributes(file, File.GetAttributes(file) | FileAttributes.ReadOnly);
            try {
                var d = PdfDoc.Open(file, null, out _);
                int before = d.Count;
                d.DeletePages(new[] { before - 1 });
                bool blocked = false; string err = "";
                try { d.SaveTo(file); } catch (Exception ex) { blocked = true; err = ex.GetType().Name; }   // 막혀야 한다
                File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                bool saved2 = false;
                try { d.SaveTo(file); saved2 = true; } catch (Exception ex) { err += " / " + ex.Message; }  // 풀었으면 저장된다
                d.Dispose();
                var chk = PdfDoc.Open(file, null, out _);
                int after = chk?.Count ?? -1;
                chk?.Dispose();
                bool ok = blocked && saved2 && after == before - 1;
                sb.AppendLine("READONLY\tblocked=" + (blocked ? 1 : 0) + "\tsaved_after_clear=" + (saved2 ? 1 : 0)
                    + "\tbefore=" + before + "\tafter=" + after + "\tok=" + (ok ? 1 : 0) + "\terr=" + err);
                return ok ? 0 : 1;
            } finally { File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly); }   // 열지 못하거나 중간에 실패해도 읽기 전용을 푼다
        }

        // 가벼운 실행 취소: 형광펜 편집은 작은 기록만 남기고, 페이지 삭제는 스냅숏으로 되돌린다
        static int LightUndoTest(StringBuilder sb, string file) {
            // LightUndoOver is static and shared, so it is set to 0 only for this scenario and
            // restored in the finally block.
            long saved = PdfDoc.LightUndoOver;
            PdfDoc.LightUndoOver = 0;   // 안에서 켜고, 끝나면 저장해 둔 값으로 되돌린다
            try {
                var d = PdfDoc.Open(file, null, out _);
                using (d) {
                    var hlPink = Color.FromArgb(255, 140, 190);
                    int baseHl = d.HighlightCount(0);
                    var t0 = DateTime.Now;
                    d.AddHighlight(0, new RectangleF(40, 40, 200, 20), Color.FromArgb(0xFF, 0xEC, 0x3D));
                    d.AddHighlight(0, new RectangleF(40, 90, 120, 20), hlPink);
                    // Pink (40,90,120,20) is hit at (60,100) and widened to 240x40, covering x
                    // 40–280, y 90–130. Yellow is then erased at (100,50). Point (250,120) now
                    // lies only in the widened pink, so erasing there brings the count back to
                    // baseHl.
                    int m1 = d.HighlightAt(0, new PointF(60, 100), out _);
                    int m1n = m1 >= 0 ? d.MoveHighlight(0, m1, new RectangleF(40, 90, 240, 40)) : -1;
                    int er = d.HighlightAt(0, new PointF(100, 50), out _);
                    bool erOk = er >= 0 && d.RemoveHighlight(0, er);
                    bool er2 = d.RemoveHighlightAt(0, new PointF(250, 120));                                  // 늘린 분홍 형광펜을 지운다
                    double tEdit = (DateTime.Now - t0).TotalSeconds;
                    // After these four highlight edits, the undo record must stay under 4096
                    // bytes.
                    long bytes = d.UndoBytes;
                    int afterEdit = d.HighlightCount(0);
                    // The undos run in reverse order. First the widened pink returns with width
                    // 240 and its pink color. Next the yellow returns, giving baseHl+2. Then pink
                    // shrinks to width 120, so (250,120) is empty. Finally the pink add is undone,
                    // giving baseHl+1.
                    d.Undo();
                    int mp = d.HighlightAt(0, new PointF(250, 120), out var mr);
                    var mpc = mp >= 0 ? d.HighlightColorOf(0, mp) : Color.Empty;
                    bool u5 = mp >= 0 && Math.Abs(mr.Width - 240f) < 2f && Math.Abs(mpc.R - 255) <= 2 && Math.Abs(mpc.G - 140) <= 2 && Math.Abs(mpc.B - 190) <= 2;
                    d.Undo();
                    bool u4 = d.HighlightAt(0, new PointF(100, 50), out _) >= 0 && d.HighlightCount(0) == baseHl + 2;
                    d.Undo();
                    bool u3 = d.HighlightAt(0, new PointF(60, 100), out var hb) >= 0 && Math.Abs(hb.Width - 120f) < 2f && d.HighlightAt(0, new PointF(250, 120), out _) < 0;
                    d.Undo();
                    bool u2 = d.HighlightCount(0) == baseHl + 1 && d.HighlightAt(0, new PointF(60, 100), out _) < 0;
                    // While Locked is set, AddHighlight, DeletePages and Undo must all return
                    // false. Locking is lifted before the page test.
                    d.Locked = true;
                    bool locked = !d.AddHighlight(0, new RectangleF(40, 300, 100, 20), hlPink) && !d.DeletePages(new[] { 0 }) && !d.Undo();
                    d.Locked = false;
                    // 페이지 삭제는 스냅숏으로 되돌린다
                    int nPage = d.Count;
                    // SlowUndo must already be true for the result to pass. The page deletion must
                    // then raise UndoBytes above 10000.
                    bool slow0 = d.SlowUndo;
                    d.DeletePages(new[] { nPage - 1 });
                    bool pageCost = d.UndoBytes > 10000;
                    d.Undo();
                    bool pageBack = d.Count == nPage;
                    // This sixth undo removes the first yellow add. CanUndo false then shows the
                    // stack held exactly the six edits. Nothing is saved, so the file stays
                    // unchanged.
                    d.Undo();
                    bool u1 = d.HighlightCount(0) == baseHl && !d.CanUndo;
                    bool ok = m1n >= 0 && erOk && er2 && afterEdit == baseHl && bytes < 4096 && u5 && u4 && u3 && u2 && u1 && locked && slow0 && pageCost && pageBack;
                    sb.AppendLine("LIGHTUNDO\tedits=" + (m1n >= 0 && erOk && er2 ? 1 : 0) + "\tafter_edit=" + afterEdit + "\tundo_bytes=" + bytes
                        + "\tu5=" + B(u5) + "\tu4=" + B(u4) + "\tu3=" + B(u3) + "\tu2=" + B(u2) + "\tu1=" + B(u1) + "\tcolor=" + mpc.R + "," + mpc.G + "," + mpc.B
                        + "\tlocked_blocked=" + B(locked) + "\tpage_snapshot=" + B(pageCost) + "\tpage_undo=" + B(pageBack)
                        + "\tedit_sec=" + F(tEdit) + "\tok=" + B(ok));
                    return ok ? 0 : 1;
                }
            } finally { PdfDoc.LightUndoOver = saved; }
        }

        static string B(bool b) { return b ? "1" : "0"; }

        static int RecentTest(StringBuilder sb, string list) {
            // Paths are separated by '|'. Start must return within 1000 ms. Its states are read at
            // once, and a task still running is labeled as checking, which fails the test.
            string[] paths = list.Split('|');
            var sw = DateTime.Now;
            var tasks = RecentProbe.Start(paths, 150);
            double ms = (DateTime.Now - sw).TotalMilliseconds;
            string[] now = tasks.Select(c => c.IsCompleted ? (c.Result ? "있음" : "없음") : "확인중").ToArray();
            // The first path must be found present and, when given, the second absent.
            bool ok = ms < 1000 && now[0] == "있음" && (paths.Length < 2 || now[1] == "없음");
            sb.AppendLine("RECENT\tms=" + ms.ToString("0") + "\tstate=" + string.Join(",", now) + "\tok=" + B(ok));
            return ok ? 0 : 1;
        }

        static int AppsTest(StringBuilder sb, string dir, string pdf) {
            int bad = 0;
            // Lookups of the known apps are only logged with their timing. They never count as
            // failures.
            foreach (var l in Apps.All) {
                var t = DateTime.Now;
                var f = Apps.Find(l, null);
                sb.AppendLine("APP\t" + l.Name + "\t" + (f == null ? "없음" : f.ToString()) + "\tms=" + (DateTime.Now - t).TotalMilliseconds.ToString("0"));
            }
            var own = Apps.FindStore(new LinkedApp { PkgName = "TalleTo.ZaltaBex", AppId = "ZaltaBex" });
            sb.AppendLine("APP\t(뷰어 스토어판)\t" + (own == null ? "없음" : own.ToString()));
            Directory.CreateDirectory(dir);
            string exeOf(string v) => Path.Combine(dir, "TorvaZaZTest_v" + v + ".exe");
            var tst = new LinkedApp { Name = "ZTest", Feature = "시험", PkgName = "TalleTo.ZTestNone", StoreId = "0", AppId = "App",
                ShellPrefix = "TorvaZaZTest", LnkNames = new[] { "TorvaZa ZTest" }, BetaPrefix = "TorvaZaZTest_v", Slug = "pdfviewer" };
            string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DraleNex"), lnk = Path.Combine(shell, "TorvaZa ZTest.lnk");
            bool createdShell = false;
            try {
                bool none = Apps.Find(tst, dir) == null;
                foreach (var v in new[] { "1.2.0.0", "1.10.0.0", "1.9.5.0" }) File.Copy(AppInfo.ExePath, exeOf(v), true);
                // 1) 폴더에 둔 판 가운데 버전이 가장 높은 것이 잡힌다(1.2 < 1.9.5 < 1.10)
                var f1 = Apps.Find(tst, dir);
                bool ok1 = f1 != null && f1.How == "folder" && f1.Exe == exeOf("1.10.0.0");
                // 찾은 앱으로 파일을 넘겨 띄우고, 그 앱이 시험 모드로 남긴 기록을 확인한다
                bool ok1f = false; string gotLog = "";
                if (pdf != null && f1 != null) {
                    string toDir = Path.Combine(dir, "넘길 파일 폴더"); Directory.CreateDirectory(toDir);
                    string f1p = Path.Combine(toDir, "보내기 시험 " + Path.GetFileName(pdf)); File.Copy(pdf, f1p, true);
                    string got = Path.Combine(dir, "launched.txt"); if (File.Exists(got)) File.Delete(got);
                    // The found copy is launched with test arguments, so it runs TestMode on the
                    // passed file and writes its own log. The folder and file names contain spaces
                    // to exercise quoting.
                    tst.ArgsBefore = "--test log=" + Apps.Quote(got) + " ";
                    Apps.Launch(f1, tst, f1p, null);
                    // Polls for up to 200 × 100 ms = 20 s, then waits 300 ms more so the child can
                    // finish writing before the log is read.
                    for (int i = 0; i < 200 && !File.Exists(got); i++) Thread.Sleep(100);
                    Thread.Sleep(300);
                    try { gotLog = File.ReadAllText(got); } catch { }
                    ok1f = gotLog.Contains("OK\t" + Path.GetFileName(f1p));
                }
                // createdShell records whether the menu folder is new, so cleanup deletes only a
                // folder this scenario created, and only when it is empty.
                createdShell = !Directory.Exists(shell); Directory.CreateDirectory(shell);
                // The shortcut targets the lowest version. Finding that version shows a shortcut
                // outranks the folder copies.
                MakeLnk(lnk, exeOf("1.2.0.0"));
                // 2) 시작 메뉴 바로가기가 있으면 바로가기가 잡힌다
                var f2 = Apps.Find(tst, dir);
                bool ok2 = f2 != null && f2.How == "lnk" && string.Equals(f2.Exe, exeOf("1.2.0.0"), StringComparison.OrdinalIgnoreCase);
                // 3) 탐색기 연결이 있으면 연결이 잡힌다
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\SystemFileAssociations\.pdf\shell\TorvaZaZTest1\command"))
                    k.SetValue(null, Apps.Quote(exeOf("1.9.5.0")) + " \"%1\"");
                var f3 = Apps.Find(tst, dir);
                bool ok3 = f3 != null && f3.How == "shell" && f3.Exe == exeOf("1.9.5.0");
                // With this variable set, Find must return null even for an app it would otherwise
                // find. The variable is cleared right after.
                Environment.SetEnvironmentVariable("IZ_TEST_NOAPPS", "1");
                bool ok0 = Apps.Find(Apps.Print, null) == null && Apps.Find(tst, dir) == null;
                Environment.SetEnvironmentVariable("IZ_TEST_NOAPPS", null);
                // FirstToken must return a quoted path without its quotes, or an unquoted path up
                // to the first space.
                bool okTok = Apps.FirstToken("\"C:\\a b\\x.exe\" --rc \"%1\"") == "C:\\a b\\x.exe" && Apps.FirstToken("C:\\x\\y.exe %1") == "C:\\x\\y.exe";
                bool okUrl = Apps.Txt.GuideUrl == "https://viewer-tools.example/apps/pdftotxt/" && Apps.MnS.StoreUrl == "ms-windows-store://pdp/?productid=STORE_PRODUCT_ID" && Apps.Print.Aumid == "TalleTo.BraveLix_PUBLISHER_ID!BraveLix";
                bool okAll = none && ok1 && ok1f && ok2 && ok3 && ok0 && okTok && okUrl;
                sb.AppendLine("APPLINK\tnone=" + B(none) + "\tfolder=" + B(ok1) + "\tlaunch=" + B(ok1f) + "\tlnk=" + B(ok2) + "\tshell=" + B(ok3) + "\tnoapps=" + B(ok0) + "\ttoken=" + B(okTok) + "\turls=" + B(okUrl) + "\tok=" + B(okAll));
                // When the launch check fails, the child's log is attached with line breaks
                // flattened so it stays one record.
                if (!ok1f) sb.AppendLine("APPLINK_LOG\t" + gotLog.Replace("\r", " ").Replace("\n", " | "));
                if (!okAll) bad++;
            } catch (Exception ex) { sb.AppendLine("APPLINK\tERROR\t" + ex.Message); bad++; }
            finally {
                // Each cleanup step has its own try, so one failure does not skip the others.
                try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\SystemFileAssociations\.pdf\shell\TorvaZaZTest1", false); } catch { }
                try { if (File.Exists(lnk)) File.Delete(lnk); } catch { }
                try { if (createdShell && Directory.Exists(shell) && !Directory.EnumerateFileSystemEntries(shell).Any()) Directory.Delete(shell); } catch { }
            }
            return bad;
        }

        // 바로가기는 WScript.Shell COM 의 CreateShortcut 으로 만든다
        static void MakeLnk(string lnk, string target) {
            // The shortcut object is driven by late-bound reflection calls, so no COM interop
            // reference is needed.
            var wsh = Type.GetTypeFromProgID("WScript.Shell");
            var host = Activator.CreateInstance(wsh);
            var sc = wsh.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, host, new object[] { lnk });
            sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
            sc.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
        }

        // 사용자 지정 형광펜 색을 저장했다가 다시 읽는다. 시험이 끝나면 설정 파일을 원래대로 되돌린다
        static int HlColorsTest(StringBuilder sb) {
            string ini = Path.Combine(AppInfo.DataDir, "settings.ini");
            // The raw settings text is kept so the finally block can restore it exactly, or delete
            // the file if none existed.
            string backup = File.Exists(ini) ? File.ReadAllText(ini) : null;
            try {
                var s = Settings.Load();
                s.HlCustom.Clear();
                foreach (int v in new[] { 0x112233, 0x445566, 0x778899, 0xAABBCC, 0xDDEEFF, 0x445566 })       // 같은 색을 두 번 넣는다
                    s.AddHlCustom(v);                    // 최근 색이 앞에 오고, 같은 색은 맨 앞으로 옮겨지며 네 개까지 남는다
                s.Save();
                var reloaded = Settings.Load();          // 다시 읽어 순서·불투명 확인
                var expect = new[] { 0x445566, 0xDDEEFF, 0xAABBCC, 0x778899 };
                // The inputs carry alpha 0, so requiring alpha 255 after reload checks that colors
                // are made opaque during add, save or load.
                bool ok = reloaded.HlCustom.Count == 4 && reloaded.HlCustom.Select(x => x & 0xFFFFFF).SequenceEqual(expect)
                    && reloaded.HlCustom.All(x => ((x >> 24) & 255) == 255);
                sb.AppendLine("HLCOLORS\tsaved=" + string.Join(",", reloaded.HlCustom.Select(x => (x & 0xFFFFFF).ToString("X6"))) + "\tok=" + B(ok));
                return ok ? 0 : 1;
            } finally {
                if (backup != null) File.WriteAllText(ini, backup, new UTF8Encoding(false));
                else File.Delete(ini);
            }
        }

        static int ReadCancelTest(StringBuilder sb, string file) {
            long last = 0, total = 0; int calls = 0;
            // The progress callback receives bytes read and the total. A full read must return the
            // file's length, end with read equal to total, and report at least twice.
            byte[] b = PdfDoc.ReadFile(file, (n, t) => { last = n; total = t; calls++; }, CancellationToken.None);
            bool ok1 = b.Length == new FileInfo(file).Length && last == total && calls >= 2;
            var cts = new CancellationTokenSource();
            bool ok2 = false;
            // The second read cancels on its first nonzero progress and must throw
            // OperationCanceledException. Any other exception reaches TestMode's outer catch.
            try { PdfDoc.ReadFile(file, (n, t) => { if (n > 0) cts.Cancel(); }, cts.Token); }
            catch (OperationCanceledException) { ok2 = true; }
            bool ok = ok1 && ok2;
            sb.AppendLine("READCANCEL\tbytes=" + b.Length + "\tprogress_calls=" + calls + "\tfull=" + B(ok1) + "\tcanceled=" + B(ok2) + "\tok=" + B(ok));
            return ok ? 0 : 1;
        }

        static int RegisterTest(StringBuilder sb) {
            string err = "";
            // A registration error is logged rather than thrown. The result depends only on
            // IsRegistered and on the per-user open command containing this executable's file
            // name, compared without regard to case.
            try { DefaultApp.Register(); } catch (Exception ex) { err = ex.Message; }
            bool reg = DefaultApp.IsRegistered();
            string open = "";
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\TalleTo.PDFViewer\shell\open\command"))
                open = k?.GetValue("") as string ?? "";
            bool ok = reg && open.IndexOf(Path.GetFileName(AppInfo.ExePath), StringComparison.OrdinalIgnoreCase) >= 0;
            sb.AppendLine("REGISTER\tregistered=" + (reg ? 1 : 0) + "\tcommand=" + open + "\tok=" + (ok ? 1 : 0) + "\terr=" + err);
            return ok ? 0 : 1;
        }
    }
}
