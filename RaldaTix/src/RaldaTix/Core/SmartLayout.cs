/*
 * Computes photo placements on a printed page and defines the project model that is saved as JSON.
 * SmartLayout packs photos of given width-to-height ratios into rows inside an area, and
 * FitToPrinter then shifts and shrinks those frames into a printable area. EqualLayout places
 * same-size boxes in a centred grid that is split into pages, and sizes each image inside its box.
 * PageSettings, Frame, PhotoData, Document and Recovery are data contracts that Codec turns into
 * JSON. A JSON round trip also gives the deep copies that Document.Copy, Fingerprint and the
 * History undo/redo stacks rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace RaldaTix.Core
{
    public static class SmartLayout
    {
        /// <summary>
        /// Frame width is ratio × height. For each possible row count, dynamic programming splits
        /// the ratios, in their given order, into contiguous rows. It minimises the sum of squared
        /// relative gaps between each row's justified height and the shared target height. Each
        /// result is scored by the fraction of area it covers. Example: area 200×100, gap 0, ratios
        /// [1,1]. With one row, both frames are 100×100 and the fit is 1. With two rows, each row
        /// costs 9, the scaled frames are 50×50, and the fit is 0.24. So one row wins.
        /// </summary>
        public static Frame[] ArrangeNatural(Frame area, double gap, IReadOnlyList<double> ratios)
        {
            // This rejects more than 36 photos, a negative gap, an empty area, and any ratio that
            // is non-positive or not finite.
            if (ratios.Count > 36 || gap < 0 || area.w <= 0 || area.h <= 0 || ratios.Any(r => double.IsNaN(r) || double.IsInfinity(r) || r <= 0)) throw new ArgumentException("Geçersiz otomatik yerleşim ölçüleri.");
            int n = ratios.Count;
            if (n == 0) return Array.Empty<Frame>();
            // prefix[i] is the sum of the first i ratios, so photos start..end-1 have a combined
            // ratio of prefix[end] - prefix[start].
            double[] prefix = new double[n + 1];
            for (int i = 0; i < n; i++) prefix[i + 1] = prefix[i] + ratios[i];
            Frame[] best = null;
            double bestFit = double.NegativeInfinity;
            for (int rows = 1; rows <= n; rows++)
            {
                // This is the target height when the rows share the height equally. Row counts
                // whose gaps use up the whole height are skipped.
                double rowHeight = (area.h - (rows - 1) * gap) / rows;
                if (rowHeight <= 0) continue;
                // cost[row, end] is the cheapest way to put the first end photos into row rows,
                // with infinity meaning unreachable. split[row, end] records where the last of
                // those rows starts, for backtracking.
                double[,] cost = new double[rows + 1, n + 1];
                int[,] split = new int[rows + 1, n + 1];
                for (int a = 0; a <= rows; a++) for (int b = 0; b <= n; b++) cost[a, b] = double.PositiveInfinity;
                cost[0, 0] = 0;
                for (int row = 1; row <= rows; row++)
                {
                    for (int end = row; end <= n; end++)
                    {
                        // Starting at row - 1 guarantees that every earlier row holds at least one
                        // photo.
                        for (int start = row - 1; start < end; start++)
                        {
                            if (double.IsInfinity(cost[row - 1, start])) continue;
                            double rowWidth = area.w - (end - start - 1) * gap;
                            if (rowWidth <= 0) continue;
                            // This is the relative difference between the height that exactly
                            // fills the width and the target height. Squaring it penalises rows
                            // that are too tall and rows that are too short alike.
                            double diff = (rowWidth / (prefix[end] - prefix[start]) - rowHeight) / rowHeight;
                            double candidate = cost[row - 1, start] + diff * diff;
                            if (candidate < cost[row, end]) { cost[row, end] = candidate; split[row, end] = start; }
                        }
                    }
                }
                if (double.IsInfinity(cost[rows, n])) continue;
                int[] starts = new int[rows + 1];
                starts[rows] = n;
                // This walks the split table back from the final boundary, where starts[rows] = n,
                // to recover where each row begins.
                for (int row = rows; row > 0; row--) starts[row - 1] = split[row, starts[row]];
                double[] heights = new double[rows];
                // Height each row would need to exactly fill the width.
                for (int row = 0; row < rows; row++) heights[row] = (area.w - (starts[row + 1] - starts[row] - 1) * gap) / (prefix[starts[row + 1]] - prefix[starts[row]]);
                // If the justified rows are too tall together, all of them shrink by one factor.
                // They are never enlarged, so at scale 1 every row spans the full width.
                double scale = Math.Min(1, (area.h - (rows - 1) * gap) / heights.Sum());
                // This centres the stack of rows vertically in the area.
                double y = area.y + (area.h - heights.Sum() * scale - (rows - 1) * gap) / 2;
                var frames = new Frame[n];
                for (int row = 0; row < rows; row++)
                {
                    double height = heights[row] * scale;
                    // After shrinking, a row is narrower than the area, so it is centred
                    // horizontally.
                    double rowWidth = (prefix[starts[row + 1]] - prefix[starts[row]]) * height + (starts[row + 1] - starts[row] - 1) * gap;
                    double x = area.x + (area.w - rowWidth) / 2;
                    for (int i = starts[row]; i < starts[row + 1]; i++) { double width = ratios[i] * height; frames[i] = new Frame(x, y, width, height); x += width + gap; }
                    y += height + gap;
                }
                // The score is the covered fraction minus a penalty of at most 0.01 from the mean
                // row cost. Because the comparison is strict, ties keep the smaller row count.
                double fit = frames.Sum(f => f.w * f.h) / (area.w * area.h) - Math.Min(1, cost[rows, n] / rows) * 0.01;
                if (fit > bestFit) { bestFit = fit; best = frames; }
            }
            // best stays null only when every row count was skipped.
            return best ?? throw new ArgumentException("Fotoğraflar bu boşluk ayarlarıyla kâğıda sığmıyor.");
        }

        /// <summary>
        /// Splits the photos into rows of nearly equal count by integer division, so 5 photos in 2
        /// rows become rows of 2 and 3. Every frame gets one common height: the largest that fits
        /// both the equal vertical share and every row's width. The row count that gives the
        /// tallest height is kept.
        /// </summary>
        public static Frame[] Arrange(Frame area, double gap, IReadOnlyList<double> ratios)
        {
            if (ratios.Count == 0) return Array.Empty<Frame>();
            Frame[] best = null; double bestHeight = 0;
            for (int rows = 1; rows <= ratios.Count; rows++)
            {
                var weights = new double[rows]; double height = (area.h - gap * (rows - 1)) / rows;
                for (int row = 0; row < rows; row++)
                {
                    int first = row * ratios.Count / rows, last = (row + 1) * ratios.Count / rows;
                    for (int i = first; i < last; i++) weights[row] += ratios[i];
                    // The width-limited height is (area width − gaps) / sum of the row's ratios.
                    // Example: width 100, gap 2 and ratios 1.5 and 1 give 98 / 2.5 = 39.2.
                    height = Math.Min(height, (area.w - gap * (last - first - 1)) / weights[row]);
                }
                // A height must be strictly taller than the best so far, so ties keep fewer rows.
                // Every frame must be at least 0.5 wide and tall, which also rules out heights
                // that the gaps made negative.
                if (height <= bestHeight || ratios.Any(ratio => height * ratio < 0.5) || height < 0.5) continue;
                var frames = new Frame[ratios.Count];
                // All rows share one height, so the block height is rows × height plus the gaps,
                // centred vertically.
                double y = area.y + (area.h - rows * height - (rows - 1) * gap) / 2;
                for (int row = 0; row < rows; row++)
                {
                    int first = row * ratios.Count / rows, last = (row + 1) * ratios.Count / rows;
                    // Each row is centred on its own, so shorter rows sit in the middle.
                    double x = area.x + (area.w - weights[row] * height - (last - first - 1) * gap) / 2;
                    for (int i = first; i < last; i++) { double width = height * ratios[i]; frames[i] = new Frame(x, y + row * (height + gap), width, height); x += width + gap; }
                }
                best = frames; bestHeight = height;
            }
            return best ?? throw new ArgumentException("Bu fotoğraf oranları ve aralıkla yerleşim sığmıyor.");
        }

        /// <summary>
        /// Frames that already lie inside the area, within 0.001, are returned unchanged. Otherwise
        /// their bounding box is shrunk (never enlarged) to fit and then centred. When keepSize is
        /// set, any real shrink throws instead.
        /// </summary>
        public static Frame[] FitToPrinter(Frame[] frames, Frame area, bool keepSize)
        {
            if (frames.Length == 0 || frames.All(frame => frame.IsInside(area, 0.001))) return frames;
            double minX = frames.Min(frame => frame.x), minY = frames.Min(frame => frame.y);
            double width = frames.Max(frame => frame.x + frame.w) - minX, height = frames.Max(frame => frame.y + frame.h) - minY;
            // A non-positive area dimension makes this scale zero or negative, and that case
            // throws.
            double scale = Math.Min(1, Math.Min(area.w / width, area.h / height));
            if (scale <= 0 || (keepSize && scale < 0.999999)) throw new ArgumentException("Seçili düzen yazıcının basılabilir alanına sığmıyor. Kenar payını, kâğıdı veya fotoğraf ölçüsünü değiştirin.");
            if (keepSize) scale = 1;
            // Math.Max(0, …) pins the offset to the area edge when the box is a hair larger than
            // the area, which can happen with keepSize inside the 0.999999 tolerance.
            double x = area.x + Math.Max(0, (area.w - width * scale) / 2), y = area.y + Math.Max(0, (area.h - height * scale) / 2);
            return frames.Select(frame => new Frame(x + (frame.x - minX) * scale, y + (frame.y - minY) * scale, frame.w * scale, frame.h * scale)).ToArray();
        }
    }
    public static class EqualLayout
    {
        /// <summary>
        /// Counts how many boxes fit between the margins. One gap is added because n boxes need
        /// only n − 1 gaps, and 0.00001 lets exact fits survive rounding. Example: A4 portrait,
        /// margin 8, gap 3 and width 100 give 197 / 103, which is 1 column.
        /// </summary>
        static int Columns(PageSettings s) => Math.Max(0, (int)Math.Floor((s.Width - 2.0 * s.margin + s.gap + .00001) / (s.CommonWidth + s.gap)));
        static int Rows(PageSettings s) => Math.Max(0, (int)Math.Floor((s.Height - 2.0 * s.margin + s.gap + .00001) / (s.CommonHeight + s.gap)));
        /// <summary>
        /// Returns 0 when the common size is not positive and finite. Otherwise it returns the grid
        /// size, capped at the count setting.
        /// </summary>
        public static int Capacity(PageSettings s)
        {
            if (s.CommonWidth <= 0 || s.CommonHeight <= 0 || double.IsNaN(s.CommonWidth) || double.IsNaN(s.CommonHeight) || double.IsInfinity(s.CommonWidth) || double.IsInfinity(s.CommonHeight)) return 0;
            return Math.Min(s.count, Columns(s) * Rows(s));
        }
        /// <summary>
        /// Photos fill pages of Capacity boxes each. On a partly filled page the grid has fewer
        /// rows, and a short last row is centred by itself across the full page width. Example: 2
        /// columns, 4 per page, total 7, index 6. This gives start 4, count 3, row 1, column 0, and
        /// used 1, so one centred box.
        /// </summary>
        public static Frame Box(PageSettings s, int index, int total)
        {
            int pageSize = Capacity(s); if (pageSize < 1 || index < 0 || index >= total) throw new InvalidDataException("Eşit ölçülü yerleşim kâğıda sığmıyor.");
            int start = index / pageSize * pageSize, count = Math.Min(pageSize, total - start);
            int columns = Math.Min(Columns(s), pageSize);
            int local = index - start, row = local / columns, col = local % columns;
            int rows = (count + columns - 1) / columns, used = Math.Min(columns, count - row * columns);
            double usedW = used * s.CommonWidth + (used - 1) * s.gap, usedH = rows * s.CommonHeight + (rows - 1) * s.gap;
            return new Frame((s.Width - usedW) / 2 + col * (s.CommonWidth + s.gap), (s.Height - usedH) / 2 + row * (s.CommonHeight + s.gap), s.CommonWidth, s.CommonHeight);
        }
        /// <summary>
        /// With crop, the larger scale covers the box and overflows it. Otherwise the smaller scale
        /// keeps the whole image inside the box. Either way the image is centred.
        /// </summary>
        public static Frame FitImage(double imageWidth, double imageHeight, Frame box, bool crop)
        {
            if (imageWidth <= 0 || imageHeight <= 0 || box.w <= 0 || box.h <= 0) throw new InvalidDataException("Geçersiz görsel ölçüsü.");
            double scale = crop ? Math.Max(box.w / imageWidth, box.h / imageHeight) : Math.Min(box.w / imageWidth, box.h / imageHeight);
            double w = imageWidth * scale, h = imageHeight * scale;
            return new Frame(box.x + (box.w - w) / 2, box.y + (box.h - h) / 2, w, h);
        }
        /// <summary>
        /// Returns the long-side pixel count needed to print at 300 dpi, where 25.4 converts
        /// millimetres to inches. It never exceeds the source, is capped at 4096, and is at least
        /// 1. Example: 4000×3000 contained in 100×100 gives 0.025 × 300 / 25.4 ≈ 0.295, so 1182.
        /// </summary>
        public static int DecodeSide(double imageWidth, double imageHeight, Frame box, bool preserveRatio, bool crop)
        {
            // Without preserveRatio the image is stretched to the box, so the larger per-axis
            // scale decides the resolution.
            double drawScale = preserveRatio ? FitImage(imageWidth, imageHeight, box, crop).w / imageWidth : Math.Max(box.w / imageWidth, box.h / imageHeight);
            return Math.Max(1, (int)Math.Ceiling(Math.Min(4096.0, Math.Max(imageWidth, imageHeight) * Math.Min(1, drawScale * 300.0 / 25.4))));
        }
        public static double EffectiveDpi(double imageWidth, double imageHeight, Frame box, bool preserveRatio, bool crop)
        {
            // resample is the share of source pixels that survive decoding at DecodeSide.
            double resample = Math.Min(1, DecodeSide(imageWidth, imageHeight, box, preserveRatio, crop) / Math.Max(imageWidth, imageHeight));
            var visible = preserveRatio ? FitImage(imageWidth, imageHeight, box, crop) : box;
            // This gives decoded pixels per millimetre of drawn size, converted to dpi. The weaker
            // axis decides.
            return Math.Min(imageWidth * resample / visible.w, imageHeight * resample / visible.h) * 25.4;
        }
    }
    /// <summary>
    /// Page setup, measured in millimetres. A photoWidth or photoHeight of 0 means the defaults of
    /// 100 and 140. Fields marked EmitDefaultValue = false are left out of the JSON when they hold
    /// their default.
    /// </summary>
    [DataContract]
    public sealed class PageSettings
    {
        [DataMember(Order = 0)] public string paper = "A4";
        [DataMember(Order = 1)] public int count = 4;
        [DataMember(Order = 2)] public int margin = 8;
        [DataMember(Order = 3)] public int gap = 3;
        [DataMember(Order = 4)] public int aspect;
        [DataMember(Order = 5)] public bool horizontal;
        [DataMember(Order = 6, EmitDefaultValue = false)] public bool equalSize;
        [DataMember(Order = 7, EmitDefaultValue = false)] public double photoWidth;
        [DataMember(Order = 8, EmitDefaultValue = false)] public double photoHeight;
        [DataMember(Order = 9, EmitDefaultValue = false)] public bool cropToFill;
        [DataMember(Order = 10, EmitDefaultValue = false)] public bool automaticLayout;
        [DataMember(Order = 11, EmitDefaultValue = false)] public bool cutMarks;
        public double CommonWidth => photoWidth == 0 ? 100.0 : photoWidth;
        public double CommonHeight => photoHeight == 0 ? 140.0 : photoHeight;
        /// <summary>
        /// Automatic layout allows 36 photos per page, the same limit ArrangeNatural enforces.
        /// </summary>
        public int PhotosPerPage => automaticLayout ? 36 : equalSize ? EqualLayout.Capacity(this) : count;
        /// <summary>
        /// ISO sizes, with the sides swapped for landscape. Any paper other than A3 or A5 is
        /// treated as A4.
        /// </summary>
        public double Width => paper == "A3" ? (horizontal ? 420 : 297) : paper == "A5" ? (horizontal ? 210 : 148) : (horizontal ? 297 : 210);
        public double Height => paper == "A3" ? (horizontal ? 297 : 420) : paper == "A5" ? (horizontal ? 148 : 210) : (horizontal ? 210 : 297);
        /// <summary>
        /// aspect may only be 0 or 1. The common photo size must be within 5–420 even when
        /// equalSize is off, which the 100×140 defaults satisfy.
        /// </summary>
        public void Validate()
        {
            if (!new[] { "A3", "A4", "A5" }.Contains(paper) || count < 1 || count > 36 || margin < 0 ||
                margin > 30 || gap < 0 || gap > 20 || aspect < 0 || aspect > 1) throw new InvalidDataException("Geçersiz sayfa ayarları.");
            if (!equalSize) BaskiDiz.Shared.Layout.Cells(Width, Height, margin, gap, count, 0);
            if (double.IsNaN(CommonWidth) || double.IsInfinity(CommonWidth) || double.IsNaN(CommonHeight) ||
                double.IsInfinity(CommonHeight) || CommonWidth < 5 || CommonHeight < 5 || CommonWidth > 420 || CommonHeight > 420)
                throw new InvalidDataException("Ortak fotoğraf ölçüsü 0,5 - 42 cm arasında olmalı.");
            if (equalSize && EqualLayout.Capacity(this) < 1) throw new InvalidDataException(
                "Bu fotoğraf ölçüsü ve kenar payıyla kâğıda tek fotoğraf bile sığmıyor. Ölçüyü/kenarı küçültün veya daha büyük kâğıt seçin.");
        }
    }
    /// <summary>
    /// Rectangle in page units, written to JSON with the names width and height.
    /// </summary>
    [DataContract]
    public sealed class Frame
    {
        [DataMember(Order = 0)] public double x;
        [DataMember(Order = 1)] public double y;
        [DataMember(Name = "width", Order = 2)] public double w;
        [DataMember(Name = "height", Order = 3)] public double h;
        public Frame() { }
        public Frame(double X, double Y, double W, double H){x=X;y=Y;w=W;h=H;}
        /// <summary>
        /// Each edge may overshoot the outer rectangle by the tolerance, which is 0.05 by default.
        /// </summary>
        public bool IsInside(Frame outer, double tolerance = .05) => x >= outer.x - tolerance && y >= outer.y - tolerance && x + w <= outer.x + outer.w + tolerance && y + h <= outer.y + outer.h + tolerance;
        public Frame Copy() => new Frame(x,y,w,h);
        public void Validate(PageSettings s)
        {
            // A frame must be at least 0.5 in both directions and lie on the page, allowing 0.01
            // of slack.
            if (new[]{x,y,w,h}.Any(v=>double.IsNaN(v)||double.IsInfinity(v)) || w < 0.5 || h < 0.5 || x < -.01||y < -.01 || x+w>s.Width+.01 || y+h>s.Height+.01)
                throw new InvalidDataException("Geçersiz fotoğraf konumu.");
        }
        /// <summary>
        /// Clamps the move so the frame stays on the page. A frame larger than the page is pinned
        /// at 0.
        /// </summary>
        public static Frame Move(Frame f,double dx,double dy,PageSettings s)
        {
            return new Frame(
                Math.Max(0,Math.Min(s.Width-f.w,f.x+dx)),
                Math.Max(0,Math.Min(s.Height-f.h,f.y+dy)),
                f.w,f.h);
        }
        /// <summary>
        /// Handles run 0 top-left, 1 top, 2 top-right, 3 right, 4 bottom-right, 5 bottom, 6
        /// bottom-left, 7 left, and other values change nothing. The opposite edge stays fixed. An
        /// axis the handle does not touch stays centred.
        /// </summary>
        public static Frame Resize(Frame f,int handle,double dx,double dy,bool ratio,PageSettings s)
        {
            bool left =handle==0||handle==6||handle==7, right=handle==2||handle==3||handle==4;
            bool top=handle<=2, bottom=handle>=4&&handle<=6;
            double w=f.w+(left?-dx:right?dx:0), h=f.h+(top?-dy:bottom?dy:0);
            if (ratio)
            {
                // With the ratio locked, the horizontal drag sets the scale for handles on a left
                // or right side, and the vertical drag sets it otherwise. Example: a 10×20 frame
                // dragged right by −8 gives scale 0.2, so 2×4.
                double scale=(left||right?w/f.w:h/f.h); scale=Math.Max(.5/Math.Min(f.w,f.h),scale);
                w=f.w*scale;h=f.h*scale;
            }
            w=Math.Max(.5,w);h=Math.Max(.5,h);
            double anchorX=left?f.x+f.w:right?f.x:f.x+f.w/2;
            double anchorY=top?f.y+f.h:bottom?f.y:f.y+f.h/2;
            // This is the room available from the anchor to the page edge. A centred axis can grow
            // only to twice the distance to the nearer edge.
            double maxW=left?anchorX:right?s.Width-anchorX:2*Math.Min(anchorX,s.Width-anchorX);
            double maxH=top?anchorY:bottom?s.Height-anchorY:2*Math.Min(anchorY,s.Height-anchorY);
            if (ratio)
            {
                // Keep aspect ratio after clamping; never allow height-limited
                // resize to produce distorted photographs.
                double scale=Math.Min(1,Math.Min(maxW/w,maxH/h));
                w*=scale;h*=scale;
            }
            else
            {
                w=Math.Min(w,maxW);h=Math.Min(h,maxH);
            }
            return new Frame(
                left?anchorX-w:right?anchorX:anchorX-w/2,
                top?anchorY-h:bottom?anchorY:anchorY-h/2,
                w,h);
        }
    }
    /// <summary>
    /// Document.Validate requires a unique GUID id, a unique asset, and turns within 0–3.
    /// ArrangeAutomatically sets frame back to null and zoom back to 1.
    /// </summary>
    [DataContract]
    public sealed class PhotoData
    {
        [DataMember(Order=0)] public string id=Guid.NewGuid().ToString();
        [DataMember(Order=1)] public string title = "Fotoğraf";
        [DataMember(Order=2)] public string asset; [DataMember(Order=3)] public Frame frame;
        [DataMember(Order=4)] public double zoom=1; [DataMember(Order=5)] public int turns; [DataMember(Order=6)] public int order;
        [DataMember(Order=7,EmitDefaultValue=false)] public string copyGroup;
        [DataMember(Order=8,EmitDefaultValue=false)] public bool fitEntireImage;
        [DataMember(Order=9,EmitDefaultValue=false)] public bool scanEnhance;
    }
    /// <summary>
    /// Document.Validate accepts versions 1 and 2 only, and the equal-size mode requires version 2.
    /// </summary>
    [DataContract]
    public sealed class Document
    {
        [DataMember(Order=0)] public int version=1;
        [DataMember(Order=1)] public string title="Adsız çalışma";
        [DataMember(Order=2)] public PageSettings settings=new PageSettings();
        [DataMember(Order=3)] public List<PhotoData> photos=new List<PhotoData>();
        [DataMember(Order=4)] public int selected=-1;
        [DataMember(Order=5)] public int page;
        /// <summary>
        /// Clears every photo's frame and zoom and returns to the first page.
        /// </summary>
        public void ArrangeAutomatically() { foreach(PhotoData p in photos){p.frame=null;p.zoom=1;} page=0; }
        /// <summary>
        /// The changed settings are validated on a clone first, so invalid input throws and leaves
        /// the current settings untouched.
        /// </summary>
        public void ApplyGridLayout(string paper, int count)
        {
            var next = Codec.Clone(settings);
            next.paper = paper;
            next.count = count;
            next.equalSize = false;
            next.automaticLayout = false;
            next.Validate();
            settings = next;
            ArrangeAutomatically();
        }
        /// <summary>
        /// Returns false without changing anything when equal-size mode is on or the grid already
        /// matches.
        /// </summary>
        public bool ApplyIncomingGrid(string paper, int count)
        {
            if (settings.equalSize || (settings.paper == paper && settings.count == count)) return false;
            ApplyGridLayout(paper, count);
            return true;
        }
        public void Validate()
        {
            if (version!=1 && version != 2 || string.IsNullOrWhiteSpace(title) || title.Length>200 || settings == null || photos == null || photos.Count>100) throw new InvalidDataException("Geçersiz proje veya desteklenmeyen proje sürümü.");
            settings.Validate();
            if (settings.equalSize && version<2) throw new InvalidDataException("Eşit ölçülü proje için SolsaRex 0.5.3 veya üzeri gerekir.");
            // ids and assets are compared case-insensitively, so names that differ only in case
            // count as duplicates.
            var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var assets=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PhotoData p in photos)
            {
                if (p==null||!Guid.TryParse(p.id,out _)||!ids.Add(p.id)|| !Store.SafeAsset(p.asset)||!assets.Add(p.asset)||p.title==null||p.title.Length>300||p.turns<0||p.turns>3||double.IsNaN(p.zoom)||double.IsInfinity(p.zoom)||p.zoom<=0||p.zoom>20) throw new InvalidDataException("Geçersiz fotoğraf kaydı.");
                p.frame?.Validate(settings);
            }
            if (settings.equalSize && photos.Any(p => p.frame != null &&
                (Math.Abs(p.frame.w - settings.CommonWidth) > .01 || Math.Abs(p.frame.h - settings.CommonHeight) > .01)))
                throw new InvalidDataException("Eşit ölçü modundaki fotoğraf kutuları aynı ölçüde olmalı.");
            // The page must lie within ceil(photos / PhotosPerPage), with a minimum of one page.
            // Example: 9 photos at 4 per page gives pages 0–2.
            if(selected<-1||selected>=photos.Count||page<0||page>=Math.Max(1,(photos.Count+settings.PhotosPerPage - 1)/settings.PhotosPerPage))throw new InvalidDataException("Geçersiz sayfa seçimi.");
        }
        public Document Copy()=>Codec.Clone(this);
        /// <summary>
        /// Selection and page are reset before hashing, so navigating does not change the
        /// fingerprint. The result is the SHA-256 of the JSON, in Base64.
        /// </summary>
        public string Fingerprint()
        {
            var copy=Copy();copy.selected=-1;copy.page=0;
            using (var sha=System.Security.Cryptography.SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(Codec.Bytes(copy)));
        }
    }
    [DataContract]
    public sealed class Recovery
    {
        [DataMember(Order=0)] public int version=1;
        /// <summary>
        /// savedFingerprint holds Fingerprint() of the last saved state, for comparison with the
        /// recovered document.
        /// </summary>
        [DataMember(Order=1)] public Document document; [DataMember(Order=2)] public string projectPath; [DataMember(Order=3)] public string savedFingerprint;
    }
    /// <summary>
    /// Serialises with DataContractJsonSerializer. Read refuses input over 2 MiB, and because Clone
    /// goes through Read, that limit applies to copies as well.
    /// </summary>
    public static class Codec
    {
        public static byte[] Bytes<T>(T item)
        { using (MemoryStream s=new MemoryStream()){ new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T)).WriteObject(s,item); return s.ToArray();}}
        public static T Read<T>(byte[] data)
        { if(data.Length>2097152)throw new InvalidDataException("Proje kaydı çok büyük.");
          using (MemoryStream s=new MemoryStream(data)){ return (T)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T)).ReadObject(s);}}
        public static T Clone<T>(T item)=>Read<T>(Bytes(item));
    }
    public sealed class History
    {
        Stack<Document> undo=new Stack<Document>();Stack<Document> redo=new Stack<Document>();
        public bool CanUndo=>undo.Count>0;public bool CanRedo=>redo.Count>0;
        /// <summary>
        /// Pushes a copy of the state from before a change and clears redo. Take(100) enumerates
        /// from the newest entry, and Reverse rebuilds the stack so that the newest entry stays on
        /// top.
        /// </summary>
        public void Remember(Document old){undo.Push(old.Copy());if(undo.Count>100)undo=new Stack<Document>(undo.Take(100).Reverse());redo.Clear();}
        /// <summary>
        /// The caller must adopt the returned document. When nothing can be undone, it gets its own
        /// document back.
        /// </summary>
        public Document Undo(Document now){if(!CanUndo)return now;redo.Push(now.Copy());return undo.Pop();}
        public Document Redo(Document now){if(!CanRedo)return now;undo.Push(now.Copy());return redo.Pop();}
        public void Clear(){undo.Clear();redo.Clear();}
    }
}
