/*
 * Runs the program with --register and --install-to while HOME points to a fresh folder. Under
 * Mono, the per-user registry then lands in files below that folder, and the tests read those
 * files back. Registry gives each run its own environment and registry root, and Classes turns a
 * key name into its folder under software/classes.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class RegisterTests
{
    // Mono keeps Registry.CurrentUser in files under $HOME/.mono/registry.
    static Dictionary<string, string> Registry(out string root) { var home = Program.NewFolder("home"); root = Path.Combine(home, ".mono", "registry"); return new Dictionary<string, string> { { "HOME", home } }; }
    /// <summary>
    /// The key name is lowercased because the test reads Mono's key folders under lowercase names.
    /// </summary>
    static string Classes(string root, string key) { return Path.Combine(root, "CurrentUser", "software", "classes", key.ToLowerInvariant()); }

    [Fact]
    public void RegisterWritesTheOpenWithEntriesForEachExtension()
    {
        var result = Program.Run(Program.Folder, "--register", Registry(out var root));
        Assert.Equal(0, result.code);
        Assert.Contains("CELLBLOCK.exe", File.ReadAllText(Path.Combine(Classes(root, "CELLBLOCK.Workbook"), "shell", "open", "command", "values.xml")));
        // Each of the four extensions must list the workbook ProgID under OpenWithProgIds.
        foreach (var extension in new[] { ".cellblock", ".xlsx", ".csv", ".tsv" })
            Assert.Contains("CELLBLOCK.Workbook", File.ReadAllText(Path.Combine(Classes(root, extension), "openwithprogids", "values.xml")));
    }

    [Fact]
    public void InstallCopiesThePackageAndRegistersTheInstalledCopy()
    {
        var target = Path.Combine(Program.NewFolder("install"), "CELLBLOCK");
        // The registered command must point at the installed copy in target, not at
        // Program.Folder.
        var result = Program.Run(Program.Folder, "--install-to \"" + target + "\"", Registry(out var root));
        Assert.True(File.Exists(Path.Combine(target, "CELLBLOCK.exe")));
        Assert.True(File.Exists(Path.Combine(target, "web", "CELLBLOCK.html")));
        Assert.Contains("\"product\":\"CELLBLOCK\"", File.ReadAllText(Path.Combine(target, "office-install.json")));
        Assert.Contains(Path.Combine(target, "CELLBLOCK.exe"), File.ReadAllText(Path.Combine(Classes(root, "CELLBLOCK.Workbook"), "shell", "open", "command", "values.xml")));
        // Mono cannot create the WScript.Shell object for the Start menu shortcut.
        Assert.Equal(1, result.code);
        // The shortcut failure is expected as exit code 1, after the copy and the registry entries
        // checked above have been done.
        Assert.Contains("NotImplementedException", result.errors);
    }

    [Fact]
    public void InstallRefusesAFolderWithOtherFilesOrAFile()
    {
        var busy = Program.NewFolder("install");
        File.WriteAllText(Path.Combine(busy, "notes.txt"), "mine");
        var result = Program.Run(Program.Folder, "--install-to \"" + busy + "\"");
        Assert.Contains("This folder already contains other files. Choose an empty folder or an existing CELLBLOCK installation. Nothing was replaced.", result.errors);
        // The folder must still hold only notes.txt, which shows that nothing was copied into it.
        Assert.Equal(new[] { Path.Combine(busy, "notes.txt") }, Directory.GetFileSystemEntries(busy));
        var file = Path.Combine(Program.NewFolder("install"), "file");
        // An empty file stands in for the destination to check the refusal of a file path.
        File.WriteAllText(file, "");
        Assert.Contains("The installation destination is a file. Choose a folder.", Program.Run(Program.Folder, "--install-to \"" + file + "\"").errors);
    }
}
