/*
 * Records a startup failure where a smoke run looks for it: host-fatal.txt in the smoke folder.
 * Outside smoke runs nothing is written: the caller logs the failure or shows it.
 */
using System.IO;

internal static class SmokeStatus
{
    internal static void Write(string text, string dataFolder, string smoke)
    {
        if (smoke == null) return;
        Directory.CreateDirectory(smoke);
        File.WriteAllText(Path.Combine(smoke, "host-fatal.txt"), text);
    }
}
