/*
 * Installs a TV app from a Windows Forms window. The form has a downloaded helper process scan for
 * TVs or run the install, and turns each JSON line the helper prints on standard output into a
 * list entry, status text or a progress value. Helper holds the shared state: the download URLs
 * and SHA-256 values, the resolved paths Exe and Wgt, and the one running child process.
 * EnsureHelper must run before Run, because Run starts whatever Exe holds, and EnsureFiles must run
 * before an install reads Wgt. Worker threads do the slow work, and every control change they make
 * is posted back through Ui.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Program {
    [STAThread]
    static int Main(string[] args) {
        // Set before any request, so the manifest and both downloads use TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The selftest path never creates a window; its exit code, 0 or 1, comes from SelfTest.
        if (args.Length > 0 && args[0] == "--selftest") {
            return SelfTest();
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new KurForm());
        return 0;
    }

    static int SelfTest() {
        try {
            // EnsureFiles with a null callback downloads or reuses both files without progress
            // messages, so Exe and Wgt are set before Run needs them.
            Helper.EnsureFiles(null);
            Dictionary<string, object> sample = Helper.Parse("{\"event\":\"step\",\"step\":\"install\",\"text\":\"TV\\u0027de kuruluyor\\u2026\",\"percent\":40}");
            bool jsonOk = sample != null && Helper.Text(sample, "text") == "TV'de kuruluyor…" && Helper.Number(sample, "percent") == 40;
            string ip = Helper.LocalIp();
            // The helper's own selftest must exit 0; with a null onEvent its output lines are
            // parsed and dropped.
            int exitCode = Helper.Run("selftest --wgt " + Helper.Quote(Helper.Wgt), null, null);
            bool pass = jsonOk && exitCode == 0;
            Console.WriteLine(pass ? "PASS localIp=" + ip : "FAIL json=" + jsonOk + " helper=" + exitCode);
            return pass ? 0 : 1;
        } catch (Exception ex) {
            Console.WriteLine("FAIL " + ex);
            return 1;
        }
    }
}

static class Helper {
    /// <summary>
    /// Per-user folder holding the downloaded tools, the folder passed to the helper as --data, and
    /// the logs.
    /// </summary>
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaltatecConsole");
    public static readonly string DataDir = Path.Combine(Root, "samsung");
    /// <summary>
    /// Downloads are cached here, and the helper runs with this as its working directory.
    /// </summary>
    static readonly string ToolDir = Path.Combine(DataDir, "kur");

    const string ManifestUrl = "https://tvsetup.example/indir/samsung.json";
    const string DefaultHelperUrl = "https://tvsetup.example/indir/CaltatecSamsung.exe";
    const string DefaultWgtUrl = "https://tvsetup.example/indir/Caltatec.wgt";
    /// <summary>
    /// Built-in hashes in the same uppercase, dash-free hex form that Hash returns; they are used
    /// when the manifest is unreachable or rejected.
    /// </summary>
    const string DefaultHelperHash = "CA772FEFEB1A4319C654FE6F6D4FEE45E2C66791851B89FB98D376DA1EEE3181";
    const string DefaultWgtHash = "073DB0987522A3B3B03C60422F4F4F025250FDDFE82A2057A4E7AA377C1514E1";
    /// <summary>
    /// Current download targets; RefreshManifest replaces a URL and its hash only together, never
    /// one without the other.
    /// </summary>
    static string helperUrl = DefaultHelperUrl, helperHash = DefaultHelperHash;
    static string wgtUrl = DefaultWgtUrl, wgtHash = DefaultWgtHash;

    /// <summary>
    /// Gate guards current, the single child process that Stop may kill from the UI thread while
    /// Run waits on a worker.
    /// </summary>
    static readonly object Gate = new object();
    static Process current;
    /// <summary>
    /// Fetch sets both paths; Exe is null until EnsureHelper succeeds, so Run depends on that call.
    /// </summary>
    public static string Exe;
    public static string Wgt;
    /// <summary>
    /// Set only after a manifest request completes without throwing, so a failed fetch is tried
    /// again on the next EnsureHelper call.
    /// </summary>
    static bool manifestLoaded;

    /// <summary>
    /// Reads the manifest at most once per successful load. Any timeout, network error or bad JSON
    /// is swallowed and the built-in pairs stay. A body that parses but lacks fields still counts
    /// as loaded.
    /// </summary>
    static void RefreshManifest() {
        if (manifestLoaded) return;
        try {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(ManifestUrl);
            r.Timeout = 10000; r.ReadWriteTimeout = 10000;
            r.UserAgent = "RallaRa/1.1";
            using (HttpWebResponse response = (HttpWebResponse)r.GetResponse())
            using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                Dictionary<string, object> m = Parse(sr.ReadToEnd());
                if (m != null) {
                    // Text returns "" for a missing key, so ToUpperInvariant never sees null, and
                    // lowercase hex in the manifest still matches Hash output.
                    string hu = Text(m, "helperUrl"), hs = Text(m, "helperSha256").ToUpperInvariant();
                    string wu = Text(m, "wgtUrl"), ws = Text(m, "wgtSha256").ToUpperInvariant();
                    if (ValidUrl(hu) && ValidSha(hs)) { helperUrl = hu; helperHash = hs; }
                    if (ValidUrl(wu) && ValidSha(ws)) { wgtUrl = wu; wgtHash = ws; }
                }
            }
            manifestLoaded = true;
        } catch { }
    }

    /// <summary>
    /// Only URLs beginning with the fixed download prefix are accepted, with case ignored, so the
    /// manifest can point to other files only under that same prefix.
    /// </summary>
    static bool ValidUrl(string url) {
        return !string.IsNullOrEmpty(url) && url.StartsWith("https://tvsetup.example/indir/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires exactly 64 uppercase hex digits after the caller uppercases; a 63-digit or non-hex
    /// value leaves the default in place.
    /// </summary>
    static bool ValidSha(string sha) {
        return !string.IsNullOrEmpty(sha) && Regex.IsMatch(sha, "^[0-9A-F]{64}$");
    }

    /// <summary>
    /// Creates the tool folder, loads the manifest, then resolves the helper with a cap of 45 MB
    /// (47,185,920 bytes).
    /// </summary>
    public static void EnsureHelper(Action<string> say) {
        Directory.CreateDirectory(ToolDir);
        RefreshManifest();
        Exe = Fetch("CaltatecSamsung.exe", helperUrl, helperHash, 45 * 1024 * 1024, say);
    }

    /// <summary>
    /// The helper comes first, then the app package capped at 2 MB (2,097,152 bytes); an exception
    /// from the first stops the second.
    /// </summary>
    public static void EnsureFiles(Action<string> say) {
        EnsureHelper(say);
        Wgt = Fetch("Caltatec.wgt", wgtUrl, wgtHash, 2 * 1024 * 1024, say);
    }

    /// <summary>
    /// Returns the first copy whose hash matches: one beside this program, then the cached one in
    /// ToolDir, otherwise a fresh download. A download goes to a .part file and replaces the cached
    /// file only after its hash matches, so a broken transfer never overwrites a good copy.
    /// </summary>
    static string Fetch(string name, string url, string expected, int maxBytes, Action<string> say) {
        string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        // A matching copy next to the executable is used in place and is never copied into
        // ToolDir.
        if (File.Exists(built) && Hash(built) == expected) return built;
        string target = Path.Combine(ToolDir, name);
        if (File.Exists(target) && Hash(target) == expected) return target;
        if (say != null) say(name + " indiriliyor...");
        string temp = target + ".part";
        Download(url, temp, maxBytes);
        // Both strings are uppercase hex, so an ordinal compare is exact; on a mismatch the
        // partial file is deleted and a message for the user is thrown.
        if (!string.Equals(Hash(temp), expected, StringComparison.Ordinal)) {
            try { File.Delete(temp); } catch { }
            throw new Exception("İnen dosya bozuk (" + name + "). İnterneti kontrol edip tekrar dene.");
        }
        // If the old file can't be deleted or the rename fails, the verified .part path is
        // returned and used as it is.
        try {
            if (File.Exists(target)) File.Delete(target);
            File.Move(temp, target);
            return target;
        } catch (IOException) { // kilitli
            return temp;
        } catch (UnauthorizedAccessException) {
            return temp;
        }
    }

    /// <summary>
    /// Produces uppercase hex with the dashes removed, the same form as the expected values, so
    /// plain string equality works.
    /// </summary>
    static string Hash(string path) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream file = File.OpenRead(path)) {
            return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
        }
    }

    /// <summary>
    /// Streams the body in 64 KB chunks and throws as soon as the running total passes maxBytes, so
    /// the file never grows beyond the cap. File.Create first truncates any leftover .part file.
    /// </summary>
    static void Download(string url, string path, int maxBytes) {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        r.Timeout = 30000;
        r.ReadWriteTimeout = 120000;
        r.UserAgent = "RallaRa/1.1";
        using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
        using (Stream stream = resp.GetResponseStream())
        using (FileStream file = File.Create(path)) {
            byte[] buffer = new byte[64 * 1024];
            int read, total = 0;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                total += read;
                if (total > maxBytes) throw new Exception("İnen dosya beklenenden büyük. tvsetup.example'dan yeniden dene.");
                file.Write(buffer, 0, read);
            }
            // Fewer than 1000 bytes counts as a failed download; the short .part file is truncated
            // by File.Create on the next attempt.
            if (total < 1000) throw new Exception("Kurulum dosyası inemedi. İnterneti kontrol et.");
        }
    }

    /// <summary>
    /// Starts the helper with no window and reads its stdout line by line on the calling thread,
    /// handing each JSON object to onEvent; lines that are not JSON are dropped. Stderr is appended
    /// asynchronously to the log file. Blocks until the process exits, then returns its exit code.
    /// </summary>
    public static int Run(string args, Action<Dictionary<string, object>> onEvent, Action<Process> started) {
        Process process = new Process();
        process.StartInfo.FileName = Exe;
        process.StartInfo.Arguments = args;
        process.StartInfo.WorkingDirectory = ToolDir;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
        process.StartInfo.StandardErrorEncoding = Encoding.UTF8;

        string logDir = Path.Combine(Root, "logs");
        Directory.CreateDirectory(logDir);
        using (process)
        using (StreamWriter log = new StreamWriter(Path.Combine(logDir, "samsung.log"), true, new UTF8Encoding(false))) {
            log.WriteLine();
            // Each run gets a timestamped header that names only the first word of args, such as
            // scan or install.
            log.WriteLine("--- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " kur " + args.Split(' ')[0] + " ---");
            // Stderr lines arrive on another thread, so each write locks the writer against the
            // final Flush; a null Data marks the end of the stream.
            process.ErrorDataReceived += (s, e) => {
                if (e.Data == null) return;
                lock (log) {
                    try { log.WriteLine(e.Data); } catch { }
                }
            };
            process.Start();
            // Published before stdout is read so Stop can kill the process; the started callback
            // gives a caller the process as well.
            lock (Gate) current = process;
            if (started != null) started(process);
            // Asynchronous stderr reading begins only after the handler is attached and the
            // process has started, which BeginErrorReadLine requires.
            process.BeginErrorReadLine();

            string line;
            // ReadLine returns null only when the helper closes stdout, on a normal exit or after
            // Stop kills it.
            while ((line = process.StandardOutput.ReadLine()) != null) {
                Dictionary<string, object> ev = Parse(line);
                if (ev != null && onEvent != null) onEvent(ev);
            }
            // The parameterless WaitForExit also waits for the asynchronous stderr reads to
            // finish, so the flush below catches every line.
            process.WaitForExit();
            lock (Gate) current = null;
            lock (log) log.Flush();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Kills the running helper, if there is one, when the form closes. Errors, such as the process
    /// exiting in the meantime, are ignored, and Run then sees stdout end and returns.
    /// </summary>
    public static void Stop() {
        lock (Gate) {
            if (current == null) return;
            try { if (!current.HasExited) current.Kill(); } catch { }
        }
    }

    /// <summary>
    /// Returns null for null input, for text that does not start with '{' after trimming, for
    /// invalid JSON, and for JSON that is not an object, so callers only need to test for null.
    /// </summary>
    public static Dictionary<string, object> Parse(string line) {
        line = (line ?? "").Trim();
        if (!line.StartsWith("{")) return null;
        try {
            return new JavaScriptSerializer().DeserializeObject(line) as Dictionary<string, object>;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// A missing key or a JSON null gives ""; numbers and booleans come back as their text, so true
    /// becomes "True".
    /// </summary>
    public static string Text(Dictionary<string, object> ev, string key) {
        object value;
        if (!ev.TryGetValue(key, out value) || value == null) return "";
        return Convert.ToString(value);
    }

    /// <summary>
    /// Returns -1 when the value is absent, null, boolean or not convertible; SetPercent shows -1
    /// as unknown progress. For example, 40 gives 40, "40" gives 40, and 40.6 gives 41 because
    /// Convert.ToInt32 rounds.
    /// </summary>
    public static int Number(Dictionary<string, object> ev, string key) {
        object value;
        if (!ev.TryGetValue(key, out value) || value == null || value is bool) return -1;
        try { return Convert.ToInt32(value); } catch { return -1; }
    }

    /// <summary>
    /// True only for a real JSON true; the string "true" or the number 1 gives false.
    /// </summary>
    public static bool Flag(Dictionary<string, object> ev, string key) {
        object value;
        return ev.TryGetValue(key, out value) && value is bool && (bool)value;
    }

    /// <summary>
    /// Wraps the path in double quotes so a path containing spaces stays a single argument on the
    /// helper's command line.
    /// </summary>
    public static string Quote(string path) {
        return "\"" + path + "\"";
    }

    /// <summary>
    /// Lowercase substrings matched against each adapter's name and description to skip adapters
    /// that look virtual, tunnelled or Bluetooth.
    /// </summary>
    static readonly string[] VirtualKeywords = new string[] {
        "vpn", "wireguard", "wintun", "tailscale", "zerotier", "cloudflare", "warp",
        "nordlynx", "proton", "mullvad", "openvpn", "tap-windows", "tap0",
        "hyper-v", "vethernet", "wsl", "vmware", "virtualbox", "vbox", "docker",
        "bluetooth", "npcap", "hamachi", "radmin", "teredo", "isatap", "loopback",
        "pseudo-interface"
    };

    static bool IsVirtualOrVpn(NetworkInterface nic) {
        string label = ((nic.Name ?? "") + " " + (nic.Description ?? "")).ToLowerInvariant();
        foreach (string keyword in VirtualKeywords) {
            if (label.IndexOf(keyword, StringComparison.Ordinal) >= 0) return true;
        }
        return false;
    }

    static bool IsPrivateLan(byte[] b) {
        if (b == null || b.Length != 4) return false;
        if (b[0] == 192 && b[1] == 168) return true;
        if (b[0] == 10) return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        return false;
    }

    // Once acik olan, varsa gercek bir yonlendiricili ev agindaki IPv4.
    public static string LocalIp() {
        // Three tiers, each taking only its first match: a private address on an adapter with an
        // IPv4 gateway, any address on a gateway adapter, then a private address on an adapter
        // without a gateway.
        string preferred = "";
        string routed = "";
        string lan = "";
        try {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                if (IsVirtualOrVpn(nic)) continue;

                IPInterfaceProperties properties;
                try {
                    properties = nic.GetIPProperties();
                } catch {
                    continue;
                }

                bool gateway = false;
                foreach (GatewayIPAddressInformation g in properties.GatewayAddresses) {
                    if (g.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !g.Address.Equals(IPAddress.Any)) {
                        gateway = true;
                        break;
                    }
                }

                foreach (UnicastIPAddressInformation ua in properties.UnicastAddresses) {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(ua.Address)) continue;
                    byte[] b = ua.Address.GetAddressBytes();
                    // Skips link-local 169.254.x.x addresses, which Windows assigns when DHCP
                    // gives no answer.
                    if (b[0] == 169 && b[1] == 254) continue;
                    string ip = ua.Address.ToString();
                    bool privateLan = IsPrivateLan(b);
                    if (gateway && privateLan && preferred.Length == 0) {
                        preferred = ip;
                    } else if (gateway && routed.Length == 0) {
                        routed = ip;
                    } else if (privateLan && lan.Length == 0) {
                        lan = ip;
                    }
                }
            }
        } catch { }
        if (preferred.Length > 0) return preferred;
        if (routed.Length > 0) return routed;
        if (lan.Length > 0) return lan;
        // Last resort: connecting a UDP socket sends no packet but makes the OS choose the local
        // address for that route; with no route it throws and the result is "".
        try {
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
                s.Connect("192.0.2.1", 80);
                return ((IPEndPoint)s.LocalEndPoint).Address.ToString();
            }
        } catch {
            return "";
        }
    }
}

/// <summary>
/// One scan result; OnFind fills every string from Helper.Text, so a missing field is "" rather
/// than null, which ToString relies on.
/// </summary>
sealed class TvItem {
    public string Ip, Name, Model, DevIp, PcIp;
    public bool DevMode;

    public override string ToString() {
        string s = Ip + "   " + (Name.Length > 0 ? Name : "Samsung TV");
        if (!DevMode) s += "   (Developer mode kapalı)";
        else if (DevIp.Length > 0 && DevIp != "0.0.0.0" && PcIp.Length > 0 && DevIp != PcIp) s += "   (Host IP farklı)";
        return s;
    }
}

sealed class KurForm : Form {
    static readonly Color Ink = Color.FromArgb(40, 50, 70);
    static readonly Color Good = Color.FromArgb(16, 120, 60);
    static readonly Color Bad = Color.FromArgb(160, 40, 40);
    static readonly Color Blue = Color.FromArgb(7, 82, 255);

    /// <summary>
    /// URL that the action link opens; null means clicking the link reruns the install with
    /// --renew.
    /// </summary>
    string actionUrl;
    /// <summary>
    /// busy blocks a second scan or install while one runs; closing makes Ui drop callbacks once
    /// the form is going away.
    /// </summary>
    bool busy, closing;

    readonly Label pcIp = new Label();
    readonly ComboBox tvBox = new ComboBox();
    readonly Button findButton = new Button();
    readonly Button kurButton = new Button();
    readonly ProgressBar progress = new ProgressBar();
    readonly Label status = new Label();
    readonly LinkLabel action = new LinkLabel();
    readonly List<TvItem> found = new List<TvItem>();

    public KurForm() {
        Text = "Caltatec";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 650);
        Font = new Font("Segoe UI", 11F);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Label title = new Label();
        title.Text = "Caltatec'ı Samsung TV'ye kur";
        title.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
        title.AutoSize = true;
        title.Location = new Point(24, 20);

        Label steps = new Label();
        steps.Text = "Terminale bir şey yazmıyorsun. TV ile aynı Wi-Fi'de ol (VPN kapalı olsun).\n\n"
            + "1. TV'de Uygulamalar'ı aç. Kumandada 1 2 3 4 5'e bas.\n"
            + "2. Developer mode'u On yap. Host PC IP'ye aşağıdaki IP'yi yaz, OK de.\n"
            + "3. TV'yi güç tuşuna basılı tutup yeniden başlat. Sonra TV'leri bul'a bas, Kur'a bas.";
        steps.Location = new Point(24, 66);
        steps.Size = new Size(432, 150);

        Label ipLabel = new Label();
        ipLabel.Text = "Bu bilgisayarın IP'si (Host PC IP)";
        ipLabel.AutoSize = true;
        ipLabel.Location = new Point(24, 222);

        // Filled once at startup; choosing a scanned TV can replace it with the PC address the
        // helper reported for that TV.
        pcIp.Text = Helper.LocalIp();
        pcIp.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
        pcIp.ForeColor = Blue;
        pcIp.AutoSize = true;
        pcIp.Location = new Point(22, 246);

        Label tvLabel = new Label();
        tvLabel.Text = "TV'nin IP'si";
        tvLabel.AutoSize = true;
        tvLabel.Location = new Point(24, 300);

        // DropDown rather than DropDownList, so an IP can be typed by hand when the scan finds
        // nothing.
        tvBox.DropDownStyle = ComboBoxStyle.DropDown;
        tvBox.Font = new Font("Segoe UI", 14F);
        tvBox.Location = new Point(24, 326);
        tvBox.Size = new Size(300, 33);
        tvBox.SelectedIndexChanged += delegate {
            TvItem tv = tvBox.SelectedItem as TvItem;
            if (tv != null && tv.PcIp.Length > 0) pcIp.Text = tv.PcIp;
        };

        findButton.Text = "TV'leri bul";
        findButton.Location = new Point(334, 325);
        findButton.Size = new Size(122, 35);
        findButton.Click += OnFind;

        kurButton.Text = "Kur";
        kurButton.Location = new Point(24, 380);
        kurButton.Size = new Size(432, 48);
        kurButton.FlatStyle = FlatStyle.Flat;
        kurButton.BackColor = Blue;
        kurButton.ForeColor = Color.White;
        kurButton.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
        // A normal install passes false; only the certificate link passes true.
        kurButton.Click += delegate { StartInstall(false); };

        progress.Location = new Point(24, 442);
        progress.Size = new Size(432, 8);
        progress.Visible = false;

        status.Location = new Point(24, 462);
        status.Size = new Size(432, 140);
        status.ForeColor = Ink;

        action.AutoSize = true;
        action.Location = new Point(24, 608);
        action.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        action.LinkColor = Blue;
        action.Visible = false;
        action.LinkClicked += OnAction;

        Controls.Add(title);
        Controls.Add(steps);
        Controls.Add(ipLabel);
        Controls.Add(pcIp);
        Controls.Add(tvLabel);
        Controls.Add(tvBox);
        Controls.Add(findButton);
        Controls.Add(kurButton);
        Controls.Add(progress);
        Controls.Add(status);
        Controls.Add(action);
        // Pressing Enter, for example after typing an IP, starts the install.
        AcceptButton = kurButton;
    }

    /// <summary>
    /// closing is set before Stop, so Ui ignores the callbacks that fire as the killed helper's
    /// output ends.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
        closing = true;
        Helper.Stop();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Clears the list on the UI thread, then on a worker ensures the helper, runs scan and posts
    /// each tv event through Ui. Run blocks until the scan exits, so the summary is posted after
    /// every TV has been added.
    /// </summary>
    void OnFind(object sender, EventArgs e) {
        if (busy) return;
        SetBusy(true, "Ağdaki Samsung TV'ler aranıyor...");
        found.Clear();
        tvBox.Items.Clear();
        Background(delegate {
            Helper.EnsureHelper(Say);
            Helper.Run("scan", evScan => {
                if (Helper.Text(evScan, "event") != "tv") return;
                TvItem tv = new TvItem();
                tv.Ip = Helper.Text(evScan, "ip");
                tv.Name = Helper.Text(evScan, "name");
                tv.Model = Helper.Text(evScan, "model");
                tv.DevIp = Helper.Text(evScan, "devIp");
                tv.PcIp = Helper.Text(evScan, "pcIp");
                tv.DevMode = Helper.Flag(evScan, "devMode");
                Ui(delegate {
                    found.Add(tv);
                    tvBox.Items.Add(tv);
                    // Selecting index 0 fires SelectedIndexChanged, which can update the PC IP
                    // shown.
                    if (tvBox.Items.Count == 1) tvBox.SelectedIndex = 0;
                });
            }, null);
            Ui(delegate {
                SetBusy(false, null);
                if (found.Count == 0) {
                    Show(Bad, "Ağda Samsung TV bulunamadı.\n\nTV açık, aynı Wi-Fi'de ve PC'de VPN kapalı olsun. TV'nin IP'sini Ayarlar → Genel → Ağ → Ağ durumu'ndan bakıp kutuya elle de yazabilirsin.");
                } else {
                    Show(Ink, found.Count + " Samsung TV bulundu. Listeden seç, Kur'a bas.");
                }
            });
        });
    }

    void StartInstall(bool renew) {
        if (busy) return;
        Match m = Regex.Match(tvBox.Text, @"^\s*(\d{1,3}(\.\d{1,3}){3})");
        IPAddress parsed;
        if (!m.Success || !IPAddress.TryParse(m.Groups[1].Value, out parsed)) {
            Show(Bad, "TV'nin IP'sini yaz ya da TV'leri bul'a basıp listeden seç. Örnek: 192.168.1.35");
            return;
        }
        string ip = m.Groups[1].Value;
        SetBusy(true, "Başlıyor...");

        // Set by the worker inside event callbacks and read after Run returns; error, hint and
        // code keep only the last error event.
        string error = null, hint = null, code = null, doneText = null;
        Background(delegate {
            Helper.EnsureFiles(Say);
            // The IP goes in unquoted because it matched digits and dots only; the two paths are
            // quoted.
            string args = "install --host " + ip + " --wgt " + Helper.Quote(Helper.Wgt)
                + " --data " + Helper.Quote(Helper.DataDir) + " --preset-port 8765"
                + (renew ? " --renew" : "");
            Helper.Run(args, delegate (Dictionary<string, object> ev) {
                string eventType = Helper.Text(ev, "event");
                if (eventType == "step") {
                    string step = Helper.Text(ev, "step");
                    string text = Helper.Text(ev, "text");
                    int percent = Helper.Number(ev, "percent");
                    // The URL is read only for login steps, and the link is shown only when the
                    // URL starts with the account site's https prefix.
                    string url = step == "login" ? Helper.Text(ev, "url") : null;
                    Ui(delegate {
                        status.ForeColor = Ink;
                        status.Text = step == "login"
                            ? text + "\n\nSamsung hesabıyla bir kez giriş gerekiyor. Tarayıcı izin isterse İzin ver de. Giriş bitince bu pencereye dön."
                            : text;
                        SetPercent(percent);
                        if (url != null && url.StartsWith("https://account.samsung.com/")) ShowAction("Giriş sayfasını aç", url);
                        else if (step != "wait") HideAction();
                    });
                } else if (eventType == "error") {
                    error = Helper.Text(ev, "text");
                    hint = Helper.Text(ev, "hint");
                    code = Helper.Text(ev, "code");
                } else if (eventType == "done") {
                    // The launched flag chooses between the two success texts.
                    doneText = Helper.Flag(ev, "launched")
                        ? "Oldu. Caltatec TV'de açıldı."
                        : "Oldu. Caltatec TV'ye kuruldu. TV'de Uygulamalar'dan aç.";
                }
            }, null);

            Ui(delegate {
                SetBusy(false, null);
                HideAction();
                // A done event wins over any error. With neither, the helper ended without
                // reporting, which after the form starts closing is expected and is not shown.
                if (doneText != null) {
                    Show(Good, doneText + "\n\nBilgisayarda Caltatec'dan TV yayınını başlat. TV'deki Caltatec'da PC adresi hazır gelir, sadece bağlantı kodunu yaz.");
                } else if (error != null) {
                    // hint is never null here, because Text returns "" for a missing key.
                    Show(Bad, error + (hint.Length > 0 ? "\n\n" + hint : ""));
                    // This link has no URL, so clicking it reruns the install with --renew.
                    if (code == "cert_rejected") ShowAction("Sertifikayı yenileyip tekrar dene", null);
                } else if (!closing) {
                    Show(Bad, "Kurulum yarıda kaldı. Kur'a bir daha bas.");
                }
            });
        });
    }

    /// <summary>
    /// Opens the stored URL in the default browser. Without one, it hides the link and retries with
    /// renewal; busy is already false by then, so StartInstall goes ahead.
    /// </summary>
    void OnAction(object sender, LinkLabelLinkClickedEventArgs e) {
        if (actionUrl != null) {
            try { Process.Start(actionUrl); } catch { }
        } else {
            HideAction();
            StartInstall(true);
        }
    }

    /// <summary>
    /// Runs work on a background thread so it won't keep the process alive after the form closes.
    /// An exception, such as a failed download or hash check, resets the form and shows its
    /// message.
    /// </summary>
    void Background(Action work) {
        new Thread(delegate () {
            try {
                work();
            } catch (Exception ex) {
                Ui(delegate {
                    SetBusy(false, null);
                    HideAction();
                    Show(Bad, "Kurulum aracı açılamadı: " + ex.Message);
                });
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Posts work to the UI thread without waiting. Work is dropped once the form is closing or
    /// disposed, and an InvalidOperationException from a missing handle is ignored.
    /// </summary>
    void Ui(Action work) {
        if (closing || IsDisposed) return;
        try { BeginInvoke(work); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Turning busy on resets the bar to marquee, hides the link and shows the text; turning it off
    /// hides the bar and leaves the status to the caller.
    /// </summary>
    void SetBusy(bool on, string text) {
        busy = on;
        kurButton.Enabled = !on;
        findButton.Enabled = !on;
        tvBox.Enabled = !on;
        progress.Visible = on;
        if (on) {
            SetPercent(-1);
            HideAction();
            Show(Ink, text);
        }
    }

    /// <summary>
    /// A negative value, such as -1 from Helper.Number, means no percent and is shown as a marquee;
    /// other values are clamped, so 140 shows as 100.
    /// </summary>
    void SetPercent(int percent) {
        if (percent < 0) {
            progress.Style = ProgressBarStyle.Marquee;
            progress.MarqueeAnimationSpeed = 30;
        } else {
            progress.Style = ProgressBarStyle.Continuous;
            progress.Value = Math.Max(0, Math.Min(100, percent));
        }
    }

    void Show(Color color, string text) {
        status.ForeColor = color;
        status.Text = text;
    }

    /// <summary>
    /// Status text that download messages can set from a worker thread, because it goes through Ui.
    /// </summary>
    void Say(string text) {
        Ui(delegate {
            status.ForeColor = Ink;
            status.Text = text;
        });
    }

    /// <summary>
    /// The link's text and its meaning, held in actionUrl, always change together.
    /// </summary>
    void ShowAction(string text, string url) {
        action.Text = text;
        actionUrl = url;
        action.Visible = true;
    }

    void HideAction() {
        action.Visible = false;
        actionUrl = null;
    }
}
