/*
 * Saves feedback as one JSON file per report in a FeedbackReports folder and reads them back
 * newest first. Save validates the kind and text, stamps a new GUID and UTC time, writes a
 * temporary file and renames it. Read accepts only GUID-named, non-link files belonging to this
 * product and fails on any corrupt one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace Productivity
{
    // Local issue and recommendation reports; nothing is sent anywhere.
    internal sealed class SuiteFeedback
    {
        private readonly string folder, app;
        /// <summary>
        /// No length limit, so large reports serialize and deserialize without a size error.
        /// </summary>
        internal readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        internal SuiteFeedback(string root, string product) { folder = Path.Combine(root, "FeedbackReports"); app = product; }

        internal Report Save(string kind, string name, string message)
        {
            // Only "issue" and "recommendation" are accepted, and blank text is rejected; name may
            // be null and becomes "".
            if (kind != "issue" && kind != "recommendation" || string.IsNullOrWhiteSpace(message))
                throw new InvalidDataException("Write your feedback first.");
            Directory.CreateDirectory(folder);
            var report = new Report { id = Guid.NewGuid().ToString("D"), app = app, kind = kind, name = (name ?? "").Trim(),
                message = message.Trim(), at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) };
            string path = Path.Combine(folder, report.id);
            // CreateNew fails rather than overwrites, and since Read only lists *.json, a
            // half-written .tmp file is never read.
            using (var writer = new StreamWriter(new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None)))
                writer.Write(Json.Serialize(report));
            File.Move(path + ".tmp", path + ".json");
            return report;
        }

        internal List<Report> Read()
        {
            var reports = new List<Report>();
            Directory.CreateDirectory(folder);
            foreach (string path in Directory.EnumerateFiles(folder, "*.json"))
            {
                Guid id;
                // Files not named by a hyphenated GUID, and reparse points such as links, are
                // skipped silently.
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out id) ||
                    (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) continue;
                var report = Json.Deserialize<Report>(File.ReadAllText(path));
                // The stored id must match the file name and the product, or the whole read fails.
                if (report == null || report.app != app || report.message == null || id.ToString("D") != report.id)
                    throw new InvalidDataException("A saved report is unreadable.");
                reports.Add(report);
            }
            // Timestamps are fixed-width UTC text, so reversed ordinal comparison puts
            // "2024-05-02..." before "2024-05-01...".
            reports.Sort((x, y) => string.CompareOrdinal(y.at, x.at));
            return reports;
        }

        internal sealed class Report
        {
            public string id, app, kind, name, message, at;
            public override string ToString()
            {
                return (kind == "recommendation" ? "Recommendation" : "Issue") +
                    (string.IsNullOrEmpty(name) ? "" : " · " + name) + " · " + at;
            }
        }
    }
}
