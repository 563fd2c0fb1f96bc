/*
 * Shows a document as one continuous vertical strip of pages in a scrollable control, and handles
 * text selection, search hits and highlight editing on top of it. Relayout turns page sizes and
 * zoom into page rectangles in content coordinates (L) and scale factors (F); every paint, hit
 * test and scroll call reads these. OnPaint draws any cached bitmaps and collects render jobs for
 * missing or stale pages, hands them to the renderer, and OnRendered later stores the results back
 * on the UI thread. The cache and the shared key set are both tied to doc.Version, so results that
 * arrive after an edit are thrown away. Mouse and keyboard handlers share one set of mode flags
 * (dragging, selecting, panning, hlDragging, pending candidate), and the order they are checked in
 * decides which gesture wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace PdfViewer
{
    // Main rendering surface: continuous page view + AutoScroll, cached tile/full rendering (12 MP cap),
    // text selection, search highlight navigation.
    internal sealed class DocView : UserControl
    {
        /// <summary>
        /// Active tool; it decides what a left press does in OnMouseDown and which cursor
        /// OnMouseMove shows.
        /// </summary>
        public Tool Tool { get; set; }
        /// <summary>
        /// Fill colour for new highlights; it is passed to AddHighlight and also tints the drag
        /// preview.
        /// </summary>
        public Color HighlightColor { get; set; } = Color.FromArgb(255, 236, 61);

        /// <summary>
        /// Pages at or under this pixel count are rendered whole; larger pages render only the
        /// visible region plus a margin (NeedRegion) and are not prefetched as neighbours.
        /// </summary>
        private const long MaxFullPixels = 12_000_000;

        /// <summary>
        /// PageChanged fires only when CurrentPage really changes, ZoomChanged after zoom or fit
        /// changes, and Edited after any highlight add, move or remove is committed.
        /// </summary>
        public event Action PageChanged, ZoomChanged, Edited;
        /// <summary>
        /// Raised once per document, with the render time the renderer reported, when the first
        /// bitmap at the current scale arrives.
        /// </summary>
        public event Action<double> FirstShown;

        private PdfDoc doc;
        private Renderer renderer;

        // Page layout (content coordinates, top-left of document = 0,0), cached for document + zoom
        Rectangle[] L = new Rectangle[0];   // image rect of each page
        /// <summary>
        /// Example: with AllWidth, a widest page of 612 pt and a 306 pt page, that page gets F = 2,
        /// so both draw at the same width.
        /// </summary>
        float[] F = new float[0];           // per-page scale factor (AllWidth normalization)
        /// <summary>
        /// Set directly by SetZoom; while a fit mode is active, Relayout overwrites it with
        /// FitZoom.
        /// </summary>
        public float Zoom { get; private set; } = 1f;   // base size multiplier (1 = dpi-adjusted 72dpi)
        public FitMode Fit { get; private set; } = FitMode.Width;
        /// <summary>
        /// Index of the page reported as current; it is updated during paint by UpdateCurrent and
        /// on explicit navigation.
        /// </summary>
        public int CurrentPage { get; private set; }

        // Cached bitmaps, one per page
        readonly Dictionary<int, Entry> cache = new Dictionary<int, Entry>();
        /// <summary>
        /// Keys of rendered or in-flight bitmaps; it is locked on every access because the
        /// renderer's Skip callback and OnRendered may read or change it outside the UI thread.
        /// </summary>
        readonly HashSet<string> have = new HashSet<string>();
        /// <summary>
        /// Reset by SetDoc so FirstShown fires again for each new document.
        /// </summary>
        private bool firstShown;

        // Search results
        List<Hit> hits = new List<Hit>();
        /// <summary>
        /// -1 means no hit is current yet; NextHit then picks a start relative to the current page.
        /// </summary>
        int hitIndex = -1;

        // Text selection
        int selPage = -1, selA, selB;
        /// <summary>
        /// Selection rectangles in page units for selPage; selA is the anchor character index and
        /// selB the moving end, kept unordered.
        /// </summary>
        List<RectangleF> selRects = new List<RectangleF>();
        /// <summary>
        /// True only while the left button is held after starting a text selection.
        /// </summary>
        bool selecting;

        // Highlighter: drag-to-add plus the selected one (navy frame, move/resize).
        bool dragging;
        /// <summary>
        /// Page that the new-highlight drag started on; the drag rectangle is kept inside that
        /// page.
        /// </summary>
        int dragPage = -1;
        PointF dragStart;
        /// <summary>
        /// Rectangle being drawn, in page units, always normalised so width and height are
        /// non-negative.
        /// </summary>
        RectangleF dragRect;
        /// <summary>
        /// Selected highlight: page, index in the document, grabbed handle (0..7 edges, 8 interior)
        /// and the doc.Version at selection time; hlPage -1 means nothing is selected.
        /// </summary>
        int hlPage = -1, hlIndex = -1, hlHandle = -1, hlVer;
        /// <summary>
        /// hlRect is the live rectangle shown while dragging; hlOrig is the committed one it
        /// reverts to on cancel or failure.
        /// </summary>
        RectangleF hlRect, hlOrig;
        /// <summary>
        /// Drag start point in page units, so deltas stay correct even if the view scrolls during
        /// the drag.
        /// </summary>
        PointF hlStart;
        /// <summary>
        /// hlMoved stays false until the pointer moves 3 screen pixels, so a plain click never
        /// edits the highlight.
        /// </summary>
        bool hlDragging, hlMoved;
        RectangleF pendRect;     // candidate selected on mousedown (press+release w/o move = select)
        /// <summary>
        /// Client position of the press, compared with the release position to tell a click from a
        /// drag.
        /// </summary>
        Point pendAt;
        /// <summary>
        /// pendPage -1 means no candidate is waiting for release.
        /// </summary>
        int pendPage = -1, pendIndex = -1;
        public event Action HlSelectionChanged; // fires when a highlight gets selected or deselected
        /// <summary>
        /// True while a highlight is selected, whether or not it is being dragged.
        /// </summary>
        public bool HasHlSelection => hlPage >= 0;

        /// <summary>
        /// Set by StartPan; while true, mouse moves scroll the view by the pointer's movement since
        /// panStart.
        /// </summary>
        bool panning;
        /// <summary>
        /// panStart is in client pixels; scrollStart holds the scroll offset as positive values,
        /// the form the AutoScrollPosition setter expects.
        /// </summary>
        Point panStart, scrollStart;

        /// <summary>
        /// Double buffering with all painting in WM_PAINT keeps the full repaint in OnPaint free of
        /// flicker; Selectable and TabStop let the control take focus for keyboard navigation.
        /// </summary>
        public DocView ()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AutoScroll = true;
            BackColor = Color.FromArgb(226, 229, 235);
            TabStop = true;
        }

        // Mono's Windows Forms has no Control.DeviceDpi (MissingMethodException), so the screen's dpi is read once here.
        private new int DeviceDpi { get; } = (int)Math.Round(Graphics.FromHwnd(IntPtr.Zero).DpiX);

        // 100% = 72dpi. Physical size adjusted by the monitor dpi.
        float Base => DeviceDpi / 72f;
        /// <summary>
        /// Example: at 96 dpi Base is 96/72 ≈ 1.333, so at Zoom 1.5 one page point is 2 content
        /// pixels.
        /// </summary>
        public float S => Base * Zoom;                           // px(content) per page pt
        /// <summary>
        /// Falls back to factor 1 for an index outside F, so calls made before layout do not throw.
        /// </summary>
        public float PS(int i) => S * (i >= 0 && i < F.Length ? F[i] : 1f); // including the page factor
        /// <summary>
        /// Zoom as the user sees it on the current page, including its AllWidth factor; it is what
        /// ZoomStep steps from.
        /// </summary>
        public float CurrentZoom =>
            L.Length == 0 ? Zoom : Zoom * F[Math.Min(CurrentPage, F.Length - 1)];

        // 12px base gap, scaled by monitor dpi
        int Gap => (int)(12 * DeviceDpi / 96f);

        /// <summary>
        /// The displayed document, or null when none is loaded.
        /// </summary>
        public PdfDoc Doc => doc;

        /// <summary>
        /// Replaces the document and renderer and drops everything tied to the previous one
        /// (bitmaps, keys, hits, selection, selected highlight) before laying out and scrolling to
        /// the top.
        /// </summary>
        public void SetDoc (PdfDoc d, Renderer r)
        {
            doc = d; renderer = r;
            ClearCache();
            hits.Clear(); hitIndex = -1;
            ClearSelection();
            ClearHl();
            firstShown = false;
            CurrentPage = 0;
            Relayout();
            AutoScrollPosition = Point.Empty;
            Invalidate();
        }

        /// <summary>
        /// Disposes every cached bitmap and forgets all keys, so jobs still in flight are no longer
        /// treated as done and their results will be cached again if still current.
        /// </summary>
        void ClearCache ()
        {
            foreach (var e in cache.Values) e.Bmp?.Dispose();
            cache.Clear();
            lock (have) have.Clear();
        }

        /// <summary>
        /// Called after the document content changes; cached bitmaps and text-based state are
        /// dropped because their version no longer matches, but page and scroll offset are kept.
        /// </summary>
        public void DocChanged ()
        {
            ClearCache();
            hits.Clear(); hitIndex = -1;
            ClearSelection();
            // If edits were undone past the selection, the index no longer exists
            if (hlPage >= 0 && (doc == null || doc.Version != hlVer)) ClearHl();
            // Keep the current page and scroll position
            int cp = Math.Min(CurrentPage, Math.Max(0, (doc?.Count ?? 1) - 1));
            // AutoScrollPosition reads negative, so the vertical offset is negated here and passed
            // back positive to the setter.
            int oldY = -AutoScrollPosition.Y;
            Relayout();
            if (doc != null && doc.Count > 0)
            {
                CurrentPage = cp;
                // Written after Relayout because AutoScrollMinSize may have changed; the position
                // is restored only when pages still exist.
                AutoScrollPosition = new Point(-AutoScrollPosition.X, Math.Max(0, oldY));
            }
            Invalidate();
        }

        /// <summary>
        /// Builds the layout: pages stacked top to bottom with one gap above each and one after the
        /// last, every page centred in the wider of content and client width but never nearer than
        /// one gap to the left edge.
        /// </summary>
        void Relayout ()
        {
            // With no document the layout is empty and the scroll area collapses, so paint and hit
            // tests see no pages.
            if (doc == null) { L = new Rectangle[0]; F = new float[0]; AutoScrollMinSize = Size.Empty; return; }
            // Fit zoom is recomputed on every layout so resizing keeps the page fitted.
            if (Fit != FitMode.None) Zoom = FitZoom(Fit);
            int n = doc.Count, gap = Gap;
            int y = gap, maxW = 0;
            float[] f = new float[n];
            // The widest page is the reference for AllWidth; every other page is scaled up to
            // match its width.
            float maxWf = n > 0 ? doc.Sizes.Max(z => z.Width) : 1f;
            for (int i = 0; i < n; i++)
                f[i] = Fit == FitMode.AllWidth && doc.Sizes[i].Width > 0 ? maxWf / doc.Sizes[i].Width : 1f;
            F = f;
            var rects = new Rectangle[n];
            for (int i = 0; i < n; i++)
            {
                Size px = doc.PixelSize(i, PS(i));
                rects[i] = new Rectangle(0, y, px.Width, px.Height);
                // y ends as total content height including the trailing gap, and becomes the
                // scroll height.
                y += px.Height + gap;
                maxW = Math.Max(maxW, px.Width);
            }
            int contentW = maxW + 2 * gap;
            int cw = Math.Max(contentW, ClientSize.Width);
            for (int i = 0; i < n; i++)
                rects[i].X = Math.Max(gap, (cw - rects[i].Width) / 2);

            L = rects;
            AutoScrollMinSize = new Size(contentW, y);
        }

        // Zoom that fits the widest page's width, or the whole current page, into the view
        float FitZoom (FitMode m)
        {
            if (doc == null || doc.Count == 0) return 1f;
            int gap = Gap;
            float avail = Width - SystemInformation.VerticalScrollBarWidth - 2 * gap - 2;
            float availH = Height - 2 * gap;
            float maxW = doc.Sizes.Max(z => z.Width);
            float w = avail / (maxW * Base);
            if (m == FitMode.Width || m == FitMode.AllWidth) return Clamp(w);
            SizeF cur = doc.Sizes[Math.Min(CurrentPage, doc.Count - 1)];
            return Clamp(Math.Min(avail / (cur.Width * Base), availH / (cur.Height * Base)));
        }

        /// <summary>
        /// Limits zoom to 0.1..8, the same range ZoomStep's presets cover.
        /// </summary>
        static float Clamp (float z) => Math.Max(0.1f, Math.Min(8f, z));

        /// <summary>
        /// Changes fit mode and keeps the same page at the top after relayout; with no document
        /// only the mode is stored for later.
        /// </summary>
        public void SetFit (FitMode m)
        {
            if (doc == null) { Fit = m; return; }
            int page = CurrentPage;
            Fit = m;
            Relayout();
            GoToPage(page);
            ZoomChanged?.Invoke();
            Invalidate();
        }

        // anchor = where the document should stay when zooming (ctrl+wheel: mouse position).
        // Otherwise, keep the center of the current screen fixed (ctrl+/- button).
        public void SetZoom (float z, Point? anchor = null)
        {
            z = Clamp(z);
            if (doc == null || doc.Count == 0) { Zoom = z; Fit = FitMode.None; return; }
            // Without an anchor the centre of the client area is held in place.
            Point screen = anchor ?? new Point(ClientSize.Width / 2, ClientSize.Height / 2);
            Point pos = ToContent(screen);
            int page = NearestPage(pos.Y);
            // The anchor is stored as a fraction of the nearest page's size, so it lands on the
            // same spot of the same page after the scale changes; a point in a gap gives a
            // fraction outside 0..1, which still works.
            float fx = (float)(pos.X - L[page].X) / L[page].Width;
            float fy = (float)(pos.Y - L[page].Y) / L[page].Height;
            // Any explicit zoom leaves fit mode, so the next Relayout keeps this zoom.
            Fit = FitMode.None;
            Zoom = z;
            Relayout();
            int newX = (int)(L[page].X + fx * L[page].Width) - screen.X;
            int newY = (int)(L[page].Y + fy * L[page].Height) - screen.Y;
            // New scroll offset puts the anchored page point back under the same client pixel,
            // clamped at the top-left origin.
            AutoScrollPosition = new Point(Math.Max(0, newX), Math.Max(0, newY));
            ZoomChanged?.Invoke();
            Invalidate();
        }

        // Zoom / Ctrl+wheel step: jump by an increasing zoom preset (relative to the current one, not the slider range).
        public void ZoomStep (int dir, Point? anchor = null)
        {
            float[] steps = { 0.10f, 0.25f, 0.33f, 0.50f, 0.67f, 0.75f, 0.90f, 1.00f, 1.10f, 1.25f, 1.50f, 1.75f, 2.00f,
                              2.50f, 3.00f, 4.00f, 5.00f, 6.00f, 8.00f };
            float cur = CurrentZoom;
            // Picks the first preset above or the last preset below the current zoom, with a 0.001
            // tolerance so a zoom already on a preset moves on. Example: 1.0 steps up to 1.10 and
            // down to 0.90; 1.05 steps up to 1.10.
            float target = dir > 0
                ? steps.FirstOrDefault(s => s > cur + 0.001f)
                : steps.LastOrDefault(s => s < cur - 0.001f);
            // FirstOrDefault/LastOrDefault return 0 when no preset lies beyond, so the limit is
            // used instead.
            if (target <= 0) target = dir > 0 ? 8f : 0.1f;
            SetZoom(target, anchor);
        }

        protected override void OnResize (EventArgs e)
        {
            base.OnResize(e);
            if (doc == null) return;
            int page = CurrentPage;
            // Position inside the current page is read before relayout, because relayout moves the
            // page rectangles.
            float fract = PageFraction();
            Relayout();
            if (Fit != FitMode.None && L.Length != 0)
                AutoScrollPosition = new Point(-AutoScrollPosition.X, L[page].Y + (int)(fract * L[page].Height) - Gap);
            if (Fit != FitMode.None) ZoomChanged?.Invoke();
            Invalidate();
        }

        /// <summary>
        /// Returns how far the top of the view (plus one gap) lies into the current page, clamped
        /// to 0..1.
        /// </summary>
        float PageFraction ()
        {
            if (L.Length == 0) return 0;
            Rectangle r = L[Math.Min(CurrentPage, L.Length - 1)];
            float top = -AutoScrollPosition.Y + Gap;
            return Math.Max(0f, Math.Min(1f, (top - r.Y) / r.Height));
        }

        // screen(client) <-> content helpers
        Point ToContent (Point client) => new Point(client.X - AutoScrollPosition.X, client.Y - AutoScrollPosition.Y);

        /// <summary>
        /// Binary search for the first page whose bottom plus half a gap is at or below y, so each
        /// gap is split between the pages above and below it; a y past the end yields the last page
        /// and an empty layout yields 0.
        /// </summary>
        int NearestPage (int y)
        {
            if (L.Length == 0) return 0;
            int lo = 0, hi = L.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (L[mid].Bottom + Gap / 2 < y) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Returns the page whose rectangle contains the content point, or -1 for gaps and side
        /// margins.
        /// </summary>
        int PageAt (Point content)
        {
            int p = NearestPage(content.Y);
            return L.Length != 0 && L[p].Contains(content) ? p : -1;
        }

        /// <summary>
        /// Converts a content pixel to page units of page p by removing the page origin and
        /// dividing by its scale.
        /// </summary>
        PointF ToDisp (int p, Point content)
            => new PointF((content.X - L[p].X) / PS(p), (content.Y - L[p].Y) / PS(p));

        // ---------------- Navigation ----------------
        public void GoToPage (int i)
        {
            // Clamps the index and scrolls so the page top sits one gap below the view top.
            if (L.Length == 0) return;
            i = Math.Max(0, Math.Min(L.Length - 1, i));
            AutoScrollPosition = new Point(-AutoScrollPosition.X, Math.Max(0, L[i].Y - Gap));
            SetCurrent(i);
            Invalidate();
        }

        /// <summary>
        /// Only a real change raises PageChanged.
        /// </summary>
        void SetCurrent (int i)
        {
            if (i == CurrentPage) return;
            CurrentPage = i;
            PageChanged?.Invoke();
        }

        // Current page: the last page when scrolled to the bottom, otherwise the page in the upper third of the view.
        void UpdateCurrent ()
        {
            // Within 2 px of the bottom, the page just above the bottom edge counts as current, so
            // the last page can become current even if it is shorter than a third of the view.
            if (L.Length == 0) return;
            int top = -AutoScrollPosition.Y;
            int cur;
            if (top + ClientSize.Height >= AutoScrollMinSize.Height - 2)
                cur = NearestPage(top + ClientSize.Height - Gap - 1);      // last page flush to the bottom
            else
                cur = NearestPage(top + ClientSize.Height / 3);            // page occupying the upper area
            SetCurrent(cur);
        }

        // ---------------- Rendering ----------------
        protected override void OnPaint (PaintEventArgs e)
        {
            // Every paint redraws everything visible and builds a fresh job list for the renderer
            // from what is missing.
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (doc == null || L.Length == 0) { PaintEmpty(g); return; }

            // The current page is recomputed from the scroll position on each paint, which is how
            // scrolling updates it.
            UpdateCurrent();
            Point scroll = AutoScrollPosition;
            Rectangle view = new Rectangle(-scroll.X, -scroll.Y, ClientSize.Width, ClientSize.Height);
            var jobs = new List<RenderJob>();

            // Starts at the page nearest the view top and stops at the first page that begins
            // below the view.
            int first = NearestPage(view.Top);
            using (var shadow = new SolidBrush(Color.FromArgb(40, 30, 40, 60)))
            for (int i = first; i < L.Length && L[i].Top < view.Bottom; i++)
            {
                Rectangle r = L[i];                 // content coordinates
                float s = PS(i);
                Rectangle screenR = new Rectangle(r.X + scroll.X, r.Y + scroll.Y, r.Width, r.Height);

                // A translucent shadow offset by 2 px and a white page are drawn first, so a page
                // shows even before its bitmap exists.
                g.FillRectangle(shadow, screenR.X + 2, screenR.Y + 2, screenR.Width, screenR.Height);
                g.FillRectangle(Brushes.White, screenR);

                Rectangle need = NeedRegion(i, r, view);
                Entry entry;
                cache.TryGetValue(i, out entry);
                // Part of the page visible on screen, in page-pixel coordinates, used to decide
                // whether the cached region is enough.
                Rectangle visReg = Rectangle.Intersect(new Rectangle(0, 0, r.Width, r.Height),
                                                       new Rectangle(view.X - r.X, view.Y - r.Y, view.Width, view.Height));
                // Complete means the bitmap is for this document version and scale and covers the
                // whole visible part; anything less triggers a render request.
                bool complete = entry != null && entry.Version == doc.Version && Math.Abs(entry.Scale - s) < 0.0001f
                                && entry.Region.Contains(visReg);

                if (entry != null && entry.Version == doc.Version)
                {
                    if (Math.Abs(entry.Scale - s) < 0.0001f)
                    {
                        // At equal scale the bitmap maps 1:1 to screen pixels, so
                        // nearest-neighbour with half-pixel offset copies it without blurring.
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        g.DrawImage(entry.Bmp, new Rectangle(screenR.X + entry.Region.X, screenR.Y + entry.Region.Y,
                                                             entry.Region.Width, entry.Region.Height));
                    }
                    else
                    {
                        // Stretch a bitmap cached at another scale as a placeholder until the new render arrives.
                        float f = s / entry.Scale;
                        // Example: cached at scale 1.0, now 1.5, so the region is drawn 1.5×
                        // larger and bilinear filtered.
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
                        g.DrawImage(entry.Bmp, new RectangleF(screenR.X + entry.Region.X * f, screenR.Y + entry.Region.Y * f,
                                                              entry.Region.Width * f, entry.Region.Height * f));
                    }
                }

                // Requested even when a placeholder was drawn; duplicates are dropped in Request
                // by key.
                if (!complete) Request(jobs, i, s, need);
                PaintOverlays(g, i, screenR, s);
            }

            // Neighboring pages (down first)
            int last = Math.Min(L.Length - 1, NearestPage(view.Bottom));
            foreach (int i in new[] { last + 1, first - 1 })
            {
                if (i < 0 || i >= L.Length) continue;
                float s = PS(i);
                if (cache.TryGetValue(i, out var e2) && e2.Version == doc.Version && Math.Abs(e2.Scale - s) < 0.0001f)
                    continue;
                if ((long)L[i].Width * L[i].Height <= MaxFullPixels)
                    Request(jobs, i, s, Rectangle.Empty);
            }

            // The renderer receives only the jobs collected in this paint.
            renderer?.WantMain(jobs);
        }

        /// <summary>
        /// Shown when no document or no pages are present: a centred, word-wrapped message in the
        /// large UI font.
        /// </summary>
        void PaintEmpty (Graphics g)
        {
            string msg = "PDF 파일을 여기에 끌어다 놓거나 [열기]를 누르세요.";
            TextRenderer.DrawText(g, msg, Ui.BigFont, ClientRectangle, Color.FromArgb(90, 100, 120),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        // Needed region (if tiling required); empty = full
        Rectangle NeedRegion (int i, Rectangle r, Rectangle view)
        {
            // Empty means render the whole page; a region is only returned for pages over the
            // pixel cap.
            if ((long)r.Width * r.Height <= MaxFullPixels) return Rectangle.Empty;
            Rectangle vis = Rectangle.Intersect(new Rectangle(0, 0, r.Width, r.Height),
                                                new Rectangle(view.X - r.X, view.Y - r.Y, view.Width, view.Height));
            // A 256 px margin around the visible area lets small scrolls reuse the tile before a
            // new one is needed.
            vis.Inflate(256, 256);   // extra margin
            return Rectangle.Intersect(vis, new Rectangle(0, 0, r.Width, r.Height));
        }

        /// <summary>
        /// Adds a job unless its key is already known as rendered or in flight.
        /// </summary>
        void Request (List<RenderJob> jobs, int i, float s, Rectangle region)
        {
            var job = new RenderJob
            {
                Version = doc.Version,
                Page = i,
                Scale = s,
                Region = region,
                Owner = this,
                Done = (j, bmp, sec) => OnRendered(j, bmp, sec),
            };
            string key = job.Key;
            lock (have) { if (have.Contains(key)) return; }
            // The renderer can call Skip later and drop the job if an identical result has arrived
            // in the meantime.
            job.Skip = () => { lock (have) return have.Contains(key); };
            jobs.Add(job);
        }

        /// <summary>
        /// Receives a finished bitmap and moves it into the cache on the UI thread; the key is
        /// added first so repeat requests are skipped while the BeginInvoke is pending.
        /// </summary>
        void OnRendered (RenderJob job, Bitmap bmp, double sec)
        {
            // A disposed control or missing handle cannot take the bitmap, so it is freed here.
            if (IsDisposed || !IsHandleCreated) { bmp.Dispose(); return; }
            string key = job.Key;
            lock (have) have.Add(key);
            try
            {
                BeginInvoke(new Action(() =>
                {
                    // A result for an older document version is dropped and its key removed so it
                    // can be requested again.
                    if (doc == null || job.Version != doc.Version)
                    {
                        lock (have) have.Remove(key);
                        bmp.Dispose();
                        return;
                    }
                    // A full-page job has an empty region, so its region becomes the full page
                    // pixel size at that scale.
                    Rectangle r = job.Region.IsEmpty
                        ? new Rectangle(Point.Empty, doc.PixelSize(job.Page, job.Scale))
                        : job.Region;
                    Entry old;
                    // The cache holds one entry per page; the previous bitmap is disposed and its
                    // key forgotten so it can be requested again.
                    if (cache.TryGetValue(job.Page, out old))
                    {
                        old.Bmp?.Dispose();
                        lock (have) have.Remove(old.Key);
                    }
                    cache[job.Page] = new Entry { Bmp = bmp, Scale = job.Scale, Region = r, Version = job.Version, Key = key };
                    Trim();
                    Invalidate();
                    // FirstShown fires only for a result at the page's current scale, not for a
                    // placeholder at another scale.
                    if (!firstShown && Math.Abs(job.Scale - PS(job.Page)) < 0.0001f)
                    {
                        firstShown = true;
                        FirstShown?.Invoke(sec);
                    }
                }));
            }
            catch
            {
                // BeginInvoke can throw when the handle is gone; the key is undone and the bitmap
                // freed.
                lock (have) have.Remove(key);
                bmp.Dispose();
            }
        }

        /// <summary>
        /// Evicts while there are over 40 entries, or over 4 entries and more than 600 MiB of
        /// estimated 4-byte pixels. The page farthest from CurrentPage goes first; example: current
        /// page 10 with pages 2, 9 and 15 cached evicts page 2.
        /// </summary>
        void Trim ()
        {
            long bytes = cache.Values.Sum(e => (long)e.Region.Width * e.Region.Height * 4L);
            while (cache.Count > 40 || (cache.Count > 4 && bytes > 600L * 1024 * 1024))
            {
                int worst = cache.Keys.OrderByDescending(k => Math.Abs(k - CurrentPage)).First();
                Entry e = cache[worst];
                bytes -= (long)e.Region.Width * e.Region.Height * 4L;
                e.Bmp?.Dispose();
                lock (have) have.Remove(e.Key);
                cache.Remove(worst);
            }
        }

        /// <summary>
        /// Draws search hits, text selection, the selected highlight frame and the drag preview for
        /// page i; sr is the page's screen rectangle and s its scale.
        /// </summary>
        void PaintOverlays (Graphics g, int i, Rectangle sr, float s)
        {
            // Page units to screen pixels, at least 1 px each way so very thin rectangles still
            // show.
            RectangleF ToScreen (RectangleF r)
                => new RectangleF(sr.X + r.X * s, sr.Y + r.Y * s, Math.Max(1, r.Width * s), Math.Max(1, r.Height * s));

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            // Search highlights
            if (hits.Count > 0)
            {
                using (var norm = new SolidBrush(Color.FromArgb(90, 255, 170, 0)))
                using (var cur = new SolidBrush(Color.FromArgb(150, AppInfo.Accent)))
                    for (int n = 0; n < hits.Count; n++)
                    {
                        if (hits[n].Page != i) continue;
                        foreach (RectangleF r in hits[n].Rects)
                            g.FillRectangle(n == hitIndex ? (Brush)cur : norm, ToScreen(r));
                    }
            }
            // Text selection
            if (selPage == i && selRects.Count > 0)
            {
                using (var br = new SolidBrush(Color.FromArgb(80, HlNavy)))
                    foreach (RectangleF r in selRects) g.FillRectangle(br, ToScreen(r));
            }
            // Selected highlight (navy frame + handles)
            if (hlPage == i)
            {
                RectangleF hr = ToScreen(hlRect);
                if (hlDragging && hlMoved)    // NEVER recolor while only selected — fill only while moving/resizing
                    using (var fb = new SolidBrush(Color.FromArgb(90, HlNavy)))
                        g.FillRectangle(fb, hr);
                // The frame is drawn whenever the highlight is selected, even without the fill.
                DrawHlFrame(g, hr);
            }
            // Preview of the highlight being drawn, with translucent fill and a dashed outline.
            if (dragging && dragPage == i)
            {
                using (var br = new SolidBrush(Color.FromArgb(110, HighlightColor)))
                using (var pen = new Pen(Color.FromArgb(200, AppInfo.Accent)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                {
                    RectangleF r = ToScreen(dragRect);
                    g.FillRectangle(br, r);
                    g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                }
            }
        }

        /// <summary>
        /// Navy used for the selection tint and the selected highlight frame.
        /// </summary>
        static readonly Color HlNavy = Color.FromArgb(31, 58, 104);
        /// <summary>
        /// Handle half-size in pixels, 4 at 96 dpi and never below 3.
        /// </summary>
        int HandleR => Math.Max(3, (int)Math.Round(4.0 * DeviceDpi / 96));

        /// <summary>
        /// Returns the 8 handle centres in a fixed order: 0 top-left, 1 top, 2 top-right, 3 left, 4
        /// right, 5 bottom-left, 6 bottom, 7 bottom-right; HlHandleAt, HandleCursor and DragHl all
        /// rely on this order.
        /// </summary>
        static PointF[] HandlePoints (RectangleF r)
        {
            float mx = r.X + r.Width / 2, my = r.Y + r.Height / 2;
            return new[] {
                new PointF(r.Left, r.Top), new PointF(mx, r.Top), new PointF(r.Right, r.Top),
                new PointF(r.Left, my), new PointF(r.Right, my),
                new PointF(r.Left, r.Bottom), new PointF(mx, r.Bottom), new PointF(r.Right, r.Bottom) };
        }

        void DrawHlFrame (Graphics g, RectangleF r)
        {
            int w = Math.Max(2, (int)Math.Round(2.0 * DeviceDpi / 96)); // frame 2px(@100%)
            // The frame sits outside the highlight by its own width so it does not cover the
            // highlighted area.
            r.Inflate(w, w);
            using (var pen = new Pen(HlNavy) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
            int hr = HandleR;
            using (var p = new Pen(HlNavy))
                foreach (PointF pt in HandlePoints(r))
                {
                    // Each handle is a white square of side 2 × HandleR centred on a handle point.
                    var hb = new Rectangle((int)Math.Round(pt.X) - hr, (int)Math.Round(pt.Y) - hr, hr * 2, hr * 2);
                    g.FillRectangle(Brushes.White, hb);
                    g.DrawRectangle(p, hb);
                }
        }

        /// <summary>
        /// Selected highlight in client coordinates, built from its page rectangle, the scroll
        /// offset and the page scale.
        /// </summary>
        RectangleF HlClient ()
        {
            float s = PS(hlPage);
            Rectangle pr = L[hlPage];
            return new RectangleF(pr.X + AutoScrollPosition.X + hlRect.X * s,
                                  pr.Y + AutoScrollPosition.Y + hlRect.Y * s, hlRect.Width * s, hlRect.Height * s);
        }

        // 0..7 = handle, 8 = interior, -1 = none (hit area = handle + 3px, matching the paint pass)
        int HlHandleAt (Point client)
        {
            if (hlPage < 0 || hlPage >= L.Length) return -1;
            RectangleF f = HlClient();
            // Same inflation as DrawHlFrame, so hit areas match what is painted.
            int w = Math.Max(2, (int)Math.Round(2.0 * DeviceDpi / 96));
            f.Inflate(w, w);
            // Example at 96 dpi: HandleR 4 plus 3 gives a 7 px hit radius around each handle.
            float hit = HandleR + 3 * DeviceDpi / 96f;
            PointF[] pts = HandlePoints(f);
            // Handles are tested before the interior, so a corner grab wins over a move where they
            // overlap.
            for (int k = 0; k < 8; k++)
                if (Math.Abs(client.X - pts[k].X) <= hit && Math.Abs(client.Y - pts[k].Y) <= hit) return k;
            return f.Contains(client) ? 8 : -1;
        }

        /// <summary>
        /// Diagonal cursors for corners 0/7 and 2/5, vertical for 1/6, horizontal for 3/4, and the
        /// move cursor for 8 or anything else.
        /// </summary>
        static Cursor HandleCursor (int h)
        {
            switch (h)
            {
                case 0: case 7: return Cursors.SizeNWSE;
                case 2: case 5: return Cursors.SizeNESW;
                case 1: case 6: return Cursors.SizeNS;
                case 3: case 4: return Cursors.SizeWE;
                default: return Cursors.SizeAll;
            }
        }

        /// <summary>
        /// Makes the given highlight the selected one and stores doc.Version so DocChanged can tell
        /// when its index may be stale; text selection is cleared because only one selection is
        /// shown.
        /// </summary>
        void SelectHl (int page, int index, RectangleF r)
        {
            hlPage = page; hlIndex = index; hlRect = r; hlVer = doc.Version;
            hlDragging = false; hlHandle = -1;
            ClearSelection();
            Invalidate();
            HlSelectionChanged?.Invoke();
        }

        /// <summary>
        /// Also drops any pending click candidate; the event fires only if something was selected.
        /// </summary>
        void ClearHl ()
        {
            bool had = hlPage >= 0;
            hlPage = hlIndex = -1; hlDragging = false; hlHandle = -1; pendPage = -1;
            if (had) { Invalidate(); HlSelectionChanged?.Invoke(); }
        }

        // Drop an existing selection without committing an edit (closing the color bar, etc.)
        public void ClearHlSelection () => ClearHl();

        /// <summary>
        /// Selection is cleared before removal because the stored index stops being valid once the
        /// highlight is gone.
        /// </summary>
        public bool DeleteSelectedHighlight ()
        {
            if (doc == null || hlPage < 0) return false;
            int p = hlPage, i = hlIndex;
            ClearHl();
            if (!doc.RemoveHighlight(p, i)) return false;
            Edited?.Invoke();
            return true;
        }

        /// <summary>
        /// Records the grabbed handle, the start point in page units and the committed rectangle,
        /// and captures the mouse so moves outside the control still reach DragHl.
        /// </summary>
        void StartHlDrag (int handle, Point content)
        {
            hlHandle = handle;
            hlDragging = true;
            hlMoved = false;
            hlStart = ToDisp(hlPage, content);
            hlOrig = hlRect;
            Capture = true;
        }

        void DragHl (Point content)
        {
            // Recomputes hlRect from hlOrig and the total pointer delta, so each move starts from
            // the committed shape and no error piles up.
            float s = PS(hlPage);
            PointF disp = ToDisp(hlPage, content);
            float dx = disp.X - hlStart.X, dy = disp.Y - hlStart.Y;
            if (!hlMoved && Math.Abs(dx * s) < 3 && Math.Abs(dy * s) < 3) return; // movement threshold (avoid accidental drags on click)
            hlMoved = true;

            // Page bounds in page units, used to keep the highlight on its page.
            float pw = L[hlPage].Width / s, ph = L[hlPage].Height / s;   // page size in page units
            float left = hlOrig.Left, top = hlOrig.Top, right = hlOrig.Right, bottom = hlOrig.Bottom;
            if (hlHandle == 8)
            {
                // For a move the delta is clamped so the whole rectangle stays inside the page and
                // keeps its size.
                dx = Math.Max(-left, Math.Min(pw - right, dx));
                dy = Math.Max(-top, Math.Min(ph - bottom, dy));
                left += dx; right += dx; top += dy; bottom += dy;
            }
            else
            {
                // Each handle moves only its own edges; corners move two edges, edge handles one.
                if (hlHandle == 0 || hlHandle == 3 || hlHandle == 5) left += dx;
                if (hlHandle == 2 || hlHandle == 4 || hlHandle == 7) right += dx;
                if (hlHandle == 0 || hlHandle == 1 || hlHandle == 2) top += dy;
                if (hlHandle == 5 || hlHandle == 6 || hlHandle == 7) bottom += dy;
                // Edges are clamped to the page separately, so a resize can squeeze but not leave
                // the page.
                left = Math.Max(0, Math.Min(pw, left));
                right = Math.Max(0, Math.Min(pw, right));
                top = Math.Max(0, Math.Min(ph, top));
                bottom = Math.Max(0, Math.Min(ph, bottom));
            }
            // Example: at scale 2 the minimum is 1.5 page units, i.e. 3 screen pixels.
            float min = 3f / s; // minimum 3 screen px while moving
            // Built from min/max so dragging one edge past the opposite edge flips the rectangle
            // instead of making it negative.
            RectangleF r = RectangleF.FromLTRB(Math.Min(left, right), Math.Min(top, bottom),
                                               Math.Max(left, right), Math.Max(top, bottom));
            if (r.Width < min) r.Width = min;
            if (r.Height < min) r.Height = min;
            hlRect = r;
            Invalidate();
        }

        /// <summary>
        /// Ends a highlight drag; apply false restores the original rectangle, as Escape does.
        /// </summary>
        void EndHlDrag (bool apply)
        {
            hlDragging = false;
            Capture = false;
            // No movement means the press was a click, so the highlight stays selected unchanged.
            if (!hlMoved) { Invalidate(); return; }   // clicking inside the frame without moving = still selected
            if (!apply || hlRect == hlOrig) { hlRect = hlOrig; Invalidate(); return; }
            // MoveHighlight returns the highlight's new index, which can differ after the edit, or
            // a negative value on failure, which restores the original rectangle.
            int ni = doc.MoveHighlight(hlPage, hlIndex, hlRect);
            if (ni < 0) { hlRect = hlOrig; Invalidate(); return; }
            hlIndex = ni; hlVer = doc.Version;
            Edited?.Invoke();
            Invalidate();
        }

        // Selects the highlight at 'at' the same way a click does, then optionally drags it without real mouse events.
        // handle: 0..7 = corners/edges, 8 = interior move, -1 = just select.
        // (dx, dy) = drag distance in page units; committed when apply is set.
        public RectangleF DemoHl (int p, PointF at, int h, float dx, float dy, bool apply)
        {
            // Returns the resulting rectangle in page units, or empty when there is no document or
            // no highlight at the point.
            if (doc == null) return RectangleF.Empty;
            RectangleF r;
            int i = doc.HighlightAt(p, at, out r);
            if (i < 0) return RectangleF.Empty;
            SelectHl(p, i, r);
            if (h < 0) return hlRect;
            float s = PS(p);
            // The start point is the chosen handle on the un-inflated rectangle, in content
            // pixels; handle 8 is replaced by the centre just below.
            var start = new Point(L[p].X + (int)Math.Round(HandlePoints(r)[Math.Min(h, 7)].X * s),
                                  L[p].Y + (int)Math.Round(HandlePoints(r)[Math.Min(h, 7)].Y * s));
            if (h == 8) start = new Point(L[p].X + (int)Math.Round((r.X + r.Width / 2) * s),
                                          L[p].Y + (int)Math.Round((r.Y + r.Height / 2) * s));
            StartHlDrag(h, start);
            // One simulated move by the page-unit delta converted to content pixels; deltas under
            // 3 screen pixels leave the rectangle unchanged because of the drag threshold.
            DragHl(new Point(start.X + (int)Math.Round(dx * s), start.Y + (int)Math.Round(dy * s)));
            if (apply) EndHlDrag(true); else Capture = false;
            return hlRect;
        }

        // ---------------- Search ----------------
        public void SetHits (List<Hit> list)
        {
            // Null clears the results; the current hit resets, so the next NextHit starts again
            // from the current page.
            hits = list ?? new List<Hit>();
            hitIndex = -1;
            Invalidate();
        }

        public int HitCount => hits.Count;
        public int HitIndex => hitIndex;

        /// <summary>
        /// Steps through hits, wrapping at both ends. The first call starts at the first hit on or
        /// after the current page, or one before it when going back. Example: hits on pages 1, 3, 5
        /// and current page 4 give index 2 going forward and index 1 going back; no later hit gives
        /// index 0.
        /// </summary>
        public void NextHit (int dir)
        {
            if (hits.Count == 0) return;
            if (hitIndex < 0)
            {
                int idx = hits.FindIndex(h => h.Page >= CurrentPage);
                hitIndex = idx < 0 ? 0 : idx;
                if (dir < 0) hitIndex = (hitIndex - 1 + hits.Count) % hits.Count;
            }
            else
                hitIndex = (hitIndex + dir + hits.Count) % hits.Count;
            ShowHit();
        }

        void ShowHit ()
        {
            // Scrolls so the hit's first rectangle sits a third of the way down the view; a hit
            // without rectangles uses the page top-left.
            Hit h = hits[hitIndex];
            if (h.Page >= L.Length) return;
            RectangleF r = h.Rects.Count > 0 ? h.Rects[0] : RectangleF.Empty;
            int y = L[h.Page].Y + (int)(r.Y * PS(h.Page)) - ClientSize.Height / 3;
            int x = -AutoScrollPosition.X;
            int sx = L[h.Page].X + (int)(r.X * PS(h.Page));
            // Horizontal scroll changes only when the hit lies left of the view or within 40 px of
            // its right edge.
            if (sx < x || sx > x + ClientSize.Width - 40) x = Math.Max(0, sx - ClientSize.Width / 3);
            AutoScrollPosition = new Point(x, Math.Max(0, y));
            Invalidate();
        }

        // ---------------- Selection / Tools ----------------
        void ClearSelection ()
        {
            // Clears the selection without repainting; callers invalidate when needed.
            selPage = -1; selRects.Clear(); selecting = false;
        }

        public string SelectedText
        {
            get
            {
                if (doc == null || selPage < 0) return "";
                // selA and selB are inclusive and may be reversed, so the count is b − a + 1; an
                // empty string is returned when nothing is selected.
                int a = Math.Min(selA, selB), b = Math.Max(selA, selB);
                return doc.GetText(selPage, a, b - a + 1);
            }
        }

        /// <summary>
        /// Selects every character of the current page; a page without text leaves the selection
        /// unchanged.
        /// </summary>
        public void SelectAllOnPage ()
        {
            if (doc == null || L.Length == 0) return;
            int cc = doc.CharCount(CurrentPage);
            if (cc <= 0) return;
            selPage = CurrentPage; selA = 0; selB = cc - 1;
            selRects = doc.TextRects(selPage, 0, cc);
            Invalidate();
        }

        // ---------------- Mouse / Keyboard ----------------
        protected override void OnMouseDown (MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus here lets arrow, page and Delete keys reach OnKeyDown after a click.
            Focus();
            if (doc == null) return;
            Point pos = ToContent(e.Location);
            int p = PageAt(pos);

            // The middle button always pans, whatever the tool.
            if (e.Button == MouseButtons.Middle) { StartPan(e.Location); return; }
            if (e.Button != MouseButtons.Left) return;

            pendPage = -1;
            // Precedence for a left press: grab a handle of the selected highlight, then with the
            // Highlight tool select-and-drag an existing highlight, then start a new highlight,
            // erase, select text, and finally pan.
            if (Tool != Tool.Eraser)
            {   // the eraser never selects
                // Grabbing a selected highlight's handle or interior = move/resize
                int handle = HlHandleAt(e.Location);
                if (handle >= 0) { StartHlDrag(handle, pos); Invalidate(); return; }
                // Any other highlight: with the Highlight tool it becomes selected immediately (click+drag = move),
                // otherwise just a candidate (selected only if released without drag)
                RectangleF hr = RectangleF.Empty;
                // A press outside every page gives -1 and skips the highlight lookup.
                int hi = p >= 0 ? doc.HighlightAt(p, ToDisp(p, pos), out hr) : -1;
                if (hi >= 0 && Tool == Tool.Highlight) { SelectHl(p, hi, hr); StartHlDrag(8, pos); return; }
                if (hlPage >= 0) ClearHl();   // click elsewhere = deselect
                // With other tools a highlight under the press becomes a candidate that OnMouseUp
                // selects only if the pointer barely moved.
                if (hi >= 0) { pendPage = p; pendIndex = hi; pendRect = hr; pendAt = e.Location; }
            }

            // Starts drawing a new highlight from a zero-size rectangle at the press point in page
            // units.
            if (Tool == Tool.Highlight && p >= 0)
            {
                dragging = true;
                dragPage = p;
                dragStart = ToDisp(p, pos);
                dragRect = new RectangleF(dragStart, SizeF.Empty);
                Capture = true;
                return;
            }

            if (Tool == Tool.Eraser)
            {
                // The eraser removes whatever highlight lies under the point and reports an edit
                // only if one was removed.
                if (p >= 0 && doc.RemoveHighlightAt(p, ToDisp(p, pos))) Edited?.Invoke();
                return;
            }

            // Text under the cursor starts a selection, anything else pans
            ClearSelection();
            Invalidate();
            if (p >= 0)
            {
                // A small tolerance is used to start a selection; a miss falls through to panning.
                int cidx = doc.CharAt(p, ToDisp(p, pos), 4f);
                if (cidx >= 0)
                {
                    selPage = p; selA = selB = cidx; selecting = true;
                    selRects = doc.TextRects(p, cidx, 1);
                    Capture = true;
                    return;
                }
            }
            StartPan(e.Location);
        }

        void StartPan (Point at)
        {
            panning = true;
            panStart = at;
            scrollStart = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y);
            Cursor = Cursors.SizeAll;
            Capture = true;
        }

        protected override void OnMouseMove (MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (doc == null || L.Length == 0) return;
            Point pos = ToContent(e.Location);
            // Checked in the same order OnMouseDown sets these modes, so only one gesture responds
            // to a move.
            if (hlDragging) { DragHl(pos); return; }
            if (dragging)
            {
                Rectangle pr = L[dragPage];
                // The pointer is clamped to the page so the new highlight cannot extend past its
                // edges.
                Point clamped = new Point(Math.Max(pr.Left, Math.Min(pr.Right, pos.X)), Math.Max(pr.Top, Math.Min(pr.Bottom, pos.Y)));
                PointF a = ToDisp(dragPage, clamped);
                dragRect = RectangleF.FromLTRB(Math.Min(a.X, dragStart.X), Math.Min(a.Y, dragStart.Y),
                                               Math.Max(a.X, dragStart.X), Math.Max(a.Y, dragStart.Y));
                Invalidate();
                return;
            }
            if (selecting)
            {
                Rectangle r = L[selPage];
                // Clamped one pixel inside the page so text hit testing always gets a point on the
                // page.
                Point clamped = new Point(Math.Max(r.Left, Math.Min(r.Right - 1, pos.X)),
                                          Math.Max(r.Top, Math.Min(r.Bottom - 1, pos.Y)));
                // A wider tolerance than on press keeps the selection following the pointer
                // between lines.
                int cidx = doc.CharAt(selPage, ToDisp(selPage, clamped), 8f);
                if (cidx >= 0 && cidx != selB)
                {
                    selB = cidx;
                    int a = Math.Min(selA, selB), b = Math.Max(selA, selB);
                    selRects = doc.TextRects(selPage, a, b - a + 1);
                    Invalidate();
                }
                return;
            }
            if (panning)
            {
                // Dragging right or down moves the view left or up by the same distance.
                AutoScrollPosition = new Point(scrollStart.X - (e.X - panStart.X), scrollStart.Y - (e.Y - panStart.Y));
                Invalidate();
                return;
            }
            // With no gesture active, only the cursor shape changes to show what a press would do.
            int hov = Tool != Tool.Eraser ? HlHandleAt(e.Location) : -1;
            Cursor = hov >= 0 ? HandleCursor(hov)
                   : Tool == Tool.Highlight ? Cursors.Cross
                   : Tool == Tool.Eraser ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseUp (MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Capture is released first, whichever gesture ends.
            Capture = false;
            if (hlDragging) { EndHlDrag(true); return; }
            if (pendPage >= 0)
            {
                // Press+release with no movement selects the candidate highlight
                bool click = Math.Abs(e.X - pendAt.X) <= 3 && Math.Abs(e.Y - pendAt.Y) <= 3;
                int page = pendPage, idx = pendIndex;
                RectangleF r = pendRect;
                pendPage = -1;
                // A drag on a candidate falls through to whatever gesture the press started.
                if (click)
                {
                    selecting = false;
                    panning = false;
                    Cursor = Cursors.Default;
                    SelectHl(page, idx, r);
                    return;
                }
            }
            if (dragging)
            {
                dragging = false;
                RectangleF r = dragRect;
                Invalidate();
                // A new highlight is added only if it is at least 3 screen pixels in both
                // directions, so a plain click adds nothing.
                if (r.Width * PS(dragPage) >= 3 && r.Height * PS(dragPage) >= 3
                    && doc.AddHighlight(dragPage, r, HighlightColor))
                    Edited?.Invoke();
                return;
            }
            selecting = false;
            if (panning) { panning = false; Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Ctrl+wheel zooms about the mouse position; otherwise the wheel scrolls vertically, or
        /// horizontally with Shift.
        /// </summary>
        protected override void OnMouseWheel (MouseEventArgs e)
        {
            if (doc == null) return;
            if ((ModifierKeys & Keys.Control) != 0)
                ZoomStep(e.Delta > 0 ? 1 : -1, e.Location);
            else
            {
                // Example at 96 dpi with 3 scroll lines and one notch (delta 120): 3 × 20 × 1 ×
                // 120 / 120 = 60 px.
                int px = (int)(SystemInformation.MouseWheelScrollLines * 20 * DeviceDpi / 96f) * e.Delta / 120;
                if ((ModifierKeys & Keys.Shift) != 0)
                    AutoScrollPosition = new Point(Math.Max(0, -AutoScrollPosition.X - px), -AutoScrollPosition.Y);
                else
                    AutoScrollPosition = new Point(-AutoScrollPosition.X, Math.Max(0, -AutoScrollPosition.Y - px));
                Invalidate();
            }
        }

        /// <summary>
        /// Scroll bar moves repaint so UpdateCurrent and render requests follow the new position.
        /// </summary>
        protected override void OnScroll (ScrollEventArgs se)
        {
            base.OnScroll(se);
            Invalidate();
        }

        /// <summary>
        /// Without this, arrow and page keys would be used for focus moves before reaching
        /// OnKeyDown.
        /// </summary>
        protected override bool IsInputKey (Keys k)
        {
            Keys code = k & Keys.KeyCode;
            if (code >= Keys.PageUp && code <= Keys.Down) return true;   // arrow/page/home/end keys are for navigation
            return base.IsInputKey(k);
        }

        protected override void OnKeyDown (KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (doc == null || L.Length == 0) return;
            // Arrow keys scroll 40 px at 96 dpi, scaled by dpi; page keys scroll 90% of the view
            // height.
            int step = (int)(40 * DeviceDpi / 96f);
            int x = -AutoScrollPosition.X, y = -AutoScrollPosition.Y;
            switch (e.KeyCode)
            {
                case Keys.Down: y += step; break;
                case Keys.Up: y -= step; break;
                // In page-fit mode left/right and page keys turn whole pages instead of scrolling.
                case Keys.Right: if (Fit == FitMode.Page) { GoToPage(CurrentPage + 1); return; } x += step; break;
                case Keys.Left: if (Fit == FitMode.Page) { GoToPage(CurrentPage - 1); return; } x -= step; break;
                case Keys.PageDown: if (Fit == FitMode.Page) { GoToPage(CurrentPage + 1); return; } y += ClientSize.Height * 9 / 10; break;
                case Keys.PageUp: if (Fit == FitMode.Page) { GoToPage(CurrentPage - 1); return; } y -= ClientSize.Height * 9 / 10; break;
                case Keys.Home: GoToPage(0); return;
                case Keys.End: GoToPage(L.Length - 1); return;
                case Keys.Escape:
                    // Escape during a highlight drag cancels the drag only; otherwise it clears
                    // both text and highlight selection.
                    if (hlDragging) { EndHlDrag(false); e.Handled = true; return; }
                    ClearSelection(); ClearHl(); Invalidate(); return;
                case Keys.Delete:
                    if (hlPage >= 0) { DeleteSelectedHighlight(); e.Handled = true; }
                    return;  // Delete removes the selected highlight
                // IME keys and Space are ignored here and left unhandled.
                case Keys.IMEConvert:
                case Keys.IMENonconvert:
                case Keys.IMEAccept:
                case Keys.IMEModeChange:
                case Keys.Space:
                    return;
                default:
                    return;
            }
            // Negative targets are clamped to zero; the setter limits the upper end to the scroll
            // range.
            AutoScrollPosition = new Point(Math.Max(0, x), Math.Max(0, y));
            Invalidate();
            e.Handled = true;
        }

        /// <summary>
        /// Cached bitmaps are unmanaged resources, so they are disposed together with the control.
        /// </summary>
        protected override void Dispose (bool disposing)
        {
            if (disposing) ClearCache();
            base.Dispose(disposing);
        }

        /// <summary>
        /// One cached render of a page: Region is where the bitmap sits in page-pixel coordinates
        /// at Scale, Version is the document version it was made for, and Key is the string removed
        /// from the shared key set when the entry is replaced or evicted.
        /// </summary>
        sealed class Entry
        {
            public Bitmap Bmp;
            public float Scale;
            public Rectangle Region;
            public int Version;
            public string Key;
        }
    }
}
