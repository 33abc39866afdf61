/*
 * Translates Turkish interface text into English at runtime, unless the interface runs in Turkish.
 * DetectTurkish decides the language once, when the class is first used. Tr maps a single string:
 * first through the fixed English table, then through two prefix rules. Apply walks a control tree
 * and passes each control's Text, and each string item in a ComboBox, through Tr. Callers keep
 * writing Turkish literals and rely on these methods to switch them to English.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BaskiDiz
{
    internal static class UiLocale
    {
        /// <summary>
        /// Evaluated once during type initialization, so changing the environment variable or UI
        /// culture afterwards has no effect. Every public member returns early when this is true.
        /// </summary>
        internal static readonly bool IsTurkish = DetectTurkish();

        /// <summary>
        /// Keys must match the Turkish source text exactly, because lookup is ordinal and
        /// case-sensitive. That is why each template label appears twice, once with and once
        /// without the trailing "✓".
        /// </summary>
        private static readonly Dictionary<string, string> En =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["SolsaRex"] = "TrayPrint",
                ["Geri al"] = "Undo", ["Yinele"] = "Redo",
                ["Yazdır / PDF"] = "Print / PDF", ["Çalışma:"] = "Project:", ["Yeni iş"] = "New",
                ["Kayıtlı"] = "Saved", ["Kaydet"] = "Save", ["Kaydedildi"] = "Saved",
                ["Otomatik korunuyor"] = "Auto-saved", ["Otomatik kayıt hatası"] = "Autosave error",
                ["+ Fotoğraf ekle"] = "+ Add photos", ["Yapıştır · Ctrl+V"] = "Paste · Ctrl+V",
                ["↑ Yukarı"] = "↑ Up", ["↓ Aşağı"] = "↓ Down", ["Kaldır"] = "Remove", ["Temizle"] = "Clear",
                ["‹ Önceki"] = "‹ Prev", ["Sonraki ›"] = "Next ›",
                ["Sayfa düzeni"] = "Page layout", ["Kâğıt"] = "Paper", ["Yatay"] = "Landscape",
                ["Baskı"] = "Print", ["Düzen"] = "Grid", ["Ölçü"] = "Size", ["Fotoğraf"] = "Photo",
                ["Hazır baskı seç"] = "Quick templates",
                ["Otomatik · Tamamı görünsün"] = "Auto · Fit all",
                ["Otomatik · Tamamı görünsün ✓"] = "Auto · Fit all ✓",
                ["Tam sayfa"] = "Full page",      ["Tam sayfa ✓"] = "Full page ✓",
                ["2 eşit fotoğraf"] = "2 equal photos",
                ["2 eşit fotoğraf ✓"] = "2 equal photos ✓",
                ["4 eşit fotoğraf"] = "4 equal photos",
                ["4 eşit fotoğraf ✓"] = "4 equal photos ✓",
                ["Cüzdan · 9’lu"] = "Wallet · 9-up",
                ["Cüzdan · 9’lu ✓"] = "Wallet · 9-up ✓",
                ["Vesikalık…"] = "Passport…",     ["Vesikalık… ✓"] = "Passport… ✓",
                ["2 × A5 · Kapak"] = "2 × A5 · Cover",
                ["2 × A5 · Kapak ✓"] = "2 × A5 · Cover ✓",
                ["Kimlik · 1:1"] = "ID · 1:1",    ["Kimlik · 1:1 ✓"] = "ID · 1:1 ✓",
                ["Fotoğrafın yerleşimi"] = "Image fit",
                ["Doldur"] = "Fill frame", ["Tamamı görünsün"] = "Fit entire",
                ["Kesim çizgisi (giyotin / makas)"] = "Cut marks (guillotine / scissors)",
                ["Seçili fotoğrafı kırpma"] = "Do not crop selected photo",
                ["Otomatik düzende fotoğrafların tamamı görünür. Kimlik 1:1 gerçek 85,6×54 mm ölçüsündedir."] =
                    "Auto layout preserves every photo. ID 1:1 is exact 85.6×54 mm.",
                ["Tek"] = "1", ["Yerleştir"] = "Auto arrange", ["Boş alan"] = "Smart pack",
                ["Sayfada en fazla (1–36)"] = "Max per page (1–36)",
                ["Kenar · mm"] = "Margin · mm", ["Ara · mm"] = "Gap · mm",
                ["Hazır fotoğraf ölçüleri"] = "Fixed photo sizes",
                ["Hepsini aynı ölçüde bas"] = "Print all at same size",
                ["Ortak fotoğraf ölçüsü"] = "Common photo size", ["Özel ölçü"] = "Custom size",
                ["En · cm"] = "Width · cm", ["Boy · cm"] = "Height · cm",
                ["Seçili fotoğraf"] = "Selected photo",
                ["Boyutlandırma"] = "Scaling", ["Oranı koru"] = "Keep ratio",
                ["Serbest boyut"] = "Free size",
                ["En · mm"] = "Width · mm", ["Boy · mm"] = "Height · mm",
                ["Boyutu / konumu sıfırla"] = "Reset size / position",
                ["Bir fotoğraf seçin."] = "Select a photo.",
                ["Fotoğrafı tutup taşıyın; kenar ve köşelerinden boyutlandırın. Tarayıcıdan gelen yeni seçimi mevcut çalışmaya ekleyebilirsiniz."] =
                    "Drag to move; drag edges or corners to resize. New browser selections can be added to this sheet.",
                ["SolsaRex — Lisans Aktivasyonu"] = "TrayPrint — License Activation",
                ["SolsaRex Lisans Aktivasyonu"] = "TrayPrint License Activation",
                ["Devam etmek için işletmenize verilen lisans anahtarını girin veya yapıştırın (ör. KB-XXXX-XXXX-XXXX):"] =
                    "Enter or paste your license key to activate (e.g. KB-XXXX-XXXX-XXXX):",
                ["Lisans anahtarını girin."] = "Enter your license key.",
                ["Yapıştır"] = "Paste", ["Çıkış"] = "Exit", ["Etkinleştir"] = "Activate",
                ["SolsaRex — Erişim Kilitli"] = "TrayPrint — Access Locked",
                ["ERİŞİM ASKIYA ALINDI"] = "ACCESS SUSPENDED",
                ["SolsaRex Kullanımı Geçici Olarak Kilitli"] =
                    "TrayPrint Access Temporarily Locked",
                ["Ödemeniz onaylandığında \"Tekrar Kontrol Et\" düğmesine basarak kaldığınız yerden devam edebilirsiniz."] =
                    "Once your license is renewed, click \"Check Again\" to continue.",
                ["Uygulamayı Kapat"] = "Close App", ["Farklı Anahtar Gir"] = "Change Key",
                ["Tekrar Kontrol Et"] = "Check Again",
                ["SolsaRex Güncelleme"] = "TrayPrint Update",
                ["Bu sürümdeki yenilikler:"] = "What's new in this version:",
                ["Şimdi İndir ve Yükle"] = "Download & Install", ["Daha Sonra"] = "Later",
                ["İndiriliyor..."] = "Downloading...", ["Tekrar Dene"] = "Try Again"
            };

        /// <summary>
        /// An explicit language override takes precedence over the system culture. For example,
        /// "en-GB" yields English and "TR" yields Turkish. A value such as "de", or one that is
        /// only whitespace, falls through to the culture check.
        /// </summary>
        private static bool DetectTurkish()
        {
            var forced = Environment.GetEnvironmentVariable("RALDATIX_LANG");
            if (!string.IsNullOrWhiteSpace(forced))
            {
                if (forced.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return false;
                if (forced.StartsWith("tr", StringComparison.OrdinalIgnoreCase)) return true;
            }
            // Takes the two-letter code of the UI culture, so "tr-TR" gives "tr" and selects
            // Turkish, while any other culture selects English.
            return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                .Equals("tr", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Follows the same language decision as Tr, so the brand name in titles built from this
        /// property matches the translated strings.
        /// </summary>
        internal static string Brand => IsTurkish ? "SolsaRex" : "TrayPrint";

        /// <summary>
        /// Unmatched text comes back unchanged rather than failing, so strings missing from the
        /// table stay in Turkish.
        /// </summary>
        internal static string Tr(string text)
        {
            // In Turkish mode the input is returned unchanged. Null and empty strings are also
            // passed straight back.
            if (IsTurkish || string.IsNullOrEmpty(text)) return text;
            string v;
            if (En.TryGetValue(text, out v)) return v;
            // Handles position text that carries dynamic values. For example, "Konum: 12 × 40 mm"
            // becomes "Position: 12 × 40 mm", because 7 is the length of "Konum: ". The trailing
            // values are left as they are.
            if (text.StartsWith("Konum: ", StringComparison.Ordinal))
                return "Position: " + text.Substring(7);
            // Any other title that starts with the Turkish brand name followed by a space keeps
            // its suffix untranslated and only swaps the brand. This check runs after the exact
            // lookup, so full entries such as "SolsaRex Güncelleme" still win.
            if (text.StartsWith("SolsaRex ", StringComparison.Ordinal))
                return "TrayPrint " + text.Substring("SolsaRex ".Length);
            // Reached for text that matches neither the table nor either prefix.
            return text;
        }

        /// <summary>
        /// Translates in place, depth-first, from the given control down through all of its
        /// descendants. Controls added after this call are not covered unless Apply runs again on
        /// them.
        /// </summary>
        internal static void Apply(Control root)
        {
            // Does nothing in Turkish mode or when given null, so callers can invoke it
            // unconditionally.
            if (IsTurkish || root == null) return;
            // Controls whose Text is empty are skipped, which avoids assigning a value back to
            // them.
            if (!string.IsNullOrEmpty(root.Text)) root.Text = Tr(root.Text);
            var combo = root as ComboBox;
            if (combo != null && combo.Items.Count > 0)
            {
                // Saves the selected index before the items are replaced. After the loop it is
                // restored, provided it still lies within the item count, so the same entry stays
                // selected.
                var selected = combo.SelectedIndex;
                for (var i = 0; i < combo.Items.Count; i++)
                    if (combo.Items[i] is string s) combo.Items[i] = Tr(s);
                if (selected >= 0 && selected < combo.Items.Count)
                    combo.SelectedIndex = selected;
            }
            // Recursion also covers the children of ComboBoxes and all nested containers.
            foreach (Control child in root.Controls) Apply(child);
        }
    }
}
