/*
 * Holds one PDF document loaded by PDFium from an in-memory copy of its bytes, and serves
 * rendering, coordinate conversion, text selection, search, page edits, highlight annotations and
 * saving from it. Every native call runs under the shared static Lock. Calls reuse a one-page
 * cache of page and text handles until CloseCtx drops it, so any change to page structure or saved
 * output closes that cache first. Each edit records an UndoStep before it changes anything, then
 * calls Changed, which re-reads page count and sizes and bumps Version so callers can drop stale
 * renders. Undo either reloads a saved byte snapshot or, for files over LightUndoOver, replays a
 * recorded pair of highlight rectangles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PdfViewer
{
    // 한 파일당 하나. 모든 PDFium 호출 앞에서 Lock을 잡는다(PDFium이 스레드
    // 세이프가 아님).
    //
    // 편집은 "쓰기 시점 스냅샷"이다. 변경이 처음 일어나는 순간 파일 전체를
    // 얼린 바이트를 한도까지 들고 있고, 넘치면 가장 오래된 것부터 버린다
    // (버린 것만큼 되돌릴 수 있는 단수가 줄 뿐 편집은 계속된다).
    internal sealed class PdfDoc : IDisposable
    {
        /// <summary>
        /// The lock is static, so it serializes native calls across every PdfDoc instance, not just
        /// within one document.
        /// </summary>
        public static readonly object Lock = new object();

        /// <summary>
        /// ToPage and ToDisplay hand PDFium a device rectangle ten times the page size, so integer
        /// device coordinates keep one decimal of display precision. For example, a page 612 wide
        /// becomes 6120 device units, and display x = 100.37 rounds to device 1004.
        /// </summary>
        private const float DeviceScale = 10f;   // ToPage·ToDisplay의 장치 좌표 배율
        /// <summary>
        /// Native document handle. It is IntPtr.Zero when nothing is loaded.
        /// </summary>
        private IntPtr doc;
        /// <summary>
        /// PDFium reads from this buffer for as long as the document is open, so CloseDocOnly frees
        /// it only after FPDF_CloseDocument.
        /// </summary>
        private IntPtr mem;                       // FPDF_LoadMemDocument가 읽는 버퍼
        public string Password { get; private set; }
        public int Count { get; private set; }
        /// <summary>
        /// Page sizes in PDF units, one per page, each clamped to at least 1 by Refresh.
        /// </summary>
        public SizeF[] Sizes { get; private set; } = new SizeF[0];
        /// <summary>
        /// Refresh increments this. It changes after every load, edit and undo.
        /// </summary>
        public int Version { get; private set; }  // 페이지가 바뀔 때마다 오른다 — 캐시 키/무효화
        /// <summary>
        /// Edits and Undo set this. Only a successful SaveTo clears it.
        /// </summary>
        public bool Dirty { get; private set; }
        /// <summary>
        /// Starts as the loaded byte count and becomes the saved size after SaveTo. Light is
        /// derived from it.
        /// </summary>
        public long FileBytes { get; private set; }
        public bool CanUndo { get { return undo.Count > 0; } }
        public long UndoBytes
        {
            // Each snapshot step counts as its byte length and each light step as a nominal 64.
            get { long s = 0; foreach (UndoStep u in undo) s += u.Size; return s; }
        }

        // 이보다 큰 파일은 되돌리기를 가볍게 산다 — 형광펜 하나마다 파일 전체를
        // 얼린 바이트를 들지 않는다.
        public static long LightUndoOver = 52428800L;
        /// <summary>
        /// Re-evaluated on every call. A save that changes FileBytes can switch modes, so the undo
        /// list may hold both snapshot and light steps.
        /// </summary>
        private bool Light { get { return FileBytes > LightUndoOver; } }
        // 가벼운 되돌리기를 쓰는 파일인가
        public bool SlowUndo { get { return Light; } }

        /// <summary>
        /// Oldest step at index 0, newest at the end. Undo pops from the end, and trimming removes
        /// from the front.
        /// </summary>
        private readonly List<UndoStep> undo = new List<UndoStep>();

        // 저장·그 밖의 긴 일을 하는 동안 잠근다.
        public volatile bool Locked;

        /// <summary>
        /// Instances come only from FromBytes (or Open, which goes through it), so a live object
        /// always starts with a loaded document.
        /// </summary>
        private PdfDoc() { }

        /// <summary>
        /// Reads the whole file with no progress reporting or cancellation. Returns null when
        /// PDFium rejects the bytes, and err then holds PDFium's error code.
        /// </summary>
        public static PdfDoc Open(string path, string password, out uint err)
        {
            return FromBytes(ReadFile(path, null, CancellationToken.None), password, out err);
        }

        /// <summary>
        /// Reads the entire file into one array. The share flags let other processes write to or
        /// delete the file while it is being read. progress receives (0,total) first, then
        /// (done,total) after every read.
        /// </summary>
        public static byte[] ReadFile(string path, Action<long, long> progress, CancellationToken ct)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024))
            {
                long total = fs.Length;
                // A single managed array is indexed by int, so larger files are refused before
                // allocating.
                if (total > int.MaxValue - 64)
                    throw new IOException("2GB가 넘는 PDF는 열 수 없습니다.");
                byte[] buf = new byte[total];
                int done = 0;
                // Normally reads 1 MiB at a time. With the test delay set, it does about 50 reads
                // each followed by a SlowReadMs/50 sleep. For example, a 10,000,000-byte file with
                // 2000 ms gives 200,000-byte reads and 40 ms pauses.
                int chunk = SlowReadMs > 0 ? (int)Math.Max(1, total / 50) : 1024 * 1024;
                if (progress != null) progress(0, total);
                while (done < total)
                {
                    // Cancellation is checked before each read and surfaces as
                    // OperationCanceledException.
                    ct.ThrowIfCancellationRequested();
                    int n = fs.Read(buf, done, (int)Math.Min(chunk, total - done));
                    // A zero read before total means the file got shorter while being read.
                    // Throwing here keeps the loop from spinning forever.
                    if (n <= 0) throw new EndOfStreamException("파일을 끝까지 읽지 못했습니다.");
                    done += n;
                    if (progress != null) progress(done, total);
                    // 테스트용 지연(기본은 0)
                    if (SlowReadMs > 0) Thread.Sleep(SlowReadMs / 50);
                }
                return buf;
            }
        }

        // 테스트용 지연 (IZ_TEST_SLOWREAD). 진행 창이 떠 있는 시간을 잡아 두는
        // 데만 쓰고, 기본값은 0이므로 실제 동작에는 아무 영향이 없다.
        private static readonly int SlowReadMs = int.TryParse(
            Environment.GetEnvironmentVariable("IZ_TEST_SLOWREAD"), out var slow) ? slow : 0;

        /// <summary>
        /// FileBytes is set before Load so Light is decided from the first edit. Returns null when
        /// loading fails.
        /// </summary>
        public static PdfDoc FromBytes(byte[] data, string password, out uint err)
        {
            PdfDoc d = new PdfDoc { Password = password, FileBytes = data.Length };
            return d.Load(data, out err) ? d : null;
        }

        /// <summary>
        /// Copies the bytes into unmanaged memory that outlives this call, because PDFium keeps
        /// reading it. Math.Max(1, …) keeps a zero-length input from requesting an empty
        /// allocation. On failure only the new buffer is freed and the current document stays
        /// loaded, which is what lets a failed snapshot Undo leave the document as it was.
        /// </summary>
        private bool Load(byte[] data, out uint err)
        {
            IntPtr buf = Marshal.AllocHGlobal(Math.Max(1, data.Length));
            Marshal.Copy(data, 0, buf, data.Length);
            lock (Lock)
            {
                // Password is passed through as given. PDFium's error code is read right after a
                // zero handle.
                IntPtr d = Native.FPDF_LoadMemDocument64(buf, (UIntPtr)(ulong)data.Length, Password);
                if (d == IntPtr.Zero)
                {
                    err = Native.FPDF_GetLastError();
                    Marshal.FreeHGlobal(buf);
                    return false;
                }
                // The old document and buffer are released only after the new one has opened.
                CloseDocOnly();
                doc = d;
                mem = buf;
                err = 0;
                Refresh();
                return true;
            }
        }

        /// <summary>
        /// Order matters: text and page handles belong to the document, and the document reads from
        /// mem, so they close in that sequence.
        /// </summary>
        private void CloseDocOnly()
        {
            CloseCtx();
            if (doc != IntPtr.Zero) { Native.FPDF_CloseDocument(doc); doc = IntPtr.Zero; }
            if (mem != IntPtr.Zero) { Marshal.FreeHGlobal(mem); mem = IntPtr.Zero; }
        }

        public void Dispose()
        {
            // A second call does nothing, because every handle was reset to zero.
            lock (Lock) CloseDocOnly();
        }

        /// <summary>
        /// Drops the page cache first, since indices may now point at different pages. Sizes are
        /// clamped to at least 1 so PixelSize and the bitmaps built from it never get a zero
        /// dimension.
        /// </summary>
        private void Refresh()
        {
            CloseCtx();
            Count = Native.FPDF_GetPageCount(doc);
            SizeF[] s = new SizeF[Count];
            for (int i = 0; i < Count; i++)
            {
                double w, h;
                Native.FPDF_GetPageSizeByIndex(doc, i, out w, out h);
                s[i] = new SizeF((float)Math.Max(1, w), (float)Math.Max(1, h));
            }
            Sizes = s;
            Version++;
        }

        // ---- 쪽 핸들 캐시 (페이지 하나짜리 작은 캐시 — 좌표·글자·렌더가
        //      같은 쪽을 잇따라 건드리므로 이것만으로도 체감이 크다) ----

        private IntPtr ctxPage, ctxText;
        /// <summary>
        /// -1 means nothing is cached. ctxText always belongs to ctxPage and is closed before it.
        /// </summary>
        private int ctxIndex = -1;

        /// <summary>
        /// Must run before pages are deleted, moved or imported, before saving, and after
        /// annotation changes, so the next Page(i) loads fresh state.
        /// </summary>
        private void CloseCtx()
        {
            if (ctxText != IntPtr.Zero) { Native.FPDFText_ClosePage(ctxText); ctxText = IntPtr.Zero; }
            if (ctxPage != IntPtr.Zero) { Native.FPDF_ClosePage(ctxPage); ctxPage = IntPtr.Zero; }
            ctxIndex = -1;
        }

        /// <summary>
        /// Asking for another index closes the previous page and text handle. If FPDF_LoadPage
        /// fails, ctxIndex still becomes i, so later calls for that index return the cached zero
        /// until CloseCtx.
        /// </summary>
        private IntPtr Page(int i)
        {
            if (ctxIndex != i) { CloseCtx(); ctxPage = Native.FPDF_LoadPage(doc, i); ctxIndex = i; }
            return ctxPage;
        }

        /// <summary>
        /// The text page is loaded lazily for the cached page and reused until CloseCtx. It is zero
        /// when the page itself failed to load.
        /// </summary>
        private IntPtr TextPage(int i)
        {
            IntPtr p = Page(i);
            if (ctxText == IntPtr.Zero && p != IntPtr.Zero) ctxText = Native.FPDFText_LoadPage(p);
            return ctxText;
        }

        // ---- 크기·렌더 ----

        public Size PixelSize(int i, float scale)
        {
            // Rounds each side to whole pixels with a minimum of 1. For example, 612×792 at scale
            // 1.5 gives 918×1188.
            return new Size(Math.Max(1, (int)Math.Round(Sizes[i].Width * scale)),
                            Math.Max(1, (int)Math.Round(Sizes[i].Height * scale)));
        }

        // 화면에 보이는 영역(region, 표시 좌표)만 그린다. region이 비면 쪽 전체.
        public Bitmap Render(int i, float scale, Rectangle region, bool printing = false)
        {
            // region is in pixels of the whole page at this scale. The page is drawn offset by
            // (-region.X, -region.Y) at full size, so only that window lands in the bitmap.
            // Returns null with no document or an out-of-range index.
            lock (Lock)
            {
                if (doc == IntPtr.Zero || i < 0 || i >= Count) return null;
                Size cur = PixelSize(i, scale);
                if (region.IsEmpty) region = new Rectangle(Point.Empty, cur);
                int bw = Math.Max(1, region.Width), bh = Math.Max(1, region.Height);
                Bitmap bmp = new Bitmap(bw, bh, PixelFormat.Format32bppPArgb);
                BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bw, bh), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
                // Loads its own page handle rather than the cached one and closes it in finally,
                // so rendering leaves the cache untouched.
                IntPtr page = Native.FPDF_LoadPage(doc, i);
                try
                {
                    // BGRA is written straight into the locked GDI+ pixels with their stride, so no
                    // copy is needed.
                    IntPtr fb = Native.FPDFBitmap_CreateEx(bw, bh, Native.FPDFBitmap_BGRA, bd.Scan0, bd.Stride);
                    // Fills opaque white first, so transparent page areas come out white. A page
                    // that fails to load yields a plain white bitmap.
                    Native.FPDFBitmap_FillRect(fb, 0, 0, bw, bh, 0xFFFFFFFF);
                    if (page != IntPtr.Zero)
                        Native.FPDF_RenderPageBitmap(fb, page, -region.X, -region.Y, cur.Width, cur.Height, 0, Native.FPDF_ANNOT | (printing ? Native.FPDF_PRINTING : 0));
                    Native.FPDFBitmap_Destroy(fb);
                }
                finally
                {
                    if (page != IntPtr.Zero) Native.FPDF_ClosePage(page);
                    // Unlocking in finally leaves the bitmap usable, or disposable, even if native
                    // drawing throws.
                    bmp.UnlockBits(bd);
                }
                return bmp;
            }
        }

        // ---- 좌표 ----

        public PointF ToPage(int i, float x, float y)
        {
            // Display coordinates here are page units at scale 1 with a top-left origin. Both the
            // device rectangle and the point are scaled by DeviceScale and rounded before PDFium
            // maps them into PDF page space.
            lock (Lock)
            {
                SizeF s = Sizes[i];
                double px, py;
                Native.FPDF_DeviceToPage(Page(i), 0, 0,
                    (int)Math.Round(s.Width * DeviceScale), (int)Math.Round(s.Height * DeviceScale), 0,
                    (int)Math.Round(x * DeviceScale), (int)Math.Round(y * DeviceScale), out px, out py);
                return new PointF((float)px, (float)py);
            }
        }

        /// <summary>
        /// The inverse mapping. PDFium returns integer device units, so dividing by DeviceScale
        /// quantizes the result to steps of 0.1.
        /// </summary>
        public PointF ToDisplay(int i, double px, double py)
        {
            lock (Lock)
            {
                SizeF s = Sizes[i];
                int dx, dy;
                Native.FPDF_PageToDevice(Page(i), 0, 0,
                    (int)Math.Round(s.Width * DeviceScale), (int)Math.Round(s.Height * DeviceScale), 0, px, py, out dx, out dy);
                return new PointF(dx / DeviceScale, dy / DeviceScale);
            }
        }

        /// <summary>
        /// Converts two opposite corners and orders them with min and max, because the vertical
        /// axis flips between page and display space.
        /// </summary>
        private RectangleF RectToDisplay(int i, double l, double t, double r, double b)
        {
            PointF a = ToDisplay(i, l, t), c = ToDisplay(i, r, b);
            return RectangleF.FromLTRB(Math.Min(a.X, c.X), Math.Min(a.Y, c.Y), Math.Max(a.X, c.X), Math.Max(a.Y, c.Y));
        }

        // ---- 글자 ----

        public int CharAt(int i, PointF disp, float tol)
        {
            // tol is passed to PDFium as both the x and y tolerance in page units. Any negative
            // result becomes -1.
            lock (Lock)
            {
                IntPtr t = TextPage(i);
                if (t == IntPtr.Zero) return -1;
                PointF pg = ToPage(i, disp.X, disp.Y);
                int idx = Native.FPDFText_GetCharIndexAtPos(t, pg.X, pg.Y, tol, tol);
                return idx < 0 ? -1 : idx;
            }
        }

        /// <summary>
        /// Returns 0 when the page has no usable text page.
        /// </summary>
        public int CharCount(int i)
        {
            lock (Lock)
            {
                IntPtr t = TextPage(i);
                return t == IntPtr.Zero ? 0 : Native.FPDFText_CountChars(t);
            }
        }

        /// <summary>
        /// The buffer has one extra slot for the terminating zero that PDFium counts in its return
        /// value. n-1 is clamped into 0..count.
        /// </summary>
        public string GetText(int i, int start, int count)
        {
            lock (Lock)
            {
                IntPtr t = TextPage(i);
                if (t == IntPtr.Zero || count <= 0) return "";
                char[] buf = new char[count + 1];
                int n = Native.FPDFText_GetText(t, start, count, buf);
                // Collapsing CRLF to LF first and then expanding every LF yields uniform CRLF
                // without doubling. For example, "a\r\nb\nc" becomes "a\r\nb\r\nc".
                return new string(buf, 0, Math.Max(0, Math.Min(n - 1, count))).Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
        }

        // 선택 하이라이트용 — 글자 범위의 표시 좌표 사각형 목록
        public List<RectangleF> TextRects(int i, int start, int count)
        {
            lock (Lock)
            {
                List<RectangleF> rs = new List<RectangleF>();
                IntPtr t = TextPage(i);
                if (t == IntPtr.Zero || count <= 0) return rs;
                // CountRects computes the rectangles for this character range. GetRect then reads
                // them by index, so the two calls must stay paired on the same text page.
                int n = Native.FPDFText_CountRects(t, start, count);
                for (int k = 0; k < n; k++)
                {
                    double l, top, r, b;
                    if (Native.FPDFText_GetRect(t, k, out l, out top, out r, out b) != 0)
                        rs.Add(RectToDisplay(i, l, top, r, b));
                }
                return rs;
            }
        }

        // ---- 찾기 ----

        public List<Hit> FindAll(string what)
        {
            // A null or empty query returns an empty list without taking the lock.
            List<Hit> hits = new List<Hit>();
            if (string.IsNullOrEmpty(what)) return hits;
            lock (Lock)
            {
                // Hits are capped at 5000 across the whole document. The cap is checked both per
                // page and per match.
                for (int i = 0; i < Count && hits.Count < 5000; i++)
                {
                    IntPtr t = TextPage(i);
                    if (t == IntPtr.Zero) continue;
                    // Starts at character 0 with flag value 0. A zero handle skips the page.
                    IntPtr search = Native.FPDFText_FindStart(t, what, 0, 0);
                    if (search == IntPtr.Zero) continue;
                    try
                    {
                        // Each FindNext advances to the next match. Its start index and length are
                        // turned into display rectangles the same way TextRects does.
                        while (Native.FPDFText_FindNext(search) != 0 && hits.Count < 5000)
                        {
                            int s = Native.FPDFText_GetSchResultIndex(search);
                            int c = Native.FPDFText_GetSchCount(search);
                            Hit h = new Hit { Page = i };
                            int n = Native.FPDFText_CountRects(t, s, c);
                            for (int k = 0; k < n; k++)
                            {
                                double l, top, r, b;
                                if (Native.FPDFText_GetRect(t, k, out l, out top, out r, out b) != 0)
                                    h.Rects.Add(RectToDisplay(i, l, top, r, b));
                            }
                            hits.Add(h);
                        }
                    }
                    finally
                    {
                        // The search handle is closed even if rectangle conversion throws.
                        Native.FPDFText_FindClose(search);
                    }
                }
            }
            return hits;
        }

        // ---- 편집 ----

        // 되돌아갈 상태 한 단. 평소에는 파일 전체를 얼린 바이트(Snap)고, 큰
        // 파일에서는 쪽 번호뿐이다 — 형광펜 하나에 바이트 덩어리를 들지 않으려고.
        private sealed class UndoStep
        {
            /// <summary>
            /// Set for full-file snapshot steps. Light steps leave it null and use Page, Del and
            /// Add instead.
            /// </summary>
            public byte[] Snap;     // (null)=가벼운 되돌리기
            /// <summary>
            /// A light step may carry both flags. UndoLight applies Del before Add.
            /// </summary>
            public bool HasDel, HasAdd;
            public FS_RECTF Del;    // 되돌리기: 만들었던 것(rect로 짚어 지운다)
            public FS_RECTF Add;    // 되돌리기: 지웠던 것(다시 만든다)
            public Color AddColor;
            /// <summary>
            /// A light step counts as 64 bytes toward the trimming budget.
            /// </summary>
            public long Size { get { return Snap != null ? Snap.Length : 64; } }
            /// <summary>
            /// Stays -1 for snapshot steps.
            /// </summary>
            public int Page = -1;
        }

        /// <summary>
        /// The snapshot is taken through SaveToBytes, which closes the page cache, so callers must
        /// re-fetch Page(i) afterwards.
        /// </summary>
        private void PushUndo() { PushStep(new UndoStep { Snap = SaveToBytes() }); }
        /// <summary>
        /// For example, three 150 MB snapshots total 450 MB, so the oldest is dropped, leaving 300
        /// MB. The newest step is never dropped by the size rule.
        /// </summary>
        private void PushStep(UndoStep step)
        {
            // 최근 30단까지 든다. 합이 400MB를 넘으면 가장 오래된 것부터 덜어 낸다.
            undo.Add(step);
            long total = 0;
            foreach (UndoStep u in undo) total += u.Size;
            while (undo.Count > 30 || (undo.Count > 1 && total > 400L * 1048576))
            {
                total -= undo[0].Size;
                undo.RemoveAt(0);
            }
        }

        /// <summary>
        /// Records only the page. The caller fills in Del and/or Add.
        /// </summary>
        private UndoStep LightStep(int i) { return new UndoStep { Page = i }; }

        /// <summary>
        /// Every successful edit ends here: page data is re-read, Version is bumped and the
        /// document is marked unsaved.
        /// </summary>
        private void Changed() { Refresh(); Dirty = true; }

        /// <summary>
        /// Pops the newest step. Light steps are replayed in place. Snapshots are reloaded through
        /// Load. If a snapshot fails to load, the step is already gone, the current document stays,
        /// and false is returned.
        /// </summary>
        public bool Undo()
        {
            lock (Lock)
            {
                if (Locked || undo.Count == 0) return false;
                UndoStep step = undo[undo.Count - 1];
                undo.RemoveAt(undo.Count - 1);
                if (step.Snap == null) { UndoLight(step); Dirty = true; return true; }
                uint e;
                if (!Load(step.Snap, out e)) return false;
                Dirty = true;
                return true;
            }
        }

        /// <summary>
        /// Out-of-range indices are dropped and duplicates removed. Deleting from the highest index
        /// down keeps the lower indices valid. For example, {1,3,3} on five pages becomes [3,1]. An
        /// empty selection, or one covering every page, is refused before any undo step is
        /// recorded.
        /// </summary>
        public bool DeletePages(IEnumerable<int> pages)
        {
            if (Locked) return false;
            lock (Lock)
            {
                List<int> ps = new List<int>(pages);
                ps.RemoveAll(delegate(int p) { return p < 0 || p >= Count; });
                ps.Sort();
                ps = ps.Distinct().ToList();
                ps.Reverse();
                if (ps.Count == 0 || ps.Count >= Count) return false;
                PushUndo();
                CloseCtx();
                foreach (int p in ps) Native.FPDFPage_Delete(doc, p);
                Changed();
                return true;
            }
        }

        /// <summary>
        /// quarter is a relative turn. The double modulo keeps negatives in 0..3: current 0 with
        /// quarter -1 gives ((-1)%4+4)%4 = 3. Each page is loaded and closed individually after the
        /// cache is dropped.
        /// </summary>
        public bool Rotate(IEnumerable<int> pages, int quarter)
        {
            if (Locked) return false;
            lock (Lock)
            {
                List<int> ps = new List<int>(pages.Distinct());
                ps.RemoveAll(delegate(int p) { return p < 0 || p >= Count; });
                if (ps.Count == 0) return false;
                PushUndo();
                CloseCtx();
                foreach (int p in ps)
                {
                    IntPtr pg = Native.FPDF_LoadPage(doc, p);
                    if (pg == IntPtr.Zero) continue;
                    int r = Native.FPDFPage_GetRotation(pg);
                    Native.FPDFPage_SetRotation(pg, ((r + quarter) % 4 + 4) % 4);
                    Native.FPDF_ClosePage(pg);
                }
                Changed();
                return true;
            }
        }

        /// <summary>
        /// Goes through the cached page handle. The value is PDFium's quarter-turn count.
        /// </summary>
        public int RotationOf(int i)
        {
            lock (Lock) { return Native.FPDFPage_GetRotation(Page(i)); }
        }

        // 선택한 쪽들을 통째로 `before` 앞(파일 기준, 0~Count)으로 옮긴다.
        // 빼고 나면 인덱스가 당겨지므로 before 아래에 있던 것만큼 보정한다.
        public bool MovePages(IEnumerable<int> pages, int before)
        {
            // before is a file position from 0 to Count. dest is that position after the selected
            // pages are taken out.
            if (Locked) return false;
            lock (Lock)
            {
                List<int> ps = new List<int>(pages.Distinct());
                ps.RemoveAll(delegate(int p) { return p < 0 || p >= Count; });
                ps.Sort();
                if (ps.Count == 0) return false;
                // For example, pages {1,2} with before = 5 have two pages below 5, so dest = 3,
                // and they land at indices 3 and 4.
                int dest = before - ps.FindAll(delegate(int p) { return p < before; }).Count;
                bool same = true;
                // If the selection already sits contiguously at dest, nothing changes and no undo
                // step is recorded. For example, {3,4} with before 5 gives dest 3.
                for (int k = 0; k < ps.Count; k++) if (ps[k] != dest + k) { same = false; break; }
                if (same) return false;
                PushUndo();
                CloseCtx();
                // The move's result is returned, but Changed and the recorded undo step apply
                // either way.
                bool ok = Native.FPDF_MovePages(doc, ps.ToArray(), (uint)ps.Count, dest) != 0;
                Changed();
                return ok;
            }
        }

        /// <summary>
        /// Returns the number of pages imported, or -1 with a message in error. The source file is
        /// read before the lock is taken. Its unmanaged buffer lives until the source document is
        /// closed in finally.
        /// </summary>
        public int InsertPdf(string path, int at, out string error)
        {
            error = null;
            if (Locked) { error = "저장하는 중입니다. 저장이 끝난 뒤 다시 해 주세요."; return -1; }
            byte[] data;
            try { data = File.ReadAllBytes(path); }
            catch (Exception e) { error = "파일을 읽을 수 없습니다: " + e.Message; return -1; }
            IntPtr buf = Marshal.AllocHGlobal(Math.Max(1, data.Length));
            Marshal.Copy(data, 0, buf, data.Length);
            lock (Lock)
            {
                // No password is supplied, so encrypted sources fail with FPDF_ERR_PASSWORD.
                IntPtr src = Native.FPDF_LoadMemDocument64(buf, (UIntPtr)(ulong)data.Length, null);
                try
                {
                    if (src == IntPtr.Zero)
                    {
                        error = Native.FPDF_GetLastError() == Native.FPDF_ERR_PASSWORD ? "암호가 걸린 PDF는 넣을 수 없습니다." : "열 수 없는 PDF입니다.";
                        return -1;
                    }
                    int n = Native.FPDF_GetPageCount(src);
                    if (n <= 0) { error = "쪽이 없는 PDF입니다."; return -1; }
                    // Clamps the insert position into 0..Count.
                    at = Math.Max(0, Math.Min(Count, at));
                    PushUndo();
                    CloseCtx();
                    // A null page range imports every source page, starting at index at.
                    if (Native.FPDF_ImportPagesByIndex(doc, src, null, 0, at) == 0)
                    {
                        error = "쪽을 넣지 못했습니다.";
                        // The undo step is already recorded, so page data is re-read even when the
                        // import reports failure.
                        Changed();
                        return -1;
                    }
                    Changed();
                    return n;
                }
                finally
                {
                    if (src != IntPtr.Zero) Native.FPDF_CloseDocument(src);
                    Marshal.FreeHGlobal(buf);
                }
            }
        }

        // ---- 형광펜 ----

        public bool AddHighlight(int i, RectangleF r, Color c)
        {
            // Rectangles under one display unit in either dimension are ignored.
            if (Locked) return false;
            lock (Lock)
            {
                if (r.Width < 1 || r.Height < 1) return false;
                // 큰 파일에서는 추가/삭제 쌍으로 기록한다. 되돌리기도 정확히 그 쌍을
                // 거꾸로 하므로 바이트 덩어리를 들지 않고도 되돌릴 수 있다.
                UndoStep step = Light ? LightStep(i) : new UndoStep { Snap = SaveToBytes() };
                FS_RECTF nr;
                // If creation fails, the prepared step is discarded and nothing is recorded.
                if (!CreateHighlight(i, r, c, out nr)) return false;
                // Del records the rectangle actually created in page space, which UndoLight later
                // matches against to find the annotation.
                step.HasDel = true; step.Del = nr;
                PushStep(step);
                CloseCtx();
                // The cached page is closed before the appearance render, which loads its own page
                // handle.
                MakeAppearance(i);
                Changed();
                return true;
            }
        }

        // 표시 좌표의 화면 사각형 → 페이지 좌표 사각형(네 모서리를 정상화한다)
        private bool CreateHighlight(int i, RectangleF r, Color c, out FS_RECTF pr)
        {
            // Takes the min and max over all four converted corners, so the result always has Left
            // ≤ Right and Bottom ≤ Top, whatever the mapping does to the axes.
            PointF[] p = new PointF[] {
                ToPage(i, r.Left, r.Top), ToPage(i, r.Right, r.Top),
                ToPage(i, r.Left, r.Bottom), ToPage(i, r.Right, r.Bottom) };
            pr = new FS_RECTF {
                Left = Math.Min(p[0].X, Math.Min(p[1].X, Math.Min(p[2].X, p[3].X))),
                Right = Math.Max(p[0].X, Math.Max(p[1].X, Math.Max(p[2].X, p[3].X))),
                Bottom = Math.Min(p[0].Y, Math.Min(p[1].Y, Math.Min(p[2].Y, p[3].Y))),
                Top = Math.Max(p[0].Y, Math.Max(p[1].Y, Math.Max(p[2].Y, p[3].Y))) };
            return CreatePageHighlight(i, pr, c);
        }

        // 페이지 좌표 사각형에 형광펜 주석을 만든다
        private bool CreatePageHighlight(int i, FS_RECTF pr, Color c)
        {
            // The rectangle is expected in page space with Bottom ≤ Top, as CreateHighlight and
            // Norm produce.
            float l = pr.Left, r = pr.Right, b = pr.Bottom, t = pr.Top;
            IntPtr ann = Native.FPDFPage_CreateAnnot(Page(i), Native.FPDF_ANNOT_HIGHLIGHT);
            if (ann == IntPtr.Zero) return false;
            // Color type 0 with alpha 255 sets an opaque color.
            Native.FPDFAnnot_SetColor(ann, 0, c.R, c.G, c.B, 255);
            // The quad order is top-left, top-right, bottom-left, bottom-right, which is the order
            // highlight quad points use.
            FS_QUADPOINTSF qp = new FS_QUADPOINTSF { X1 = l, Y1 = t, X2 = r, Y2 = t, X3 = l, Y3 = b, X4 = r, Y4 = b };
            Native.FPDFAnnot_AppendAttachmentPoints(ann, ref qp);
            FS_RECTF rc = new FS_RECTF { Left = l, Top = t, Right = r, Bottom = b };
            Native.FPDFAnnot_SetRect(ann, ref rc);
            // The print flag keeps the highlight in printed output.
            Native.FPDFAnnot_SetFlags(ann, Native.FPDF_ANNOT_FLAG_PRINT);
            Native.FPDFPage_CloseAnnot(ann);
            return true;
        }

        // 표시 좌표 점을 덮는 형광펜이 있나
        public int HighlightAt(int i, PointF disp, out RectangleF dispRect)
        {
            // Returns the matching annotation's index in the page's full annotation list, counting
            // every subtype, which is what MoveHighlight and RemoveHighlight expect.
            dispRect = RectangleF.Empty;
            lock (Lock)
            {
                if (i < 0 || i >= Count) return -1;
                PointF pg = ToPage(i, disp.X, disp.Y);
                IntPtr page = Page(i);
                int nn = Native.FPDFPage_GetAnnotCount(page);
                // Scans from the last annotation, so the most recently added match wins.
                for (int k = nn - 1; k >= 0; k--)
                {
                    IntPtr ann = Native.FPDFPage_GetAnnot(page, k);
                    if (ann == IntPtr.Zero) continue;
                    bool inside = false;
                    float l = 0, r = 0, t = 0, b = 0;
                    FS_RECTF rc;
                    if (Native.FPDFAnnot_GetSubtype(ann) == Native.FPDF_ANNOT_HIGHLIGHT && Native.FPDFAnnot_GetRect(ann, out rc) != 0)
                    {
                        l = Math.Min(rc.Left, rc.Right); r = Math.Max(rc.Left, rc.Right);
                        t = Math.Min(rc.Top, rc.Bottom); b = Math.Max(rc.Top, rc.Bottom);
                        // Allows one page unit of slack on every side. Here t holds the smaller y
                        // and b the larger.
                        inside = pg.X >= l - 1 && pg.X <= r + 1 && pg.Y >= t - 1 && pg.Y <= b + 1;
                    }
                    Native.FPDFPage_CloseAnnot(ann);
                    // b, the larger y, is passed as the top edge so RectToDisplay receives the
                    // corners in page orientation.
                    if (inside) { dispRect = RectToDisplay(i, l, b, r, t); return k; }
                }
                return -1;
            }
        }

        // 형광펜 이동: 원본을 '지우고 새 rect로 다시 그리는' 결정적 방식.
        // 되돌리기 한 번에 '이동 전 원본'이 돌아온다.
        public int MoveHighlight(int i, int k, RectangleF r)
        {
            // Returns the moved highlight's new annotation index, or -1.
            if (Locked) return -1;
            lock (Lock)
            {
                if (i < 0 || i >= Count || r.Width < 1 || r.Height < 1) return -1;
                IntPtr page = Page(i);
                if (k < 0 || k >= Native.FPDFPage_GetAnnotCount(page)) return -1;
                IntPtr ann = Native.FPDFPage_GetAnnot(page, k);
                if (ann == IntPtr.Zero) return -1;
                FS_RECTF old;
                bool ok = Native.FPDFAnnot_GetSubtype(ann) == Native.FPDF_ANNOT_HIGHLIGHT & Native.FPDFAnnot_GetRect(ann, out old) != 0;
                Native.FPDFPage_CloseAnnot(ann);
                if (!ok) return -1;
                // The snapshot or light step is prepared before the annotation is removed.
                UndoStep step = Light ? LightStep(i) : new UndoStep { Snap = SaveToBytes() };
                // Read before removal. ColorOf strips the appearance stream, but this annotation
                // is about to be removed anyway.
                Color c = ColorOf(i, k);
                step.HasAdd = true; step.Add = Norm(old); step.AddColor = c;   // 되돌리기: 다시 만든다
                PushStep(step);
                // Re-fetched because SaveToBytes above closed the cache.
                page = Page(i);
                Native.FPDFPage_RemoveAnnot(page, k);
                FS_RECTF nr;
                // On failure, Undo pops the step just pushed and restores the original, either by
                // snapshot or by recreating Add.
                if (!CreateHighlight(i, r, c, out nr)) { CloseCtx(); Undo(); return -1; }
                step.HasDel = true; step.Del = nr;                             // 되돌리기: 지운다
                // The new annotation is taken to be the last one on the page.
                int idx = Native.FPDFPage_GetAnnotCount(Page(i)) - 1;
                CloseCtx();
                MakeAppearance(i);
                Changed();
                return idx;
            }
        }

        // 형광펜의 색. AP를 걷어 낸 뒤 주석의 색을 읽고, 못 읽으면 기본색이다.
        private Color ColorOf(int i, int k)
        {
            // Fallback color when no color can be read.
            Color c = Color.FromArgb(255, 236, 61);     // 기본색
            IntPtr ann = Native.FPDFPage_GetAnnot(Page(i), k);
            if (ann == IntPtr.Zero) return c;
            // The stripped appearance stays stripped on the page, so callers that keep the
            // annotation must regenerate it, as HighlightColorOf does.
            Native.FPDFAnnot_SetAP(ann, 0 /*NORMAL*/, IntPtr.Zero);
            uint r, g, b, a;
            if (Native.FPDFAnnot_GetColor(ann, 0 /*COLOR*/, out r, out g, out b, out a) != 0)
                c = Color.FromArgb((int)r, (int)g, (int)b);
            Native.FPDFPage_CloseAnnot(ann);
            return c;
        }

        // 형광펜의 색(걷어 낸 AP는 다시 만든다)
        public Color HighlightColorOf(int i, int k)
        {
            // Rebuilds the appearance that ColorOf removed, so merely reading a color leaves the
            // page renderable as before.
            lock (Lock) { Color c = ColorOf(i, k); CloseCtx(); MakeAppearance(i); return c; }
        }

        // 형광펜 하나를 지운다
        public bool RemoveHighlight(int i, int k)
        {
            if (Locked) return false;
            lock (Lock)
            {
                if (i < 0 || i >= Count) return false;
                IntPtr page = Page(i);
                if (k < 0 || k >= Native.FPDFPage_GetAnnotCount(page)) return false;
                IntPtr ann = Native.FPDFPage_GetAnnot(page, k);
                if (ann == IntPtr.Zero) return false;
                FS_RECTF old;
                bool ok = Native.FPDFAnnot_GetSubtype(ann) == Native.FPDF_ANNOT_HIGHLIGHT & Native.FPDFAnnot_GetRect(ann, out old) != 0;
                Native.FPDFPage_CloseAnnot(ann);
                if (!ok) return false;
                PushRemoveStep(i, k, old);       // 되돌리기: 지운 것을 '그 자리에' 다시 만든다
                // Page(i) is re-fetched because PushRemoveStep may have taken a snapshot that
                // closed the cache.
                Native.FPDFPage_RemoveAnnot(Page(i), k);
                CloseCtx();
                Changed();
                return true;
            }
        }

        // 되돌리기 기록: 큰 파일에서는 '지운 것을 다시 만든다'를, 그 밖에는
        // 스냅샷 통째를 든다.
        private void PushRemoveStep(int i, int k, FS_RECTF rect)
        {
            // Must run before the annotation is removed, since it reads the color from index k. A
            // recreated highlight goes to the end of the annotation list, not back to index k.
            if (Light)
            {
                UndoStep s = LightStep(i);
                s.HasAdd = true; s.Add = Norm(rect); s.AddColor = ColorOf(i, k);
                PushStep(s);
                return;
            }
            PushUndo();
        }

        /// <summary>
        /// For example, {Left 50, Right 10, Top 20, Bottom 80} becomes {Left 10, Right 50, Bottom
        /// 20, Top 80}.
        /// </summary>
        private static FS_RECTF Norm(FS_RECTF r)
        {
            return new FS_RECTF
            {
                Left = Math.Min(r.Left, r.Right), Right = Math.Max(r.Left, r.Right),
                Bottom = Math.Min(r.Top, r.Bottom), Top = Math.Max(r.Top, r.Bottom)
            };
        }

        /// <summary>
        /// A page index that no longer exists, for example after deletions, makes this a no-op.
        /// </summary>
        private void UndoLight(UndoStep s)
        {
            int pi = s.Page;
            if (pi < 0 || pi >= Count) return;
            if (s.HasDel)
            {
                // 되돌리기: 만들었던 것과 가장 비슷한 형광펜을 짚어 지운다
                IntPtr page = Page(pi);
                int nn = Native.FPDFPage_GetAnnotCount(page);
                // Only a highlight whose four edges differ by less than 4 units in total
                // qualifies, and the closest one wins. For example, edges each off by 0.5 sum to 2
                // and are taken. Ties keep the higher index because of the strict comparison.
                int take = -1; float score = 4f;
                FS_RECTF want = Norm(s.Del);
                for (int k = nn - 1; k >= 0; k--)
                {
                    IntPtr an = Native.FPDFPage_GetAnnot(page, k);
                    if (an == IntPtr.Zero) continue;
                    FS_RECTF r;
                    if (Native.FPDFAnnot_GetSubtype(an) == Native.FPDF_ANNOT_HIGHLIGHT && Native.FPDFAnnot_GetRect(an, out r) != 0)
                    {
                        FS_RECTF n = Norm(r);
                        float d = Math.Abs(n.Left - want.Left) + Math.Abs(n.Right - want.Right)
                                + Math.Abs(n.Top - want.Top) + Math.Abs(n.Bottom - want.Bottom);
                        if (d < score) { score = d; take = k; }
                    }
                    Native.FPDFPage_CloseAnnot(an);
                }
                // Page is re-fetched in case the cache moved while scanning.
                if (take >= 0) Native.FPDFPage_RemoveAnnot(Page(pi), take);
            }
            if (s.HasAdd) CreatePageHighlight(pi, s.Add, s.AddColor);
            CloseCtx();
            // Only a recreated highlight needs a fresh appearance. Refresh then bumps Version so
            // cached renders are dropped.
            if (s.HasAdd) MakeAppearance(pi);
            Refresh();
        }

        /// <summary>
        /// At scale 0.05 a 612×792 page renders as 31×40 pixels. The bitmap is disposed
        /// immediately.
        /// </summary>
        private void MakeAppearance(int i)
        {
            // 작게 한 번 그려 AP 스트림을 만든다
            using (Render(i, 0.05f, Rectangle.Empty)) { }
        }

        /// <summary>
        /// Besides highlights, this also removes square and ink annotations under the point. Those
        /// always record a full snapshot, even for large files.
        /// </summary>
        public bool RemoveHighlightAt(int i, PointF disp)
        {
            if (Locked) return false;
            lock (Lock)
            {
                PointF pg = ToPage(i, disp.X, disp.Y);
                IntPtr page = Page(i);
                int n = Native.FPDFPage_GetAnnotCount(page);
                for (int k = n - 1; k >= 0; k--)
                {
                    IntPtr ann = Native.FPDFPage_GetAnnot(page, k);
                    if (ann == IntPtr.Zero) continue;
                    int sub = Native.FPDFAnnot_GetSubtype(ann);
                    bool hit = false;
                    FS_RECTF rc = new FS_RECTF();
                    if (sub == Native.FPDF_ANNOT_HIGHLIGHT || sub == Native.FPDF_ANNOT_SQUARE || sub == Native.FPDF_ANNOT_INK)   // 형광펜/사각형/잉크
                    {
                        if (Native.FPDFAnnot_GetRect(ann, out rc) != 0)
                        {
                            float l = Math.Min(rc.Left, rc.Right), r = Math.Max(rc.Left, rc.Right);
                            float t = Math.Min(rc.Top, rc.Bottom), b = Math.Max(rc.Top, rc.Bottom);
                            hit = pg.X >= l - 1 && pg.X <= r + 1 && pg.Y >= t - 1 && pg.Y <= b + 1;
                        }
                    }
                    Native.FPDFPage_CloseAnnot(ann);
                    if (hit)
                    {
                        if (sub == Native.FPDF_ANNOT_HIGHLIGHT) PushRemoveStep(i, k, rc); else PushUndo();   // 형광펜은 가볍게 기록할 수 있다
                        // Re-fetched because the step just recorded may have closed the cache.
                        page = Page(i);
                        Native.FPDFPage_RemoveAnnot(page, k);
                        CloseCtx();
                        Changed();
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Counts only highlights, while the indices used by HighlightAt and RemoveHighlight count
        /// every annotation subtype.
        /// </summary>
        public int HighlightCount(int i)
        {
            lock (Lock)
            {
                IntPtr page = Page(i);
                int n = Native.FPDFPage_GetAnnotCount(page);
                int c = 0;
                for (int k = 0; k < n; k++)
                {
                    IntPtr ann = Native.FPDFPage_GetAnnot(page, k);
                    if (ann == IntPtr.Zero) continue;
                    if (Native.FPDFAnnot_GetSubtype(ann) == Native.FPDF_ANNOT_HIGHLIGHT) c++;
                    Native.FPDFPage_CloseAnnot(ann);
                }
                return c;
            }
        }

        // ---- 저장 ----

        public byte[] SaveToBytes()
        {
            lock (Lock)
            {
                // Cached handles are released before saving.
                CloseCtx();
                MemoryStream ms = new MemoryStream();
                // Reused across callbacks and grown only when a block is larger than any earlier
                // one.
                byte[] chunk = new byte[0];
                // SaveAsCopy가 도는 동안 GC가 콜백을 거두지 않도록 KeepAlive로 잡아 둔다.
                WriteBlockFn cb = delegate(IntPtr self, IntPtr data, uint size)
                {
                    if (chunk.Length < size) chunk = new byte[(int)size];
                    Marshal.Copy(data, chunk, 0, (int)size);
                    ms.Write(chunk, 0, (int)size);
                    // Returning 1 tells PDFium the block was written.
                    return 1;
                };
                // Version 1 is the FPDF_FILEWRITE layout with a WriteBlock callback.
                FPDF_FILEWRITE fw = new FPDF_FILEWRITE { Version = 1, WriteBlock = Marshal.GetFunctionPointerForDelegate(cb) };
                // Writes a complete file rather than an appended incremental update.
                int r = Native.FPDF_SaveAsCopy(doc, ref fw, Native.FPDF_NO_INCREMENTAL);
                GC.KeepAlive(cb);
                if (r == 0) throw new Exception("PDF를 저장하지 못했습니다.");
                return ms.ToArray();
            }
        }

        /// <summary>
        /// True when the last SaveTo fell back to overwriting the target in place instead of
        /// replacing it.
        /// </summary>
        public bool LastSaveDirect { get; private set; }

        public void SaveTo(string path)
        {
            byte[] data = SaveToBytes();
            // For example, "a.pdf" gets a temporary file such as "a.pdf.iz3fa9c1.tmp" next to it,
            // using six hex characters of a new GUID.
            string tmp = path + ".iz" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp";
            File.WriteAllBytes(tmp, data);
            LastSaveDirect = false;
            try
            {
                if (!File.Exists(path))
                {
                    File.Move(tmp, path);
                }
                else
                {
                    // 바꿔치기가 안 되면 원래 파일에 제자리로 덮어쓴다
                    try { File.Replace(tmp, path, null, true); }
                    catch (Exception repEx) when (repEx is IOException || repEx is UnauthorizedAccessException)
                    {
                        // The fallback truncates the existing file and writes the new bytes
                        // through the same path.
                        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                        {
                            fs.SetLength(0);
                            fs.Write(data, 0, data.Length);
                        }
                        LastSaveDirect = true;
                        // The temporary copy is no longer needed. Failure to delete it is ignored.
                        try { File.Delete(tmp); } catch { }
                    }
                }
            }
            catch
            {
                // On any failure the temporary file is removed and the exception rethrown, and
                // Dirty stays set.
                try { File.Delete(tmp); } catch { }
                throw;
            }
            Dirty = false;
            // A new size can switch the document between snapshot and light undo for later edits.
            FileBytes = data.Length;
        }
    }
}
