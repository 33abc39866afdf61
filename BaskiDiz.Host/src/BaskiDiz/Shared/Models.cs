using System.Collections.Generic;
namespace BaskiDiz.Shared
{
    /// <summary>
    /// Field names are lowercase because they map directly onto the extension's JSON keys.
    /// </summary>
    public sealed class PhotoRequest
    {
        // Data scheme yalnız küçük önizlemelerde; yüksek çözünürlüklü veri URL'i
        // native mesaj kotasını aşabilir.
        public string preview { get; set; }
        /// <summary>
        /// An empty url is valid only together with quality "unresolved" and a valid preview.
        /// </summary>
        public string url { get; set; } = "";
        public string title { get; set; } = "Fotoğraf";
        // unresolved | original
        public string quality { get; set; } = "unresolved";
    }
    public sealed class PrintJob
    {
        /// <summary>
        /// Defaults apply only to keys missing from the JSON. Program still requires version 1.
        /// </summary>
        public int version { get; set; } = 1;
        public string paper { get; set; } = "A4";
        public int count { get; set; } = 4;
        public List<PhotoRequest> photos { get; set; } = new List<PhotoRequest>();
    }
}
