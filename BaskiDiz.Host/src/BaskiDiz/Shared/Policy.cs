/*
 * Validates photo sources sent from the browser side and computes the print grid. IsTransferPhoto
 * combines the preview checks (PreviewData, IsPreviewUrl) with IsOriginalPhoto to decide whether a
 * request is accepted. Cells turns a paper size, margin, gap and photos-per-page count into
 * positioned rectangles, in the same units as its inputs.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace BaskiDiz.Shared
{
    public struct Cell
    {
        public double X, Y, Width, Height;
        public Cell(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
    }
    public static class Layout
    {
        public static byte[] PreviewData(string value)
        {
            // Returns decoded image bytes only for a data URL under 750000 characters whose header
            // names an allowed image type with base64; bad base64 or an empty body gives null.
            if (value == null || value.Length > 750000) return null;
            int comma = value.IndexOf(',');
            if (comma < 0) return null;
            if (!Regex.IsMatch(value.Substring(0, comma), @"^data:image/(png|jpe?g|webp|gif|avif);base64$", RegexOptions.IgnoreCase))
                return null;
            try
            {
                byte[] bytes = Convert.FromBase64String(value.Substring(comma + 1));
                return bytes.Length > 0 ? bytes : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }
        public static bool IsPreviewUrl(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                !string.IsNullOrEmpty(uri.UserInfo) || !uri.IsDefaultPort) return false;
            // && binds tighter than ||, so the first alternative needs both the thumbnail host and
            // the /images path. The second accepts size-prefixed pin paths: a segment like /236x,
            // three two-hex folders, then a 32-hex name with an image extension.
            return Regex.IsMatch(uri.Host, @"^encrypted-tbn[0-9]*\.gstatic\.com$", RegexOptions.IgnoreCase) && uri.AbsolutePath == "/images" ||
                (uri.Host == "i.pinimg.com" && Regex.IsMatch(uri.AbsolutePath,
                    @"^/[1-9][0-9]{1,3}x(?:[1-9][0-9]{1,3})?/(?:[a-f0-9]{2}/){3}[a-f0-9]{32}\.(?:jpe?g|png|webp|gif|avif)$",
                    RegexOptions.IgnoreCase));
        }
        public static bool IsTransferPhoto(PhotoRequest photo)
        {
            if (photo == null || photo.title == null || photo.title.Length > 300) return false;
            bool preview = PreviewData(photo.preview) != null || IsPreviewUrl(photo.preview);
            if (photo.preview != null && !preview) return false;
            if (IsOriginalPhoto(photo)) return true;
            // A non-original request passes only when it is unresolved, has an empty url and has a
            // valid preview, so a null preview is accepted only for originals.
            return photo.quality == "unresolved" && photo.url == "" && preview;
        }
        public static string PinterestOriginalPng(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                uri.Host != "i.pinimg.com" || !uri.IsDefaultPort || uri.UserInfo != "" ||
                uri.Query != "" || uri.Fragment != "")
                return null;
            return Regex.IsMatch(uri.AbsolutePath, @"^/originals/(?:[a-f0-9]{2}/){3}[a-f0-9]{32}\.jpe?g$", RegexOptions.IgnoreCase) ?
                value.Substring(0, value.LastIndexOf('.')) + ".png" : null;
        }
        public static bool IsOriginalPhoto(PhotoRequest photo) { return photo != null && photo.quality == "original" && IsOriginalImageUrl(photo.url); }
        public static bool IsOriginalImageUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                (uri.Scheme != "https" && uri.Scheme != "http") || !string.IsNullOrEmpty(uri.UserInfo))
                return false;
            // Rejects hosts in the listed domains and their subdomains; the (^|\.) anchor stops a
            // host that merely ends in the same letters from matching.
            return !Regex.IsMatch(uri.DnsSafeHost.ToLowerInvariant(),
                @"(^|\.)(google\.[a-z.]+|gstatic\.com|googleusercontent\.com)$");
        }
        public static List<Cell> Cells(double width, double height, double margin, double gap, int perPage, int used)
        {
            if (perPage < 1 || perPage > 36 || used < 0 || used > perPage || margin < 0 || gap < 0)
                throw new ArgumentOutOfRangeException();
            double usableWidth = width - 2 * margin, usableHeight = height - 2 * margin;
            // Near-square grid: perPage 6 gives 2 columns and 3 rows, which become 3 columns and 2
            // rows on landscape paper.
            int columns = Math.Max(1, (int)Math.Floor(Math.Sqrt(perPage)));
            int rows = (perPage + columns - 1) / columns;
            if (width > height) { int swap = columns; columns = rows; rows = swap; }
            double cellWidth = (usableWidth - (columns - 1) * gap) / columns;
            double cellHeight = (usableHeight - (rows - 1) * gap) / rows;
            if (cellWidth <= 0 || cellHeight <= 0) throw new ArgumentException("Boşluklar kâğıt için çok büyük.");
            var result = new List<Cell>();
            for (int i = 0; i < used; i++)
            {
                int row = i / columns, column = i % columns;
                int rowCount = Math.Min(columns, used - row * columns);
                // Centers each row horizontally by splitting its unused width. With 2 columns and
                // used 3, the last row holds one cell shifted right by (cellWidth + gap) / 2.
                double centeredExtra = (usableWidth - (rowCount * cellWidth + (rowCount - 1) * gap)) / 2;
                result.Add(new Cell(margin + centeredExtra + column * (cellWidth + gap), margin + row * (cellHeight + gap), cellWidth, cellHeight));
            }
            return result;
        }
    }
}
