/*
 * Runs a one-window installer and updater for a single executable. When the window is shown, it
 * fetches a small JSON manifest and compares its version with the version.txt stored beside the
 * installed executable. It then offers an install, offers an update, or launches the installed
 * program straight away. An install or update downloads the file named in the manifest to the temp
 * folder, copies it into the install folder, and writes the version file. It then adds the chosen
 * shortcuts and Run entry, copies the running setup alongside, and records a per-user uninstall
 * key whose InstallLocation later tells the form where the install lives.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VelmeNex
{
    public sealed class MainForm : Form
    {
        // ── Remote version-check URL (raw file from GitHub repo) ────────────
        private static readonly string VERSION_URL = Environment.GetEnvironmentVariable("VELMENEX_VERSION_URL") ??
            "https://raw.githubusercontent.com/sample-owner/pellavik-releases/main/version.json";

        // version.json schema:
        //   { "version": "0.1.0", "url": "https://...velmenex-0.1.0.exe",
        //     "notes": "Bug fixes and improvements." }

        // ── Colors ──────────────────────────────────────────────────────────
        private static readonly Color C_BG        = Color.FromArgb(0x0A, 0x0A, 0x0A);
        /// <summary>
        /// Fill of the action button; C_RED_HOV below is its mouse-over fill.
        /// </summary>
        private static readonly Color C_RED       = Color.FromArgb(0xE6, 0x33, 0x29);
        private static readonly Color C_RED_HOV   = Color.FromArgb(0xC0, 0x28, 0x1F);
        private static readonly Color C_TEXT      = Color.White;
        private static readonly Color C_SEC       = Color.FromArgb(0x88, 0x88, 0x88);
        private static readonly Color C_BORDER    = Color.FromArgb(0x32, 0x32, 0x32);

        // ── Controls ─────────────────────────────────────────────────────────
        private PictureBox   picLogo;
        /// <summary>
        /// Holds the status labels, notes, separators, install-location panel, options and progress
        /// bar, so their Locations are relative to the card.
        /// </summary>
        private DarkCard     card;
        private Label        lblStatus;
        private Label        lblSub;
        private Label        lblDetail;
        private Panel         pnlInstallLocation;
        private Panel         pnlOptions;
        private TextBox       txtInstallPath;
        private RedProgressBar bar;
        private CheckBox       chkDesktop;
        private CheckBox       chkStartMenu;
        private CheckBox       chkStartup;
        private Button        btnAction;

        /// <summary>
        /// Per-user default folder under LocalApplicationData, for example
        /// …\AppData\Local\Pellavik; also the starting text of txtInstallPath and the last fallback
        /// of InstallDir.
        /// </summary>
        private static readonly string DefaultInstallDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pellavik");

        /// <summary>
        /// Set by RunAsync when no executable is found; it switches InstallDir to the text box,
        /// gates the empty-path check and the shortcut options, and decides which panels the
        /// failure path restores.
        /// </summary>
        private bool _firstInstall;

        // ── Install paths ────────────────────────────────────────────────────
        private string InstallDir
        {
            // Re-evaluated on every read, and ExePath and VerPath read it too. Before RunAsync
            // sets _firstInstall, the registry or default path is used, so the installed-check
            // never looks at the text box.
            get
            {
                if (_firstInstall && txtInstallPath != null)
                    return txtInstallPath.Text.Trim();

                try
                {
                    // OpenSubKey yields null when the key does not exist, which the ?. turns into
                    // a null value and a fall-through to the default; registry errors are
                    // swallowed with the same result.
                    using (var uk = Registry.CurrentUser.OpenSubKey(UNINSTALL_KEY))
                    {
                        var p = uk?.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(p)) return p;
                    }
                }
                catch { }
                return DefaultInstallDir;
            }
        }
        private string ExePath => Path.Combine(InstallDir, EXE_NAME);
        private string VerPath => Path.Combine(InstallDir, VER_FILE);
        private const string EXE_NAME   = "PellavikCapture.exe";
        private const string VER_FILE   = "version.txt";
        private const string UNINSTALL_KEY =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PellavikCapture";

        // ── State ────────────────────────────────────────────────────────────
        private string _remoteVersion = "";
        private string _downloadUrl   = "";
        private string _notes         = "";

        // ── Constructor ──────────────────────────────────────────────────────
        public MainForm()
        {
            // Paints only in WM_PAINT through an off-screen buffer, which reduces flicker while
            // labels change.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Build();
            // Starting on Shown means the window handle already exists, which the Invoke calls in
            // RunAsync require.
            Shown += async (s, e) => await RunAsync();
        }

        // ── Build UI ─────────────────────────────────────────────────────────
        private void Build()
        {
            Text            = "VelmeNex";
            ClientSize      = new Size(500, 524);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox     = false;
            StartPosition   = FormStartPosition.CenterScreen;
            BackColor       = C_BG;

            // Window icon
            try
            {
                // Any failure, including a missing resource stream, leaves the default window
                // icon.
                Icon = new Icon(Resource("pellavik.ico"));
            }
            catch { }

            // ── Wordmark above card (transparent PNG on black — bg matches card) ──
            picLogo = new PictureBox
            {
                Size        = new Size(220, 28),
                SizeMode    = PictureBoxSizeMode.Zoom,
                BackColor   = C_BG,
                Location    = new Point(140, 36),
            };
            try
            {
                picLogo.Image = Image.FromStream(Resource("pellavik-wordmark-login.png"));
            }
            catch { }
            Controls.Add(picLogo);

            // Thin separator line below header
            Controls.Add(new Panel
            {
                Location  = new Point(28, 76),
                Size      = new Size(444, 1),
                BackColor = Color.FromArgb(0x1E, 0x1E, 0x1E),
            });

            // ── Card ─────────────────────────────────────────────────────────
            card = new DarkCard
            {
                Location = new Point(28, 88),
                Size     = new Size(444, 340),
            };
            Controls.Add(card);

            const int cardInner = 404; // card width minus 20px padding each side
            lblStatus = CardLabel("Checking...", top: 24,
                font: new Font("Segoe UI", 13f, FontStyle.Bold), color: C_TEXT, height: 38);

            lblSub = CardLabel("", top: 66,
                font: new Font("Segoe UI", 9f), color: C_SEC, height: 22);

            // Release notes above the separator
            lblDetail = new Label
            {
                Text      = "",
                ForeColor = C_SEC,
                BackColor = Color.Transparent,
                Font      = new Font("Segoe UI", 9f),
                AutoSize  = false,
                Size      = new Size(cardInner, 52),
                Location  = new Point(20, 92),
                TextAlign = ContentAlignment.TopCenter,
            };
            card.Controls.Add(lblDetail);

            // Separator below notes
            card.Controls.Add(new Panel
            {
                Location  = new Point(20, 150),
                Size      = new Size(cardInner, 1),
                BackColor = Color.FromArgb(0x28, 0x28, 0x28),
            });

            // ── Install location panel (first install only) ──────────────────
            pnlInstallLocation = new Panel
            {
                Location  = new Point(20, 160),
                Size      = new Size(cardInner, 36),
                BackColor = Color.Transparent,
                Visible   = false,
            };
            pnlInstallLocation.Controls.Add(new Label
            {
                Text = "Install to:",
                ForeColor = C_SEC,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 9f),
                AutoSize = true,
                Location = new Point(0, 10),
            });
            // Width is 404 − 72 − 80 − 8 = 244, which fits between the "Install to:" label and the
            // Browse button placed at x 404 − 78 = 326.
            txtInstallPath = new TextBox
            {
                Text        = DefaultInstallDir,
                Location    = new Point(72, 7),
                Size        = new Size(cardInner - 72 - 80 - 8, 22),
                BackColor   = Color.FromArgb(0x1C, 0x1C, 0x1C),
                ForeColor   = C_TEXT,
                BorderStyle = BorderStyle.FixedSingle,
                Font        = new Font("Segoe UI", 9f),
            };
            pnlInstallLocation.Controls.Add(txtInstallPath);
            var btnBrowse = new Button
            {
                Text      = "Browse...",
                Location  = new Point(cardInner - 78, 6),
                Size      = new Size(78, 24),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0x24, 0x24, 0x24),
                ForeColor = C_SEC,
                Font      = new Font("Segoe UI", 8f),
                Cursor    = Cursors.Hand,
            };
            btnBrowse.FlatAppearance.BorderSize = 1;
            btnBrowse.FlatAppearance.BorderColor = C_BORDER;
            btnBrowse.FlatAppearance.MouseOverBackColor = Color.FromArgb(0x32, 0x32, 0x32);
            // The dialog opens at the typed folder only when it exists, otherwise at
            // LocalApplicationData.
            btnBrowse.Click += (s, e) =>
            {
                using (var dlg = new FolderBrowserDialog
                {
                    Description = "Choose the installation folder",
                    SelectedPath = Directory.Exists(txtInstallPath.Text)
                        ? txtInstallPath.Text
                        : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                })
                {
                    // "Pellavik" is always appended, so picking D:\Apps yields D:\Apps\Pellavik.
                    if (dlg.ShowDialog() == DialogResult.OK)
                        txtInstallPath.Text = Path.Combine(dlg.SelectedPath, "Pellavik");
                }
            };
            pnlInstallLocation.Controls.Add(btnBrowse);
            card.Controls.Add(pnlInstallLocation);

            // ── Extra options shown only on first install ─────────────────
            var sep2 = new Panel
            {
                Location  = new Point(20, 202),
                Size      = new Size(cardInner, 1),
                BackColor = Color.FromArgb(0x28, 0x28, 0x28),
                Visible   = false,
            };
            card.Controls.Add(sep2);

            pnlOptions = new Panel
            {
                Location  = new Point(20, 212),
                Size      = new Size(cardInner, 112),
                BackColor = Color.Transparent,
                Visible   = false,
            };
            // Rows are 38 px apart inside the 112 px panel; only the startup option starts
            // unchecked.
            chkDesktop   = MkCheck("Create desktop shortcut",      top: 0,  chk: true);
            chkStartMenu = MkCheck("Add to Start Menu",            top: 38, chk: true);
            chkStartup   = MkCheck("Launch at Windows startup",    top: 76, chk: false);
            pnlOptions.Controls.AddRange(new Control[] { chkDesktop, chkStartMenu, chkStartup });
            card.Controls.Add(pnlOptions);

            // Keeps sep2 tied to the options panel, so toggling pnlOptions alone shows or hides
            // both.
            pnlOptions.VisibleChanged += (s, e) => sep2.Visible = pnlOptions.Visible;

            // ── Progress bar (shown only during download) ────────────────
            bar = new RedProgressBar
            {
                Location = new Point(20, 160),
                Size     = new Size(cardInner, 8),
                Visible  = false,
            };
            // The bar sits at the same top, 160, as pnlInstallLocation; OnAction hides the panel
            // before showing the bar and the failure path reverses that, so they never show
            // together.
            card.Controls.Add(bar);

            // Action button — outside the card, fixed at bottom
            btnAction = new Button
            {
                Text      = "Install",
                Size      = new Size(444, 52),
                Location  = new Point(28, 446),
                FlatStyle = FlatStyle.Flat,
                BackColor = C_RED,
                ForeColor = C_TEXT,
                Font      = new Font("Segoe UI", 12f, FontStyle.Bold),
                Cursor    = Cursors.Hand,
                Visible   = false,
            };
            btnAction.FlatAppearance.BorderSize    = 0;
            btnAction.FlatAppearance.MouseOverBackColor = C_RED_HOV;
            // Starts hidden; RunAsync reveals it with "Install" or "Update now" text, and the
            // up-to-date case never shows it.
            btnAction.Click += OnAction;
            Controls.Add(btnAction);
        }

        /// <summary>
        /// Adds the label to the card itself and returns it; the 404 width equals cardInner at x
        /// 20, so the text centres across the card's inner area.
        /// </summary>
        private Label CardLabel(string text, int top, Font font, Color color, int height = 26)
        {
            var l = new Label
            {
                Text      = text,
                ForeColor = color,
                BackColor = Color.Transparent,
                Font      = font,
                AutoSize  = false,
                Size      = new Size(404, height),
                Location  = new Point(20, top),
                TextAlign = ContentAlignment.MiddleCenter,
            };
            card.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Unlike CardLabel, this does not add the box to any container; the caller adds all three
        /// to pnlOptions.
        /// </summary>
        private CheckBox MkCheck(string text, int top, bool chk) => new CheckBox
        {
            Text      = text,
            Checked   = chk,
            ForeColor = C_SEC,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 9f),
            Location  = new Point(8, top),
            AutoSize  = true,
        };

        // ── Main logic ────────────────────────────────────────────────────────
        private async Task RunAsync()
        {
            // Any failure from the fetch through the branch below ends in the catch, which shows
            // the message and no button, so the window just waits to be closed.
            try
            {
                SetStatus("Checking for latest version...");
                var json = await FetchString(VERSION_URL);
                _remoteVersion = JsonGet(json, "version");
                _downloadUrl   = JsonGet(json, "url");
                // JsonGet returns "" for a missing key, which triggers these alternate keys; e.g.
                // a manifest with only "download_url" still supplies the link.
                if (string.IsNullOrEmpty(_downloadUrl)) _downloadUrl = JsonGet(json, "download_url");
                _notes         = JsonGet(json, "notes");
                if (string.IsNullOrEmpty(_notes))       _notes       = JsonGet(json, "notas");

                // _firstInstall is still false here, so ExePath resolves through the registry
                // InstallLocation or the default folder.
                bool installed = File.Exists(ExePath);
                string localVer = GetLocalVersion();

                // Set after the check so that later InstallDir reads, during OnAction, come from
                // the text box.
                _firstInstall = !installed;
                if (!installed)
                {
                    SetStatus("Install Pellavik Capture");
                    SetSub("Version " + _remoteVersion);
                    SetDetail(!string.IsNullOrEmpty(_notes) ? _notes : "The telemetry companion for iRacing.");
                    Invoke(new Action(() => {
                        pnlInstallLocation.Visible = true;
                        pnlOptions.Visible = true;
                        ShowButton("Install");
                    }));
                }
                else if (IsNewer(_remoteVersion, localVer))
                {
                    // Example: version.txt holds 0.1.0 and the manifest says 0.2.0, so IsNewer is
                    // true and the subtitle reads "v0.1.0  →  v0.2.0".
                    SetStatus("Update available");
                    SetSub($"v{localVer}  →  v{_remoteVersion}");
                    SetDetail(!string.IsNullOrEmpty(_notes) ? _notes : "");
                    Invoke(new Action(() => { ShowButton("Update now"); }));
                }
                else
                {
                    // Equal or older remote versions land here; the 1.2 s pause leaves the status
                    // readable before Launch starts the program and exits.
                    SetStatus("Pellavik Capture is up to date");
                    SetSub("v" + localVer);
                    await Task.Delay(1200);
                    Launch();
                }
            }
            catch (Exception ex)
            {
                SetStatus("Could not connect");
                SetDetail(ex.Message);
            }
        }

        /// <summary>
        /// Async void event handler: exceptions after the first await cannot reach the caller, so
        /// the body catches them itself.
        /// </summary>
        private async void OnAction(object sender, EventArgs e)
        {
            // Only a first install needs a path check; updates take their folder from the registry
            // or the default.
            if (_firstInstall && string.IsNullOrEmpty(txtInstallPath.Text.Trim()))
            {
                MessageBox.Show("Please choose an installation folder.", "VelmeNex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Invoke(new Action(() => {
                btnAction.Visible = false;
                pnlInstallLocation.Visible = false;
                pnlOptions.Visible = false;
                bar.Visible = true;
                bar.SetValue(0);
            }));

            try
            {
                // Captured once so every later step uses the same folder even if InstallDir would
                // now resolve differently.
                var installDir = InstallDir;
                Directory.CreateDirectory(installDir);
                // Fixed name in the temp folder; File.Create in Download overwrites any copy left
                // from an earlier run.
                var tmp = Path.Combine(Path.GetTempPath(), "PellavikCapture_setup.exe");

                SetStatus($"Downloading v{_remoteVersion}...");
                await Download(_downloadUrl, tmp, (pct, mbDone, mbTotal) =>
                {
                    // The download fills 0–90% of the bar, e.g. half downloaded shows 45%; copying
                    // jumps to 93% and the end to 100%.
                    bar.SetValue(pct * 0.9);
                    SetDetail($"{mbDone:F1} MB / {mbTotal:F1} MB");
                });

                SetStatus("Installing...");
                SetDetail("");
                Invoke(new Action(() => { bar.SetValue(0.93); }));

                // Close running instance if any
                CloseRunning();
                // Extra pause after closing running copies, before their executable file is
                // overwritten.
                await Task.Delay(800);

                var exePath = Path.Combine(installDir, EXE_NAME);
                // Overwrite is allowed, so an update replaces the old executable in place.
                File.Copy(tmp, exePath, true);
                // Written only after the copy succeeds, so a failed copy leaves the old version
                // recorded and the next run still offers the update.
                File.WriteAllText(Path.Combine(installDir, VER_FILE), _remoteVersion);

                // Se o instalador foi baixado da web, o Windows marca o .exe como
                // "bloqueado" (Zone.Identifier) e o SmartScreen nega a execução com
                // "acesso negado" do sistema operacional. Removemos esse bloqueio.
                try
                {
                    // Single quotes are doubled because the path sits in a PowerShell
                    // single-quoted string, e.g. C:\it's becomes 'C:\it''s'.
                    var psi = new System.Diagnostics.ProcessStartInfo("powershell",
                        "-NoProfile -NonInteractive -Command \"Unblock-File -Path '" + exePath.Replace("'", "''") + "'\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                    };
                    // Waits at most 8 seconds; a missing PowerShell or a timeout does not stop the
                    // install.
                    System.Diagnostics.Process.Start(psi)?.WaitForExit(8000);
                }
                catch { }

                // Optional shortcuts and startup — first install only
                if (_firstInstall)
                {
                    // These options apply only on a first install; updates keep whatever shortcuts
                    // and Run entry exist.
                    if (chkDesktop.Checked)
                    {
                        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                        CreateShortcut(Path.Combine(desktop, "Pellavik Capture.lnk"), exePath, installDir);
                    }
                    if (chkStartMenu.Checked)
                    {
                        string startMenu = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Pellavik");
                        // The Start Menu subfolder must exist before WScript.Shell can save a
                        // shortcut into it.
                        Directory.CreateDirectory(startMenu);
                        CreateShortcut(Path.Combine(startMenu, "Pellavik Capture.lnk"), exePath, installDir);
                    }
                    if (chkStartup.Checked)
                    {
                        SetStartup(true, exePath);
                    }
                }

                // Copy setup.exe to install dir so it can uninstall later
                var setupCopy = Path.Combine(installDir, "VelmeNex.exe");
                // A failed copy is ignored, yet the uninstall entry below still names this path.
                try { File.Copy(Assembly.GetExecutingAssembly().Location, setupCopy, true); } catch { }

                // Runs on every install or update, so DisplayVersion and InstallLocation always
                // reflect the latest run.
                RegisterUninstall(installDir, exePath, setupCopy, _remoteVersion);

                Invoke(new Action(() => { bar.SetValue(1.0); }));
                SetStatus("Done! Launching Pellavik Capture...");
                SetDetail("");

                await Task.Delay(1200);
                // Starts the new executable and closes the installer.
                LaunchExe(exePath);
            }
            catch (Exception ex)
            {
                // Restores the panels and the button, which keeps its earlier text, so the user
                // can retry from the same state.
                SetStatus("Installation failed");
                SetDetail(ex.Message);
                Invoke(new Action(() => {
                    bar.Visible = false;
                    pnlInstallLocation.Visible = _firstInstall;
                    pnlOptions.Visible = _firstInstall;
                    btnAction.Visible = true;
                }));
            }
        }

        /// <summary>
        /// The await sits inside the using, so the client is disposed only after the download
        /// completes.
        /// </summary>
        private async Task<string> FetchString(string url)
        {
            using (var wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "VelmeNex/1.0");
                return await wc.DownloadStringTaskAsync(url);
            }
        }

        private async Task Download(string url, string dest,
            Action<double, double, double> onProgress)
        {
            // Redirects are followed, so a link that redirects elsewhere still downloads.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent        = "VelmeNex/1.0";
            req.AllowAutoRedirect = true;
            using (var resp = (HttpWebResponse)await req.GetResponseAsync())
            using (var src  = resp.GetResponseStream())
            using (var dst  = File.Create(dest))
            {
                // ContentLength is -1 when the server sends no length; the file still downloads,
                // but no progress is reported.
                long total = resp.ContentLength, done = 0;
                var buf = new byte[65536];
                int n;
                while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                {
                    await dst.WriteAsync(buf, 0, n);
                    done += n;
                    if (total > 0)
                    {
                        double pct = (double)done / total;
                        // Invoke is synchronous, so the closure sees the current done value; MB is
                        // bytes / 1048576, e.g. 5,242,880 bytes shows 5.0.
                        Invoke(new Action(() => onProgress(pct, done / 1048576.0, total / 1048576.0)));
                    }
                }
            }
        }

        // ── Helpers ──────────────────────────────────────────────────────────
        private void RegisterUninstall(string installDir, string exePath, string setupPath, string version)
        {
            try
            {
                // CreateSubKey opens the key or creates it, so reinstalls and updates overwrite
                // the same values; any failure is silently skipped.
                using (var k = Registry.CurrentUser.CreateSubKey(UNINSTALL_KEY))
                {
                    k.SetValue("DisplayName",     "Pellavik Capture");
                    k.SetValue("DisplayVersion",  version);
                    k.SetValue("Publisher",       "Pellavik");
                    k.SetValue("InstallLocation", installDir);
                    // The ",0" suffix selects the first icon inside the executable.
                    k.SetValue("DisplayIcon",     $"{exePath},0");
                    // Quoting keeps paths with spaces intact when Windows runs the uninstall
                    // command.
                    k.SetValue("UninstallString", $"\"{setupPath}\" /uninstall");
                    // Setting NoModify and NoRepair to 1 leaves only Uninstall offered in the
                    // Windows installed-apps list.
                    k.SetValue("NoModify",   1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair",   1, RegistryValueKind.DWord);
                    k.SetValue("EstimatedSize", 53000, RegistryValueKind.DWord); // ~52 MB in KB
                }
            }
            catch { }
        }

        // Undoes what OnAction did: "VelmeNex.exe /uninstall", the UninstallString above.
        // VelmeNex.exe itself stays, as it is the program running.
        internal void Uninstall()
        {
            // ExePath and VerPath resolve through the registry InstallLocation, so the key must be
            // deleted last, after the files are gone.
            CloseRunning();
            SetStartup(false, ExePath);
            string desktopLnk = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Pellavik Capture.lnk");
            string startMenuLnk = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Pellavik", "Pellavik Capture.lnk");
            // Files that are missing are skipped; the install folder, the Start Menu folder and
            // the VelmeNex.exe copy remain.
            foreach (var f in new[] { desktopLnk, startMenuLnk, ExePath, VerPath })
                if (File.Exists(f)) File.Delete(f);
            // Passing false means an absent key raises no exception.
            Registry.CurrentUser.DeleteSubKeyTree(UNINSTALL_KEY, false);
        }

        /// <summary>
        /// Matches by process name without the .exe extension; each match is killed and given up to
        /// 5 seconds to exit, and errors are ignored.
        /// </summary>
        private static void CloseRunning()
        {
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("PellavikCapture"))
            {
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            }
        }

        private void CreateShortcut(string lnkPath, string targetPath, string workDir)
        {
            // Late-bound COM through dynamic, so no interop reference is needed but the
            // WScript.Shell ProgID must be registered.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic sc    = shell.CreateShortcut(lnkPath);
            sc.TargetPath       = targetPath;
            sc.WorkingDirectory = workDir;
            sc.IconLocation     = targetPath + ",0";
            sc.Save();
        }

        /// <summary>
        /// The Run value holds the quoted path so spaces survive; removal with false tolerates a
        /// value that is already gone.
        /// </summary>
        private void SetStartup(bool on, string exePath)
        {
            const string key = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (var rk = Registry.CurrentUser.OpenSubKey(key, true))
            {
                if (on) rk.SetValue("PellavikCapture", $"\"{exePath}\"");
                else    rk.DeleteValue("PellavikCapture", false);
            }
        }

        /// <summary>
        /// Returns "0.0.0" when the file is missing or unreadable, so any real remote version
        /// compares as newer.
        /// </summary>
        private string GetLocalVersion()
        {
            try { if (File.Exists(VerPath)) return File.ReadAllText(VerPath).Trim(); }
            catch { }
            return "0.0.0";
        }

        private bool IsNewer(string remote, string local)
        {
            // System.Version accepts two to four numeric parts, e.g. "0.2.0" > "0.1.0"; anything
            // it cannot parse, including "", falls back to string inequality, so any difference
            // counts as newer.
            try { return new Version(remote) > new Version(local); }
            catch { return remote != local; }
        }

        /// <summary>
        /// Flat text scan with a case-insensitive key match. For {"version": "0.1.0"} it finds
        /// "version", the colon after it, then the next pair of double quotes, returning 0.1.0; any
        /// missing step returns "".
        /// </summary>
        private string JsonGet(string src, string key)
        {
            string search = "\"" + key + "\"";
            int i = src.IndexOf(search, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            int colon = src.IndexOf(':', i + search.Length);
            if (colon < 0) return "";
            int start = src.IndexOf('"', colon + 1);
            if (start < 0) return "";
            int end = src.IndexOf('"', start + 1);
            if (end < 0) return "";
            return src.Substring(start + 1, end - start - 1);
        }

        // Tenta pelo namespace, depois o nome puro.
        private Stream Resource(string name)
        {
            // Returns null when neither name exists, and the callers in Build rely on their try
            // blocks for that case.
            var asm = Assembly.GetExecutingAssembly();
            return asm.GetManifestResourceStream("VelmeNex." + name)
                ?? asm.GetManifestResourceStream(name);
        }

        // ── UI helpers (thread-safe) ─────────────────────────────────────────
        private void SetStatus(string s) => Invoke(new Action(() => { lblStatus.Text = s; }));
        /// <summary>
        /// Each setter blocks until the UI thread has applied the text, so background steps can
        /// call them directly.
        /// </summary>
        private void SetSub(string s)    => Invoke(new Action(() => { lblSub.Text    = s; }));
        private void SetDetail(string s) => Invoke(new Action(() => { lblDetail.Text = s; }));
        /// <summary>
        /// No Invoke here; RunAsync calls it only from inside its own Invoke blocks.
        /// </summary>
        private void ShowButton(string text)
        {
            btnAction.Text    = text;
            btnAction.Visible = true;
        }
        private void Launch() { LaunchExe(ExePath); }
        /// <summary>
        /// A failed start is ignored; the installer exits either way.
        /// </summary>
        private void LaunchExe(string path)
        {
            try { System.Diagnostics.Process.Start(path); } catch { }
            Invoke(new Action(() => { System.Windows.Forms.Application.Exit(); }));
        }
    }
}
