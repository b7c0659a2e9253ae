// Stand-in for the Windows shell's shortcut object (COM "WScript.Shell"), which Mono cannot activate:
// Interaction.CreateObject finds this class by its ProgId. Only the members Setup calls are here, and
// a shortcut is saved as plain "Name=value" lines instead of the binary .lnk format.
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
[ProgId("WScript.Shell")]
public sealed class WScriptShell {
    public WshShortcut CreateShortcut(string path) { return new WshShortcut(path); }
}
public sealed class WshShortcut {
    private readonly string path;
    public string TargetPath { get; set; } public string WorkingDirectory { get; set; } public string Arguments { get; set; } public string IconLocation { get; set; } public string Description { get; set; }
    // An existing shortcut is read back, as the shell does when it opens one.
    public WshShortcut(string path) { this.path = path; if (File.Exists(path)) TargetPath = File.ReadAllLines(path, Encoding.UTF8).Where(l => l.StartsWith("TargetPath=")).Select(l => l.Substring(11)).FirstOrDefault(); }
    public void Save() { File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "Arguments=" + Arguments, "IconLocation=" + IconLocation, "Description=" + Description }, new UTF8Encoding(false)); }
}
