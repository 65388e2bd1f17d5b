using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace VelmeNex.Tests
{
    // Runs the program as a user starts it (Program.Main, under Xvfb) against a release host
    // that an HttpListener serves on 127.0.0.1, and works the window through its controls.
    public sealed class JobsTests : IDisposable
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PellavikCapture";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private static readonly string Host;
        private static readonly byte[] Payload = Encoding.ASCII.GetBytes("payload of the new release");
        private static string _manifest;   // what /version.json answers; null: 404
        private static int _payloadRequests;

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "velmenex-test-" + Guid.NewGuid().ToString("N"));

        static JobsTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Host = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Environment.SetEnvironmentVariable("VELMENEX_VERSION_URL", Host + "version.json");

            var listener = new HttpListener();
            listener.Prefixes.Add(Host);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    var ctx = listener.GetContext();
                    byte[] body = null;
                    if (ctx.Request.Url.AbsolutePath == "/version.json" && _manifest != null)
                        body = Encoding.UTF8.GetBytes(_manifest);
                    else if (ctx.Request.Url.AbsolutePath == "/app.exe")
                    {
                        _payloadRequests++;
                        body = Payload;
                    }
                    ctx.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null) ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
        }

        public JobsTests()
        {
            Directory.CreateDirectory(_dir);
            Registry.CurrentUser.CreateSubKey(RunKey).Dispose();   // Windows always has it
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            _payloadRequests = 0;
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            using (var rk = Registry.CurrentUser.OpenSubKey(RunKey, true)) rk.DeleteValue("PellavikCapture", false);
            Directory.Delete(_dir, true);
        }

        // An install in _dir: the uninstall key points at it, and it holds the exe when a version is given.
        private void Installed(string version)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey)) k.SetValue("InstallLocation", _dir);
            if (version == null) return;
            File.WriteAllText(Path.Combine(_dir, "PellavikCapture.exe"), "old release");
            File.WriteAllText(Path.Combine(_dir, "version.txt"), version);
        }

        // Runs the program; step sees the window every 100 ms. True when the program ended by itself.
        private static bool Run(Action<MainForm> step)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            bool timedOut = false;
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                    if (form == null) return;
                    if (DateTime.Now < deadline) step(form);
                    else
                    {
                        timedOut = true;
                        foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
                    }
                };
                timer.Start();
                Program.Main(new string[0]);
            }
            return !timedOut;
        }

        private static IEnumerable<Control> All(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        private static bool Shows(Form f, string text) => All(f).Any(c => c.Visible && c.Text == text);

        private static T Find<T>(Form f, string text) where T : Control => All(f).OfType<T>().Single(c => c.Text == text);

        // Presses a button after this tick returns, so that the next ticks run while a dialog it opens is up.
        private static void Press(Form f, string text) =>
            f.BeginInvoke(new Action(() => Find<Button>(f, text).PerformClick()));

        private static Form Dialog() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm));

        // Sets up the first-install page for `target`, shortcut boxes unticked (no COM here).
        private static void FillFirstInstall(MainForm form, string target)
        {
            All(form).OfType<TextBox>().Single().Text = target;
            Find<CheckBox>(form, "Create desktop shortcut").Checked = false;
            Find<CheckBox>(form, "Add to Start Menu").Checked = false;
            Find<CheckBox>(form, "Launch at Windows startup").Checked = true;
        }

        [Fact]
        public void FirstInstall_CopiesTheExe_RegistersIt_AndSetsStartup()
        {
            Installed(null);
            _manifest = "{ \"version\": \"1.2.0\", \"url\": \"" + Host + "app.exe\", \"notes\": \"First release\" }";
            string target = Path.Combine(_dir, "Pellavik");
            bool clicked = false, sawPage = false;
            Assert.True(Run(form =>
            {
                if (clicked || !Shows(form, "Install Pellavik Capture")) return;
                sawPage = Shows(form, "Version 1.2.0") && Shows(form, "First release");
                clicked = true;
                FillFirstInstall(form, target);
                Press(form, "Install");
            }));

            Assert.True(sawPage);
            Assert.Equal(Payload, File.ReadAllBytes(Path.Combine(target, "PellavikCapture.exe")));
            Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(target, "version.txt")));
            Assert.True(File.Exists(Path.Combine(target, "VelmeNex.exe")));
            using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                Assert.Equal(target, k.GetValue("InstallLocation"));
                Assert.Equal("1.2.0", k.GetValue("DisplayVersion"));
                Assert.Equal($"\"{Path.Combine(target, "VelmeNex.exe")}\" /uninstall", k.GetValue("UninstallString"));
            }
            using (var rk = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Equal($"\"{Path.Combine(target, "PellavikCapture.exe")}\"", rk.GetValue("PellavikCapture"));
        }

        [Fact]
        public void Update_ComparesVersionsByNumber_ReadsFallbackKeys_AndReplacesTheExe()
        {
            Installed("0.9.0");
            _manifest = "{ \"version\": \"0.10.0\", \"download_url\": \"" + Host + "app.exe\", \"notas\": \"Faster capture\" }";
            bool clicked = false, sawPage = false;
            Assert.True(Run(form =>
            {
                if (clicked || !Shows(form, "Update available")) return;
                sawPage = Shows(form, "v0.9.0  →  v0.10.0") && Shows(form, "Faster capture");
                clicked = true;
                Press(form, "Update now");
            }));

            Assert.True(sawPage);
            Assert.Equal(Payload, File.ReadAllBytes(Path.Combine(_dir, "PellavikCapture.exe")));
            Assert.Equal("0.10.0", File.ReadAllText(Path.Combine(_dir, "version.txt")));
        }

        [Fact]
        public void UpToDate_LaunchesAndEnds_WithoutDownloading()
        {
            Installed("0.2.0");
            _manifest = "{ \"version\": \"0.2.0\", \"url\": \"" + Host + "app.exe\" }";
            bool saw = false;
            Assert.True(Run(form => saw |= Shows(form, "Pellavik Capture is up to date")));

            Assert.True(saw);
            Assert.Equal(0, _payloadRequests);
            Assert.Equal("old release", File.ReadAllText(Path.Combine(_dir, "PellavikCapture.exe")));
        }

        [Fact]
        public void ManifestError_ShowsCouldNotConnect()
        {
            _manifest = null;
            bool saw = false;
            Run(form =>
            {
                if (!Shows(form, "Could not connect")) return;
                saw = true;
                form.Close();
            });
            Assert.True(saw);
        }

        [Fact]
        public void DownloadError_ShowsInstallationFailed_HidesTheBar_AndOffersInstallAgain()
        {
            Installed(null);
            _manifest = "{ \"version\": \"1.0.0\", \"url\": \"" + Host + "missing.exe\" }";
            bool clicked = false, barHidden = false, offeredAgain = false;
            Run(form =>
            {
                if (!clicked && Shows(form, "Install Pellavik Capture"))
                {
                    clicked = true;
                    FillFirstInstall(form, Path.Combine(_dir, "Pellavik"));
                    Press(form, "Install");
                }
                else if (Shows(form, "Installation failed"))
                {
                    barHidden = !All(form).OfType<RedProgressBar>().Single().Visible;
                    offeredAgain = Shows(form, "Install") && All(form).OfType<TextBox>().Single().Visible;
                    form.Close();
                }
            });
            Assert.True(barHidden);
            Assert.True(offeredAgain);
        }

        [Fact]
        public void EmptyInstallFolder_Warns_AndDownloadsNothing()
        {
            Installed(null);
            _manifest = "{ \"version\": \"1.0.0\", \"url\": \"" + Host + "app.exe\" }";
            bool clicked = false, warned = false, stillOffered = false;
            Run(form =>
            {
                var dialog = Dialog();
                if (dialog != null)
                {
                    warned = dialog.Text == "VelmeNex";
                    dialog.Close();
                }
                else if (warned)
                {
                    stillOffered = Shows(form, "Install");
                    form.Close();
                }
                else if (!clicked && Shows(form, "Install Pellavik Capture"))
                {
                    clicked = true;
                    All(form).OfType<TextBox>().Single().Text = "  ";
                    Press(form, "Install");
                }
            });
            Assert.True(warned);
            Assert.True(stillOffered);
            Assert.Equal(0, _payloadRequests);
        }

        [Fact]
        public void Browse_PutsTheChosenFolderPlusPellavikInTheBox()
        {
            Installed(null);
            _manifest = "{ \"version\": \"1.0.0\", \"url\": \"" + Host + "app.exe\" }";
            bool clicked = false, chose = false;
            string box = null;
            Run(form =>
            {
                var dialog = Dialog();
                if (dialog != null && !chose)
                {
                    chose = true;
                    Press(dialog, "OK");
                }
                else if (chose && dialog == null)
                {
                    box = All(form).OfType<TextBox>().Single().Text;
                    form.Close();
                }
                else if (!clicked && Shows(form, "Install Pellavik Capture"))
                {
                    clicked = true;
                    All(form).OfType<TextBox>().Single().Text = _dir;
                    Press(form, "Browse...");
                }
            });
            Assert.Equal(Path.Combine(_dir, "Pellavik"), box);
        }

        [Fact]
        public void Uninstall_RemovesTheExe_Version_RunValue_AndUninstallKey()
        {
            Installed("0.2.0");
            using (var rk = Registry.CurrentUser.OpenSubKey(RunKey, true))
                rk.SetValue("PellavikCapture", "\"" + Path.Combine(_dir, "PellavikCapture.exe") + "\"");

            Program.Main(new[] { "/uninstall" });

            Assert.False(File.Exists(Path.Combine(_dir, "PellavikCapture.exe")));
            Assert.False(File.Exists(Path.Combine(_dir, "version.txt")));
            using (var rk = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Null(rk.GetValue("PellavikCapture"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        }
    }
}
