using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// One warning or error of a build, as MSBuild printed it.
    /// </summary>
    public class WarningEntry
    {
        public string Component { get; set; }
        public string Severity { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public string File { get; set; }
        public int? Line { get; set; }
        public string Project { get; set; }

        internal string Key => string.Join("|", Severity, Code, Message, File, Line, Project);
    }

    /// <summary>
    /// The distinct warnings and errors of one component's build.
    /// </summary>
    public class WarningStats
    {
        public const string Error = "error";
        public const string Warning = "warning";

        /// <summary>
        /// The canonical form of MSBuild and of the tools it runs, such as
        /// "File.cs(12,5): warning CS0168: text [Project.csproj]" or "MSBUILD : error MSB1009: text".
        /// </summary>
        private static readonly Regex s_lineRegex = new Regex(
            @"^\s*(?:(?<file>[^:(]*?|[A-Za-z]:[^:(]*?)(?:\((?<line>\d+)(?:,\d+)*\))?\s*:\s*)?(?<severity>error|warning)\s*(?<code>[^\s:]*)\s*:\s*(?<message>.*?)(?:\s+\[(?<project>[^\]]*)\])?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string m_component;
        private readonly HashSet<string> m_keys = new HashSet<string>();

        public WarningStats(string component)
        {
            m_component = component;
        }

        public List<WarningEntry> Warnings { get; } = new List<WarningEntry>();

        public int Count => Warnings.Count;

        /// <summary>
        /// A key for Warnings.OrderBy that puts errors before warnings.
        /// </summary>
        public static readonly Func<WarningEntry, int> BySeverity = w => w.Severity == Error ? 0 : 1;

        /// <summary>
        /// The warning or error that the line holds, null for any other line.
        /// </summary>
        internal static WarningEntry Parse(string component, string line)
        {
            var match = s_lineRegex.Match(line);
            if (!match.Success) return null;
            return new WarningEntry
            {
                Component = component,
                Severity = match.Groups["severity"].Value.ToLowerInvariant(),
                Code = match.Groups["code"].Value,
                Message = match.Groups["message"].Value,
                File = match.Groups["file"].Value.Trim(),
                Line = match.Groups["line"].Success ? int.Parse(match.Groups["line"].Value) : (int?)null,
                Project = match.Groups["project"].Value
            };
        }

        /// <summary>
        /// Keeps the warning or error of an output line unless an equal one is kept already, and
        /// gives it back; null for any other line.
        /// </summary>
        internal WarningEntry Add(string line)
        {
            var entry = Parse(m_component, line);
            if (entry != null && m_keys.Add(entry.Key))
                Warnings.Add(entry);
            return entry;
        }

        /// <summary>
        /// Writes one CSV row a warning: component, severity, code, message, file and line, with
        /// a header row first when asked.
        /// </summary>
        public void ExportEntries(TextWriter writer, bool includeHeaders)
        {
            if (includeHeaders)
                writer.WriteLine("Component,Severity,Code,Message,File,Line");
            foreach (var w in Warnings)
            {
                var fields = new[] { w.Component, w.Severity, w.Code, w.Message, w.File, w.Line?.ToString() };
                writer.WriteLine(string.Join(",", fields.Select(Quote)));
            }
        }

        private static string Quote(string field)
        {
            field = field ?? "";
            if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return field;
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
