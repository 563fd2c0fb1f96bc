/*
 * Builds small text PDFs by hand, runs the viewer executable in its --test mode and reads back its
 * log, and drives a live MainForm from test code. Window shows the form, Pump turns the message
 * loop until a condition holds, and Answer arms a timer that handles the next modal dialog while
 * that loop runs. Key, Drag and Mouse reach protected handlers through reflection, so input does
 * not depend on focus. The temp folder, the data-folder variable and the loaded engine are set up
 * once per process by the static constructor, and every test class shares them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfViewer.Tests {
    /// <summary>시험용 PDF·임시 폴더·시험 모드 실행·모달 창 응답.</summary>
    static class T {
        /// <summary>
        /// The process id keeps two test runs from writing into the same folder.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "pdfviewer-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Exe = typeof(PdfDoc).Assembly.Location;

        /// <summary>
        /// Runs once, before any member of T is first used, so every test sees the folder, the
        /// redirected data path and the loaded engine.
        /// </summary>
        static T() {
            Directory.CreateDirectory(Dir);
            // 설정·데이터 폴더를 사용자의 것과 떼어 놓는다(자식 프로세스도 물려받는다)
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
            Native.LoadEngine();
        }

        /// <summary>쪽마다 "word page N line M" 줄을 쓴 PDF. noise면 압축이 덜 되는 숫자를 덧붙인다.</summary>
        public static string Pdf(string name, int pages, int lines = 3, string word = "Hello", bool noise = false) {
            // The seed depends only on the page and line counts, so the same call always yields
            // the same noise digits and the same file.
            var rnd = new Random(pages * 31 + lines);
            // Each list index k becomes object k+1: 1 is the catalog, 2 is the page tree (filled
            // in at the end once the kids are known) and 3 is the font.
            var objs = new System.Collections.Generic.List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            for (int i = 0; i < pages; i++) {
                var c = new StringBuilder();
                for (int j = 0; j < lines; j++)
                    c.Append("BT /F1 12 Tf 72 " + (740 - 18 * j) + " Td (" + word + " page " + (i + 1) + " line " + (j + 1) + (noise ? " " + rnd.Next() + rnd.Next() : "") + ") Tj ET\n");
                // Before this Add the list holds 3+2i entries, so page i becomes object 4+2i and
                // its content stream, added next, becomes object 5+2i, which is the number written
                // here.
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objs.Count + 2) + " 0 R >>");
                objs.Add("<< /Length " + c.Length + " >>\nstream\n" + c + "endstream");
            }
            // Kid numbers match the page objects from the loop: for 2 pages the list is "4 0 R 6 0
            // R".
            objs[1] = "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => (4 + 2 * i) + " 0 R")) + "] /Count " + pages + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            // Offsets are character positions in the builder, and because the file is written as
            // ASCII (one byte per character) they equal the byte offsets the xref table needs.
            var offs = new long[objs.Count];
            for (int k = 0; k < objs.Count; k++) { offs[k] = pdf.Length; pdf.Append((k + 1) + " 0 obj\n" + objs[k] + "\nendobj\n"); }
            long x = pdf.Length;
            // The count includes the free entry for object 0, so 2 pages (7 objects) give "0 8".
            pdf.Append("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
            // Each entry is 10 digits, generation, flag, a space and a newline, which makes the
            // fixed 20 bytes per entry.
            foreach (long o in offs) pdf.Append(o.ToString("D10") + " 00000 n \n");
            pdf.Append("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + x + "\n%%EOF\n");
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }

        /// <summary>qpdf로 암호(user)를 건 사본.</summary>
        public static string Locked(string name) {
            // The plain source gets its own name so the encrypted copy can take the requested
            // name.
            string src = Pdf("plain-" + name, 2), dst = Path.Combine(Dir, name);
            // The copy is encrypted with 256-bit keys and separate user and owner passwords; the
            // user password is the one the window test types to open it.
            using (var p = Process.Start(new ProcessStartInfo("qpdf", "--encrypt user owner 256 -- \"" + src + "\" \"" + dst + "\"") { UseShellExecute = false })) p.WaitForExit();
            return dst;
        }

        /// <summary>exe를 시험 모드로 돌려 log= 의 내용과 종료 코드를 돌려준다.</summary>
        public static string TestMode(out int code, string env, params string[] args) {
            // A fresh GUID per call keeps logs from different runs in one test folder apart.
            string log = Path.Combine(Dir, "log-" + Guid.NewGuid().ToString("N") + ".txt");
            var psi = new ProcessStartInfo(Exe, "--test log=\"" + log + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            // env must be "NAME=VALUE" with one '='; only the text between the first and second
            // '=' becomes the value.
            if (env != null) psi.EnvironmentVariables[env.Split('=')[0]] = env.Split('=')[1];
            // Waits for the child to exit before reading, so the log is complete; if the child
            // writes no log, the read throws and the test fails.
            using (var p = Process.Start(psi)) { p.WaitForExit(); code = p.ExitCode; }
            return File.ReadAllText(log);
        }

        public static string Line(string log, string head) {
            // A missing line comes back as "" rather than null, so a following Assert.Contains
            // fails with a readable message.
            return log.Split('\n').FirstOrDefault(l => l.StartsWith(head + "\t")) ?? "";
        }

        /// <summary>다음에 뜨는 모달 창을 answer로 처리한다(창의 글 전체를 넘긴다).</summary>
        public static void Answer(Action<Form, string> answer) {
            // A Windows Forms timer ticks only while messages are pumped, so Answer must be armed
            // before the call that opens the dialog; that dialog's own modal loop then drives the
            // tick.
            var t = new Timer { Interval = 30 };
            t.Tick += (s, e) => {
                // Takes the most recently opened modal form, so nested dialogs are answered from
                // the top down.
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                if (f == null) return;
                // The timer stops before the callback runs, so an Answer armed inside the callback
                // (as in the password test) starts a fresh timer and this one never fires on the
                // next dialog.
                t.Stop(); t.Dispose();
                answer(f, Texts(f));
            };
            t.Start();
        }

        /// <summary>단추를 글로 찾아 누른다.</summary>
        public static void Click(Form f, string text) { All(f).OfType<Button>().First(b => b.Text == text).PerformClick(); }

        /// <summary>
        /// Depth-first walk over all descendants, each parent before its children; c itself is not
        /// yielded.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Control> All(Control c) {
            foreach (Control k in c.Controls) { yield return k; foreach (Control g in All(k)) yield return g; }
        }

        /// <summary>
        /// Only child controls contribute, so the dialog's title is not part of the text passed to
        /// answer.
        /// </summary>
        static string Texts(Control c) { return string.Join("\n", All(c).Select(k => k.Text)); }

        /// <summary>주 창을 띄우고 첫 쪽이 보일 때까지 기다린다.</summary>
        public static MainForm Window(string file, string demo = null) {
            // Settings.Load reads from the redirected data folder set in the static constructor.
            var f = new MainForm(Settings.Load(), file, demo);
            f.Show();
            // On timeout the assertion message shows the status text the window actually reached.
            Assert.True(Pump(() => f.status.Text.StartsWith(demo == null ? "첫 쪽" : "데모")), f.status.Text);
            return f;
        }

        /// <summary>바뀐 것을 버리고 창을 닫는다.</summary>
        public static void Close(MainForm f) {
            // For a changed document the answer is armed before Close, so the dialog that Close
            // brings up is dismissed without saving.
            if (f.doc != null && f.doc.Dirty) Answer((d, _) => Click(d, "저장 안 함"));
            f.Close();
            f.Dispose();
        }

        /// <summary>도구 막대(펼침 메뉴 포함)의 항목을 글로 찾는다.</summary>
        public static ToolStripItem Item(MainForm f, string text) {
            // Searches top-level items and one level of their drop-downs; items nested deeper are
            // not found, and First throws when nothing matches.
            return All(f).OfType<ToolStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>())
                .SelectMany(i => new[] { i }.Concat(i is ToolStripDropDownItem d ? d.DropDownItems.Cast<ToolStripItem>() : new ToolStripItem[0]))
                .First(i => i.Text == text);
        }

        /// <summary>창의 단축키 처리에 키를 넣는다.</summary>
        public static void Key(MainForm f, Keys k) {
            var m = new Message();
            // Calling ProcessCmdKey directly bypasses focus and message routing; the empty Message
            // carries no window handle.
            typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { m, k });
        }

        /// <summary>DocView에 마우스 누름·끌기·놓기를 넣는다(쪽 0의 표시 좌표로).</summary>
        public static void Drag(MainForm f, PointF from, PointF to) {
            Point a = Client(f, from), b = Client(f, to);
            Mouse(f.view, "OnMouseDown", a);
            // The midway move gives the view a move between press and release, as a real drag
            // would produce.
            Mouse(f.view, "OnMouseMove", new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2));
            Mouse(f.view, "OnMouseMove", b);
            Mouse(f.view, "OnMouseUp", b);
        }

        static Point Client(MainForm f, PointF disp) {
            // Fetched by reflection because the field is not public.
            var L = (Rectangle[])typeof(DocView).GetField("L", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f.view);
            float s = f.view.PS(0);
            // AutoScrollPosition is zero or negative when scrolled; with the first entry of L at
            // (10,20), scroll (0,-30), PS(0)=1.5 and disp (100,50), the result is (10+150,
            // 20-30+75) = (160,65).
            return new Point(L[0].X + f.view.AutoScrollPosition.X + (int)(disp.X * s), L[0].Y + f.view.AutoScrollPosition.Y + (int)(disp.Y * s));
        }

        public static void Mouse(Control c, string what, Point at) {
            // Invokes the protected On* handler by name with a single left-button press at the
            // given client point.
            typeof(Control).GetMethod(what, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0) });
        }

        /// <summary>cond가 참이 되거나 시간이 다할 때까지 메시지를 돌린다.</summary>
        public static bool Pump(Func<bool> cond, int ms = 10000) {
            // With the default 10000 ms, a condition that never holds costs ten seconds before
            // false is returned.
            var sw = Stopwatch.StartNew();
            while (!cond()) {
                if (sw.ElapsedMilliseconds > ms) return false;
                // DoEvents lets timers, painting and queued callbacks run on this thread between
                // checks.
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            return true;
        }
    }
}
