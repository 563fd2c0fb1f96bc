/*
 * Declares the PDFium native entry points, the constants and struct layouts they take, and the
 * routine that locates and loads pdfium.dll. LoadEngine runs first: it picks a copy of the DLL
 * beside the executable, or else unpacks the gzip-compressed embedded resource into a per-version
 * cache folder. It then loads that exact file with LoadLibraryW, so later calls declared on
 * pdfium.dll use that copy, and it calls FPDF_InitLibrary. Loading runs under a lock and happens
 * once. Other code reads Loaded, EnginePath and ExtractSec to learn the result.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PdfViewer
{
    // PDFium 네이티브.
    internal static class Native
    {
        /// <summary>
        /// The single library name used by every DllImport below and as the file name in both
        /// SidePath and CachePath.
        /// </summary>
        private const string D = "pdfium.dll";
        /// <summary>임베드된 pdfium.dll의 버전 (Chromium/PDFium 빌드 번호).
        ///        vendor/pdfium.dll을 갱신하면 이 값도 함께 올려 준다 — 디스크 캐시 경로에 쓰인다.</summary>
        public const string EngineVersion = "158.0.8125";

        /// <summary>
        /// Used only by LoadEngineCore. SetLastError lets the failure message report
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern IntPtr LoadLibraryW(string path);
        [DllImport(D)] public static extern void FPDF_InitLibrary();
        [DllImport(D)] public static extern uint FPDF_GetLastError();
        /// <summary>
        /// The password is marshaled as an ANSI string. Turning off BestFitMapping stops characters
        /// the code page lacks from being swapped for look-alike characters.
        /// </summary>
        [DllImport(D, CharSet = CharSet.Ansi, BestFitMapping = false)] public static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, UIntPtr size, string password);
        [DllImport(D)] public static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport(D)] public static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport(D)] public static extern int FPDF_GetPageSizeByIndex(IntPtr doc, int index, out double w, out double h);
        [DllImport(D)] public static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport(D)] public static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(D)] public static extern IntPtr FPDF_CreateNewDocument();

        public const int FPDF_ANNOT = 0x01;    // RenderPageBitmap 플래그: 주석 표시
        public const int FPDF_PRINTING = 0x800; // RenderPageBitmap 플래그: 출력용 렌더링
        /// <summary>
        /// Pixel format code passed to FPDFBitmap_CreateEx, giving four bytes per pixel.
        /// </summary>
        public const int FPDFBitmap_BGRA = 4;
        public const int FPDF_ANNOT_SQUARE = 5;
        public const int FPDF_ANNOT_HIGHLIGHT = 9;
        public const int FPDF_ANNOT_INK = 15;
        public const int FPDF_ANNOT_FLAG_PRINT = 0x04;
        [DllImport(D)] public static extern IntPtr FPDFBitmap_CreateEx(int w, int h, int format, IntPtr scan0, int stride);
        [DllImport(D)] public static extern int FPDFBitmap_FillRect(IntPtr bmp, int l, int t, int w, int h, uint color);
        [DllImport(D)] public static extern void FPDFBitmap_Destroy(IntPtr bmp);
        [DllImport(D)] public static extern void FPDF_RenderPageBitmap(IntPtr bmp, IntPtr page, int sx, int sy, int w, int h, int rotate, int flags);
        [DllImport(D)] public static extern int FPDF_DeviceToPage(IntPtr page, int sx, int sy, int w, int h, int rotate, int dx, int dy, out double px, out double py);
        // 페이지 좌표 → 렌더링 비트맵 픽셀 변환.
        [DllImport(D)] public static extern int FPDF_PageToDevice(IntPtr page, int sx, int sy, int w, int h, int rotate, double px, double py, out int dx, out int dy);
        [DllImport(D)] public static extern void FPDFPage_Delete(IntPtr doc, int index);
        /// <summary>
        /// indices holds len page numbers. The array is marshaled as a plain int pointer, so len
        /// must not exceed its length.
        /// </summary>
        [DllImport(D)] public static extern int FPDF_MovePages(IntPtr doc, int[] indices, uint len, int dest);
        /// <summary>
        /// Copies the listed pages of src into dest, inserting them at position index.
        /// </summary>
        [DllImport(D)] public static extern int FPDF_ImportPagesByIndex(IntPtr dest, IntPtr src, int[] indices, uint len, int index);
        [DllImport(D)] public static extern int FPDFPage_GetRotation(IntPtr page);
        [DllImport(D)] public static extern void FPDFPage_SetRotation(IntPtr page, int rotate);

        [DllImport(D)] public static extern IntPtr FPDFPage_CreateAnnot(IntPtr page, int subtype);
        [DllImport(D)] public static extern void FPDFPage_CloseAnnot(IntPtr annot);
        [DllImport(D)] public static extern int FPDFPage_GetAnnotCount(IntPtr page);
        [DllImport(D)] public static extern IntPtr FPDFPage_GetAnnot(IntPtr page, int index);
        [DllImport(D)] public static extern int FPDFPage_RemoveAnnot(IntPtr page, int index);
        [DllImport(D)] public static extern int FPDFAnnot_GetSubtype(IntPtr annot);
        [DllImport(D)] public static extern int FPDFAnnot_SetColor(IntPtr annot, int type, uint r, uint g, uint b, uint a);
        /// <summary>
        /// The struct goes by reference, so its field order must match the native layout declared
        /// further down.
        /// </summary>
        [DllImport(D)] public static extern int FPDFAnnot_AppendAttachmentPoints(IntPtr annot, ref FS_QUADPOINTSF q);
        [DllImport(D)] public static extern int FPDFAnnot_SetRect(IntPtr annot, ref FS_RECTF r);
        [DllImport(D)] public static extern int FPDFAnnot_GetRect(IntPtr annot, out FS_RECTF r);
        [DllImport(D)] public static extern int FPDFAnnot_SetFlags(IntPtr annot, int flags);
        [DllImport(D)] public static extern int FPDFAnnot_GetColor(IntPtr annot, int type, out uint r, out uint g, out uint b, out uint a);
        // 모양(외형 스트림) 생성 — 이게 있어야 뷰어·인쇄기·다른 리더에서 색이 실제로 칠해진다
        [DllImport(D)] public static extern int FPDFAnnot_SetAP(IntPtr annot, int mode, IntPtr value);

        /// <summary>
        /// The writer struct is passed by reference. PDFium sends the output through its WriteBlock
        /// pointer, which is called once for each block.
        /// </summary>
        [DllImport(D)] public static extern int FPDF_SaveAsCopy(IntPtr doc, ref FPDF_FILEWRITE w, uint flags);
        /// <summary>
        /// Error code compared with FPDF_GetLastError to tell a missing or wrong password apart
        /// from other load failures.
        /// </summary>
        public const uint FPDF_ERR_PASSWORD = 4;
        public const uint FPDF_NO_INCREMENTAL = 2;

        // 실행 파일 옆에 pdfium.dll이 있으면 그것을, 없으면 버전별 캐시 폴더에 풀어 둔 것을 로드한다.
        private static string SidePath { get { return Path.Combine(Path.GetDirectoryName(AppInfo.ExePath) ?? "", D); } }
        /// <summary>
        /// Keying the folder on EngineVersion makes an older extracted DLL get ignored once the
        /// embedded one changes.
        /// </summary>
        private static string CachePath { get { return Path.Combine(AppInfo.DataDir, "engine", EngineVersion, D); } }

        /// <summary>
        /// Returns true only when neither copy exists. Any exception while building or checking the
        /// paths also counts as needing extraction.
        /// </summary>
        public static bool NeedsExtract() { try { return !File.Exists(SidePath) && !File.Exists(CachePath); } catch { return true; } }

        // 초기화와 네이티브 로드를 엔진 전역 잠금으로 직렬화한다.
        private static readonly object loadLock = new object();

        /// <summary>
        /// Repeated or concurrent calls are harmless: the loaded flag, checked under the lock,
        /// makes every call after the first return at once.
        /// </summary>
        public static void LoadEngine() { lock (loadLock) LoadEngineCore(); }

        private static void LoadEngineCore()
        {
            if (loaded) return;
            // The timer covers both extraction and loading, so ExtractSec is set even when nothing
            // was unpacked.
            DateTime t0 = DateTime.Now;
            string src = SidePath, path;
            // A DLL beside the executable always wins over the cache.
            if (File.Exists(src)) path = src;
            else
            {
                path = CachePath;
                string dir = Path.GetDirectoryName(path);
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(dir);
                    // The random suffix lets two processes extract at the same time without
                    // writing into the same file.
                    string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    using (Stream z = Assembly.GetExecutingAssembly().GetManifestResourceStream("PdfViewer.pdfium.dll.gz"))
                    using (GZipStream gz = new GZipStream(z, CompressionMode.Decompress))
                    using (FileStream fs = File.Create(tmp)) gz.CopyTo(fs);
                    // If Move fails, for instance because another process finished first and the
                    // target now exists, the temp file is deleted and the existing path is loaded.
                    try { File.Move(tmp, path); } catch { try { File.Delete(tmp); } catch { } }
                }
            }
            // Loading by full path puts this copy into the process before any pdfium.dll import is
            // resolved.
            if (LoadLibraryW(path) == IntPtr.Zero)
                throw new Exception("PDF 엔진을 불러오지 못했습니다: " + path + " (오류 " + Marshal.GetLastWin32Error() + ")");
            EnginePath = path;
            FPDF_InitLibrary();
            // Set only after FPDF_InitLibrary returns, so Loaded never reports true for an engine
            // that is not yet initialized. If anything above throws, the flag stays false and the
            // next call tries again.
            loaded = true;
            ExtractSec = (DateTime.Now - t0).TotalSeconds;
        }

        /// <summary>
        /// Volatile lets Loaded, which is read without the lock, see the write made inside it.
        /// </summary>
        private static volatile bool loaded;
        public static bool Loaded { get { return loaded; } }
        public static string EnginePath { get; private set; }
        public static double ExtractSec { get; private set; }

        // 텍스트 추출·검색
        [DllImport(D)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport(D)] public static extern void FPDFText_ClosePage(IntPtr tp);
        [DllImport(D)] public static extern int FPDFText_CountChars(IntPtr tp);
        /// <summary>
        /// Fills buf with UTF-16 text for count characters starting at start.
        /// </summary>
        [DllImport(D, CharSet=CharSet.Unicode)] public static extern int FPDFText_GetText(IntPtr tp, int start, int count, [Out] char[] buf);
        /// <summary>
        /// xt and yt are the tolerances around the point in page space.
        /// </summary>
        [DllImport(D)] public static extern int FPDFText_GetCharIndexAtPos(IntPtr tp, double x, double y, double xt, double yt);
        [DllImport(D)] public static extern int FPDFText_CountRects(IntPtr tp, int start, int count);
        [DllImport(D)] public static extern int FPDFText_GetRect(IntPtr tp, int i, out double l, out double t, out double r, out double b);
        /// <summary>
        /// Returns a search handle that FPDFText_FindNext advances. Each handle must be released
        /// with FPDFText_FindClose.
        /// </summary>
        [DllImport(D, CharSet=CharSet.Unicode)] public static extern IntPtr FPDFText_FindStart(IntPtr tp, string what, uint flags, int start);
        [DllImport(D)] public static extern int FPDFText_FindNext(IntPtr h);
        [DllImport(D)] public static extern int FPDFText_GetSchResultIndex(IntPtr h);
        [DllImport(D)] public static extern int FPDFText_GetSchCount(IntPtr h);
        [DllImport(D)] public static extern void FPDFText_FindClose(IntPtr h);
    }
    // PDFium 구조체 — 필드 순서는 PDFium 헤더와 같다.
    [StructLayout(LayoutKind.Sequential)]
    internal struct FS_RECTF { public float Left, Top, Right, Bottom; }

    /// <summary>
    /// Holds four corner points, x then y, in the same order as the native quad-point struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FS_QUADPOINTSF { public float X1, Y1, X2, Y2, X3, Y3, X4, Y4; }

    // FPDF_SaveAsCopy가 블록마다 부르는 콜백. 1을 돌려주면 쓴 것으로 본다.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int WriteBlockFn(IntPtr self, IntPtr data, uint size);

    /// <summary>
    /// WriteBlock holds a function pointer made from a WriteBlockFn delegate. That delegate must
    /// stay referenced until FPDF_SaveAsCopy returns, or the garbage collector may free it while
    /// native code still calls it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FPDF_FILEWRITE { public int Version; public IntPtr WriteBlock; }

    /// <summary>
    /// Pairs a page index with a list of rectangles. Rects starts empty rather than null, so
    /// callers can add to it directly.
    /// </summary>
    internal class Hit { public int Page; public System.Collections.Generic.List<System.Drawing.RectangleF> Rects = new System.Collections.Generic.List<System.Drawing.RectangleF>(); }
}
