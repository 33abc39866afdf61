/*
 * Native messaging host entry point: it reads one framed JSON request from stdin and writes one
 * framed JSON reply to stdout. A ping is answered without a license. Otherwise the cached license
 * is checked, the print job is validated and written to a queue folder, and its path is handed to
 * the desktop executable. Any exception becomes an ok=false reply carrying its message, with exit
 * code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using BaskiDiz.Shared;

static class Program
{
    /// <summary>
    /// Raised to 8 MiB to match NativeWire.Read's default limit, so any frame that passes the wire
    /// check can be parsed.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

    static int Main()
    {
        try
        {
            using (Stream input = Console.OpenStandardInput())
            {
                byte[] raw = NativeWire.Read(input);
                string text = Encoding.UTF8.GetString(raw);

                // Chrome uygulamayı açar açmaz uygulama var mı diye sorar — lisans
                // gerekmez, dosyanın varlığını cevaplarız.
                var probe = Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(text);
                object probeType;
                if (probe != null && probe.TryGetValue("type", out probeType) &&
                    probeType as string == "raldatix-ping")
                {
                    Reply(new { ok = true, version = "1.1.0", protocol = 1, installed = true,
                                found = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RaldaTix.exe")) });
                    return 0;
                }

                // Lisans doğrulaması — tarayıcı eklentisinden asla uzaktan çağrılmaz,
                // sadece yerel diskteki şifreli anlık görüntü okunur.
                string hostGateError;
                if (!LicenseGate.VerifyCachedForHost(out hostGateError))
                    throw new Exception(hostGateError);

                PrintJob job = Json.Deserialize<PrintJob>(text);
                if (job == null || job.version != 1 || job.photos == null || job.photos.Count < 1 || job.photos.Count > 100)
                    throw new Exception("1–100 fotoğraf seçin.");
                // && binds tighter than ||, so this fails when the paper is none of A3, A4 or A5,
                // or when count is outside 1–36, the range Layout.Cells accepts for perPage.
                if (job.paper != "A3" && job.paper != "A4" && job.paper != "A5" || job.count < 1 || job.count > 36)
                    throw new Exception("Geçersiz yerleşim.");
                foreach (PhotoRequest photo in job.photos)
                    if (!Layout.IsTransferPhoto(photo))
                        throw new Exception("Görsel aktarım adresi geçersiz.");

                string queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BaskiDiz", "Jobs");
                Directory.CreateDirectory(queue);
                string path = Path.Combine(queue, Guid.NewGuid().ToString("N") + ".json");
                string temp = path + ".tmp";
                // Written under a .tmp name and then renamed, so a reader of the queue folder
                // never sees a partial job; the GUID name keeps concurrent runs apart. Only
                // PrintJob's own fields are serialized again.
                File.WriteAllText(temp, Json.Serialize(job), new UTF8Encoding(false));
                File.Move(temp, path);

                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RaldaTix.exe");
                try
                {
                    // The path is quoted so spaces in the profile folder stay a single argument.
                    Process.Start(new ProcessStartInfo(exe, "\"" + path + "\"") { UseShellExecute = true });
                }
                catch
                {
                    // Removes the queued job when the launch fails so no orphan file remains, then
                    // rethrows so the error reply is sent.
                    File.Delete(path);
                    throw;
                }
                Reply(new { ok = true, count = job.photos.Count, opened = true });
            }
            return 0;
        }
        catch (Exception error)
        {
            Reply(new { ok = false, error = error.Message });
            return 1;
        }
    }

    private static void Reply(object value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(value));
        using (Stream output = Console.OpenStandardOutput())
            NativeWire.Write(output, bytes);
    }
}
