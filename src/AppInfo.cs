/*
 * Holds the app's identity constants, version text, update-check address and UI colours in one
 * static class. It also loads the icon and logo from embedded resources, records when the process
 * started, and supplies a per-user data folder. Other code reads these members directly. Each read
 * of AppIcon or Logo builds a new object, and each read of DataDir makes sure the folder exists.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace PdfViewer {
    /// <summary>공용 앱 식별 상수.</summary>
    static class AppInfo {
        public const string Name        = "Iz Quick PDF Viewer";
        public const string Id          = "pdfviewer";
        public const string Version     = "1.1.2.0";
        public const bool   Store       = false;     // Store 앱 아님
        public const string HomeUrl     = "https://apps.example";
        public const string VersionUrl  = "https://apps.example/pdfviewer/version.json";
        public const string VersionUrlFallback = "https://apps.example/pdftojpg/version.json";
        public const string ReportUrlDefault   = "https://contact.apps.example/report";
        public const string PageUrl     = "https://apps.example/apps/pdfviewer/";
        public const string QnaUrl      = "https://apps.example/qna/?cat=pdfviewer";
        public static string KindText    { get { return "베타판"; } }
        public static string VersionText { get { return "V" + Version; } }
        /// <summary>
        /// The IZ_UPDATE_URL environment variable overrides the update address when it is set,
        /// otherwise VersionUrl is used; it is read again on every access.
        /// </summary>
        public static string UpdateUrl   { get { return Environment.GetEnvironmentVariable("IZ_UPDATE_URL") ?? VersionUrl; } }

        /// <summary>실행 중 exe 전체 경로.</summary>
        public static string ExePath { get { return Assembly.GetExecutingAssembly().Location; } }

        /// <summary>프로세스 시작 시각.</summary>
        static DateTime SafeStart() {
            // Reading the start time can throw, for example when access is denied; the fallback is
            // the moment AppInfo is first initialized, not the real process start.
            try { return Process.GetCurrentProcess().StartTime; } catch { return DateTime.Now; }
        }
        /// <summary>
        /// Evaluated once, during type initialization, and fixed for the rest of the process.
        /// </summary>
        public static readonly DateTime StartTime = SafeStart();

        /// <summary>내장 앱 아이콘. 없으면 exe 연결 아이콘.</summary>
        public static Icon AppIcon {
            get {
                try {
                    // A null stream means the resource is missing, so the code skips to the exe's
                    // associated icon; null is returned only if both sources fail.
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PdfViewer.app.ico"))
                        if (s != null) return new Icon(s);   // Icon 은 호출자가 Dispose
                } catch {}
                try { return Icon.ExtractAssociatedIcon(ExePath); } catch { return null; }
            }
        }

        /// <summary>로고 비트맵. 매번 새 인스턴스 — 호출자가 Dispose.</summary>
        public static Image Logo {
            get {
                // The copy lets the caller keep using the image after the resource stream and the
                // decoded image are disposed at the end of this block.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PdfViewer.logo.png"))
                    using (Image img = Image.FromStream(s))
                        return new Bitmap(img);     // 스트림 해제 후에도 쓰도록 복사본
            }
        }

        /// <summary>흐린 텍스트색.</summary>
        public static readonly System.Drawing.Color Dim    = System.Drawing.Color.FromArgb(120, 120, 120);
        public static readonly System.Drawing.Color Bad    = System.Drawing.Color.FromArgb(179, 38, 30);
        /// <summary>브랜드 액센트 — 오렌지(채움 용도).</summary>
        public static readonly System.Drawing.Color Accent = System.Drawing.Color.FromArgb(196, 86, 18);
        /// <summary>글씨 용도 진한 오렌지.</summary>
        public static readonly System.Drawing.Color AccentDark = System.Drawing.Color.FromArgb(156, 68, 14);
        /// <summary>남빛.</summary>
        public static readonly System.Drawing.Color Navy   = System.Drawing.Color.FromArgb(31, 58, 104);

        /// <summary>앱 데이터 폴더(%LOCALAPPDATA%). 없으면 생성.</summary>
        public static string DataDir {
            get {
                // The path is %LOCALAPPDATA%\TalleTo\PDFViewer.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalleTo", "PDFViewer");
                // CreateDirectory does nothing when the folder exists, so every read is cheap; it
                // throws if the folder cannot be created, and callers see that exception.
                Directory.CreateDirectory(d);
                return d;
            }
        }
    }
}
