/*
 * Checks a fixed manifest URL for a newer Windows build, downloads it beside the running
 * executable, then starts a copy of the current executable as a helper that swaps the new file in
 * once the old process has exited. Check fetches the manifest and parses it through StrictJson.
 * Download stages and verifies the new file. StartHelper copies itself into a per-user folder,
 * launches the copy and exchanges length-prefixed UTF-8 messages with it over a named pipe.
 * RunHelper checks every value again, answers READY, waits for COMMIT and for the parent to exit,
 * then calls ReplaceAndRestart. Size, hash and version are checked again in Download, StartHelper,
 * RunHelper and ReplaceAndRestart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Pipes;
using System.Threading;

internal static class ClientUpdater {
  internal const string CurrentVersion = "1.3.2026.1016";
  internal const int CurrentVersionCode = 2026101601;
  internal const string ManifestUrl = "https://updates.example/downloads/client-updates.json";
  internal const string ExeUrl = "https://updates.example/downloads/fangantong-windows.exe";
  internal const int MaxManifestBytes = 32768;
  internal const int MaxExeBytes = 20 * 1024 * 1024;
  /// <summary>
  /// Decoding throws on invalid byte sequences instead of substituting replacement characters, so a
  /// corrupt manifest or pipe message fails outright.
  /// </summary>
  private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
  /// <summary>
  /// Reports the process id at the other end of a connected pipe, so each side can confirm which
  /// process it is talking to.
  /// </summary>
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);
  internal static string OwnPath {
    get { return Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location); }
  }
  /// <summary>
  /// Produces 64 lowercase hex characters with no dashes, the form the manifest's sha256 field must
  /// match.
  /// </summary>
  internal static string Hash(string path) {
    using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
    using (SHA256 engine = SHA256.Create()) {
      return BitConverter.ToString(engine.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }
  }
  internal static ClientRelease ParseManifest(byte[] bytes) {
    if (bytes.Length == 0 || bytes.Length > MaxManifestBytes) {
      throw new InvalidDataException("更新清单大小不正确。");
    }
    Dictionary<string, object> root = StrictJson.Parse(Utf8.GetString(bytes)) as Dictionary<string, object>;
    if (root == null || Integer(root, "schemaVersion") != 1) {
      throw new InvalidDataException("更新清单格式不受支持。");
    }
    object platformValue;
    if (!root.TryGetValue("windows", out platformValue) || !(platformValue is Dictionary<string, object>)) {
      throw new InvalidDataException("更新清单缺少 Windows 版本。");
    }
    Dictionary<string, object> platform = (Dictionary<string, object>)platformValue;
    ClientRelease release = new ClientRelease {
      Version = Text(platform, "version"),
      VersionCode = Integer(platform, "versionCode"),
      Url = Text(platform, "url"),
      Sha256 = Text(platform, "sha256"),
      Bytes = Integer(platform, "bytes"),
      Notes = Text(platform, "notes"),
    };
    Version version;
    if (!Regex.IsMatch(release.Version, @"^[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}$")
        || !Version.TryParse(release.Version, out version)
        || version.ToString() != release.Version
        || version.Major > 65535 || version.Minor > 65535 || version.Build > 65535 || version.Revision > 65535
        || release.VersionCode < 1
        || release.Url != ExeUrl
        || !Regex.IsMatch(release.Sha256, @"^[a-f0-9]{64}$")
        || release.Bytes < 1024 || release.Bytes > MaxExeBytes
        || release.Notes.Length > 1000 || release.Notes.IndexOf('\0') >= 0) {
      throw new InvalidDataException("更新信息未通过安全检查。");
    }
    int versionComparison = version.CompareTo(new Version(CurrentVersion));
    // The code and the dotted version must move in the same direction relative to the running
    // build. With current code N, code N+1 needs a strictly higher version, code N needs the
    // identical version, and a lower code needs a lower version.
    if ((release.VersionCode > CurrentVersionCode && versionComparison <= 0)
        || (release.VersionCode == CurrentVersionCode && versionComparison != 0)
        || (release.VersionCode < CurrentVersionCode && versionComparison >= 0)) {
      throw new InvalidDataException("更新版本信息不一致。");
    }
    return release;
  }
  private static string Text(Dictionary<string, object> data, string name) {
    object value;
    if (!data.TryGetValue(name, out value) || !(value is string)) {
      throw new InvalidDataException("更新字段类型不正确：" + name);
    }
    return (string)value;
  }
  /// <summary>
  /// StrictJson returns whole numbers as long, so only longs in 0..int.MaxValue pass; booleans,
  /// strings and null are rejected.
  /// </summary>
  private static int Integer(Dictionary<string, object> data, string name) {
    object value;
    if (!data.TryGetValue(name, out value) || !(value is long) || (long)value > int.MaxValue || (long)value < 0) {
      throw new InvalidDataException("更新数字类型不正确：" + name);
    }
    return (int)(long)value;
  }
  internal static ClientRelease Check() {
    using (MemoryStream body = new MemoryStream()) {
      Fetch(ManifestUrl, body, MaxManifestBytes, -1);
      return ParseManifest(body.ToArray());
    }
  }
  private static void Fetch(string url, Stream destination, int limit, int expected) {
    if (url != ManifestUrl && url != ExeUrl) {
      throw new InvalidDataException("下载地址不受信任。");
    }
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
    // Redirects are not followed; together with the ResponseUri check, the body must come from the
    // requested URL itself.
    request.AllowAutoRedirect = false;
    request.Timeout = 15000;
    request.ReadWriteTimeout = 15000;
    request.UserAgent = "FangAnTong-Windows/" + CurrentVersion;
    request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
    request.AutomaticDecompression = DecompressionMethods.None;
    // Per-operation timeouts do not bound the whole transfer, so this timer aborts the request 90
    // seconds after it starts.
    using (Timer timeout = new Timer(delegate { request.Abort(); }, null, 90000, Timeout.Infinite))
    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
      // ContentLength is -1 when the server sends none. Both length checks then pass, and
      // CopyBounded alone enforces the sizes.
      if (response.StatusCode != HttpStatusCode.OK || response.ResponseUri.AbsoluteUri != url
          || response.ContentLength > limit || (expected >= 0 && response.ContentLength >= 0 && response.ContentLength != expected)) {
        throw new InvalidDataException("下载响应大小或地址不正确。");
      }
      using (Stream source = response.GetResponseStream()) {
        CopyBounded(source, destination, limit, expected);
      }
    }
  }
  /// <summary>
  /// Throws as soon as the running total passes limit or expected. For example, with expected 5000,
  /// a first read of 16384 bytes fails before anything is written.
  /// </summary>
  internal static void CopyBounded(Stream input, Stream destination, int limit, int expected) {
    byte[] buffer = new byte[16384];
    int total = 0;
    int read;
    while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
      total += read;
      if (total > limit || (expected >= 0 && total > expected)) {
        throw new InvalidDataException("下载文件超过允许大小。");
      }
      destination.Write(buffer, 0, read);
    }
    // An empty body is never accepted, and a short body fails when an exact size was given.
    if (total == 0 || (expected >= 0 && total != expected)) {
      throw new InvalidDataException("下载文件不完整。");
    }
  }
  internal static void EnsureOrdinaryPath(string path, bool fileMustExist) {
    string full = Path.GetFullPath(path);
    // "C:\a\..\b.exe" normalizes to "C:\b.exe" and is rejected. Also rejected are UNC paths, paths
    // under four characters such as "C:\", and any second colon.
    if (!string.Equals(full, path, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(@"\\", StringComparison.Ordinal)
        || path.Length < 4 || path[1] != ':' || path.IndexOf(':', 2) >= 0) {
      throw new IOException("升级仅支持本机普通文件夹。");
    }
    if (fileMustExist && !File.Exists(path)) {
      throw new IOException("找不到待升级程序。");
    }
    // Walks from the path up to the drive root and refuses a reparse point anywhere along it.
    // Components that do not exist yet are skipped, so callers can check a path before creating
    // it.
    for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
      if (File.Exists(current) || Directory.Exists(current)) {
        if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
          throw new IOException("不能在链接或重定向目录中升级。");
        }
      }
    }
  }
  /// <summary>
  /// Checks run in order: path rules, exact size, SHA-256, version resource and product name, then
  /// the "MZ" signature that begins Windows executables.
  /// </summary>
  internal static void VerifyExecutable(string path, ClientRelease release) {
    EnsureOrdinaryPath(path, true);
    FileInfo info = new FileInfo(path);
    if (info.Length != release.Bytes || Hash(path) != release.Sha256) {
      throw new InvalidDataException("下载文件校验失败，请重新检查更新。");
    }
    FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
    if (version.FileVersion != release.Version || version.ProductName != "访安通"
        || version.InternalName == null) {
      throw new InvalidDataException("安装文件的产品或版本不一致。");
    }
    using (FileStream input = File.OpenRead(path)) {
      if (input.ReadByte() != 0x4d || input.ReadByte() != 0x5a) {
        throw new InvalidDataException("不是有效的 Windows 程序。");
      }
    }
  }
  internal static string Download(ClientRelease release) {
    if (release.VersionCode <= CurrentVersionCode) { throw new InvalidDataException("无需升级。"); }
    EnsureOrdinaryPath(OwnPath, true);
    // The stage sits in the target's folder because File.Replace needs both files on one volume;
    // ValidateStage later demands this name pattern.
    string stage = Path.Combine(Path.GetDirectoryName(OwnPath),
      ".fangantong-update-" + Guid.NewGuid().ToString("N") + ".exe");
    try {
      // CreateNew refuses to overwrite an existing file, and Flush(true) forces the data to disk
      // before it is hashed.
      using (FileStream output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
        Fetch(release.Url, output, MaxExeBytes, release.Bytes);
        output.Flush(true);
      }
      VerifyExecutable(stage, release);
      return stage;
    } catch {
      // Any failure, including verification, deletes the partial or rejected file before
      // rethrowing.
      if (File.Exists(stage)) { File.Delete(stage); }
      throw;
    }
  }
  /// <summary>
  /// Each run gets a fresh folder whose access list drops inherited rules and grants full control
  /// only to the current user, inherited by its children.
  /// </summary>
  private static string NewHelperDirectory() {
    string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "FangAnTong", "updates");
    EnsureOrdinaryPath(baseDir, false);
    Directory.CreateDirectory(baseDir);
    string directory = Path.Combine(baseDir, Guid.NewGuid().ToString("N"));
    DirectorySecurity security = new DirectorySecurity();
    security.SetAccessRuleProtection(true, false);
    security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,
      FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
      PropagationFlags.None, AccessControlType.Allow));
    Directory.CreateDirectory(directory, security);
    return directory;
  }
  internal static void StartHelper(ClientRelease release, string stage) {
    // The stage is verified and its location checked again before anything is launched.
    VerifyExecutable(stage, release);
    ValidateStage(OwnPath, stage);
    string directory = NewHelperDirectory();
    string helper = Path.Combine(directory, "helper.exe");
    // The helper is a copy of the running executable, so the original stays free to be replaced.
    // Its hash is sent as the old-version hash that RunHelper compares against the target.
    File.Copy(OwnPath, helper, false);
    string helperHash = Hash(OwnPath);
    if (Hash(helper) != helperHash) { throw new IOException("升级助手复制失败。"); }
    string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    string pipeName = "FangAnTong-update-" + Guid.NewGuid().ToString("N");
    PipeSecurity pipeSecurity = new PipeSecurity();
    pipeSecurity.SetAccessRuleProtection(true, false);
    pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
      PipeAccessRights.FullControl, AccessControlType.Allow));
    Process self = Process.GetCurrentProcess();
    try {
      using (NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
        1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, pipeSecurity)) {
        // The helper receives the pipe name, this process id, its UTC start ticks and the token.
        // The start ticks distinguish this process from a later one that reuses the id.
        ProcessStartInfo info = new ProcessStartInfo(helper, "--apply-update " + pipeName + " "
          + self.Id.ToString(CultureInfo.InvariantCulture) + " "
          + self.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) + " " + token);
        info.UseShellExecute = false; info.CreateNoWindow = true; info.WorkingDirectory = directory;
        using (Process child = Process.Start(info)) {
          IAsyncResult connecting = pipe.BeginWaitForConnection(null, null);
          if (!connecting.AsyncWaitHandle.WaitOne(15000)) { throw new IOException("升级助手未及时启动。"); }
          pipe.EndWaitForConnection(connecting);
          uint childPid;
          // The connected client must be the process just started.
          if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out childPid) || childPid != child.Id) {
            throw new IOException("升级助手身份校验失败。");
          }
          // Disposing the pipe after 20 seconds makes a stalled exchange end in an exception
          // rather than hang.
          using (Timer connectionTimeout = new Timer(delegate { pipe.Dispose(); }, null, 20000, Timeout.Infinite)) {
            // The send order must match the Receive order in RunHelper exactly.
            Send(pipe, token);
            Send(pipe, OwnPath);
            Send(pipe, stage);
            Send(pipe, helperHash);
            Send(pipe, release.Version);
            Send(pipe, release.VersionCode.ToString(CultureInfo.InvariantCulture));
            Send(pipe, release.Sha256);
            Send(pipe, release.Bytes.ToString(CultureInfo.InvariantCulture));
            // COMMIT goes out only after the helper has checked everything and replied READY; the
            // helper then waits for this process to exit.
            if (Receive(pipe) != "READY") { throw new IOException("升级助手未就绪。"); }
            Send(pipe, "COMMIT");
          }
        }
      }
    } finally { self.Dispose(); }
  }
  private static void ValidateStage(string target, string stage) {
    EnsureOrdinaryPath(target, true); EnsureOrdinaryPath(stage, true);
    if (!string.Equals(Path.GetDirectoryName(stage), Path.GetDirectoryName(target), StringComparison.OrdinalIgnoreCase)
        || !Regex.IsMatch(Path.GetFileName(stage), @"^\.fangantong-update-[a-f0-9]{32}\.exe$")
        || Path.GetExtension(target).ToLowerInvariant() != ".exe") {
      throw new IOException("升级文件位置不正确。");
    }
  }
  /// <summary>
  /// Runs in the helper after the old process has exited. restart receives the target path once the
  /// new file is in place and verified.
  /// </summary>
  internal static void ReplaceAndRestart(string target, string stage, string oldHash, ClientRelease release, Action<string> restart) {
    ValidateStage(target, stage); VerifyExecutable(stage, release);
    if (Hash(target) != oldHash) { throw new IOException("当前程序已改变，请重新打开后再试。"); }
    string backup = Path.Combine(Path.GetDirectoryName(target), ".fangantong-backup-" + Guid.NewGuid().ToString("N") + ".bak");
    EnsureOrdinaryPath(backup, false);
    bool committed = false;
    try {
      // Moves the stage over the target and keeps the previous target as the backup in the same
      // call.
      File.Replace(stage, target, backup, false);
      committed = true;
      VerifyExecutable(target, release);
      restart(target);
    } catch {
      // Rollback is attempted only after the swap succeeded and while the backup still hashes to
      // the old value.
      if (committed && File.Exists(backup) && Hash(backup) == oldHash) {
        EnsureOrdinaryPath(target, true); EnsureOrdinaryPath(backup, true);
        File.Replace(backup, target, null, false);
      }
      throw;
    }
  }
  /// <summary>
  /// Entry point for the copied helper. Returns 0 on success, 10 when a check rejects the request
  /// and 11 when an exception occurs.
  /// </summary>
  internal static int RunHelper(string[] args) {
    bool committed = false;
    try {
      // After the mode switch in args[0], the arguments must be the pipe name, parent id, parent
      // start ticks and a 64-hex token, in the shapes StartHelper produces.
      if (!Regex.IsMatch(args[1], @"^FangAnTong-update-[a-f0-9]{32}$")
          || !int.TryParse(args[2], out int processId)
          || !long.TryParse(args[3], out long startedTicks)
          || !Regex.IsMatch(args[4], @"^[a-f0-9]{64}$")) { return 10; }
      string baseDir = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FangAnTong", "updates"));
      string directory = Path.GetDirectoryName(OwnPath);
      // The helper must run from updates\<32 hex>\helper.exe under local application data, the
      // layout NewHelperDirectory creates.
      if (!string.Equals(Path.GetDirectoryName(directory), baseDir, StringComparison.OrdinalIgnoreCase)
          || !Regex.IsMatch(Path.GetFileName(directory), @"^[a-f0-9]{32}$")
          || Path.GetFileName(OwnPath) != "helper.exe") { return 10; }
      EnsureOrdinaryPath(OwnPath, true);
      using (Process parent = Process.GetProcessById(processId)) {
        // Matching start ticks confirm that the id still names the process that launched this
        // helper.
        if (parent.StartTime.ToUniversalTime().Ticks != startedTicks) { return 10; }
        string parentPath = Path.GetFullPath(parent.MainModule.FileName);
        using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", args[1], PipeDirection.InOut, PipeOptions.Asynchronous)) {
          pipe.Connect(15000);
          uint serverPid;
          if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out serverPid) || serverPid != processId) { return 10; }
          string target; string stage; string oldHash; ClientRelease release;
          using (Timer timeout = new Timer(delegate { pipe.Dispose(); }, null, 20000, Timeout.Infinite)) {
            // The first message must equal the token from the command line.
            if (Receive(pipe) != args[4]) { return 10; }
            target = Receive(pipe); stage = Receive(pipe); oldHash = Receive(pipe);
            release = new ClientRelease { Version = Receive(pipe), VersionCode = int.Parse(Receive(pipe), CultureInfo.InvariantCulture), Sha256 = Receive(pipe), Bytes = int.Parse(Receive(pipe), CultureInfo.InvariantCulture), Url = ExeUrl, Notes = "" };
            // The target must be the parent's own executable, and both this helper and the target
            // must hash to oldHash. The release must also be newer than this build.
            if (!string.Equals(target, parentPath, StringComparison.OrdinalIgnoreCase)
                || !Regex.IsMatch(oldHash, "^[a-f0-9]{64}$") || Hash(OwnPath) != oldHash || Hash(target) != oldHash
                || release.VersionCode <= CurrentVersionCode || new Version(release.Version).CompareTo(new Version(CurrentVersion)) <= 0
                || !Regex.IsMatch(release.Sha256, "^[a-f0-9]{64}$") || release.Bytes < 1024 || release.Bytes > MaxExeBytes) { return 10; }
            ValidateStage(target, stage); VerifyExecutable(stage, release);
            Send(pipe, "READY");
            if (Receive(pipe) != "COMMIT") { return 10; }
            // Exceptions from here on are shown to the user in a message box, because the parent
            // has been told the update will go ahead.
            committed = true;
          }
          // A running executable cannot be replaced. After 30 seconds the helper gives up without
          // touching any file.
          if (!parent.WaitForExit(30000)) {
            throw new IOException("旧版本仍在运行，未执行替换。请退出访安通后重试。");
          }
          ReplaceAndRestart(target, stage, oldHash, release, delegate(string path) {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
          });
        }
      }
      return 0;
    } catch (Exception error) {
      if (committed) {
        System.Windows.Forms.MessageBox.Show("升级未完成，原版本或备份已保留。请重新打开原程序，或从官网下载最新版。\n\n" + error.Message,
          "访安通更新", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
      }
      return 11;
    }
  }
  /// <summary>
  /// Frames each message as a 4-byte length, in BitConverter's machine byte order, followed by the
  /// UTF-8 body. Bodies over 4096 bytes are refused.
  /// </summary>
  private static void Send(Stream pipe, string text) {
    byte[] body = Utf8.GetBytes(text);
    if (body.Length > 4096) { throw new InvalidDataException("升级通信内容过大。"); }
    byte[] size = BitConverter.GetBytes(body.Length);
    pipe.Write(size, 0, size.Length); pipe.Write(body, 0, body.Length); pipe.Flush();
  }
  private static string Receive(Stream pipe) {
    byte[] header = ReadExactly(pipe, 4);
    int size = BitConverter.ToInt32(header, 0);
    // A negative or oversized length is treated as a corrupt frame before any buffer is allocated
    // for it.
    if (size < 0 || size > 4096) { throw new InvalidDataException("升级通信格式不正确。"); }
    return Utf8.GetString(ReadExactly(pipe, size));
  }
  /// <summary>
  /// Loops because one Read may return fewer bytes than asked; a zero-byte read means the other end
  /// closed.
  /// </summary>
  private static byte[] ReadExactly(Stream input, int count) {
    byte[] data = new byte[count]; int offset = 0;
    while (offset < count) {
      int read = input.Read(data, offset, count - offset);
      if (read == 0) { throw new EndOfStreamException(); }
      offset += read;
    }
    return data;
  }
}

/// <summary>
/// Parses a restricted JSON subset: objects, strings, true, false, null, and integers returned as
/// long. Arrays, fractions and exponents are rejected.
/// </summary>
internal sealed class StrictJson {
  private readonly string text; private int position;
  private StrictJson(string value) { text = value; }
  internal static object Parse(string text) {
    StrictJson parser = new StrictJson(text);
    object value = parser.Value(0); parser.White();
    if (parser.position != text.Length) { throw new InvalidDataException("JSON 尾部数据不正确。"); }
    return value;
  }
  private void White() { while (position < text.Length && (text[position] == ' ' || text[position] == '\r' || text[position] == '\n' || text[position] == '\t')) { position++; } }
  private bool Take(char value) { White(); if (position < text.Length && text[position] == value) { position++; return true; } return false; }
  private void Need(char value) { if (!Take(value)) { throw new InvalidDataException("JSON 格式不正确。"); } }
  private object Value(int depth) {
    White();
    // Depth grows by one per enclosing object, and any value past depth 8 throws.
    if (depth > 8 || position >= text.Length) { throw new InvalidDataException("JSON 层级或长度不正确。"); }
    if (text[position] == '"') { return String(); }
    if (Take('{')) {
      Dictionary<string, object> data = new Dictionary<string, object>(StringComparer.Ordinal);
      if (Take('}')) { return data; }
      do {
        string name = String(); Need(':');
        // Duplicate keys throw instead of letting the later value win.
        if (data.ContainsKey(name)) { throw new InvalidDataException("JSON 字段重复。"); }
        data.Add(name, Value(depth + 1));
      } while (Take(','));
      Need('}'); return data;
    }
    // "nullx" consumes null and leaves x, which the caller's next check rejects.
    foreach (string literal in new[] { "true", "false", "null" }) {
      if (text.Substring(position).StartsWith(literal, StringComparison.Ordinal)) {
        position += literal.Length; return literal == "null" ? null : (object)(literal == "true");
      }
    }
    // Anything that is not a string, object or literal ends up here; "[" yields an empty number
    // and fails the pattern.
    int start = position; if (text[position] == '-') { position++; }
    while (position < text.Length && text[position] >= '0' && text[position] <= '9') { position++; }
    string number = text.Substring(start, position - start);
    long value;
    // The pattern forbids leading zeros such as "01" and a lone "-". TryParse rejects values
    // outside the long range.
    if (!Regex.IsMatch(number, @"^-?(0|[1-9][0-9]*)$") || !long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value)) {
      throw new InvalidDataException("JSON 数字格式不正确。");
    }
    return value;
  }
  private string String() {
    Need('"');
    StringBuilder value = new StringBuilder();
    while (position < text.Length) {
      char c = text[position++];
      if (c == '"') { return value.ToString(); }
      if (c < ' ') { throw new InvalidDataException("JSON 字符不正确。"); }
      if (c == '\\') {
        if (position >= text.Length) { throw new InvalidDataException("JSON 转义不完整。"); }
        c = text[position++];
        switch (c) {
          case '"': case '\\': case '/': break;
          case 'b': c = '\b'; break;
          case 'f': c = '\f'; break;
          case 'n': c = '\n'; break;
          case 'r': c = '\r'; break;
          case 't': c = '\t'; break;
          case 'u':
            ushort code;
            // Exactly four hex digits must follow, and each escape becomes one UTF-16 unit, so a
            // surrogate pair written as two escapes rebuilds the character.
            if (position + 4 > text.Length || !ushort.TryParse(text.Substring(position, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) {
              throw new InvalidDataException("JSON Unicode 不正确。");
            }
            c = (char)code; position += 4; break;
          default: throw new InvalidDataException("JSON 转义不正确。");
        }
      }
      value.Append(c);
    }
    throw new InvalidDataException("JSON 字符串未结束。");
  }
}
