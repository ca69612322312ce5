/*
 * Stand-in for CaltatecSamsung.exe, the helper that the program downloads and runs; the real one
 * and the TVs it talks to can't be had here. The TVs are the entries of the JSON list named by the
 * CALTATEC_TVS environment variable, and the Samsung sign-in is a wait of a few seconds. It prints
 * one JSON object a line on stdout, as KurForm reads them, and its diagnostics on stderr.
 *   selftest --wgt P                  exit 0 when P is a zip holding config.xml
 *   scan                              one tv event per listed TV
 *   install --host IP --wgt P --data D --preset-port N [--renew]
 * An install copies the package into a folder that stands for the TV's storage:
 * <temp>/caltatec-tv/<ip>, with settings.json holding the preset PC address and port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;

static class Program {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    const int LoginSeconds = 3;

    static int Main(string[] args) {
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        Dictionary<string, string> opt = new Dictionary<string, string>();
        for (int i = 1; i < args.Length; i++) {
            if (!args[i].StartsWith("--")) continue;
            bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
            opt[args[i].Substring(2)] = hasValue ? args[++i] : "";
        }
        string command = args.Length > 0 ? args[0] : "";
        Console.Error.WriteLine("helper " + string.Join(" ", args));
        try {
            if (command == "selftest") return SelfTest(Get(opt, "wgt"));
            if (command == "scan") return Scan();
            if (command == "install") return Install(opt);
            Console.Error.WriteLine("unknown command: " + command);
            return 2;
        } catch (Exception ex) {
            Console.Error.WriteLine(ex.ToString());
            Emit(new Dictionary<string, object> { { "event", "error" }, { "text", "Kurulum aracı hata verdi: " + ex.Message }, { "hint", "" }, { "code", "internal" } });
            return 1;
        }
    }

    static string Get(Dictionary<string, string> opt, string key) {
        string value;
        return opt.TryGetValue(key, out value) ? value : "";
    }

    static void Emit(Dictionary<string, object> ev) {
        Console.WriteLine(Json.Serialize(ev));
        Console.Out.Flush();
    }

    static void Step(string step, string text, int percent, string url = null) {
        Dictionary<string, object> ev = new Dictionary<string, object> { { "event", "step" }, { "step", step }, { "text", text }, { "percent", percent } };
        if (url != null) ev["url"] = url;
        Emit(ev);
    }

    static int Error(string text, string hint, string code) {
        Emit(new Dictionary<string, object> { { "event", "error" }, { "text", text }, { "hint", hint }, { "code", code } });
        return 1;
    }

    static int SelfTest(string wgt) {
        try {
            using (ZipArchive zip = new ZipArchive(File.OpenRead(wgt))) {
                if (zip.GetEntry("config.xml") != null) return 0;
            }
            Console.Error.WriteLine("selftest: no config.xml in " + wgt);
        } catch (Exception ex) {
            Console.Error.WriteLine("selftest: " + wgt + " is not a package: " + ex.Message);
        }
        return 1;
    }

    static List<Dictionary<string, object>> Tvs() {
        string path = Environment.GetEnvironmentVariable("CALTATEC_TVS");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
            Console.Error.WriteLine("no TV list: set CALTATEC_TVS to stubs/tvs.json");
            return new List<Dictionary<string, object>>();
        }
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        foreach (object tv in (object[])Json.DeserializeObject(File.ReadAllText(path))) {
            list.Add((Dictionary<string, object>)tv);
        }
        return list;
    }

    /// <summary>This machine's address toward the TV: the one the OS would send from.</summary>
    static string PcIpToward(string ip) {
        using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
            s.Connect(IPAddress.Parse(ip), 26101);
            return ((IPEndPoint)s.LocalEndPoint).Address.ToString();
        }
    }

    static int Scan() {
        foreach (Dictionary<string, object> tv in Tvs()) {
            string ip = (string)tv["ip"];
            Emit(new Dictionary<string, object> {
                { "event", "tv" }, { "ip", ip }, { "name", tv["name"] }, { "model", tv["model"] },
                { "devIp", tv["devIp"] }, { "pcIp", PcIpToward(ip) }, { "devMode", tv["devMode"] }
            });
        }
        return 0;
    }

    static int Install(Dictionary<string, string> opt) {
        string ip = Get(opt, "host"), wgt = Get(opt, "wgt"), data = Get(opt, "data");
        Dictionary<string, object> tv = Tvs().Find(t => (string)t["ip"] == ip);
        Step("connect", "TV'ye bağlanılıyor…", 5);
        if (tv == null) {
            return Error(ip + " adresinde Samsung TV yok.", "TV açık ve aynı ağda olsun; IP'yi TV'nin Ağ durumu ekranından kontrol et.", "not_found");
        }
        if (!(bool)tv["devMode"]) {
            return Error("TV'de Developer mode kapalı.", "Uygulamalar'da 1 2 3 4 5'e basıp Developer mode'u On yap, TV'yi yeniden başlat.", "dev_mode_off");
        }
        string pcIp = PcIpToward(ip);
        if ((string)tv["devIp"] != pcIp) {
            return Error("TV'deki Host PC IP bu bilgisayar değil (" + tv["devIp"] + ").", "Developer mode ekranında Host PC IP'ye " + pcIp + " yaz, TV'yi yeniden başlat.", "host_ip");
        }

        // The sign-in stand-in: the certificate is made after a short wait, as if the user signed in.
        Directory.CreateDirectory(data);
        string certPath = Path.Combine(data, "tv-cert.json");
        if (!File.Exists(certPath)) {
            Step("login", "Samsung hesabına giriş bekleniyor…", 15, "https://account.samsung.com/accounts/v1/signIn?tv=" + Uri.EscapeDataString(ip));
            for (int i = LoginSeconds; i > 0; i--) {
                Step("wait", "Giriş bekleniyor… (" + i + ")", 15);
                Thread.Sleep(1000);
            }
            WriteCert(certPath, ip);
        } else {
            Dictionary<string, object> cert = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(certPath));
            if ((string)cert["tv"] != ip) {
                if (!opt.ContainsKey("renew")) {
                    return Error("Sertifika bu TV'yi tanımıyor.", "Sertifika başka bir TV için yapılmış; yenileyip tekrar dene.", "cert_rejected");
                }
                Step("cert", "Sertifika yenileniyor…", 30);
                WriteCert(certPath, ip);
            }
        }

        Step("install", "TV'de kuruluyor…", 60);
        string storage = Path.Combine(Path.GetTempPath(), "caltatec-tv", ip);
        Directory.CreateDirectory(storage);
        File.Copy(wgt, Path.Combine(storage, "Caltatec.wgt"), true);
        File.WriteAllText(Path.Combine(storage, "settings.json"), Json.Serialize(new Dictionary<string, object> { { "pcIp", pcIp }, { "port", int.Parse(Get(opt, "preset-port")) } }));
        bool launched = (bool)tv["launches"];
        if (launched) Step("launch", "Caltatec açılıyor…", 90);
        Emit(new Dictionary<string, object> { { "event", "done" }, { "launched", launched } });
        return 0;
    }

    static void WriteCert(string path, string ip) {
        File.WriteAllText(path, Json.Serialize(new Dictionary<string, object> { { "tv", ip }, { "created", DateTime.UtcNow.ToString("o") } }));
    }
}
