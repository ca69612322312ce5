/*
 * Drives a KurForm window through its private fields, read by reflection, and checks what its
 * status label, TV list and action link show while the form runs the helper against the listed
 * TVs. Each test gets a fresh form, shown in the constructor and closed in Dispose. Clicks go
 * through PerformClick, and Until pumps the message loop until the busy flag clears or some other
 * condition holds. Cert writes or removes the certificate file, which decides whether the helper
 * waits for sign-in, accepts the certificate or rejects it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The form tests share the helper's one child process and the stand-ins' files, so they run one at
// a time. They need the stand-ins of stubs/start.sh and CALTATEC_TVS, as the README's test command
// sets them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class KurFormTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own form.
    /// </summary>
    readonly KurForm form = new KurForm();
    static readonly string CertPath = Path.Combine(Helper.DataDir, "tv-cert.json");

    /// <summary>
    /// Show creates the window and DoEvents runs the pending messages, so controls hold their
    /// startup values before a test reads them.
    /// </summary>
    public KurFormTests() {
        form.Show();
        Application.DoEvents();
    }

    public void Dispose() {
        // A test may already have closed the form, as ClosingWhileBusyStopsTheHelper does, so
        // Close runs only on one still open.
        if (!form.IsDisposed) form.Close();
    }

    /// <summary>
    /// A misspelled name makes GetField return null, and the call then throws
    /// NullReferenceException.
    /// </summary>
    T Get<T>(string name) {
        return (T)typeof(KurForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    string Status() { return Get<Label>("status").Text; }

    /// <summary>Pumps the form's messages until the condition holds.</summary>
    static void Until(Func<bool> done, int seconds = 60) {
        // The deadline is fixed once and checked before each pump, so a condition that never holds
        // fails with "timed out" instead of hanging; the short sleep keeps the loop from spinning.
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done()) {
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    void Install(string ip) {
        Get<ComboBox>("tvBox").Text = ip;
        Get<Button>("kurButton").PerformClick();
    }

    void WaitIdle() {
        Until(() => !Get<bool>("busy"));
    }

    /// <summary>
    /// A null ip removes the file, so the helper asks for sign-in; an address writes a certificate
    /// for that TV, which the helper accepts only when it matches --host. CreateDirectory runs
    /// first because File.Delete throws when the folder is missing.
    /// </summary>
    static void Cert(string ip) {
        Directory.CreateDirectory(Helper.DataDir);
        if (ip == null) File.Delete(CertPath);
        else File.WriteAllText(CertPath, "{\"tv\":\"" + ip + "\"}");
    }

    [Fact]
    public void OpensWithThisPcAddress() {
        Assert.Contains(form.Controls.Cast<Control>(), c => c.Text == "Caltatec'ı Samsung TV'ye kur");
        Assert.Equal(Helper.LocalIp(), Get<Label>("pcIp").Text);
    }

    [Fact]
    public void FindListsEveryTvWithItsMarks() {
        Get<Button>("findButton").PerformClick();
        WaitIdle();
        ComboBox box = Get<ComboBox>("tvBox");
        string[] items = box.Items.Cast<object>().Select(i => i.ToString()).ToArray();
        // Four entries come back in list order; the third has developer mode off and the fourth a
        // different host IP, each marked after its name.
        Assert.Equal(4, items.Length);
        Assert.Equal("127.0.0.2   Salon TV", items[0]);
        Assert.EndsWith("(Developer mode kapalı)", items[2]);
        Assert.EndsWith("(Host IP farklı)", items[3]);
        Assert.Equal(0, box.SelectedIndex);
        // The first TV's pcIp, the address toward 127.0.0.2, replaces the one found at startup.
        Assert.Equal("127.0.0.1", Get<Label>("pcIp").Text);
        Assert.StartsWith("4 Samsung TV bulundu.", Status());
    }

    [Fact]
    public void InstallCopiesThePackageToTheTv() {
        Cert("127.0.0.2");
        string tv = Path.Combine(Path.GetTempPath(), "caltatec-tv", "127.0.0.2");
        // The folder is removed first, so the file checks below pass only for files this install
        // wrote.
        if (Directory.Exists(tv)) Directory.Delete(tv, true);
        Install("127.0.0.2");
        WaitIdle();
        Assert.StartsWith("Oldu. Caltatec TV'de açıldı.", Status());
        Assert.True(File.Exists(Path.Combine(tv, "Caltatec.wgt")));
        // The helper writes the --preset-port value into settings.json as a number, so it appears
        // unquoted.
        Assert.Contains("\"port\":8765", File.ReadAllText(Path.Combine(tv, "settings.json")));

        // A TV that doesn't start the app gets the other success text.
        Cert("127.0.0.3");
        // This TV doesn't start the app, so the helper reports done with launched false and sends
        // no launch step.
        Install("127.0.0.3");
        WaitIdle();
        Assert.StartsWith("Oldu. Caltatec TV'ye kuruldu. TV'de Uygulamalar'dan aç.", Status());
    }

    [Fact]
    public void InstallShowsWhatWentWrong() {
        // "salon" is no address, so the form refuses it without starting the helper: the status
        // shows at once and busy never turns on, which is why no WaitIdle comes first.
        Install("salon");
        Assert.StartsWith("TV'nin IP'sini yaz", Status());
        Assert.False(Get<bool>("busy"));

        Install("127.0.0.4   Mutfak TV");
        WaitIdle();
        // The helper's error text and hint are joined by a blank line. This error offers no
        // action, so the link stays hidden.
        Assert.Equal("TV'de Developer mode kapalı.\n\nUygulamalar'da 1 2 3 4 5'e basıp Developer mode'u On yap, TV'yi yeniden başlat.", Status());
        Assert.False(Get<LinkLabel>("action").Visible);
    }

    [Fact]
    public void SignInLinkStaysWhileWaiting() {
        Cert(null);
        Install("127.0.0.2");
        LinkLabel action = Get<LinkLabel>("action");
        // The link appears with the helper's login step, which carries the sign-in URL.
        Until(() => action.Visible);
        Assert.Equal("Giriş sayfasını aç", action.Text);
        Assert.StartsWith("https://account.samsung.com/", Get<string>("actionUrl"));
        // The countdown steps replace the status text but must leave the link shown until the
        // helper finishes.
        Until(() => Status().StartsWith("Giriş bekleniyor"));
        Assert.True(action.Visible);
        WaitIdle();
        Assert.StartsWith("Oldu.", Status());
        Assert.False(action.Visible);
    }

    [Fact]
    public void RejectedCertificateIsRenewedByTheLink() {
        // A certificate made for another address ends the first run with cert_rejected, which the
        // form answers with the renew link.
        Cert("127.0.0.9");
        Install("127.0.0.2");
        WaitIdle();
        LinkLabel action = Get<LinkLabel>("action");
        Assert.True(action.Visible);
        Assert.Equal("Sertifikayı yenileyip tekrar dene", action.Text);
        // The link's click handler is invoked directly with the link as sender; it has to run the
        // install again so that the helper rewrites the certificate for 127.0.0.2.
        typeof(KurForm).GetMethod("OnAction", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { action, null });
        WaitIdle();
        Assert.StartsWith("Oldu.", Status());
        Assert.Contains("127.0.0.2", File.ReadAllText(CertPath));
    }

    static bool HelperInstalling() {
        // The process list is read from /proc, so this check works only where /proc exists. A
        // process can end between listing and reading, or be unreadable; such entries are skipped.
        foreach (string dir in Directory.GetDirectories("/proc")) {
            try {
                string cmd = File.ReadAllText(Path.Combine(dir, "cmdline"));
                if (cmd.Contains("CaltatecSamsung.exe") && cmd.Contains("install")) return true;
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
        return false;
    }

    [Fact]
    public void ClosingWhileBusyStopsTheHelper() {
        Cert(null);
        Install("127.0.0.2");
        // The link shows during the sign-in wait, so the helper is still running install here.
        Until(() => Get<LinkLabel>("action").Visible);
        Assert.True(HelperInstalling());
        string shown = Status();
        form.Close();
        // The helper must be gone within 10 seconds, and after a pause and one more pump the
        // status must be unchanged, so no late event reaches the closed form.
        Until(() => !HelperInstalling(), 10);
        Thread.Sleep(300);
        Application.DoEvents();
        Assert.Equal(shown, Status());
    }

    [Fact]
    public void BrokenDownloadIsRefusedInTheForm() {
        string cached = Path.Combine(Helper.DataDir, "kur", "Caltatec.wgt");
        // One extra byte makes the served package differ from the one the form expects, so the
        // form has to refuse it.
        using (Site.Serve("Caltatec.wgt", bytes => bytes.Concat(new byte[] { 1 }).ToArray())) {
            Cert("127.0.0.2");
            // Without a cached copy the form has to download, since a matching cached copy is used
            // without asking the site.
            if (File.Exists(cached)) File.Delete(cached);
            Install("127.0.0.2");
            WaitIdle();
        }
        Assert.StartsWith("Kurulum aracı açılamadı: İnen dosya bozuk (Caltatec.wgt).", Status());
        // A refused download leaves neither the package nor its .part file behind.
        Assert.False(File.Exists(cached));
        Assert.False(File.Exists(cached + ".part"));
    }
}
