/*
 * Routes the process by its arguments: --apply-update with four more values goes to the update
 * helper, the self-test switches print a one-line JSON report and return an exit code,
 * --create-desktop-shortcut builds a desktop link, and no arguments opens the client window. Links
 * are built late-bound through the WScript.Shell COM object. Each link is saved under a random
 * staging name, then moved onto the first free 访安通 name unless an existing one already points
 * here, and Explorer is then notified. OpenWorkspace tries Edge, then Chrome, as an app window
 * before falling back to the default URL handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal static class Launcher
{
    /// <summary>
    /// SelfTest checks this value's scheme, host and path piece by piece, so changing it means
    /// changing those checks too.
    /// </summary>
    private const string LoginUrl = "https://workspace.example/login";

    /// <summary>
    /// Win32 values for SHChangeNotify: item-created and directory-updated events, a wide-character
    /// path item, and flush without waiting.
    /// </summary>
    private const int ShellItemCreated = 0x00000002;
    private const int ShellDirectoryUpdated = 0x00001000;
    private const uint ShellUnicodePath = 0x00000005;
    private const uint ShellFlushNoWait = 0x00003000;

    /// <summary>
    /// Unicode marshalling matches the wide-path flag, so item1 arrives as a UTF-16 path; item2 is
    /// always passed as zero.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern void SHChangeNotify(int eventId, uint flags,
        string item1, IntPtr item2);

    /// <summary>
    /// Exit codes are 0 for success, 2 for unexpected arguments, 3 for a failed URL self-test, 4
    /// for a failed shortcut and 5 for a failed shortcut self-test; the update helper and the
    /// window supply their own codes. STA is required for WinForms and the shell COM objects.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Needs exactly five arguments; any other count falls through to the argument-error
        // message.
        if (args.Length == 5 && args[0] == "--apply-update")
        {
            return ClientUpdater.RunHelper(args);
        }
        if (args.Length == 1 && args[0] == "--self-test")
        {
            return SelfTest();
        }
        if (args.Length == 1 && args[0] == "--shortcut-self-test")
        {
            return ShortcutSelfTest();
        }
        // Accepts the switch alone, which reports in a message box, or followed by --json, which
        // reports on stdout; --json in any other position is refused.
        if ((args.Length == 1 || (args.Length == 2 && args[1] == "--json"))
            && args[0] == "--create-desktop-shortcut")
        {
            return CreateDesktopShortcut(args.Length == 2);
        }
        if (args.Length != 0)
        {
            MessageBox.Show("请直接双击访安通桌面入口打开，不需要添加启动参数。",
                "访安通", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 2;
        }
        return ClientWindow.Run();
    }

    /// <summary>Opens the hosted sign-in screen; never runs a server or database.</summary>
    internal static void OpenWorkspace()
    {
        // Each browser is tried at all its install paths, so Chrome is used only when no Edge
        // executable starts.
        if (TryAppWindow(BrowserCandidates("Microsoft", "Edge", "Application", "msedge.exe")))
            return;
        if (TryAppWindow(BrowserCandidates("Google", "Chrome", "Application", "chrome.exe")))
            return;
        try
        {
            Process.Start(new ProcessStartInfo(LoginUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Only launch failures become a message showing the address to type; any other
            // exception reaches the caller.
            if (ex is Win32Exception || ex is InvalidOperationException)
            {
                MessageBox.Show(
                    "未能打开浏览器。请连接互联网后，在浏览器地址栏输入：\n\nhttps://workspace.example/login\n\n使用已有账号登录即可，无需在电脑上运行服务器或数据库。",
                    "访安通", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                throw;
            }
        }
    }

    private static string ExecutablePath()
    {
        return Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
    }

    /// <summary>
    /// Late-bound IDispatch access, so no interop assembly is needed; the flags choose a method
    /// call, a property get or a property set.
    /// </summary>
    private static object Invoke(object instance, string member,
        BindingFlags flags, params object[] arguments)
    {
        return instance.GetType().InvokeMember(member, flags, null, instance, arguments);
    }

    /// <summary>
    /// Null and non-COM values are ignored, so this can run unconditionally in finally blocks.
    /// </summary>
    private static void ReleaseCom(object instance)
    {
        if (instance != null && Marshal.IsComObject(instance))
        {
            Marshal.FinalReleaseComObject(instance);
        }
    }

    /// <summary>
    /// A link counts as ours only when its target equals this executable ignoring case, it has no
    /// arguments, and its icon is the executable's first icon. Any read error counts as no match,
    /// as for the self-test's plain-text sentinel.
    /// </summary>
    private static bool ShortcutMatches(object shell, string shortcutPath,
        string target)
    {
        object link = null;
        try
        {
            link = Invoke(shell, "CreateShortcut", BindingFlags.InvokeMethod,
                shortcutPath);
            var actualTarget = Convert.ToString(
                Invoke(link, "TargetPath", BindingFlags.GetProperty));
            var arguments = Convert.ToString(
                Invoke(link, "Arguments", BindingFlags.GetProperty));
            var icon = Convert.ToString(
                Invoke(link, "IconLocation", BindingFlags.GetProperty));
            return string.Equals(actualTarget, target,
                    StringComparison.OrdinalIgnoreCase)
                && arguments == ""
                && string.Equals(icon, target + ",0",
                    StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
        finally
        {
            ReleaseCom(link);
        }
    }

    /// <summary>
    /// Returns a created or reused link to this executable. The created event is sent only when a
    /// staged file was actually moved into place.
    /// </summary>
    internal static string CreateShortcutInDirectory(string directory)
    {
        bool created;
        var shortcutPath = SaveShortcutInDirectory(directory, out created);
        if (created)
        {
            SHChangeNotify(ShellItemCreated, ShellUnicodePath | ShellFlushNoWait,
                shortcutPath, IntPtr.Zero);
        }
        // Idempotent; also publishes icons when the shortcut already existed.
        SHChangeNotify(ShellDirectoryUpdated, ShellUnicodePath | ShellFlushNoWait,
            Path.GetDirectoryName(shortcutPath), IntPtr.Zero);
        return shortcutPath;
    }

    /// <summary>
    /// The directory must already exist, otherwise an IOException is thrown. created stays false
    /// when an existing matching link is reused.
    /// </summary>
    private static string SaveShortcutInDirectory(string directory, out bool created)
    {
        created = false;
        if (string.IsNullOrWhiteSpace(directory)
            || !Directory.Exists(directory))
        {
            throw new IOException("找不到可用的桌面文件夹。");
        }
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null)
        {
            throw new InvalidOperationException("系统的快捷方式组件不可用。");
        }
        var shell = Activator.CreateInstance(shellType);
        object shortcut = null;
        var executable = ExecutablePath();
        var stagingPath = Path.Combine(directory,
            ".fangantong-" + Guid.NewGuid().ToString("N") + ".lnk");
        try
        {
            shortcut = Invoke(shell, "CreateShortcut",
                BindingFlags.InvokeMethod, stagingPath);
            Invoke(shortcut, "TargetPath", BindingFlags.SetProperty, executable);
            Invoke(shortcut, "Arguments", BindingFlags.SetProperty, "");
            Invoke(shortcut, "WorkingDirectory", BindingFlags.SetProperty,
                Path.GetDirectoryName(executable));
            Invoke(shortcut, "IconLocation", BindingFlags.SetProperty,
                executable + ",0");
            Invoke(shortcut, "Description", BindingFlags.SetProperty,
                "访安通 · 打开云端管理后台");
            // The wrapper is released and nulled right after saving, so the finally block does not
            // release it a second time.
            Invoke(shortcut, "Save", BindingFlags.InvokeMethod);
            ReleaseCom(shortcut);
            shortcut = null;

            // Claim the first available 访安通*.lnk atomically. This never replaces
            // someone else's shortcut, even when a double-click happens twice.
            for (var index = 1; index <= 99; index++)
            {
                // Example: if 访安通.lnk is an unrelated file and 访安通 (2).lnk is free, index 2 is
                // claimed. A folder with a candidate name is skipped as well.
                var name = index == 1
                    ? "访安通.lnk"
                    : "访安通 (" + index + ").lnk";
                var candidate = Path.Combine(directory, name);
                // A matching link is returned unchanged, so repeated runs are idempotent; anything
                // else at that name is skipped and never overwritten.
                if (File.Exists(candidate) || Directory.Exists(candidate))
                {
                    if (File.Exists(candidate)
                        && ShortcutMatches(shell, candidate, executable))
                    {
                        return candidate;
                    }
                    continue;
                }
                try
                {
                    // File.Move fails rather than overwriting, so a file created after the
                    // existence check is not clobbered.
                    File.Move(stagingPath, candidate);
                    created = true;
                    return candidate;
                }
                catch (IOException) when (File.Exists(candidate)
                    || Directory.Exists(candidate))
                {
                    // Another process took the name after the check, so the next index is tried;
                    // any other IO error propagates.
                    continue;
                }
            }
            throw new IOException("已有过多同名快捷方式，请先整理桌面后再试。");
        }
        finally
        {
            ReleaseCom(shortcut);
            ReleaseCom(shell);
            // The staging file is left over only when nothing was moved (a reuse, all names taken,
            // or an error).
            if (File.Exists(stagingPath))
            {
                File.Delete(stagingPath);
            }
        }
    }

    /// <summary>
    /// Uses the current user's desktop folder. Any failure, including COM and IO errors, gets one
    /// generic report and exit code 4.
    /// </summary>
    internal static int CreateDesktopShortcut(bool json)
    {
        try
        {
            var shortcut = CreateShortcutInDirectory(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            if (json)
            {
                WriteReport("{\"ok\":true,\"shortcut\":\""
                    + JsonEscape(shortcut) + "\",\"target\":\""
                    + JsonEscape(ExecutablePath()) + "\"}");
            }
            else
            {
                MessageBox.Show(
                    "已创建访安通桌面快捷方式。\n\n今后双击桌面的访安通图标即可登录。\n请保留当前程序所在文件夹，不要移动或删除其中的启动器。",
                    "访安通", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return 0;
        }
        catch
        {
            if (json)
            {
                WriteReport("{\"ok\":false,\"message\":\"Could not create desktop shortcut.\"}");
            }
            else
            {
                MessageBox.Show(
                    "未能创建桌面快捷方式。请将压缩包完整解压到可写的固定文件夹后再试，或直接双击访安通启动器使用。",
                    "访安通", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return 4;
        }
    }

    /// <summary>
    /// Backslashes are replaced first so that the ones added later are not doubled; for example
    /// C:\a"b becomes C:\\a\"b.
    /// </summary>
    private static string JsonEscape(string value)
    {
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"")
            .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
    }

    /// <summary>
    /// Writes UTF-8 without a BOM. Disposing the writer also closes standard output, so each
    /// process writes only one report.
    /// </summary>
    private static void WriteReport(string report)
    {
        using (var output = new StreamWriter(
            Console.OpenStandardOutput(), new UTF8Encoding(false)))
        {
            output.WriteLine(report);
        }
    }

    /// <summary>
    /// Works in a fresh temp folder where a plain-text file already holds 访安通.lnk. The test passes
    /// when the link lands on another name, the sentinel is unchanged, the link matches this
    /// executable, and a second call returns the same path.
    /// </summary>
    private static int ShortcutSelfTest()
    {
        var directory = Path.Combine(Path.GetTempPath(),
            "fangantong-shortcut-test-" + Guid.NewGuid().ToString("N"));
        var sentinel = Path.Combine(directory, "访安通.lnk");
        string shortcut = null;
        object shell = null;
        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(sentinel, "unrelated-existing-shortcut");
            shortcut = CreateShortcutInDirectory(directory);

            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            shell = Activator.CreateInstance(shellType);
            var ok = shortcut != sentinel
                && File.ReadAllText(sentinel) == "unrelated-existing-shortcut"
                && ShortcutMatches(shell, shortcut, ExecutablePath())
                && CreateShortcutInDirectory(directory) == shortcut;
            WriteReport("{\"ok\":" + (ok ? "true" : "false")
                + ",\"temporaryFolderOnly\":true,\"preservesExistingFiles\":true,\"embeddedIconReference\":true}");
            return ok ? 0 : 5;
        }
        catch
        {
            WriteReport("{\"ok\":false,\"temporaryFolderOnly\":true}");
            return 5;
        }
        finally
        {
            ReleaseCom(shell);
            if (shortcut != null && File.Exists(shortcut))
            {
                File.Delete(shortcut);
            }
            if (File.Exists(sentinel))
            {
                File.Delete(sentinel);
            }
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, false);
            }
        }
    }

    /// <summary>
    /// Yields the same relative path under Program Files, Program Files (x86) and local app data,
    /// lazily. Empty roots are skipped, and when two roots resolve to the same folder the path is
    /// yielded once.
    /// </summary>
    private static IEnumerable<string> BrowserCandidates(params string[] parts)
    {
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            string candidate = root;
            foreach (var part in parts) candidate = Path.Combine(candidate, part);
            if (seen.Add(candidate)) yield return candidate;
        }
    }

    /// <summary>
    /// --app opens the URL in a chromeless window. A failed start moves on to the next candidate;
    /// true means a process started, not that the page loaded.
    /// </summary>
    private static bool TryAppWindow(IEnumerable<string> candidates)
    {
        foreach (var candidate in candidates)
        {
            if (!File.Exists(candidate)) continue;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = candidate,
                    Arguments = "--app=\"" + LoginUrl + "\"",
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(candidate)
                });
                return true;
            }
            catch (Win32Exception) { }
            catch (InvalidOperationException) { }
            catch (UnauthorizedAccessException) { }
        }
        return false;
    }

    private static bool IsInstalled(IEnumerable<string> candidates)
    {
        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate)) return true;
        }
        return false;
    }

    private static int SelfTest()
    {
        Uri uri;
        // Browser presence is reported but does not affect ok; only the URL checks decide between
        // exit codes 0 and 3.
        var validUrl = Uri.TryCreate(LoginUrl, UriKind.Absolute, out uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.Host == "workspace.example"
            && uri.AbsolutePath == "/login"
            && uri.IsDefaultPort
            && uri.UserInfo == ""
            && uri.Query == ""
            && uri.Fragment == "";
        var edge = IsInstalled(BrowserCandidates("Microsoft", "Edge", "Application", "msedge.exe")) ? "true" : "false";
        var chrome = IsInstalled(BrowserCandidates("Google", "Chrome", "Application", "chrome.exe")) ? "true" : "false";
        var report = "{\"ok\":" + (validUrl ? "true" : "false")
            + ",\"url\":\"" + LoginUrl + "\""
            + ",\"edgeInstalled\":" + edge
            + ",\"chromeInstalled\":" + chrome
            + ",\"networkRequired\":true,\"storesCredentials\":false}";
        WriteReport(report);
        return validUrl ? 0 : 3;
    }
}
