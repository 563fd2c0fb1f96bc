/*
 * Registers the app as a PDF handler for the current user only. It writes a ProgId with its open
 * command and icon, an OpenWithProgids entry, an Applications entry keyed by the exe name, and
 * Capabilities linked from RegisteredApplications, then tells the shell that associations changed.
 * RefreshIfRegistered runs Register again only when a registration exists and its stored command
 * no longer matches the running exe. IsDefault first asks the shell for the effective .pdf handler
 * and then falls back to UserChoice. The default handler is never forced; OpenSettings sends the
 * user to the Settings page instead.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PdfViewer {
    /// <summary>PDF 기본 프로그램 등록 + 설정 창 열기.
    /// 기본 앱은 레지스트리로 강제하지 않고 설정 창을 연다.</summary>
    static class DefaultApp {
        /// <summary>
        /// The same value appears as literal key paths in Register and RefreshIfRegistered, so
        /// renaming it means changing those strings too.
        /// </summary>
        public const string ProgId = "TalleTo.PDFViewer";
        /// <summary>
        /// Stored as a path relative to HKCU under RegisteredApplications, which is how the shell
        /// finds this Capabilities key.
        /// </summary>
        const string CapKey = @"Software\TalleTo\PDFViewer\Capabilities";

        /// <summary>
        /// For an exe at C:\My Apps\v.exe this gives "C:\My Apps\v.exe" "%1" with both parts
        /// quoted, so paths with spaces stay whole; the shell replaces %1 with the file being
        /// opened.
        /// </summary>
        static string Command { get { return "\"" + AppInfo.ExePath + "\" \"%1\""; } }

        /// <summary>문서 아이콘 파일 경로 — 내장 리소스를 데이터 폴더에 풀어 둔다. 실패하면 null.</summary>
        static string FileIconPath() {
            // A new version gets a new file name, so a changed icon is extracted again instead of
            // reusing an old file; old files are left in place.
            string dt = System.IO.Path.Combine(AppInfo.DataDir, "pdf_file_" + AppInfo.Version + ".ico");   // 버전별 파일명
            try {
                // An existing file is reused as it is, without checking its contents.
                if (!System.IO.File.Exists(dt)) {
                    // A missing resource returns null, and Register then falls back to the exe's
                    // own icon.
                    using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("PdfViewer.file.ico")) { if (s == null) return null; using (var f = System.IO.File.Create(dt)) s.CopyTo(f); }
                }
                return dt;
            } catch { return null; }
        }

        /// <summary>HKCU 에 등록.</summary>
        public static void Register() {
            // ① ProgId 명령/아이콘
            string iconLoc = AppInfo.ExePath, fileIcon = FileIconPath();
            // CreateSubKey opens the key if it exists, so calling Register again overwrites the
            // values in place.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\TalleTo.PDFViewer")) {
                k.SetValue("", "PDF 문서 (Iz Quick PDF Viewer)"); k.SetValue("FriendlyTypeName", "PDF 문서");
                using (var cmd = k.CreateSubKey(@"shell\open\command")) cmd.SetValue("", Command);
                // The ",0" suffix selects the first icon in the file.
                using (var ic = k.CreateSubKey("DefaultIcon")) ic.SetValue("", fileIcon != null ? "\"" + fileIcon + "\",0" : "\"" + iconLoc + "\",0");   // 문서 아이콘, 없으면 EXE
                using (var ap = k.CreateSubKey("Application")) { ap.SetValue("ApplicationName", "Iz Quick PDF Viewer"); ap.SetValue("ApplicationCompany", "Example Software"); }
            }
            // ② 연결 목록에 제안
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
                k.SetValue(ProgId, new byte[0], RegistryValueKind.None);
            // ③ 실행파일 자체를 앱으로 등록(설정 목록에서 보이게)
            string exe = System.IO.Path.GetFileName(AppInfo.ExePath);
            // The key is named by the exe file name only, so two copies with the same file name
            // share it and the most recent Register wins.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\" + exe)) {
                k.SetValue("FriendlyAppName", "Iz Quick PDF Viewer");
                using (var cmd = k.CreateSubKey(@"shell\open\command")) cmd.SetValue("", Command);
                using (var st = k.CreateSubKey("SupportedTypes")) st.SetValue(".pdf", "");
            }
            // ④ Capabilities
            using (var k = Registry.CurrentUser.CreateSubKey(CapKey)) {
                k.SetValue("ApplicationName", "Iz Quick PDF Viewer");
                k.SetValue("ApplicationDescription", "가볍고 빠른 PDF 보기·간단 편집");
                using (var fa = k.CreateSubKey("FileAssociations")) fa.SetValue(".pdf", ProgId);
            }
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
                k.SetValue(ProgId, CapKey);
            // Without this notification, Explorer may keep showing old icons and handlers until it
            // refreshes on its own.
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);   // SHCNE_ASSOCCHANGED
        }

        /// <summary>이미 등록된 경우에만 — 실행 경로가 바뀌었으면 다시 등록한다.</summary>
        public static void RefreshIfRegistered() {
            // Every failure, including one inside Register, is swallowed, so startup continues
            // with whatever registration is already there.
            try {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\TalleTo.PDFViewer\shell\open\command")) {
                    if (k == null) return;   // 등록한 적 없음
                    // The comparison ignores case, so only a real path change triggers Register,
                    // for example after the exe is moved to another folder.
                    if (string.Equals(k.GetValue("") as string, Command, StringComparison.OrdinalIgnoreCase)) return;
                }
                Register();
            } catch {}
        }

        /// <summary>
        /// Only the RegisteredApplications value is checked; the other keys that Register writes
        /// are not inspected.
        /// </summary>
        public static bool IsRegistered() {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications"))
                return k?.GetValue(ProgId) != null;
        }

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        static extern int AssocQueryString(int flags, int str, string assoc, string extra, System.Text.StringBuilder outBuf, ref uint outLen);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetCurrentApplicationUserModelId(ref uint length, System.Text.StringBuilder id);
        [DllImport("shell32.dll")] static extern void SHChangeNotify(int e, int f, IntPtr a, IntPtr b);

        /// <summary>.pdf 기본 프로그램이 이 앱인지.</summary>
        public static bool IsDefault() {
            // OS 에 지금 유효한 .pdf 연결의 앱 이름을 직접 묻는다
            try {
                uint len = 512; var sb = new System.Text.StringBuilder((int)len);
                // A return of 0 means success; the friendly name reported by the shell is compared
                // with the display name that Register writes.
                if (AssocQueryString(0x20 /*ASSOCF_NOTRUNCATE*/, 4 /*ASSOCSTR_FRIENDLYAPPNAME*/, ".pdf", "open", sb, ref len) == 0
                    && string.Equals(sb.ToString(), "Iz Quick PDF Viewer", StringComparison.OrdinalIgnoreCase)) return true;
            } catch {}
            // This fallback is used when the shell query fails or reports another name; a missing
            // UserChoice key leaves p null, so the result is false.
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoice")) {
                string p = k?.GetValue("ProgId") as string;
                // A match is either this ProgId or any ProgId containing the exe's file name, such
                // as one the shell built from the Applications entry.
                return p != null && (p == ProgId || p.IndexOf(System.IO.Path.GetFileName(AppInfo.ExePath), StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        /// <summary>기본 앱 설정 창을 연다(registeredAppUser=ProgId).
        /// 못 열면 기본 앱 설정 최상위로 폴백.</summary>
        public static void OpenSettings() {
            // registeredAppUser names the value under RegisteredApplications, so Settings can open
            // this app's own page.
            string modern = "ms-settings:defaultapps?registeredAppUser=" + ProgId;
            // If this launch throws, the general default-apps page is tried; a second failure is
            // ignored, so this method does not throw from either launch.
            try { Process.Start(new ProcessStartInfo(modern) { UseShellExecute = true }); return; } catch {}
            try { Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }); } catch {}
        }
    }
}
