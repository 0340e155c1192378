using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Step7ComHelper.Helpers;

/// <summary>
/// Parses source files to extract block names and reads compile log files
/// written during an import/compile to collect error lines.
/// </summary>
public static class CompileLogParser
{
    /// <summary>Scans a .scl/.awl/.asp source file for FUNCTION_BLOCK/FUNCTION/DATA_BLOCK/TYPE declarations to get deterministic block names.</summary>
    public static List<string> ParseBlockNamesFromSource(string sourcePath)
    {
        var names = new List<string>();
        try
        {
            var lines = File.ReadAllLines(sourcePath);
            foreach (var rawLine in lines)
            {
                var trimmed = rawLine.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("//") || trimmed.StartsWith("(*"))
                    continue;
                var up = trimmed.ToUpperInvariant();
                // FUNCTION_BLOCK FB100 / FUNCTION FC200 / DATA_BLOCK DB300 / TYPE UDT400
                var m = Regex.Match(up, @"^(?:FUNCTION_BLOCK|FUNCTION|DATA_BLOCK|ORGANIZATION_BLOCK|TYPE)\s+((?:FB|FC|DB|OB|UDT|SFB|SFC|SDB)\s*\d+)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    // Inner whitespace is dropped, so "FB 100" and "FB100" give the same name,
                    // always upper case because the line was upper-cased.
                    var name = Regex.Replace(m.Groups[1].Value.Trim(), @"\s+", "");
                    if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                        names.Add(name);
                }
                // Also catch quoted block numbers: DATA_BLOCK "DB300"
                var m2 = Regex.Match(up, @"^(?:FUNCTION_BLOCK|FUNCTION|DATA_BLOCK|ORGANIZATION_BLOCK|TYPE)\s+""?((?:FB|FC|DB|OB|UDT|SFB|SFC|SDB)\s*\d+)""?", RegexOptions.IgnoreCase);
                if (m2.Success)
                {
                    var name = Regex.Replace(m2.Groups[1].Value.Trim(), @"\s+", "");
                    if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                        names.Add(name);
                }
            }
        }
        catch { }
        // If we found nothing from headers, try filename-based extraction as a fallback
        if (names.Count == 0)
        {
            // Runs only when no header matched, including when the file could not be read. The
            // whole file name must be a block id: "FB 12.scl" gives "FB12", "Motor.scl" gives
            // nothing.
            try
            {
                var fileBase = Path.GetFileNameWithoutExtension(sourcePath);
                var fm = Regex.Match(fileBase, @"^((?:FB|FC|DB|OB|UDT|SFB|SFC|SDB)\s*\d+)$", RegexOptions.IgnoreCase);
                if (fm.Success)
                {
                    var name = Regex.Replace(fm.Groups[1].Value.Trim(), @"\s+", "").ToUpperInvariant();
                    names.Add(name);
                }
            }
            catch { }
        }
        return names;
    }

    /// <summary>Returns directories where SIMATIC Manager may write import/compile log files.
    /// Includes the project directory, the S7Tmp directory,
    /// and the Windows Temp directory.</summary>
    public static List<string> GetCompileLogDirs(string projectDir)
    {
        var dirs = new List<string>();
        if (!string.IsNullOrEmpty(projectDir) && Directory.Exists(projectDir))
            dirs.Add(projectDir);
        // s7tmp - the SIMATIC Manager temp directory
        const string s7tmp = @"C:\Program Files (x86)\Siemens\Step7\s7tmp";
        if (Directory.Exists(s7tmp))
            dirs.Add(s7tmp);
        try
        {
            var tempDir = Path.GetTempPath();
            if (Directory.Exists(tempDir))
                dirs.Add(tempDir);
        }
        catch { }
        return dirs;
    }

    /// <summary>
    /// Snapshots the current state of .log and .err files to detect changes after compilation.
    /// Returns a dictionary of file path -> last write time.
    /// </summary>
    public static Dictionary<string, DateTime> SnapshotLogFiles(List<string> dirs)
    {
        var snapshot = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in dirs)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                continue;
            try
            {
                // The user temp folder is scanned at top level only; other folders, the project
                // folder among them, are walked recursively. ReadCompileLog must use the same rule
                // so both scans see the same files.
                var searchOption = Path.TrimEndingDirectorySeparator(dir).Equals(Path.TrimEndingDirectorySeparator(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)
                    ? SearchOption.TopDirectoryOnly
                    : SearchOption.AllDirectories;
                foreach (var pattern in new[] { "*.log", "*.err" })
                {
                    foreach (var f in Directory.EnumerateFiles(dir, pattern, searchOption))
                    {
                        // A file whose time cannot be read is left out here and will later count
                        // as new.
                        try { snapshot[f] = File.GetLastWriteTimeUtc(f); }
                        catch { }
                    }
                }
            }
            catch { }
        }
        return snapshot;
    }

    /// <summary>
    /// Reads the .log and .err files created or modified since the given pre-import snapshot.
    /// Scans subdirectories except in the user temp folder. Returns concatenated content from all matching log files.
    /// </summary>
    public static string ReadCompileLog(List<string> dirs, Dictionary<string, DateTime> preSnapshot)
    {
        var allContent = new List<string>();
        foreach (var dir in dirs)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                continue;
            try
            {
                var searchOption = Path.TrimEndingDirectorySeparator(dir).Equals(Path.TrimEndingDirectorySeparator(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)
                    ? SearchOption.TopDirectoryOnly
                    : SearchOption.AllDirectories;
                foreach (var pattern in new[] { "*.log", "*.err" })
                {
                    foreach (var f in Directory.EnumerateFiles(dir, pattern, searchOption))
                    {
                        try
                        {
                            var lastWrite = File.GetLastWriteTimeUtc(f);
                            bool isNew = !preSnapshot.ContainsKey(f);
                            // Strictly later write times only; a file rewritten within the same
                            // timestamp is not reported.
                            bool isModified = preSnapshot.ContainsKey(f) && lastWrite > preSnapshot[f];
                            if (isNew || isModified)
                            {
                                var content = File.ReadAllText(f);
                                if (!string.IsNullOrWhiteSpace(content))
                                    allContent.Add($"[{f}]\n{content.Trim()}");
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
        return string.Join("\n---\n", allContent);
    }

    /// <summary>Parses compile log content for error lines and returns a list of error messages.</summary>
    public static List<string> ParseCompileLogErrors(string logContent)
    {
        var errors = new List<string>();
        if (string.IsNullOrEmpty(logContent))
            return errors;
        foreach (var line in logContent.Split('\n'))
        {
            // Trim also strips the '\r' left by splitting CRLF text on '\n'.
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed))
                continue;
            // Match SCL compiler error/warning lines: "E Ln 12,Col 3: ..."
            if (trimmed.StartsWith("E Ln ", StringComparison.Ordinal) ||
                trimmed.StartsWith("W Ln ", StringComparison.Ordinal))
            {
                errors.Add(trimmed);
                continue;
            }
            // Match "Compiler result: 2 Error(s)" but NOT "Compiler result: 0 Error(s)"
            if (trimmed.StartsWith("Compiler result:", StringComparison.OrdinalIgnoreCase))
            {
                // "Compiler result: 0 Error(s)" is dropped, while "Compiler result: 10 Error(s)"
                // is kept.
                if (!Regex.IsMatch(trimmed, @"Compiler result:\s*0\s+Error", RegexOptions.IgnoreCase))
                    errors.Add(trimmed);
                continue;
            }
            // Fallback: lines containing "error" that are NOT zero-count lines
            var lower = trimmed.ToLowerInvariant();
            if (lower.Contains("error") || lower.Contains("fehler") || lower.Contains("fault"))
            {
                // Skip zero-count summary lines ("0 Error(s) and 0 Warning(s)")
                if (!Regex.IsMatch(trimmed, @"^\s*0\s+(errors?|fehler)", RegexOptions.IgnoreCase))
                    errors.Add(trimmed);
            }
        }
        // Cap to avoid overwhelming the user
        if (errors.Count > 20)
        {
            // For 25 matches the result is the first 20 plus "... and 5 more errors", 21 entries
            // in all.
            var total = errors.Count;
            errors = errors.Take(20).ToList();
            errors.Add($"... and {total - 20} more errors");
        }
        return errors;
    }
}
