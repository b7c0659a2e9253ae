/*
 * Runs the built installer end to end under Mono and checks what it leaves on disk, in the
 * file-backed registry, on the desktop and in its log. Each test instance gets a fresh temp tree,
 * so tests share no files. Start builds the child environment and Run waits for the exit code.
 * Files and XDo turn folder contents and X window searches into values that can be compared or
 * polled.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Each test runs the built installer under Mono as a new user would, with its own HOME (registry,
// desktop) and TMPDIR (log). The README's test command gives them a display.
public sealed class SetupTests : IDisposable {
    /// <summary>
    /// Replace swaps every "tests/bin" in the base directory for "bin", so the tests load the
    /// installer from the main build output rather than their own.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), "bin");
    static readonly string Exe = Path.Combine(Bin, "RALVANEX-Setup.exe");
    /// <summary>
    /// From a Bin such as /r/bin/Debug/net48/, three levels up gives /r/obj/payload/release, the
    /// payload the installer is expected to copy.
    /// </summary>
    static readonly string Release = Path.GetFullPath(Path.Combine(Bin, "../../../obj/payload/release"));
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
    string Home { get { return Path.Combine(temp, "home"); } }
    string D { get { return Path.Combine(temp, "D"); } }
    string Other { get { return Path.Combine(temp, "Other"); } }
    /// <summary>
    /// The file is read on each access, so every assertion sees what the most recent run left.
    /// </summary>
    string Log { get { return File.ReadAllText(Path.Combine(temp, "tmp", "RALVANEX-Setup-76.log")); } }
    /// <summary>
    /// Mono keeps HKCU as files under HOME, so the uninstall key is checked as this values.xml.
    /// </summary>
    string Key { get { return Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/z1z1launcher/values.xml"); } }
    string Link { get { return Path.Combine(Home, "Desktop", "RALVANEX 登录器.lnk"); } }
    public SetupTests() { Directory.CreateDirectory(Home); Directory.CreateDirectory(Path.Combine(temp, "tmp")); }
    /// <summary>
    /// This removes the whole tree, including the fake HOME and any installed folders.
    /// </summary>
    public void Dispose() { Directory.Delete(temp, true); }

    Process Start(string file, string args, string winver = null) {
        // UseShellExecute must be false for the EnvironmentVariables below to reach the child.
        var psi = new ProcessStartInfo("mono", Q(file) + " " + args) { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = Home; psi.EnvironmentVariables["TMPDIR"] = Path.Combine(temp, "tmp"); psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        // WINDOWS_VERSION is set only when a test asks for it; the refusal test passes 10.0.17134.
        psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Bin, "winver.so"); if (winver != null) psi.EnvironmentVariables["WINDOWS_VERSION"] = winver;
        return Process.Start(psi);
    }
    /// <summary>
    /// The run must end within 60 seconds, or the assertion fails before any exit code is read.
    /// </summary>
    int Run(string args, string exe = null, string winver = null) { using (var p = Start(exe ?? Exe, args, winver)) { Assert.True(p.WaitForExit(60000)); return p.ExitCode; } }
    /// <summary>
    /// Trimmed stdout is empty when a search finds nothing, which is the condition the polling
    /// loops wait on.
    /// </summary>
    static string XDo(string args) { using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true })) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o.Trim(); } }
    static string Q(string s) { return "\"" + s + "\""; }
    /// <summary>
    /// Paths keep their leading separator and are sorted ordinally, so uppercase sorts first:
    /// "/Uninstall-RALVANEX.exe" comes before "/install-info.json".
    /// </summary>
    static string[] Files(string dir) { return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length)).OrderBy(f => f, StringComparer.Ordinal).ToArray(); }

    [Fact]
    public void SilentInstallPlacesEveryManifestFileAndRecordsIt() {
        Assert.Equal(0, Run("--silent --no-shortcuts --dir " + Q(D)));
        // Every payload file except the manifest must match byte for byte at the same relative
        // path under D.
        foreach (string f in Directory.GetFiles(Release, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith("package-manifest.json")))
            Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(D + f.Substring(Release.Length)));
        Assert.Contains("\"directory\":\"" + D + "\"", File.ReadAllText(Path.Combine(D, "install-info.json")));
        Assert.Contains("\"InstallLocation\"\ntype=\"string\">" + D + "<", File.ReadAllText(Key));
        Assert.Equal("OK " + D, Log);
        Assert.False(File.Exists(Link));
    }

    [Fact]
    public void ReinstallKeepsTheUsersProfileAndBacksUpReplacedFiles() {
        Assert.Equal(0, Run("--silent --no-shortcuts --dir " + Q(D)));
        File.WriteAllText(Path.Combine(D, "launcher.json"), "{\"account\":\"mine\"}");
        Assert.Equal(0, Run("--silent --no-shortcuts --dir " + Q(D)));
        Assert.Equal("{\"account\":\"mine\"}", File.ReadAllText(Path.Combine(D, "launcher.json")));
        // Single requires exactly one backup folder named 76-* after one reinstall.
        string backup = Directory.GetDirectories(Path.Combine(D, ".setup-backups"), "76-*").Single();
        Assert.Equal(File.ReadAllBytes(Path.Combine(D, "Cranberry.Launcher.exe")), File.ReadAllBytes(Path.Combine(backup, "Cranberry.Launcher.exe")));
        // The profile file is kept in place, so it has no backup copy.
        Assert.False(File.Exists(Path.Combine(backup, "launcher.json")));
    }

    [Fact]
    public void InstallRefusalsAndFailuresExitWithTheirMessageAndLeaveTheFolder() {
        // An unknown argument exits with 2, while the refusals below exit with 1.
        Assert.Equal(2, Run("--bogus"));
        Assert.Equal("未知安装参数", Log);
        Assert.Equal(1, Run("--silent --dir /"));
        Assert.Contains("不能安装到磁盘根目录", Log);
        Assert.Equal(1, Run("--silent --dir " + Q(D), winver: "10.0.17134"));
        Assert.Contains("需要 64 位 Windows 10 1809", Log);
        // None of the three refusals creates the install folder.
        Assert.False(Directory.Exists(D));
        // Mono names a native process by its file, so a copy of sleep stands for a running launcher.
        Directory.CreateDirectory(D); File.Copy("/bin/sleep", Path.Combine(D, "Cranberry.Launcher.exe"));
        using (var launcher = Process.Start(Path.Combine(D, "Cranberry.Launcher.exe"), "60")) {
            // The pause gives the copy time to show up as a running process before setup checks
            // for it.
            Thread.Sleep(300);
            try { Assert.Equal(1, Run("--silent --dir " + Q(D))); } finally { launcher.Kill(); }
        }
        Assert.Contains("此目录的登录器仍在运行", Log);
        // Setup touched nothing, so only the copied file remains.
        Assert.Equal(new[] { "/Cranberry.Launcher.exe" }, Files(D));
        // A folder in a file's place fails the swap half way: the files already moved are taken back.
        File.Delete(Path.Combine(D, "Cranberry.Launcher.exe")); Directory.CreateDirectory(Path.Combine(D, "Start-RALVANEX.bat"));
        Assert.Equal(1, Run("--silent --no-shortcuts --dir " + Q(D)));
        // After the failed swap no files are left, and the blocking folder still stands.
        Assert.Empty(Files(D)); Assert.True(Directory.Exists(Path.Combine(D, "Start-RALVANEX.bat")));
    }

    [Fact]
    public void UninstallerRemovesThisInstallOnlyAndKeepsItselfAndTheProfile() {
        Assert.Equal(0, Run("--silent --dir " + Q(Other)));
        Assert.Contains("TargetPath=" + Other + "/Cranberry.Launcher.exe\n", File.ReadAllText(Link));
        // The second install skips the shortcut and the registry, so both still belong to Other.
        Assert.Equal(0, Run("--silent --no-shortcuts --no-registry --dir " + Q(D)));
        // The key and the shortcut point at the other folder, so they stay.
        Assert.Equal(0, Run("--uninstall --silent --dir " + Q(D), Path.Combine(D, "Uninstall-RALVANEX.exe")));
        // The uninstaller, the install record and the profile survive; every other payload file is
        // removed.
        Assert.Equal(new[] { "/Uninstall-RALVANEX.exe", "/install-info.json", "/launcher.json" }, Files(D));
        Assert.True(File.Exists(Link)); Assert.Contains(Other, File.ReadAllText(Key));
        Assert.Equal(0, Run("--uninstall --silent --dir " + Q(Other), Path.Combine(Other, "Uninstall-RALVANEX.exe")));
        Assert.False(File.Exists(Link)); Assert.False(File.Exists(Key));
        Assert.False(File.Exists(Path.Combine(Other, "Cranberry.Launcher.exe")));
    }

    [Fact]
    public void UninstallRefusesAFolderWithoutItsOwnRecord() {
        Directory.CreateDirectory(D); File.WriteAllText(Path.Combine(D, "Start-RALVANEX.bat"), "user");
        Assert.Equal(1, Run("--uninstall --silent --dir " + Q(D)));
        Assert.Contains("此目录没有安装记录", Log);
        Assert.Equal(0, Run("--silent --no-shortcuts --no-registry --dir " + Q(Other)));
        File.Copy(Path.Combine(Other, "install-info.json"), Path.Combine(D, "install-info.json"));
        // A record copied from another install is rejected, and the user's file stays as it was.
        Assert.Equal(1, Run("--uninstall --silent --dir " + Q(D)));
        Assert.Contains("安装记录不匹配", Log);
        Assert.Equal("user", File.ReadAllText(Path.Combine(D, "Start-RALVANEX.bat")));
    }

    [Fact]
    public void WindowInstallsThenFinishesByStartingTheLauncher() {
        using (var setup = Start(Exe, "--dir " + Q(D))) {
            string window = "";
            // This polls every 200 ms for up to 20 seconds for a visible window whose title
            // matches the regex.
            for (int i = 0; i < 100 && window == ""; i++) { Thread.Sleep(200); window = XDo("search --onlyvisible --name \"RALVANEX.*76\""); }
            // 安 装 starts the install; while it works the button is disabled, and once it reads 完 成
            // the next click starts the launcher and closes the window.
            for (int i = 0; i < 120 && !setup.HasExited; i++) { XDo("mousemove --window " + window + " 499 339 click 1"); Thread.Sleep(500); }
            Assert.True(setup.HasExited); Assert.Equal(0, setup.ExitCode);
        }
        Assert.True(File.Exists(Path.Combine(D, "install-info.json")));
        // The launcher stand-in shows its arguments in its title.
        string launcher = "search --name \"Cranberry.Launcher --profile " + D + "/launcher.json\"", found = "";
        for (int i = 0; i < 100 && found == ""; i++) { Thread.Sleep(200); found = XDo(launcher); }
        Assert.NotEqual("", found);
        XDo(launcher + " windowkill");
    }

    [Fact]
    public void RenderWritesThePictureOfTheWindow() {
        string png = Path.Combine(temp, "window.png");
        Assert.Equal(0, Run("--render " + Q(png)));
        // The picture must be a PNG of roughly 620–640 by 390–430 pixels.
        using (var image = new Bitmap(png)) { Assert.Equal(ImageFormat.Png, image.RawFormat); Assert.InRange(image.Width, 620, 640); Assert.InRange(image.Height, 390, 430); }
    }
}
