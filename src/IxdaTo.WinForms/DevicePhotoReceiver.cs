/*
 * Receives a photo or video from a phone over the local network, with no cable. It picks a LAN
 * IPv4 address and a free port, starts a small HTTP listener, and shows a modal window with a QR
 * code of the URL. The phone loads the upload page served on GET and posts the raw file to
 * /upload; the listener saves it to the target folder and raises an event. On that event the
 * window shows a preview and enables its confirm button. The nullable video flag (true, false or
 * null) passes from the public entry points into both the server and the window, and selects
 * labels, accepted types and file extensions.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using QRCoder;

namespace IxdaTo.WinForms;

/// <summary>
/// Terima FOTO dari HP langsung lewat WiFi (tanpa kabel): PC tampilkan QR berisi URL,
/// HP scan QR -> buka halaman upload -> pilih/ambil foto -> dikirim ke PC -> disimpan
/// ke folder tujuan. Tanpa USB, tanpa MTP.
/// </summary>
internal static class DevicePhotoReceiver
{
    /// <summary>Buka receiver QR (layar tarik foto dari HP). Return path file atau null.</summary>
    public static string? ReceivePhoto(System.Windows.Forms.IWin32Window? owner, string saveDir, string baseName)
        => ReceiveMedia(owner, saveDir, baseName, video: false);

    /// <summary>Buka receiver QR khusus VIDEO (mp4, webm, mov, 3gp). Return path atau null.</summary>
    public static string? ReceiveVideo(System.Windows.Forms.IWin32Window? owner, string saveDir, string baseName)
        => ReceiveMedia(owner, saveDir, baseName, video: true);

    /// <summary>Terima foto ATAU video dari HP (halaman upload dengan kedua tombol). Return path atau null.</summary>
    public static string? ReceiveMediaAny(System.Windows.Forms.IWin32Window? owner, string saveDir, string baseName)
        => ReceiveMedia(owner, saveDir, baseName, video: null);

    /// <summary>
    /// Shared worker behind the three public entry points. It returns null when no LAN address is
    /// found, when the listener fails to start, or when the dialog closes with anything but OK. A
    /// file already saved before the user cancels stays on disk, because nothing here deletes it.
    /// </summary>
    private static string? ReceiveMedia(System.Windows.Forms.IWin32Window? owner, string saveDir, string baseName, bool? video)
    {
        // The folder is created before the server starts so that WriteAllBytes in the upload
        // handler has somewhere to write; CreateDirectory does nothing if the folder already
        // exists.
        Directory.CreateDirectory(saveDir);

        var ip = GetLanIpv4();
        var mediaLabel = video == true ? "Video" : video == false ? "Foto" : "Foto / Video";
        // Without a reachable address the phone has nothing to connect to, so the user is warned
        // and nothing is started.
        if (ip is null)
        {
            AmsNotify.Show(owner,
                "Tidak menemukan alamat IP WiFi/LAN PC ini.\nPastikan PC terhubung ke WiFi/router yang sama dengan HP.",
                $"{mediaLabel} dari HP",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return null;
        }

        // The port is only reserved for a moment: FreePort releases it and MiniServer.Start binds
        // it again, so Start can still fail here.
        var port = FreePort();
        // This URL is both encoded in the QR code and shown as text under it. The phone must be on
        // the same network to reach this address.
        var url = $"http://{ip}:{port}/";

        // Start listens on IPAddress.Any, so the address in the URL only tells the phone where to
        // connect.
        using var server = new MiniServer(IPAddress.Parse(ip), port, saveDir, baseName, video);
        if (!server.Start())
        {
            AmsNotify.Show(owner,
                "Gagal membuka port " + port + ".\nCoba lagi, atau izinkan aplikasi di Windows Firewall.",
                $"{mediaLabel} dari HP",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return null;
        }

        try
        {
            // The dialog subscribes to the server's upload event, and its PhotoPath reads the
            // server's ReceivedPath. If several uploads arrive, the last one saved is returned.
            using var dlg = new ReceiveDialog(url, server, video);
            return dlg.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK
                ? dlg.PhotoPath : null;
        }
        finally
        {
            // The finally block stops the listener whether the dialog returns OK, returns Cancel
            // or throws. The using declaration then calls Dispose, which calls Stop again; that is
            // harmless because every step in Stop is wrapped in try.
            try { server.Stop(); } catch { }
        }
    }

    /// <summary>
    /// Returns the first IPv4 address of an up Wi-Fi or Ethernet adapter and skips 169.254.x.x
    /// link-local addresses, which a host takes when DHCP fails. With several adapters, enumeration
    /// order decides which one wins. Null means no match or an enumeration error.
    /// </summary>
    private static string? GetLanIpv4()
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                            n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                            (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 ||
                             n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet))
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .Where(ip => !ip.StartsWith("169.254.", StringComparison.Ordinal))
                .ToList().FirstOrDefault();
        }
        catch { }
        return null;
    }

    private static int FreePort()
    {
        // Port 0 asks the OS for any free ephemeral port; the assigned number is read from
        // LocalEndpoint before the listener is stopped.
        var l = new TcpListener(IPAddress.Any, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    // ---------------------------------------------------------------- mini server
    private sealed class MiniServer : IDisposable
    {
        private readonly IPAddress _ip;
        private readonly int _port;
        private readonly string _saveDir;
        private readonly string _baseName;
        private readonly bool? _video; // true=video saja, false=foto saja, null=foto atau video
        /// <summary>
        /// The listener and the token source are created in Start and torn down in Stop; both stay
        /// null until Start is called.
        /// </summary>
        private TcpListener? _listener;
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Set on a worker thread after the whole body has been written to disk; each later upload
        /// overwrites it.
        /// </summary>
        public string? ReceivedPath { get; private set; }
        /// <summary>
        /// Raised on the thread-pool thread that handles the upload, not on the UI thread, so
        /// subscribers must marshal; ReceiveDialog does this with BeginInvoke.
        /// </summary>
        public event Action<string>? PhotoArrived;

        public MiniServer(IPAddress ip, int port, string saveDir, string baseName, bool? video)
        {
            _ip = ip; _port = port; _saveDir = saveDir; _baseName = baseName; _video = video;
        }

        /// <summary>
        /// Any exception during binding, such as a port in use or a denied permission, turns into
        /// false. The accept loop runs fire-and-forget, and its task is discarded.
        /// </summary>
        public bool Start()
        {
            try
            {
                _listener = new TcpListener(IPAddress.Any, _port);
                _cts = new CancellationTokenSource();
                _listener.Start();
                _ = AcceptLoopAsync(_cts.Token);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Cancelling the token ends the pending AcceptTcpClientAsync, and stopping the listener
        /// unblocks it too. Each step is guarded, so Stop works before Start and when called twice.
        /// </summary>
        public void Stop()
        {
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Each accepted connection is handed to the thread pool, so a slow upload does not block
        /// another request such as a page reload. Any exception, including cancellation or a
        /// stopped listener, ends the loop for good.
        /// </summary>
        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient? c = null;
                // Because the token is passed to Task.Run, a connection accepted just before
                // cancellation may never be handled.
                try { c = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false); _ = Task.Run(() => HandleClient(c), ct); }
                catch { try { c?.Dispose(); } catch { } break; }
            }
        }

        /// <summary>
        /// Handles exactly one request per connection. It reads the headers up to the blank line,
        /// takes Content-Length and Content-Type, reads exactly that many body bytes, dispatches on
        /// the request line, answers, and closes. Every exception is swallowed, and the using
        /// blocks dispose the stream and the client.
        /// </summary>
        private void HandleClient(TcpClient client)
        {
            try
            {
                using (client)
                using (var ns = client.GetStream())
                {
                    // SendTimeout/ReceiveTimeout: cegah client yang putus di tengah (sudden exit)
                    // meninggalkan socket blocking tanpa batas (resource leak).
                    client.ReceiveTimeout = (_video == false) ? 15000 : 120000;
                    // Photo-only mode allows 15 s and the other modes 120 s, because video bodies
                    // take longer. The timeouts apply to each blocking Read or Write call, not to
                    // the whole transfer.
                    client.SendTimeout = (_video == false) ? 15000 : 120000;
                    // baca header sampai CRLFCRLF
                    var hdr = new MemoryStream();
                    // The same 8 KB buffer is reused later for the body reads.
                    var buffer = new byte[8192];
                    int read;
                    int hEnd = -1;
                    // Reading stops once the header terminator is found, or when the peer closes
                    // and Read returns 0.
                    while (hEnd < 0 && (read = ns.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        hdr.Write(buffer, 0, read);
                        // GetBuffer returns the underlying array, which can be longer than the
                        // data, so the scan is bounded by Length. Each new chunk rescans from the
                        // start.
                        var arr = hdr.GetBuffer();
                        var len = (int)hdr.Length;
                        // hEnd becomes the index just past the final LF. For example, "GET /
                        // HTTP/1.1\r\n\r\n" is 18 bytes, the final LF is at i = 17, and hEnd = 18.
                        for (var i = 3; i < len; i++)
                        {
                            if (arr[i - 3] == 13 && arr[i - 2] == 10 && arr[i - 1] == 13 && arr[i] == 10)
                            { hEnd = i + 1; break; }
                        }
                    }
                    // If the connection closes before a complete header arrives, the request is
                    // dropped without a response.
                    if (hEnd < 0) return;

                    // Only the bytes up to hEnd are header text; anything after them in hdr is
                    // already the start of the body.
                    var headerText = Encoding.ASCII.GetString(hdr.GetBuffer(), 0, hEnd);
                    // The request line, for example "POST /upload HTTP/1.1". Trim removes the
                    // trailing CR left after splitting on LF.
                    var firstLine = headerText.Split('\n')[0].Trim();

                    // Content-Length + Content-Type dari header
                    int contentLength = 0;
                    var contentType = "";
                    // A missing or unparsable Content-Length leaves 0, because TryParse writes 0
                    // on failure, so no body is read.
                    foreach (var ln in headerText.Split('\n'))
                    {
                        var t = ln.Trim();
                        // 15 is the length of "Content-Length:", and 13 below is the length of
                        // "Content-Type:".
                        if (t.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            int.TryParse(t.Substring(15).Trim(), out contentLength);
                        if (t.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                            contentType = t.Substring(13).Trim();
                    }

                    // The bytes read past the header are the body's first bytes. For example, if
                    // the first Read returned 8192 bytes and hEnd = 300, 7892 bytes are copied
                    // into body.
                    var bodyStart = (int)hdr.Length - hEnd;
                    var body = new MemoryStream();
                    if (bodyStart > 0) body.Write(hdr.GetBuffer(), hEnd, bodyStart);

                    // Each read is capped at the bytes still missing, so it never goes past
                    // Content-Length. With contentLength = 20000 and 7892 bytes already held, the
                    // next reads ask for at most 8192 and then 3916. The loop stops early if the
                    // peer closes.
                    while (body.Length < contentLength &&
                           (read = ns.Read(buffer, 0, (int)Math.Min(buffer.Length, contentLength - body.Length))) > 0)
                    { body.Write(buffer, 0, read); }

                    // Any GET, whatever its path, returns the upload page.
                    if (firstLine.StartsWith("GET ", StringComparison.OrdinalIgnoreCase))
                    {
                        WriteResponse(ns, "200 OK", "text/html; charset=utf-8", Page(_video));
                    }
                    else if (firstLine.StartsWith("POST /upload", StringComparison.OrdinalIgnoreCase))
                    {
                        // The type is forced to video in video mode and to image in photo mode. In
                        // mixed mode it follows the Content-Type that the page sets from the
                        // file's type, with image/jpeg as the page's fallback.
                        var isVid = _video == true ||
                                   (_video == null &&
                                    contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase));
                        // This default is refined by a substring of the Content-Type. For example,
                        // "video/quicktime" gives .mov, while an unlisted type such as
                        // "image/heic" stays .jpg.
                        var ext = isVid ? ".mp4" : ".jpg";
                        if (isVid)
                        {
                            if (contentType.Contains("webm")) ext = ".webm";
                            else if (contentType.Contains("quicktime")) ext = ".mov";
                            else if (contentType.Contains("3gpp")) ext = ".3gp";
                        }
                        else
                        {
                            if (contentType.Contains("png")) ext = ".png";
                            else if (contentType.Contains("webp")) ext = ".webp";
                        }
                        // The name is the base name, a dash, the local time to the second in
                        // yyyyMMdd-HHmmss form, and the extension.
                        var name = _baseName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ext;
                        var path = Path.Combine(_saveDir, name);
                        // When the peer closed before sending Content-Length bytes, nothing is
                        // saved and no response is written; the connection just closes.
                        if (body.Length < contentLength) return;
                        // The whole upload is held in memory and written to disk in one call.
                        System.IO.File.WriteAllBytes(path, body.ToArray());
                        ReceivedPath = path;
                        // Exceptions from the subscriber are swallowed so the HTTP response still
                        // goes out.
                        try { PhotoArrived?.Invoke(path); } catch { }
                        // The page shows this text through its onload handler as the final status.
                        WriteResponse(ns, "200 OK", "text/plain; charset=utf-8",
                            isVid ? "OK — video diterima. Tutup halaman ini." : "OK — foto diterima. Tutup halaman ini.");
                    }
                    else
                    {
                        // Any other method or path, including POST to a different path, gets a
                        // 404.
                        WriteResponse(ns, "404 Not Found", "text/plain; charset=utf-8", "not found");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Content-Length counts the UTF-8 bytes, not the characters; the payloads include a
        /// non-ASCII dash, so the two counts differ. Connection: close matches the
        /// one-request-per-connection handling.
        /// </summary>
        private static void WriteResponse(NetworkStream ns, string status, string mime, string payload)
        {
            var bytes = Encoding.UTF8.GetBytes(payload);
            var head = Encoding.ASCII.GetBytes(
                "HTTP/1.1 " + status + "\r\nContent-Type: " + mime +
                "\r\nContent-Length: " + bytes.Length +
                "\r\nConnection: close\r\n\r\n");
            ns.Write(head, 0, head.Length);
            ns.Write(bytes, 0, bytes.Length);
            ns.Flush();
        }

        /// <summary>
        /// Builds the upload page from a template and replaces each __NAME__ placeholder by mode.
        /// The page's script sends the raw File object as the POST body, with the file's type as
        /// Content-Type, which is why the server stores the body bytes as they are instead of
        /// parsing multipart data.
        /// </summary>
        private static string Page(bool? video)
        {
            var label = video == true ? "Video" : video == false ? "Foto" : "Foto / Video";
            var page = @"<!doctype html><html lang=id><head><meta charset=utf-8>
<meta name=viewport content=""width=device-width,initial-scale=1"">
<title>ATLAS - Kirim __LABEL__</title>
<style>
body{font-family:-apple-system,""Segoe UI"",Roboto,sans-serif;background:#0a0e1a;color:#e5e7eb;text-align:center;margin:0;padding:20px}
h2{color:#22d3ee;font-size:20px;margin:8px 0 18px}
.hid{position:absolute;left:-9999px;top:0;width:1px;height:1px;opacity:0}
.btn{display:block;box-sizing:border-box;width:100%;max-width:420px;margin:12px auto;padding:20px 12px;font-size:20px;font-weight:700;border-radius:12px;border:0;color:#fff;cursor:pointer;-webkit-tap-highlight-color:transparent;-webkit-user-select:none;user-select:none}
.btn small{display:block;font-size:13px;font-weight:400;opacity:.85;margin-top:4px}
.gal{background:#2563eb}.cam{background:#9333ea}.send{background:#16a34a}
.btn[disabled]{opacity:.45}
#pv{max-width:100%;max-height:40vh;border-radius:8px;margin:10px auto;display:none}
#n{font-size:14px;word-break:break-all;min-height:18px;margin:6px 0}
#bar{width:100%;max-width:420px;height:10px;background:#1f2937;border-radius:5px;margin:10px auto;display:none;overflow:hidden}
#bf{height:100%;width:0;background:#22d3ee}
#s{font-size:16px;min-height:22px}
</style></head><body>
<h2>ATLAS &mdash; Kirim __LABEL__ Device</h2>
<label class=""btn gal"" for=g>&#128444;&#65039; GALERI<small>__GALHINT__</small></label>
<input class=hid id=g type=file accept=""__ACCEPT__"">
<label class=""btn cam"" for=c>&#128247; __CAMLABEL__<small>__CAMHINT__</small></label>
<input class=hid id=c type=file accept=""__ACCEPT__"" capture=""environment"">
<p id=n></p>
<img id=pv alt="""">
<button class=""btn send"" id=b disabled>KIRIM __LABELUP__</button>
<div id=bar><div id=bf></div></div>
<p id=s>Pilih GALERI atau __CAMLABEL__.</p>
<script>
function el(i){return document.getElementById(i)}
var file=null,busy=false,kind='__KIND__';
var g=el('g'),c=el('c'),b=el('b'),s=el('s'),n=el('n'),pv=el('pv'),bar=el('bar'),bf=el('bf');
function onPick(e){
  var f=e.target.files&&e.target.files[0];
  if(!f)return;
  var kinds=kind==='any'?['image/','video/']:[kind+'/'];
  if(f.type&&!kinds.some(function(k){return f.type.indexOf(k)===0})){s.innerText='File bukan __LOWER__. Pilih __LOWER__.';return}
  file=f;
  n.innerText=f.name+' ('+(f.size/1048576).toFixed(1)+' MB)';
  if(f.type&&f.type.indexOf('image/')===0){try{pv.src=URL.createObjectURL(f);pv.style.display='block'}catch(x){}}
  s.innerText='Siap. Tekan KIRIM __LABELUP__.';
  b.disabled=busy;
}
g.addEventListener('change',onPick);
c.addEventListener('change',onPick);
b.onclick=function(){upload(file)};
function upload(f){
  if(!f){s.innerText='Pilih/ambil __LOWER__ dulu';return}
  busy=true;b.disabled=true;
  s.innerText='Mengirim... 0%';bar.style.display='block';bf.style.width='0';
  var x=new XMLHttpRequest();
  x.open('POST','/upload');
  x.setRequestHeader('Content-Type',f.type||'__MIME__');
  x.upload.onprogress=function(ev){
    if(!ev.lengthComputable)return;
    var p=Math.round(ev.loaded*100/ev.total);
    bf.style.width=p+'%';s.innerText='Mengirim... '+p+'%';
  };
  x.onload=function(){
    busy=false;bf.style.width='100%';
    s.innerText=x.responseText||('Status '+x.status);
    if(x.status!==200)b.disabled=false;
  };
  x.onerror=function(){busy=false;b.disabled=false;s.innerText='Gagal mengirim. Cek WiFi lalu coba lagi.'};
  x.send(f);
}
</script></body></html>";
            // __KIND__ drives the page's own type check ('any' accepts the image/ and video/
            // prefixes, and a file with an empty type passes). __MIME__ is only the fallback
            // Content-Type for a file that has no type; in mixed mode that is image/jpeg, so such
            // a file is saved as an image.
            return page
                .Replace("__LABELUP__", label.ToUpperInvariant())
                .Replace("__LABEL__", label)
                .Replace("__LOWER__", label.ToLowerInvariant())
                .Replace("__ACCEPT__", video == true ? "video/*" : video == false ? "image/*" : "image/*,video/*")
                .Replace("__MIME__", video == true ? "video/mp4" : "image/jpeg")
                .Replace("__KIND__", video == true ? "video" : video == false ? "image" : "any")
                .Replace("__CAMLABEL__", video == true ? "REKAM VIDEO" : video == false ? "FOTO KAMERA" : "FOTO / REKAM VIDEO")
                .Replace("__CAMHINT__", video == true ? "Rekam langsung dengan kamera HP" : video == false ? "Ambil foto langsung dengan kamera HP" : "Ambil foto / rekam langsung dengan kamera HP")
                .Replace("__GALHINT__", video == true ? "Pilih video dari galeri / file" : video == false ? "Pilih foto dari galeri / file" : "Pilih foto atau video dari galeri / file");
        }
    }

    // ---------------------------------------------------------------- QR receiver window
    private sealed class ReceiveDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// The dialog only reads from the server and subscribes to its event; ReceiveMedia starts
        /// and stops it.
        /// </summary>
        private readonly MiniServer _server;
        private readonly bool? _video;
        public string? PhotoPath => _server.ReceivedPath;

        private readonly System.Windows.Forms.PictureBox _qr = new();
        private readonly System.Windows.Forms.Label _lbl = new();
        private readonly System.Windows.Forms.Label _lblUrl = new();
        private readonly System.Windows.Forms.Button _btnOk = new();
        private readonly System.Windows.Forms.Button _btnCancel = new();

        /// <summary>
        /// The layout is placed by hand with fixed numbers on a 340×510 client area instead of
        /// layout panels.
        /// </summary>
        public ReceiveDialog(string url, MiniServer server, bool? video)
        {
            _server = server;
            _video = video;
            var media = video == true ? "Video" : video == false ? "Foto" : "Foto / Video";
            Text = "Terima " + media + " dari HP (WiFi)";
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(340, 510);
            BackColor = System.Drawing.Color.FromArgb(10, 14, 26);

            _lbl.Text = "Scan QR dari HP (kamera/browser), pilih GALERI\natau " +
                        (video == true ? "REKAM VIDEO" : video == false ? "FOTO KAMERA" : "FOTO / REKAM VIDEO") +
                        ", lalu KIRIM " + media.ToUpper();
            _lbl.ForeColor = System.Drawing.Color.FromArgb(229, 231, 235);
            _lbl.Font = new System.Drawing.Font("Verdana", 8.5f);
            _lbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            _lbl.Dock = System.Windows.Forms.DockStyle.Top;
            _lbl.Height = 46;

            _qr.Size = new System.Drawing.Size(300, 300);
            // Centers the 300 px QR code box: (340 − 300) / 2 = 20.
            _qr.Left = (ClientSize.Width - _qr.Width) / 2;
            _qr.Top = _lbl.Bottom + 6;
            _qr.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            _qr.BackColor = System.Drawing.Color.White;
            // If QR generation fails, the box stays blank and the URL label below still gives the
            // address to type in.
            try
            {
                using var gen = new QRCodeGenerator();
                using var dat = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
                using var png = new PngByteQRCode(dat);
                // 6 pixels per QR module, with the quiet-zone border that scanners need to find
                // the code.
                var bytes = png.GetGraphic(6, drawQuietZones: true);
                using var ms = new MemoryStream(bytes);
                // The Bitmap copy does not depend on the MemoryStream, which is disposed at the
                // end of this block; GDI+ needs a stream kept open for images loaded straight from
                // it.
                _qr.Image = new System.Drawing.Bitmap(System.Drawing.Image.FromStream(ms));
            }
            catch { }

            _lblUrl.Text = url;
            _lblUrl.ForeColor = System.Drawing.Color.FromArgb(34, 211, 238);
            _lblUrl.Font = new System.Drawing.Font("Consolas", 9f, System.Drawing.FontStyle.Bold);
            _lblUrl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            _lblUrl.SetBounds(0, _qr.Bottom + 6, ClientSize.Width, 22);

            _btnOk.Text = video == true ? "GUNAKAN VIDEO" :
                          video == false ? "GUNAKAN FOTO" : "GUNAKAN FILE";
            // The button stays disabled until the first upload arrives, so OK can only be chosen
            // after a file has been saved.
            _btnOk.Enabled = false;
            _btnOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            _btnOk.BackColor = System.Drawing.Color.FromArgb(22, 163, 74);
            _btnOk.ForeColor = System.Drawing.Color.White;
            _btnOk.Font = new System.Drawing.Font("Verdana", 8.5f, System.Drawing.FontStyle.Bold);
            _btnOk.Width = 150; _btnOk.Height = 44;
            // OK and Cancel are centered as a pair, 150 + 12 + 120 = 282 px wide. OK starts at
            // (340 − 282) / 2 = 29, and Cancel at 29 + 150 + 12 = 191.
            _btnOk.Left = (ClientSize.Width - _btnOk.Width - 120 - 12) / 2;
            // 510 − 60 = 450, which leaves 16 px under the 44 px buttons.
            _btnOk.Top = ClientSize.Height - 60;
            _btnOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            _btnOk.Click += (_, _) =>
            {
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            };

            _btnCancel.Text = "BATAL";
            _btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            _btnCancel.BackColor = System.Drawing.Color.FromArgb(55, 65, 81);
            _btnCancel.ForeColor = System.Drawing.Color.White;
            _btnCancel.Font = new System.Drawing.Font("Verdana", 8.5f, System.Drawing.FontStyle.Bold);
            _btnCancel.Width = 120; _btnCancel.Height = 44;
            _btnCancel.Left = _btnOk.Right + 12;
            _btnCancel.Top = _btnOk.Top;
            _btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            _btnCancel.Click += (_, _) =>
            {
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Close();
            };

            Controls.Add(_lbl);
            Controls.Add(_qr);
            Controls.Add(_lblUrl);
            Controls.Add(_btnOk);
            Controls.Add(_btnCancel);

            // This handler is removed again in OnFormClosed.
            _server.PhotoArrived += OnPhotoArrived;
        }

        /// <summary>
        /// This runs on the server's worker thread. BeginInvoke needs a live window handle, so the
        /// check comes first, and the catch covers the window closing between the check and the
        /// call.
        /// </summary>
        private void OnPhotoArrived(string path)
        {
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    // In mixed mode the choice goes by the saved file's extension, which the
                    // server picked from the Content-Type.
                    var isVideo = _video == true || (_video == null && IsVideoExt(Path.GetExtension(path)));
                    if (isVideo)
                    {
                        // A video cannot be previewed here, so the QR code image is removed and a
                        // grey background shows instead.
                        try { _qr.Image?.Dispose(); _qr.Image = null; } catch { }
                        _qr.BackColor = System.Drawing.Color.FromArgb(31, 41, 55);
                    }
                    else
                    {
                        try
                        {
                            // The file is decoded into a Bitmap copy so the FileStream can close
                            // and no file lock is left. If decoding fails, the QR code stays in
                            // place.
                            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                            var bmp = new System.Drawing.Bitmap(System.Drawing.Image.FromStream(fs));
                            _qr.Image?.Dispose();
                            _qr.Image = bmp;
                        }
                        catch { }
                    }
                    var name = Path.GetFileName(path);
                    _lbl.Text = isVideo
                        ? "Video diterima: " + name + "\nTekan GUNAKAN untuk menyimpan."
                        : "Foto diterima! Periksa preview, lalu GUNAKAN untuk menyimpan.";
                    // Only after this can the user confirm; the text above tells them which kind
                    // of file arrived.
                    _btnOk.Enabled = true;
                }));
            }
            catch { }
        }

        /// <summary>
        /// Detaching stops any later upload from calling into a form that has closed.
        /// </summary>
        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        {
            _server.PhotoArrived -= OnPhotoArrived;
            base.OnFormClosed(e);
        }
    }

    /// <summary>
    /// Matches the dotted, case-insensitive extension that Path.GetExtension returns, for example
    /// ".MOV".
    /// </summary>
    private static bool IsVideoExt(string ext)
        => ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
           ext.Equals(".webm", StringComparison.OrdinalIgnoreCase) ||
           ext.Equals(".mov", StringComparison.OrdinalIgnoreCase) ||
           ext.Equals(".3gp", StringComparison.OrdinalIgnoreCase) ||
           ext.Equals(".mkv", StringComparison.OrdinalIgnoreCase) ||
           ext.Equals(".avi", StringComparison.OrdinalIgnoreCase);
}
