using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PdfViewer {
    /// <summary>사용자 설정 — 데이터 폴더의 settings.ini(UTF-8, BOM 없음, "키=값" 한 줄씩).</summary>
    sealed class Settings {
        /// <summary>사용자 지정 형광펜 색(ARGB, 불투명). 최근 것이 앞, 네 개까지.</summary>
        public List<int> HlCustom = new List<int>();
        /// <summary>최근 파일. 최근 것이 앞, 열 개까지.</summary>
        public List<string> Recent = new List<string>();

        static string FilePath { get { return Path.Combine(AppInfo.DataDir, "settings.ini"); } }

        /// <summary>파일이 없거나 읽을 수 없으면 빈 설정.</summary>
        public static Settings Load() {
            var s = new Settings();
            try {
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                    int q = line.IndexOf('=');
                    if (q <= 0) continue;
                    string k = line.Substring(0, q), v = line.Substring(q + 1);
                    int c;
                    if (k == "hl" && int.TryParse(v, System.Globalization.NumberStyles.HexNumber, null, out c)) s.HlCustom.Add(c | unchecked((int)0xFF000000));
                    else if (k == "recent" && v.Length > 0) s.Recent.Add(v);
                }
            } catch { return new Settings(); }
            return s;
        }

        public void Save() {
            var sb = new StringBuilder();
            foreach (int c in HlCustom) sb.Append("hl=").Append(c.ToString("X8")).Append('\n');
            foreach (string r in Recent) sb.Append("recent=").Append(r).Append('\n');
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
        }

        public void AddHlCustom(int argb) {
            argb |= unchecked((int)0xFF000000);   // 늘 불투명으로 둔다
            HlCustom.Remove(argb);
            HlCustom.Insert(0, argb);
            if (HlCustom.Count > 4) HlCustom.RemoveRange(4, HlCustom.Count - 4);
        }

        public void AddRecent(string path) {
            Recent.RemoveAll(r => string.Equals(r, path, StringComparison.OrdinalIgnoreCase));
            Recent.Insert(0, path);
            if (Recent.Count > 10) Recent.RemoveRange(10, Recent.Count - 10);
        }
    }

    /// <summary>최근 파일이 있는지 작업 스레드에서 확인한다 — 느린 네트워크 경로가 호출자를 붙잡지 않게.</summary>
    static class RecentProbe {
        /// <summary>경로마다 작업 하나. 모두 끝나거나 ms가 지나면 돌아온다(끝나지 않은 것은 계속 확인 중).</summary>
        public static Task<bool>[] Start(string[] paths, int ms) {
            Task<bool>[] tasks = paths.Select(p => Task.Run(() => File.Exists(p))).ToArray();
            Task.WaitAll(tasks, ms);
            return tasks;
        }
    }
}
