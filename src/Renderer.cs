/*
 * Renders pages on one background thread per document. WantMain replaces the whole pending queue
 * under a lock and wakes the thread, which takes jobs front to back, drops those whose Skip
 * returns true, renders the rest and passes each bitmap to Done on the render thread. Dispose sets
 * stop and empties the queue; the loop ends at its next wait or after the render in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading;

namespace PdfViewer {
    /// <summary>렌더 요청 하나. Key는 판·쪽·배율·영역을 한 문자열로 묶는다(DocView의 캐시 표식).</summary>
    sealed class RenderJob {
        public int Version, Page;
        public float Scale;
        public Rectangle Region;       // 비면 쪽 전체
        public object Owner;
        public Action<RenderJob, Bitmap, double> Done;
        public Func<bool> Skip;        // true면 그리지 않고 버린다
        public string Key {
            // Version 3, page 12, scale 1.5, full page gives "3|12|1.5|0,0,0,0"; "R" round-trips
            // the scale so nearby scales never share a key.
            get { return Version + "|" + Page + "|" + Scale.ToString("R", CultureInfo.InvariantCulture) + "|" + Region.X + "," + Region.Y + "," + Region.Width + "," + Region.Height; }
        }
    }

    /// <summary>문서 하나의 백그라운드 렌더러. 새 WantMain은 아직 기다리는 본문 작업을 갈아 치운다.</summary>
    sealed class Renderer : IDisposable {
        readonly PdfDoc doc;
        readonly object gate = new object();
        /// <summary>
        /// Always replaced as a whole, never appended to.
        /// </summary>
        List<RenderJob> main = new List<RenderJob>();
        bool stop;

        public Renderer(PdfDoc doc) {
            this.doc = doc;
            new Thread(Loop) { IsBackground = true, Name = "Renderer" }.Start();
        }

        public void WantMain(List<RenderJob> jobs) {
            // A copy, so later changes to the caller's list don't reach the queue.
            lock (gate) { main = new List<RenderJob>(jobs); Monitor.Pulse(gate); }
        }

        void Loop() {
            while (true) {
                RenderJob job;
                lock (gate) {
                    while (!stop && main.Count == 0) Monitor.Wait(gate);
                    if (stop) return;
                    job = main[0];
                    main.RemoveAt(0);
                }
                // Skip is checked just before rendering, outside the lock.
                if (job.Skip != null && job.Skip()) continue;
                var sw = Stopwatch.StartNew();
                Bitmap bmp = doc.Render(job.Page, job.Scale, job.Region);
                if (bmp == null) continue;
                // If disposed during the render, the bitmap is dropped; otherwise Done receives
                // it.
                lock (gate) if (stop) { bmp.Dispose(); return; }
                job.Done(job, bmp, sw.Elapsed.TotalSeconds);
            }
        }

        public void Dispose() {
            lock (gate) { stop = true; main.Clear(); Monitor.Pulse(gate); }
        }
    }
}
