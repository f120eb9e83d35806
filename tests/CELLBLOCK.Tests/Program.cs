using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>Runs the built program as a user would in a smoke run, under the test's display.</summary>
static class Program
{
    static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
    internal static readonly string Folder = Path.GetFullPath(Path.Combine(BaseDir, "..", "..", "..", "..", "..", "src", "bin", Path.GetFileName(Path.GetDirectoryName(BaseDir)), "net48"));

    internal static readonly string MarginFolder = Path.Combine(Path.GetDirectoryName(Folder), "MarginNext");

    internal static string NewFolder(string name) { var folder = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }

    internal static string Fixture(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fixtures", name); }

    /// <summary>A new smoke folder with copies of the named fixtures in its Fixtures folder, where testOpen looks.</summary>
    internal static string SmokeFolder(string name, params string[] fixtures)
    {
        var smoke = NewFolder(name);
        Directory.CreateDirectory(Path.Combine(smoke, "Fixtures"));
        foreach (var fixture in fixtures) File.Copy(Fixture(fixture), Path.Combine(smoke, "Fixtures", fixture));
        return smoke;
    }

    /// <summary>Runs the program with the arguments and returns its exit code and standard error.</summary>
    internal static (int code, string errors) Run(string folder, string arguments, IDictionary<string, string> environment = null, int seconds = 60)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, AppName(folder)) + "\" " + arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = NewFolder("work") };
        start.EnvironmentVariables["MONO_COM"] = "MS"; // as the README's start commands, for live data's COM marshaling
        if (environment != null) foreach (var pair in environment) start.EnvironmentVariables[pair.Key] = pair.Value;
        using (var process = Process.Start(start))
        {
            var errors = new System.Text.StringBuilder();
            process.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            if (!process.WaitForExit(seconds * 1000)) { process.Kill(); throw new TimeoutException("The program did not end: " + arguments); }
            process.WaitForExit();
            lock (errors) return (process.ExitCode, errors.ToString());
        }
    }

    static string AppName(string folder) { return File.Exists(Path.Combine(folder, "Margin Next.exe")) ? "Margin Next.exe" : "CELLBLOCK.exe"; }

    /// <summary>Runs the script in the page of a smoke run in smoke, with the files named on the command line, and returns native-result.json.</summary>
    internal static Dictionary<string, object> Smoke(string smoke, string script, string folder = null, IDictionary<string, string> environment = null, params string[] files)
    {
        var file = Path.Combine(NewFolder("script"), "test.js");
        File.WriteAllText(file, script + "\nawait officeNativeTest.quit();");
        File.Delete(Path.Combine(smoke, "native-result.json"));
        Run(folder ?? Folder, "--smoke \"" + smoke + "\" --script \"" + file + "\"" + string.Concat(Array.ConvertAll(files, name => " \"" + name + "\"")), environment);
        var result = Path.Combine(smoke, "native-result.json");
        if (!File.Exists(result)) throw new Exception("No result. " + Read(smoke, "host-fatal.txt") + Read(smoke, "test-fatal.txt") + Read(smoke, "host.log"));
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(result));
    }

    static string Read(string folder, string name) { var path = Path.Combine(folder, name); return File.Exists(path) ? name + ": " + File.ReadAllText(path) + "\n" : ""; }
}
