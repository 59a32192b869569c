/*
 * A single-instance, tray-resident Windows Forms client. Run hashes the executable's lowercased
 * path into a per-location key and uses it to name a mutex and an event, so a second launch only
 * signals the running copy to show itself. The window opens the workspace and checks quietly for a
 * newer release when first shown, and it hides to the tray when the user closes it. Check and
 * Install share the busy flag, so only one background job runs at a time. A successful install
 * hands off to a helper and exits the application.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal sealed class ClientWindow : Form {
  private readonly Label status;
  private readonly Button check;
  private readonly Button install;
  private readonly NotifyIcon tray;
  private bool busy;
  private bool exiting;
  private ClientRelease available;
  private readonly System.Windows.Forms.Timer activateTimer;

  /// <summary>
  /// The key is the first 24 hex characters of the SHA-256 of the lowercased path. Copies started
  /// from different folders get different names and can run side by side, while paths that differ
  /// only in letter case count as the same copy.
  /// </summary>
  internal static int Run() {
    string key;
    using (SHA256 sha = SHA256.Create()) {
      key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ClientUpdater.OwnPath.ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
    }
    bool created;
    using (Mutex mutex = new Mutex(true, "Local\\FangAnTong-" + key, out created))
    using (EventWaitHandle activation = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\FangAnTong-show-" + key)) {
      // created is false when another process already owns the mutex. In that case this process
      // only sets the auto-reset event, which that instance's timer picks up, and it returns 0
      // without creating a window.
      if (!created) { activation.Set(); return 0; }
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      using (ClientWindow form = new ClientWindow(true, activation)) Application.Run(form);
      // The mutex is released only after Application.Run returns. If an exception escapes, the
      // using blocks still dispose both handles.
      mutex.ReleaseMutex(); return 0;
    }
  }

  /// <summary>
  /// When startup is true, the constructor enables the tray icon, event polling, the workspace open
  /// and quiet check on first show, and hide-on-close. Run always passes true.
  /// </summary>
  internal ClientWindow(bool startup, EventWaitHandle activation) {
    Text = "访安通"; ClientSize = new System.Drawing.Size(480, 336);
    FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
    BackColor = System.Drawing.Color.FromArgb(246, 249, 251); Font = new System.Drawing.Font("Microsoft YaHei UI", 10f);
    Icon = System.Drawing.Icon.ExtractAssociatedIcon(ClientUpdater.OwnPath);
    Label title = new Label { Text = "访安通", Location = new System.Drawing.Point(28, 22), Size = new System.Drawing.Size(320, 38), Font = new System.Drawing.Font(Font.FontFamily, 20f, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(24, 61, 77) };
    Label version = new Label { Text = "Windows 客户端  " + ClientUpdater.CurrentVersion, Location = new System.Drawing.Point(30, 65), AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(88, 107, 118) };
    Button open = new Button { Text = "打开工作台", Location = new System.Drawing.Point(30, 104), Size = new System.Drawing.Size(420, 46), BackColor = System.Drawing.Color.FromArgb(28, 98, 112), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat }; open.Click += delegate { Launcher.OpenWorkspace(); };
    check = new Button { Text = "检查更新", Location = new System.Drawing.Point(30, 166), Size = new System.Drawing.Size(128, 36) }; check.Click += delegate { Check(true); };
    Button shortcut = new Button { Text = "创建桌面快捷方式", Location = new System.Drawing.Point(176, 166), Size = new System.Drawing.Size(180, 36) }; shortcut.Click += delegate { Launcher.CreateDesktopShortcut(false); };
    status = new Label { Text = "网页功能随云端更新；客户端升级可在这里检查。", Location = new System.Drawing.Point(30, 222), Size = new System.Drawing.Size(420, 54), ForeColor = System.Drawing.Color.FromArgb(65, 85, 97) };
    install = new Button { Text = "下载并升级", Location = new System.Drawing.Point(30, 286), Size = new System.Drawing.Size(128, 34), Visible = false }; install.Click += delegate { Install(); };
    Controls.AddRange(new Control[] { title, version, open, check, shortcut, status, install });
    tray = new NotifyIcon { Icon = Icon, Text = "访安通 · 右键检查更新", Visible = startup };
    ContextMenuStrip menu = new ContextMenuStrip();
    menu.Items.Add("打开工作台", null, delegate { Launcher.OpenWorkspace(); });
    menu.Items.Add("检查更新", null, delegate { ShowWindow(); Check(true); });
    menu.Items.Add("显示客户端", null, delegate { ShowWindow(); });
    // Exit is refused while busy and brings the window forward instead, so a running check or
    // upgrade is not cut off.
    menu.Items.Add("退出客户端", null, delegate { if (busy) ShowWindow(); else { exiting = true; Close(); } });
    tray.ContextMenuStrip = menu;
    tray.DoubleClick += delegate { ShowWindow(); };
    // WaitOne(0) returns at once, so polling every 350 ms never blocks the UI thread. Because the
    // event is auto-reset, each signal from another launch shows the window and opens the
    // workspace once.
    activateTimer = new System.Windows.Forms.Timer { Interval = 350 }; activateTimer.Tick += delegate { if (activation != null && activation.WaitOne(0)) { ShowWindow(); Launcher.OpenWorkspace(); } };
    // Only a user close is cancelled into Hide. Other close reasons, or a close with exiting set,
    // go through.
    if (startup) { activateTimer.Start(); Shown += delegate { Launcher.OpenWorkspace(); Check(false); }; FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } }; }
  }

  private void ShowWindow() { Show(); WindowState = FormWindowState.Normal; Activate(); }

  /// <summary>
  /// manual only controls whether the progress and failure texts are written. A startup check fails
  /// silently, but when it succeeds it still updates the status and the install button.
  /// </summary>
  private void Check(bool manual) {
    // This guard and the matching one in Install keep a second worker from starting while one is
    // running.
    if (busy) return; busy = true; check.Enabled = false; install.Enabled = false;
    if (manual) status.Text = "正在检查官网最新版本…";
    System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
    worker.DoWork += delegate(object sender, System.ComponentModel.DoWorkEventArgs e) { e.Result = ClientUpdater.Check(); };
    worker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
      busy = false; check.Enabled = true; install.Enabled = true;
      if (e.Error != null) { if (manual) status.Text = "检查失败：请确认网络可用后重试。当前版本仍可使用。"; }
      else { ClientRelease latest = (ClientRelease)e.Result; available = latest.VersionCode > ClientUpdater.CurrentVersionCode ? latest : null; install.Visible = available != null; status.Text = available == null ? "当前已是最新版本。网页功能随云端更新。" : "发现新版 " + latest.Version + "。点击下方按钮升级。"; }
      worker.Dispose();
    };
    worker.RunWorkerAsync();
  }

  private void Install() {
    if (busy || available == null) return;
    // The release is captured and busy is set before the dialog, so a check or exit chosen from the
    // tray meanwhile is refused and cannot swap the package or clear busy while it downloads.
    ClientRelease release = available; busy = true;
    if (MessageBox.Show(this, "升级到 " + release.Version + "？\n\n" + release.Notes + "\n\n将下载并替换当前客户端，再自动打开。原位置与桌面快捷方式保留，账号和云端数据不变。", "访安通更新", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) { busy = false; return; }
    check.Enabled = install.Enabled = false; status.Text = "正在下载并校验更新，请稍候…";
    System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
    // If starting the helper throws, the downloaded package is deleted and the error rethrown, so
    // RunWorkerCompleted sees it in e.Error and leaves the current version untouched.
    worker.DoWork += delegate(object sender, System.ComponentModel.DoWorkEventArgs e) { string package = ClientUpdater.Download(release); try { ClientUpdater.StartHelper(release, package); } catch { if (File.Exists(package)) File.Delete(package); throw; } };
    worker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
      busy = false;
      // Setting exiting first keeps the FormClosing handler from cancelling the close and hiding
      // the window, so the process actually ends after handing off to the helper.
      if (e.Error == null) { exiting = true; Application.Exit(); }
      else { check.Enabled = install.Enabled = true; status.Text = "升级未完成，当前版本未改变。可重试检查更新。"; MessageBox.Show(this, "升级未完成。请确认网络可用，并将 EXE 放在你有写入权限的普通文件夹后重试。\n\n" + e.Error.Message, "访安通更新", MessageBoxButtons.OK, MessageBoxIcon.Information); }
      worker.Dispose();
    };
    worker.RunWorkerAsync();
  }

  /// <summary>
  /// The tray icon is hidden before disposal, and its context menu is disposed here explicitly
  /// because it is not one of the form's Controls.
  /// </summary>
  protected override void Dispose(bool disposing) { if (disposing) { activateTimer.Dispose(); tray.Visible = false; if (tray.ContextMenuStrip != null) tray.ContextMenuStrip.Dispose(); tray.Dispose(); } base.Dispose(disposing); }
}
