/*
 * Installs a bundled zip into a per-user folder and registers a Chrome native messaging host for
 * the installed program, all from one WinForms window. Install checks the .NET Framework release,
 * collects allowed origins from any existing host manifests, and refuses to run while the target
 * executable is running. It then verifies the embedded SHA-256, extracts into a staging folder and
 * swaps it in for the current folder. Next it writes registry entries and, if origins were found,
 * rewrites the manifest. Connect adds the typed extension id through RegisterHost. The
 * existingOrigins set is shared state that RememberHost fills and RegisterHost writes back out.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class Installer : Form {
    /// <summary>
    /// Install root under LocalApplicationData; executables live in its "windows" subfolder, and
    /// the staging and backup folders are siblings made by suffixing this path.
    /// </summary>
    readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BaskiDiz","Program","Current");
    /// <summary>
    /// Read-only and prefilled with the same 32-letter id the copy and store buttons use; Connect
    /// reads it back and checks it against ^[a-p]{32}$.
    /// </summary>
    readonly TextBox id = new TextBox{Width=410,MaxLength=32,Text="bhinfkoclgimeklmgkknbmofnnnnhgfh",ReadOnly=true};
    readonly Label status = new Label{AutoSize=false,Height=85,Dock=DockStyle.Bottom,Padding=new Padding(16),Text="SolsaRex 0.5.43 · Kurulum ve Chrome bağlantısı"};
    /// <summary>
    /// The connect, chrome, copy and run buttons start disabled and are enabled together only after
    /// Install succeeds.
    /// </summary>
    readonly Button connect = new Button{Text="3. Chrome bağlantısını tamamla",AutoSize=true,Enabled=false,Height=36};
    readonly Button install = new Button{Text="1. Programı kur",AutoSize=true,Height=36};
    readonly Button chrome = new Button{Text="2. Chrome mağazasını aç",AutoSize=true,Enabled=false,Height=36};
    readonly Button copy = new Button{Text="Mağaza kimliğini kopyala",AutoSize=true,Enabled=false,Height=36};
    readonly Button run = new Button{Text="SolsaRex’yı aç",AutoSize=true,Enabled=false,Height=36};
    /// <summary>
    /// Read at install time: when checked, Install writes a Run-key value that starts the
    /// executable with --background; when unchecked, Install deletes that value.
    /// </summary>
    readonly CheckBox background = new CheckBox{AutoSize=true,Checked=true,Text="Windows açıldığında WhatsApp kısayolunu etkinleştir"};
    /// <summary>
    /// Holds origins found in old manifests plus ids added by Connect, so reinstalls and repeated
    /// connects keep earlier ids; ordinal comparison collapses exact duplicates.
    /// </summary>
    readonly HashSet<string> existingOrigins = new HashSet<string>(StringComparer.Ordinal);
    internal Installer() {
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = "SolsaRex 0.5.43 · Windows kurulumu"; Font = new Font("Segoe UI", 10f);
        AutoScaleDimensions = new SizeF(96,96); AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize=new Size(740,560); FormBorderStyle=FormBorderStyle.Sizable; MinimumSize=new Size(580,400); MaximizeBox=true; StartPosition=FormStartPosition.CenterScreen;
        var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(20),AutoScroll=true};
        panel.Controls.Add(new Label{Text="Fotoğrafı seç → kâğıda yerleştir → yazdır",AutoSize=true,Font=new Font("Segoe UI",17f,FontStyle.Bold),Margin=new Padding(0,0,0,12)});
        panel.Controls.Add(new Label{Text="Yönetici izni gerekmez. Güncellemeden önce SolsaRex pencerelerini ve varsa sistem tepsisindeki kısayol yardımcısını kapatın.",AutoSize=true});
        panel.Controls.Add(background);
        panel.Controls.Add(install);
        panel.Controls.Add(new Label{Text="2. Chrome mağazasından SolsaRex uzantısını ekleyin (bir kez).\nYayıncı: Deniz Kaya. Chrome’a ekle → Uzantıyı ekle.\nGeliştirici modu veya paketlenmemiş uzantı yüklemeyin.",AutoSize=true,Margin=new Padding(0,16,0,6)});
        var store=new FlowLayoutPanel{Width=680,Height=44}; store.Controls.Add(chrome); store.Controls.Add(copy); panel.Controls.Add(store);
        panel.Controls.Add(new Label{Text="Mağaza sürümünün kimliği hazır. Uzantıyı ekledikten sonra 3. adımı tamamlayın:",AutoSize=true,Margin=new Padding(0,8,0,6)});
        panel.Controls.Add(id); panel.Controls.Add(connect);
        panel.Controls.Add(new Label{Text="Chrome’da Google Görseller / Pinterest: Ctrl+Shift+Y ile seçimi açın.\nWhatsApp masaüstü: fotoğrafları seçip Ctrl+Shift+Y ile aktarın.\nYalnızca kaynak görsel adresleri kabul edilir; küçük önizlemeler indirilmez.",AutoSize=true,Margin=new Padding(0,15,0,8)});
        panel.Controls.Add(run);
        Controls.Add(panel); Controls.Add(status);
        install.Click += delegate { Install(); };
        copy.Click += delegate { try { Clipboard.SetText("bhinfkoclgimeklmgkknbmofnnnnhgfh"); status.Text="Resmi mağaza uzantısının kimliği kopyalandı."; } catch(Exception ex){ Error(ex); } };
        // If starting chrome.exe fails, the store address is shown in a message box instead.
        chrome.Click += delegate { try { Process.Start(new ProcessStartInfo("chrome.exe","https://chromewebstore.google.com/detail/bhinfkoclgimeklmgkknbmofnnnnhgfh"){UseShellExecute=true}); } catch { MessageBox.Show(this,"Chrome’da SolsaRex mağaza sayfasını açın: https://chromewebstore.google.com/detail/bhinfkoclgimeklmgkknbmofnnnnhgfh","Chrome uzantıları"); } };
        connect.Click += delegate { Connect(); };
        // Clamps the minimum size, size and position to the monitor's working area; e.g. on a
        // 700x500 work area the window becomes at most 700x500 and is placed at the area's
        // top-left (offsets max(0,0)).
        Shown += delegate {
            Rectangle work=Screen.FromControl(this).WorkingArea;
            MinimumSize=new Size(Math.Min(MinimumSize.Width,work.Width),Math.Min(MinimumSize.Height,work.Height));
            Width=Math.Min(Width,work.Width); Height=Math.Min(Height,work.Height);
            Location=new Point(work.Left+Math.Max(0,(work.Width-Width)/2),work.Top+Math.Max(0,(work.Height-Height)/2));
        };
        panel.ClientSizeChanged += delegate {
            // Usable width is the client width minus padding, scrollbar width and 12, but never
            // below 200; text boxes, labels (via MaximumSize, so they wrap) and nested flow panels
            // are resized to it.
            int width=Math.Max(200,panel.ClientSize.Width-panel.Padding.Horizontal-SystemInformation.VerticalScrollBarWidth-12);
            foreach(Control item in panel.Controls) {
                TextBox box=item as TextBox; if(box!=null)box.Width=width;
                Label label=item as Label; if(label!=null)label.MaximumSize=new Size(width,0);
                FlowLayoutPanel flow=item as FlowLayoutPanel; if(flow!=null){flow.Width=width;flow.Height=Math.Max(44,flow.PreferredSize.Height);flow.AutoSize=true;flow.WrapContents=true;}
            }
        };
        run.Click += delegate {
            try { Process.Start(new ProcessStartInfo(Path.Combine(folder,"windows","RaldaTix.exe")){UseShellExecute=true}); }
            catch(Exception ex) { Error(ex); }
        };
    }
    /// <summary>
    /// Handlers catch exceptions and route them here, so the message appears both in the status bar
    /// and in a modal error box.
    /// </summary>
    void Error(Exception ex) { status.Text = "İşlem tamamlanamadı: " + ex.Message; MessageBox.Show(this,ex.Message,"SolsaRex kurulumu",MessageBoxButtons.OK,MessageBoxIcon.Error); }
    /// <summary>
    /// Adds the valid origins of an existing manifest to existingOrigins; a missing path or a
    /// manifest with a different name is ignored, while a file over 64 KB aborts with an
    /// IOException.
    /// </summary>
    void RememberHost(string path) {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        var file=new FileInfo(path);
        if (file.Length>64*1024) throw new IOException("Mevcut Chrome bağlantı kaydı çok büyük; güncelleme durduruldu.");
        var old=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
        object name;
        // The direct cast throws if "name" exists but is not a string.
        if (old==null || !old.TryGetValue("name",out name) || (string)name!="com.baskidiz.bridge") return;
        object origins;
        if (old.TryGetValue("allowed_origins",out origins)) {
            // JavaScriptSerializer returns JSON arrays as enumerable objects, so each element is
            // checked separately.
            var enumerable = origins as System.Collections.IEnumerable;
            if (enumerable != null) {
                foreach (var item in enumerable) {
                    var text=item as string;
                    if (text!=null && Regex.IsMatch(text,@"^chrome-extension://[a-p]{32}/$")) existingOrigins.Add(text);
                }
            }
        }
    }
    /// <summary>
    /// Must run before the install folder is replaced, because it reads the manifest inside it. It
    /// also reads the manifests the per-user registry points to, in both views on a 64-bit OS and
    /// only the 32-bit view otherwise.
    /// </summary>
    void RememberConnections() {
        RememberHost(Path.Combine(folder,"windows","com.baskidiz.bridge.json"));
        RegistryView[] views=Environment.Is64BitOperatingSystem?new RegistryView[]{RegistryView.Registry32,RegistryView.Registry64}:new RegistryView[]{RegistryView.Registry32};
        foreach(RegistryView v in views)
            using(RegistryKey root=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,v))
            using(RegistryKey key=root.OpenSubKey(@"Software\Google\Chrome\NativeMessagingHosts\com.baskidiz.bridge"))
                RememberHost(key!=null?key.GetValue("") as string:null);
    }
    void Install() {
        try {
            // Aborts when the Framework v4 Full key is missing or its Release value is below
            // 528040.
            using(var ndp=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                if(ndp==null || Convert.ToInt32(ndp.GetValue("Release",0))<528040) throw new Exception(".NET Framework 4.8 gerekiyor. Microsoft’un resmi sitesinden kurup tekrar deneyin.");
            RememberConnections();
            // Disabled during the work; the outer catch re-enables it on failure.
            install.Enabled=false;
            string target=Path.Combine(folder,"windows","RaldaTix.exe");
            // A RaldaTix process running from the target path blocks installation; if its module
            // path cannot be read (Win32Exception), it is also treated as blocking.
            foreach(Process process in Process.GetProcessesByName("RaldaTix")) using(process)
                try{ if(string.Equals(process.MainModule.FileName,target,StringComparison.OrdinalIgnoreCase)) throw new IOException("Çalışmalarınızı kaydedip pencereleri kapatın. Sistem tepsisinde SolsaRex simgesi varsa Kısayol yardımcısından çık seçeneğini kullanın ve kurulumu yeniden deneyin."); } catch(System.ComponentModel.Win32Exception){ throw new IOException("SolsaRex açık. Çalışmalarınızı kaydedip kapattıktan sonra yeniden deneyin."); }
            // A unique staging folder beside the install folder, so the later Directory.Move is a
            // rename on the same volume.
            string stage=folder + ".stage-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(stage);
            try {
                using(Stream payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                using(Stream expected=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.sha256"))
                using(StreamReader hash=new StreamReader(expected))
                using(SHA256 digest=SHA256.Create()) {
                    // Compares the lowercase hex SHA-256 of the embedded zip with the trimmed
                    // embedded hash text; a mismatch aborts before anything is extracted.
                    if(BitConverter.ToString(digest.ComputeHash(payload)).Replace("-","").ToLowerInvariant()!=hash.ReadToEnd().Trim()) throw new InvalidDataException("Kurulum paketi bütünlük denetiminden geçmedi.");
                    // Hashing read the stream to its end, so it is rewound before extraction.
                    payload.Position=0;
                    ExtractPayload(payload,stage);
                }
                // Both executables must exist in the extracted tree before the current install is
                // touched.
                if(!File.Exists(Path.Combine(stage,"windows","RaldaTix.exe")) || !File.Exists(Path.Combine(stage,"windows","BaskiDiz.Host.exe"))) throw new IOException("Kurulum paketi eksik.");
                // The current folder is renamed to a unique .old- backup and the stage is moved
                // in; if that move fails the backup is moved back, and on success the backup is
                // deleted with errors ignored.
                string old=folder + ".old-" + Guid.NewGuid().ToString("N"); bool hadOld=Directory.Exists(folder);
                if(hadOld) Directory.Move(folder,old);
                try { Directory.Move(stage,folder); }
                catch { if(hadOld) Directory.Move(old,folder); throw; }
                if(hadOld) try { Directory.Delete(old,true); } catch { }
            } finally { if(Directory.Exists(stage)) try{Directory.Delete(stage,true);}catch{} }
            // Per-user association: .raldatix files open with the installed executable, which
            // receives the file path as "%1".
            using(var cu=Registry.CurrentUser.CreateSubKey(@"Software\Classes\.raldatix")) cu.SetValue("","RaldaTix.Project");
            using(var cu=Registry.CurrentUser.CreateSubKey(@"Software\Classes\RaldaTix.Project")) cu.SetValue("","SolsaRex projesi");
            using(var cu=Registry.CurrentUser.CreateSubKey(@"Software\Classes\RaldaTix.Project\shell\open\command")) cu.SetValue("","\""+target+"\" \"%1\"");
            using(var startup=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                if(background.Checked) startup.SetValue("RaldaTixWhatsApp","\""+target+"\" --background"); else startup.DeleteValue("RaldaTixWhatsApp",false);
            // The manifest is rewritten only when earlier origins were found, so an update keeps
            // existing extensions connected without step 3.
            if(existingOrigins.Count>0) RegisterHost(null);
            bool registered = existingOrigins.Count>0;
            connect.Enabled=run.Enabled=copy.Enabled=chrome.Enabled=true;
            status.Text=registered?"Güncelleme tamamlandı. Mevcut Chrome uzantısı kimlikleri ve çalışmalar korundu. SolsaRex’yı açabilirsiniz.":"Program kuruldu. Chrome uzantısını ekleyip bağlantıyı tamamlayın. Kurulum klasörü: "+folder;
            // Creates a desktop shortcut through the WScript.Shell COM object; any failure here is
            // swallowed so the install still reports success.
            try { dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); dynamic shortcut=shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"RaldaTix.lnk")); shortcut.TargetPath=Path.Combine(folder,"windows","RaldaTix.exe"); shortcut.WorkingDirectory=Path.Combine(folder,"windows"); shortcut.Save(); } catch {}
        } catch(Exception ex) { install.Enabled=true; Error(ex); }
    }
    /// <summary>
    /// Enforces at most 1024 entries, 128 MB per entry and 256 MB total declared size, and rejects
    /// names containing ':' or paths that resolve outside the stage; e.g. an entry named "../x.dll"
    /// resolves outside and is rejected.
    /// </summary>
    static void ExtractPayload(Stream payload,string stage){
        // leaveOpen is true so disposing the archive leaves the payload stream for Install's using
        // block to close.
        using(ZipArchive archive=new ZipArchive(payload,ZipArchiveMode.Read,true)){
            long total=0;
            if(archive.Entries.Count>1024) throw new InvalidDataException("Paket dosya sınırı aşıldı.");
            foreach(ZipArchiveEntry item in archive.Entries){
                total+=item.Length;
                if(item.Length>128*1024*1024 || total>256L*1024*1024) throw new InvalidDataException("Paket boyut sınırı aşıldı.");
                if(item.FullName.IndexOf(':')>=0)throw new InvalidDataException("Geçersiz paket yolu.");
                string output=Path.GetFullPath(Path.Combine(stage,item.FullName.Replace('/',Path.DirectorySeparatorChar)));
                if(!output.StartsWith(stage+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Geçersiz paket yolu.");
                // An empty Name marks a directory entry; FileMode.CreateNew makes a second entry
                // with the same path throw instead of overwriting.
                if(string.IsNullOrEmpty(item.Name))Directory.CreateDirectory(output);
                else{Directory.CreateDirectory(Path.GetDirectoryName(output));using(Stream input=item.Open())using(FileStream destination=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None))input.CopyTo(destination);}
            }
        }
    }
    /// <summary>
    /// Writes a manifest listing all remembered origins plus extensionId when it is not null, then
    /// points the host key in each registry view at it; passing null just re-registers the known
    /// origins.
    /// </summary>
    void RegisterHost(string extensionId){
        string manifest=Path.Combine(folder,"windows","com.baskidiz.bridge.json");
        // Re-reading the current manifest first merges its origins rather than overwriting them.
        RememberHost(manifest);
        if(extensionId!=null)existingOrigins.Add("chrome-extension://"+extensionId+"/");
        // Origins are sorted ordinally, so the same set always serializes in the same order.
        string json=new JavaScriptSerializer().Serialize(new {name="com.baskidiz.bridge",description="RaldaTix Windows baglantisi",path=Path.Combine(folder,"windows","BaskiDiz.Host.exe"),type="stdio",allowed_origins=existingOrigins.OrderBy(x=>x,StringComparer.Ordinal).ToArray()});
        string temp=manifest+".tmp"; File.WriteAllText(temp,json,new UTF8Encoding(false));
        // File.Replace needs an existing destination, so a first install moves the temp file into
        // place instead.
        if(File.Exists(manifest))File.Replace(temp,manifest,null);else File.Move(temp,manifest);
        RegistryView[] views=Environment.Is64BitOperatingSystem?new RegistryView[]{RegistryView.Registry32,RegistryView.Registry64}:new RegistryView[]{RegistryView.Registry32};
        foreach(RegistryView v in views)
            using(RegistryKey root=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,v))
            using(RegistryKey key=root.CreateSubKey(@"Software\Google\Chrome\NativeMessagingHosts\com.baskidiz.bridge"))
                key.SetValue("",manifest,RegistryValueKind.String);
    }
    /// <summary>
    /// Trims the text box, requires exactly 32 letters a–p, then registers it as an additional
    /// allowed origin.
    /// </summary>
    void Connect(){try{string value=id.Text.Trim();if(!Regex.IsMatch(value,"^[a-p]{32}$"))throw new Exception("Chrome uzantısının 32 harfli kimliğini girin. Uzantının adı veya adresi değil, Kimlik alanındaki harfler gerekir.");RegisterHost(value);status.Text="Kurulum tamamlandı. Google Görseller’de Ctrl+Shift+Y → fotoğrafları seç → Baskıya gönder. Kaldırmak için kurulum klasöründeki Baglantiyi-kaldir.cmd dosyasını kullanabilirsiniz.";MessageBox.Show(this,"Chrome bağlantısı kaydedildi. Google Görseller sekmesinde Ctrl+Shift+Y ile başlayabilirsiniz.","Kurulum tamamlandı");}catch(Exception ex){Error(ex);}}
}
