using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PdfViewer {
    /// <summary>이 앱이 호출할 수 있는 형제 앱 1종의 고정 정보.
    /// 찾기·실행은 버전에 의존하지 않는다.</summary>
    sealed class LinkedApp {
        public string Name;        // 사용자에게 보이는 이름
        public string Feature;     // 기능 이름 (실패 안내)
        public string PkgName;     // Appx 패키지명
        public string StoreId;     // Store 제품 ID
        public string AppId;       // AppxManifest 의 Application Id
        public string Alias;       // WindowsApps 실행 별칭 .exe
        public string ShellPrefix; // HKCU SystemFileAssociations .pdf\shell 의 고정 키 접두(예 "IzPdfToTxt")
        public string[] LnkNames;  // Start Menu\Programs\"I'z Works" 의 바로가기 이름들
        public string BetaPrefix;  // 베타 실행파일 접두 (예 "Iz_pdfMnS_v")
        public string Slug;        // 안내 페이지 /apps/{slug}/
        public string GuideUrl           { get { return "https://apps.example/apps/" + Slug + "/"; } }
        public string StoreUrl           { get { return "ms-windows-store://pdp/?productid=" + StoreId; } }
        /// <summary>
        /// For example, Txt gives "TalleTo.IzPDFtoTXT_d873qfec6k6ft!IzPdfToTxt".
        /// </summary>
        public string Aumid              { get { return PkgName + "_" + Apps.PublisherHash + "!" + AppId; } }
        /// <summary>
        /// Concatenated directly before the quoted path, so it must carry its own trailing space:
        /// Print yields --rc "C:\a.pdf".
        /// </summary>
        public string ArgsBefore = ""; // 대상 경로 앞에 붙는 인자. 기본은 없음
    }

    /// <summary>찾은 대상 — Exe(파일) 또는 Aumid(패키지) 중 하나.</summary>
    sealed class FoundApp {
        public string Exe;     // 실행 파일 전체 경로. 없으면 null
        public string Aumid;   // AppUserModelID. 없으면 null
        public string How;     // 어떻게 찾았는지(진단용)
        public override string ToString() { return How + ":" + (Exe ?? Aumid); }
    }

    /// <summary>형제 앱 위치·실행. 버전 폴더를 스캔하지 않는다.</summary>
    static class Apps {
        public const string PublisherHash = "d873qfec6k6ft"; // AppUserModelID 게시자 해시
        public static readonly LinkedApp Print = new LinkedApp { Name = "Iz PDF Print", Feature = "인쇄",         PkgName = "TalleTo.IzpdfPrint",       StoreId = "STORE_PRODUCT_ID_PRINT", AppId = "IzPdfPrint", Alias = "izpdfprint.exe",  ShellPrefix = "IzPdfPrint", LnkNames = new[] { "Iz pdf Print", "I'z pdf Print", "Iz PDF Print", "I'z PDF Print" }, BetaPrefix = "Iz_pdfPrint_v",  Slug = "pdfprint", ArgsBefore = "--rc " };
        public static readonly LinkedApp Txt   = new LinkedApp { Name = "Iz PDF to TXT",   Feature = "TXT로 바꾸기",  PkgName = "TalleTo.IzPDFtoTXT",     StoreId = "STORE_PRODUCT_ID_TXT", AppId = "IzPdfToTxt", Alias = "izpdftotxt.exe", ShellPrefix = "IzPdfToTxt", LnkNames = new[] { "Iz PDF to TXT", "I'z PDF to TXT" }, BetaPrefix = "Iz_PDFtoTXT_v", Slug = "pdftotxt" };
        public static readonly LinkedApp Jpg   = new LinkedApp { Name = "Iz PDF to JPG",   Feature = "JPG로 바꾸기",  PkgName = "TalleTo.IzpdfTojpg",       StoreId = "STORE_PRODUCT_ID_JPG", AppId = "IzPdfToJpg", Alias = "izpdftojpg.exe", ShellPrefix = "IzPdfToJpg", LnkNames = new[] { "Iz PDF to JPG", "I'z PDF to JPG" }, BetaPrefix = "Iz_PDFtoJPG_v", Slug = "pdftojpg" };
        /// <summary>
        /// Alias is null here, so a Store install of this app is always launched by AUMID, never
        /// through an alias exe.
        /// </summary>
        public static readonly LinkedApp MnS   = new LinkedApp { Name = "Iz PDF Merge & Split", Feature = "합치기·나누기", PkgName = "TalleTo.IzpdfMergeSplit", StoreId = "STORE_PRODUCT_ID_MNS", AppId = "App", Alias = null, ShellPrefix = "IzPdfMnS", LnkNames = new[] { "Iz PDF Merge & Split", "I'z PDF Merge & Split" }, BetaPrefix = "Iz_pdfMnS_v",  Slug = "pdfmns" };

        public static readonly LinkedApp[] All = new[] { Print, Txt, Jpg, MnS };

        const string PkgRepo = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
        const string ShellRoot = @"Software\Classes\SystemFileAssociations\.pdf\shell";

        /// <summary>셀프테스트용 — 설치 없는 상태를 강제한다.</summary>
        static bool NoApps { get { return Environment.GetEnvironmentVariable("IZ_TEST_NOAPPS") == "1"; } }

        // ===== 찾기 =====

        /// <summary>형제 앱을 찾는다.
        /// ① Store 패키지 ② .pdf 쉘 명령 ③ Start Menu 바로가기 ④ 같은 폴더의 베타 실행파일.
        /// 못 찾으면 null.</summary>
        public static FoundApp Find(LinkedApp a, string exeDir = null) {
            if (NoApps) return null;   // 셀프테스트: 설치 없는 상태 강제
            // The first non-null result wins, so a Store install outranks the shell key, the
            // shortcut and the beta exe.
            return FindStore(a) ?? FindShell(a) ?? FindLnk(a) ?? FindSameFolder(a, exeDir ?? SafeExeDir());
        }
        static string SafeExeDir() {
            try { return Path.GetDirectoryName(AppInfo.ExePath); } catch { return null; }
        }

        /// <summary>① Store 설치 형제 앱.</summary>
        public static FoundApp FindStore(LinkedApp a) {
            try {
                using (RegistryKey repo = Registry.CurrentUser.OpenSubKey(PkgRepo)) {
                    if (repo == null) return null;
                    // Only the start and end of the package key name are matched, so any version
                    // in between qualifies.
                    bool installed = repo.GetSubKeyNames().Any(n =>
                        n.StartsWith(a.PkgName + "_", StringComparison.OrdinalIgnoreCase) &&
                        n.EndsWith("__" + PublisherHash, StringComparison.OrdinalIgnoreCase));
                    if (!installed) return null;
                }
                if (a.Alias != null) {
                    // The execution alias is preferred because it can be started as a plain exe.
                    string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps", a.Alias);
                    if (File.Exists(p)) return new FoundApp { Exe = p, How = "store" };
                }
                // Installed but with no alias file, it falls back to activation by AUMID.
                return new FoundApp { Aumid = a.Aumid, How = "store" };
            } catch { return null; }
        }

        /// <summary>② 배포판 설치 형제 앱 — HKCU\Software\Classes\SystemFileAssociations\.pdf\shell 의 고정 접두 키.</summary>
        public static FoundApp FindShell(LinkedApp a) {
            try {
                using (RegistryKey shell = Registry.CurrentUser.OpenSubKey(ShellRoot)) {
                    if (shell == null) return null;
                    // The keys are sorted case-insensitively so the choice among several keys with
                    // the same prefix is repeatable. The first key whose command is runnable wins.
                    foreach (string k in shell.GetSubKeyNames().Where(n => n.StartsWith(a.ShellPrefix, StringComparison.OrdinalIgnoreCase)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)) {
                        using (RegistryKey cmd = shell.OpenSubKey(k + @"\command")) {
                            // A missing command key gives null, which FirstToken turns into null
                            // and IsRunnable rejects.
                            string exe = FirstToken(cmd?.GetValue(null) as string);
                            if (IsRunnable(exe)) return new FoundApp { Exe = exe, How = "shell" };
                        }
                    }
                }
            } catch {}
            return null;
        }

        /// <summary>③ Start Menu\Programs\"I'z Works" 의 바로가기.</summary>
        public static FoundApp FindLnk(LinkedApp a) {
            try {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "I'z Works");
                if (!Directory.Exists(dir)) return null;
                // Names are tried in array order. A shortcut whose target is missing or not
                // runnable is skipped.
                foreach (string name in a.LnkNames) {
                    string lnk = Path.Combine(dir, name + ".lnk");
                    if (!File.Exists(lnk)) continue;
                    string target = LnkTarget(lnk);
                    if (IsRunnable(target)) return new FoundApp { Exe = target, How = "lnk" };
                }
            } catch {}
            return null;
        }

        /// <summary>④ 지정 폴더의 베타 실행파일 중 가장 높은 버전.</summary>
        public static FoundApp FindSameFolder(LinkedApp a, string dir) {
            try {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
                // The version is the text after the prefix, e.g. "Iz_pdfMnS_v1.2.3.exe" gives
                // 1.2.3. An unparsable suffix ranks as 0.0 but is still picked when nothing else
                // exists.
                var best = Directory.GetFiles(dir, a.BetaPrefix + "*.exe")
                    .Select(f => new { f, v = VerOf(Path.GetFileNameWithoutExtension(f).Substring(a.BetaPrefix.Length)) })
                    .OrderByDescending(x => x.v).FirstOrDefault();
                return best == null ? null : new FoundApp { Exe = best.f, How = "folder" };
            } catch { return null; }
        }
        static Version VerOf(string s) { Version v; return Version.TryParse(s, out v) ? v : new Version(0, 0); }

        /// <summary>직접 실행할 수 있는 exe 인지. WindowsApps 폴더 안의 파일은 직접 실행하지 않는다.</summary>
        static bool IsRunnable(string exe) {
            if (string.IsNullOrEmpty(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            if (exe.IndexOf(@"\Program Files\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0) return false;   // Store 패키지 폴더 — 접근 거부
            return File.Exists(exe);
        }

        /// <summary>쉘 명령줄에서 첫 토큰(실행 파일 경로).</summary>
        public static string FirstToken(string cmd) {
            if (string.IsNullOrWhiteSpace(cmd)) return null;
            // Variables such as %LOCALAPPDATA% are expanded before parsing.
            cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
            // A quoted path returns the text inside the first pair of quotes: "C:\x\a.exe" "%1"
            // gives C:\x\a.exe. Empty or unclosed quotes give null.
            if (cmd[0] == '"') { int q = cmd.IndexOf('"', 1); return q > 1 ? cmd.Substring(1, q - 1) : null; }
            // Cutting after the first ".exe" keeps unquoted paths with spaces whole: C:\Program
            // Files\x.exe %1 gives C:\Program Files\x.exe.
            int i = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return i > 0 ? cmd.Substring(0, i + 4) : cmd.Split(' ')[0];
        }

        /// <summary>바로가기(.lnk) 대상 경로. WScript.Shell 늦은 바인딩.</summary>
        static string LnkTarget(string lnk) {
            object shell = null, sc = null;
            try {
                // Late binding needs no interop reference. A missing ProgID gives null.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return null;
                shell = Activator.CreateInstance(t);
                sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                return sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null) as string;
            } catch { return null; }
            finally {
                // Both COM objects are released here on every path, including after an exception.
                if (sc != null && Marshal.IsComObject(sc)) Marshal.ReleaseComObject(sc);
                if (shell != null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
            }
        }

        // ===== 실행 =====

        /// <summary>경로를 따옴표로 감싼다.</summary>
        public static string Quote(string file) { return "\"" + file + "\""; }

        /// <summary>앱을 띄우고 프로세스 ID 를 돌려준다. extraArgs 가 없으면 ArgsBefore + 따옴표 친 대상 경로.</summary>
        public static int Launch(FoundApp f, LinkedApp a, string file, string extraArgs = null) {
            // A non-null extraArgs replaces everything, including ArgsBefore and the file.
            string args = extraArgs ?? (a.ArgsBefore + Quote(file));
            if (f.Exe != null) {
                var psi = new ProcessStartInfo(f.Exe, args) { UseShellExecute = false };
                // A null or folderless file, or an invalid path, leaves the working directory
                // unset.
                try { string dir = Path.GetDirectoryName(file); if (Directory.Exists(dir)) psi.WorkingDirectory = dir; } catch {}
                // Returns 0 when no Process object comes back.
                using (Process p = Process.Start(psi)) return p?.Id ?? 0;
            }
            // Reached only when Exe is null, i.e. the Aumid path. Activation errors propagate to
            // the caller as exceptions.
            var mgr = (IApplicationActivationManager)new ApplicationActivationManager();
            try { uint pid; mgr.ActivateApplication(f.Aumid, args, 0, out pid); return (int)pid; }
            finally { Marshal.ReleaseComObject(mgr); }
        }

        // ===== COM 인터페이스 =====

        [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")] class ApplicationActivationManager {}

        /// <summary>
        /// COM calls go by slot order, so the unused methods stay declared to keep
        /// ActivateApplication's position. The order must not change.
        /// </summary>
        [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IApplicationActivationManager {
            void ActivateApplication([MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [MarshalAs(UnmanagedType.LPWStr)] string arguments, int options, out uint processId);
            void ActivateForFile();
            void ActivateForProtocol();
        }
    }
}
