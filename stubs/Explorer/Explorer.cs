/*
 * Stand-in for Windows Explorer (explorer.exe) on systems without it: shows the folder that it is
 * given, in a window titled with its path that lists the folder's entries. The script explorer.exe
 * beside it is what the host's Process.Start("explorer.exe", folder) finds on PATH.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

static class Explorer
{
    [STAThread]
    static void Main(string[] args)
    {
        var folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        var list = new ListBox { Dock = DockStyle.Fill };
        list.Items.AddRange(Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n).Cast<object>().ToArray());
        Application.Run(new Form { Text = folder, Width = 600, Height = 400, Controls = { list } });
    }
}
