/*
 * Installs, silently or through a window, a launcher whose files ship as an embedded zip, and
 * uninstalls it. Main parses flags into shared static switches, checks the OS, then runs
 * Uninstall, a silent Install, or a SetupWindow (which can also be rendered to an image). Install
 * checks the payload hash and the manifest, extracts and hashes each file into a staging folder,
 * then swaps them into place with backups, rolling back on failure. It writes install-info.json,
 * which Uninstall later needs to decide what to delete.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
internal static class Setup {
    /// <summary>
    /// Compared with Hash's output, so it must be 64 uppercase hex digits with no dashes.
    /// </summary>
    private const string PayloadHash = "__PAYLOAD_HASH__";
    private const string Product = "RALVANEX 登录器";
    public static readonly string DefaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALVANEX Launcher");
    private const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Z1Z1Launcher";
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Shared by Install and Uninstall and set only by Main's argument loop, so they hold for the
    /// whole run.
    /// </summary>
    private static bool quiet, shortcuts = true, registry = true;
    /// <summary>
    /// Each write replaces the whole log, so it only ever keeps the last outcome.
    /// </summary>
    private static string LogPath { get { return Path.Combine(Path.GetTempPath(), "RALVANEX-Setup-76.log"); } }
    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        string dir = DefaultDir; string render = null; bool uninstall = false;
        // A trailing "--dir" or "--render" with no value fails its length test and falls to the
        // unknown-argument branch, which exits with code 2.
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
            else if (args[i] == "--silent") quiet = true;
            else if (args[i] == "--no-shortcuts") shortcuts = false;
            else if (args[i] == "--no-registry") registry = false;
            else if (args[i] == "--uninstall") uninstall = true;
            else if (args[i] == "--render" && i + 1 < args.Length) render = args[++i];
            else { File.WriteAllText(LogPath, "未知安装参数", Utf8); return 2; }
        }
        try {
            Version v = Environment.OSVersion.Version;
            // Both the major version and the build are tested, so version 10 with a build below
            // 17763 is refused.
            if (!Environment.Is64BitOperatingSystem || v.Major < 10 || v.Build < 17763) throw new InvalidOperationException("需要 64 位 Windows 10 1809 或更新版本，或 Windows 11。");
            if (uninstall) {
                // The exit code is 0 whether the user confirms or declines.
                if (quiet || MessageBox.Show("卸载 RALVANEX 登录器？游戏文件和账号设置会保留。", Product,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Uninstall(dir);
                return 0;
            }
            // The progress callback discards its values, and the SetupWindow is never created.
            if (quiet) { Install(dir, (p, m) => {}); return 0; }
            using (var wnd = new SetupWindow(dir)) {
                // Render mode shows the window, pumps messages once so it paints, saves it to the
                // given path, and skips the message loop.
                if (render != null) {
                    wnd.Show(); Application.DoEvents();
                    using (Bitmap bmp = new Bitmap(wnd.Width, wnd.Height)) { wnd.DrawToBitmap(bmp, wnd.ClientRectangle); bmp.Save(render); }
                    return 0;
                }
                Application.Run(wnd);
            }
            return 0;
        } catch (Exception x) {
            File.WriteAllText(LogPath, x.ToString(), Utf8);
            if (!quiet) MessageBox.Show(x.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    /// <summary>
    /// Example: "D:\Games\" becomes "D:\Games", while "C:\" becomes "C:", whose length of 2 is
    /// refused as a drive root.
    /// </summary>
    private static string Root(string dir) {
        string r = Path.GetFullPath(dir.Trim()).TrimEnd('\\', '/');
        if (r.Length <= 3 || r.Equals(Path.GetPathRoot(r).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("请选择具体的安装文件夹，不能安装到磁盘根目录。");
        return r;
    }
    private static string Safe(string root, string name) {
        string baseDir = Path.GetFullPath(root).TrimEnd('\\') + Path.DirectorySeparatorChar;
        string p = Path.GetFullPath(Path.Combine(baseDir, name));
        // The trailing separator on baseDir (the backslash on Windows, '/' as GetFullPath returns
        // it under Mono) stops a sibling such as "C:\AppX" from passing as inside "C:\App".
        // Rooted names are refused even if they resolve inside.
        if (Path.IsPathRooted(name) || !p.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装文件路径无效。");
        return p;
    }
    /// <summary>
    /// Reads from the stream's current position to its end, which is why Install rewinds the
    /// payload before opening it as a zip.
    /// </summary>
    private static string Hash(Stream s) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-",""); }
    /// <summary>
    /// An allow-list of package paths, using forward slashes and case-sensitive matching; beyond
    /// the fixed names, only ".txt" files under "Notices/" without ".." pass.
    /// </summary>
    private static bool Managed(string name) { return name == "Cranberry.Launcher.exe" || name == "launcher.json" || name == "launcher-release.json" || name == "Start-RALVANEX.bat" || name == "Uninstall-RALVANEX.exe" || name == "使用说明.txt" || name == "Oswald-OFL.txt" || (name.StartsWith("Notices/", StringComparison.Ordinal) && name.EndsWith(".txt", StringComparison.Ordinal) && !name.Contains("..")); }
    private static void CheckRunning(string root) {
        // A Win32Exception while reading a process's module path is treated as a running launcher.
        foreach (var p in Process.GetProcessesByName("Cranberry.Launcher")) using (p) try {
            if (string.Equals(p.MainModule.FileName, Path.Combine(root, "Cranberry.Launcher.exe"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("此目录的登录器仍在运行，请退出后再安装。");
        } catch (System.ComponentModel.Win32Exception) { throw new InvalidOperationException("请先退出正在运行的登录器后再安装。"); }
    }
    /// <summary>
    /// The lowercase property names are the JSON keys for both the package manifest and
    /// install-info.json.
    /// </summary>
    public sealed class Entry { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } }
    /// <summary>
    /// Nothing under the install folder is replaced until every file has been extracted and hashed
    /// in staging.
    /// </summary>
    public static void Install(string directory, Action<int,string> progress) {
        string root = Root(directory); CheckRunning(root); progress(3, "正在校验安装包…");
        using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) {
            if (payload == null || Hash(payload) != PayloadHash) throw new InvalidDataException("安装包校验失败，请重新下载安装包。");
            // Rewinds the stream, because hashing it left the position at the end.
            payload.Position = 0;
            using (var zip = new ZipArchive(payload, ZipArchiveMode.Read)) {
                List<Entry> entries;
                using (var reader = new StreamReader(zip.GetEntry("package-manifest.json").Open(), Encoding.UTF8)) entries = new JavaScriptSerializer().Deserialize<List<Entry>>(reader.ReadToEnd());
                // The zip must hold exactly the listed files plus the manifest itself, so an
                // unlisted extra entry fails the count.
                if (entries == null || entries.Count < 4 || zip.Entries.Count != entries.Count + 1) throw new InvalidDataException("安装包清单不完整。");
                // Stage and backup both live inside the root, with random suffixes so runs don't
                // collide; backup folders are only created when a file is replaced.
                Directory.CreateDirectory(root); string stage = Safe(root, ".setup-76-" + Guid.NewGuid().ToString("N")), backup = Safe(root, @".setup-backups\76-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                Directory.CreateDirectory(stage); var changed = new List<Entry>();
                try {
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); int n = 0;
                    foreach (var e in entries) {
                        // The path set ignores case, so "A.txt" and "a.txt" count as a duplicate.
                        if (!Managed(e.path) || !seen.Add(e.path)) throw new InvalidDataException("安装包包含未知文件。");
                        // The length is checked against the zip entry before extraction; the
                        // content hash is checked on the written copy afterwards.
                        var entry = zip.GetEntry(e.path); if (entry == null || entry.Length != e.size) throw new InvalidDataException("安装文件长度不符：" + e.path);
                        string dest = Safe(stage, e.path); Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        using (Stream src = entry.Open()) using (FileStream fs = File.Create(dest)) src.CopyTo(fs);
                        using (FileStream fs = File.OpenRead(dest)) if (Hash(fs) != e.sha256) throw new InvalidDataException("文件校验失败：" + e.path);
                        // Extraction covers progress 5 to 70 with integer division; with 10
                        // entries, the first file reports 5+65/10=11 and the tenth reports 70.
                        progress(5 + (++n) * 65 / entries.Count, "正在准备 " + Path.GetFileName(e.path));
                    }
                    foreach (var e in entries) {
                        string live = Safe(root, e.path), staged = Safe(stage, e.path);
                        // 用户的账号偏好不能被分发的模板覆盖
                        if (e.path == "launcher.json" && File.Exists(live)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(live));
                        string oldPath = Safe(backup, e.path);
                        // File.Replace puts the staged file in place and moves the previous file
                        // into the backup tree in one call.
                        if (File.Exists(live)) { Directory.CreateDirectory(Path.GetDirectoryName(oldPath)); File.Replace(staged, live, oldPath); }
                        else File.Move(staged, live);
                        // Only files actually placed are recorded, so rollback never touches a
                        // skipped launcher.json.
                        changed.Add(e);
                    }
                    progress(83, "正在创建启动入口…");
                    if (shortcuts) {
                        MakeShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), root);
                        MakeShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), root);
                    }
                    // The key lives under HKCU, so no elevation is needed; UninstallString runs
                    // the installed uninstaller with this root.
                    if (registry) using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath)) {
                        key.SetValue("DisplayName", Product); key.SetValue("DisplayVersion", "0.4.53.76"); key.SetValue("Publisher", "RALVANEX");
                        key.SetValue("InstallLocation", root); key.SetValue("DisplayIcon", Path.Combine(root, "Cranberry.Launcher.exe"));
                        key.SetValue("UninstallString", "\"" + Path.Combine(root, "Uninstall-RALVANEX.exe") + "\" --uninstall --dir \"" + root + "\"");
                        key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    }
                    // The record lists every manifest entry, including a launcher.json that was
                    // kept, along with the backup folder used.
                    string info = new JavaScriptSerializer().Serialize(new { version = 76, directory = root, backup = backup, files = entries });
                    File.WriteAllText(Safe(root, "install-info.json"), info, Utf8);
                    File.WriteAllText(LogPath, "OK " + root, Utf8);
                    progress(100, "安装完成");
                } catch {
                    // Rollback runs in reverse order: a file with a backup is copied back, and a
                    // newly added file is deleted. Backups stay on disk.
                    changed.Reverse();
                    foreach (var e in changed) {
                        string live = Safe(root, e.path), old = Safe(backup, e.path);
                        if (File.Exists(old)) File.Copy(old, live, true);
                        else if (File.Exists(live)) File.Delete(live);
                    }
                    throw;
                } finally {
                    // Staged files left behind, such as a skipped launcher.json or those from a
                    // failed run, are deleted. Each folder is removed only when empty.
                    foreach (var e in entries) if (Managed(e.path)) { string p = Safe(stage, e.path); if (File.Exists(p)) File.Delete(p); }
                    string notices = Safe(stage, "Notices"); if (Directory.Exists(notices) && Directory.GetFileSystemEntries(notices).Length == 0) Directory.Delete(notices);
                    if (Directory.Exists(stage) && Directory.GetFileSystemEntries(stage).Length == 0) Directory.Delete(stage);
                }
            }
        }
    }
    /// <summary>
    /// Root is checked again here, and the launcher is started in that folder with the
    /// launcher.json profile.
    /// </summary>
    public static void Start(string directory) { string root = Root(directory); Process.Start(new ProcessStartInfo(Path.Combine(root, "Cranberry.Launcher.exe"), "--profile \"" + Path.Combine(root, "launcher.json") + "\"") { WorkingDirectory = root, UseShellExecute = true }); }
    private static void MakeShortcut(string folder, string root) {
        // WScript.Shell is reached by late-bound COM, and an existing shortcut with the same name
        // is overwritten.
        if (string.IsNullOrEmpty(folder)) return; Directory.CreateDirectory(folder); dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic link = shell.CreateShortcut(Path.Combine(folder, "RALVANEX 登录器.lnk"));
        link.TargetPath = Path.Combine(root, "Cranberry.Launcher.exe"); link.WorkingDirectory = root; link.Arguments = "--profile \"" + Path.Combine(root, "launcher.json") + "\""; link.IconLocation = link.TargetPath + ",0"; link.Description = Product; link.Save(); if (Marshal.IsComObject(link)) { Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
    }
    /// <summary>
    /// Only these two fields are read back; the version and backup in the record are ignored.
    /// </summary>
    private sealed class InstallInfo { public string directory { get; set; } public List<Entry> files { get; set; } }
    private static void Uninstall(string directory) {
        string root = Root(directory); CheckRunning(root); string infoPath = Safe(root, "install-info.json");
        if (!File.Exists(infoPath)) throw new InvalidOperationException("此目录没有安装记录，已停止卸载。");
        var info = new JavaScriptSerializer().Deserialize<InstallInfo>(File.ReadAllText(infoPath, Encoding.UTF8));
        // The recorded directory is normalized the same way and must match this root, so a copied
        // record can't direct deletions elsewhere.
        if (info == null || !string.Equals(Root(info.directory), root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装记录不匹配。");
        // Only allow-listed files from the record are deleted, and the uninstaller and
        // launcher.json are kept. Folders, backups and game files remain.
        foreach (var e in info.files) if (Managed(e.path) && e.path != "Uninstall-RALVANEX.exe" && e.path != "launcher.json") { string p = Safe(root, e.path); if (File.Exists(p)) File.Delete(p); }
        // The key is deleted only when its InstallLocation points at this root, so a registration
        // from another install survives.
        if (registry) using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegPath)) if (key != null && string.Equals(key.GetValue("InstallLocation") as string, root, StringComparison.OrdinalIgnoreCase)) { key.Close(); Registry.CurrentUser.DeleteSubKeyTree(RegPath, false); }
        // A shortcut is deleted only if its target is this root's launcher executable.
        if (shortcuts) foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) }) {
            string link = Path.Combine(folder, "RALVANEX 登录器.lnk"); if (!File.Exists(link)) continue;
            dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell"); dynamic shortcut = shell.CreateShortcut(link); string target = shortcut.TargetPath; if (Marshal.IsComObject(shortcut)) { Marshal.FinalReleaseComObject(shortcut); Marshal.FinalReleaseComObject(shell); }
            if (string.Equals(target, Path.Combine(root, "Cranberry.Launcher.exe"), StringComparison.OrdinalIgnoreCase)) File.Delete(link);
        }
        if (!quiet) MessageBox.Show("卸载完成。游戏、账号设置及安装备份已保留。", Product);
    }
}
