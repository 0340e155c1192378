/*
 * Reports whether STEP7 V5 is installed and which of its COM entry points can be reached, as
 * loosely typed objects ready for serialization. Detect first calls FindStep7InstallPath. Only
 * when that finds a path does it go on to check S7BIN files, known ProgIDs, a running s7tgtopx
 * process and the process bitness, and it merges the COM and process checks into one available
 * flag. ScanSiemensComObjects is a separate, heavier sweep of every CLSID under HKEY_CLASSES_ROOT
 * that keeps the entries ContainsSiemensKeyword matches. Failures in the ProgID, process and
 * per-CLSID checks are caught and recorded or skipped rather than thrown.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Step7Bridge.Handlers.ComApi;

/// <summary>
/// Detects SIMATIC STEP7 V5.x installation and available COM API capabilities.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Step7ApiDetector
{
    /// <summary>
    /// ProgIDs probed by Detect; a true result for any one of them is enough to mark the COM API as
    /// available.
    /// </summary>
    private static readonly string[] KnownProgIds = new[]
    {
        "Simatic.Simatic.1",
        "S7WSPSMX.S7WSPSmxApp",       // S7-Socket-PST (Workspace Manager)
        "S7HDLMGT.S7HDLMGTCtrl.1",    // S7HDL Management
        "S7CLXAWL.S7CLXAWLCtrl.1",    // AWL Compiler CLX
    };

    /// <summary>
    /// Returns a Dictionary&lt;string, object&gt; typed as object, so callers see its keys only
    /// after serialization. The key set depends on the outcome: when no install path is found, only
    /// installed, installPath, available and message are present.
    /// </summary>
    public static object Detect()
    {
        var result = new Dictionary<string, object>();

        // 1. Find STEP7 installation
        var installPath = FindStep7InstallPath();
        result["installed"] = installPath != null;
        result["installPath"] = installPath ?? "";

        // Without an install path every later check is skipped, so COM ProgIDs registered without
        // a findable install are not reported here; ScanSiemensComObjects does not depend on the
        // install path.
        if (installPath == null)
        {
            result["available"] = false;
            result["message"] = "SIMATIC STEP7 V5.x is not installed on this machine. " +
                "Source generation will use the built-in decompiler (DotNetSiemensPLCToolBoxLibrary).";
            return result;
        }

        // A path found in the registry need not contain S7BIN, so s7binExists can be false here,
        // and dlls then stays an empty dictionary.
        var s7binPath = Path.Combine(installPath, "S7BIN");
        result["s7binPath"] = s7binPath;
        result["s7binExists"] = Directory.Exists(s7binPath);

        // 2. Check key DLLs
        var keyDlls = new Dictionary<string, bool>();
        if (Directory.Exists(s7binPath))
        {
            var dllsToCheck = new[]
            {
                "s7wspsmx.dll",    // Workspace Manager
                "s7hdlmgt.dll",    // HDL Management
                "s7nbasesx.dll",   // Network Base Services
                "s7clxawl.dll",    // AWL Compiler CLX
                "s7pblksx.dll",    // PB Block Services
                "s7etpblk.dll",    // PB Block External Type
                "s7wnvigx.dll",    // Navigator
                "s7tgtopx.exe",    // SIMATIC Manager (EXE)
            };

            foreach (var dll in dllsToCheck)
            {
                // Only presence is recorded and nothing is loaded, so a 64-bit bridge can check
                // these 32-bit binaries.
                keyDlls[dll] = File.Exists(Path.Combine(s7binPath, dll));
            }
        }
        result["dlls"] = keyDlls;

        // 3. Check registered COM ProgIDs
        var comStatus = new Dictionary<string, object>();
        foreach (var progId in KnownProgIds)
        {
            try
            {
                // With throwOnError false an unregistered ProgID yields null, recorded as false;
                // the catch stores a string instead of a bool, which the final assessment does not
                // count as found.
                var type = Type.GetTypeFromProgID(progId, throwOnError: false);
                comStatus[progId] = type != null;
            }
            catch (Exception ex)
            {
                comStatus[progId] = "Error: " + ex.Message;
            }
        }
        result["comProgIds"] = comStatus;

        // 4. Check if SIMATIC Manager is running
        bool isRunning = false;
        try
        {
            // Matches by process name without extension; any failure to enumerate processes leaves
            // isRunning false.
            var procs = Process.GetProcessesByName("s7tgtopx");
            isRunning = procs.Length > 0;
        }
        catch { }
        result["simaticManagerRunning"] = isRunning;

        // 5. Architecture info
        result["processArch"] = Environment.Is64BitProcess ? "x64" : "x86";
        result["note"] = Environment.Is64BitProcess
            ? "Step7 V5 COM objects are 32-bit. In-process (DLL-based) COM servers require the bridge to run as x86. Out-of-process (EXE) servers work from x64."
            : "Running as x86 — compatible with Step7 V5 32-bit COM servers.";

        // Overall assessment
        var hasComApi = comStatus.Values.Any(v => v is bool b && b);
        // Only a ProgID whose value is the bool true counts, so error strings are ignored; a
        // running SIMATIC Manager alone also makes the API available even when no ProgID resolved.
        result["available"] = hasComApi || isRunning;
        // The COM result takes priority over the running process, so with both true only the COM
        // message is returned.
        result["message"] = hasComApi
            ? "Step7 COM API detected. Source generation via Step7 API is available."
            : isRunning
                ? "SIMATIC Manager is running — OLE Automation may be available."
                : "Step7 is installed but no known COM ProgIDs were found. Run 'scanStep7Com' to discover registered Siemens COM objects.";

        return result;
    }

    /// <summary>
    /// Scans HKEY_CLASSES_ROOT\CLSID for COM objects that mention "Siemens", "S7", or "SIMATIC".
    /// </summary>
    public static object ScanSiemensComObjects()
    {
        // Collected matches, also returned from the error path so a scan that fails partway still
        // reports what it found.
        var found = new List<object>();

        try
        {
            using var clsidKey = Registry.ClassesRoot.OpenSubKey("CLSID");
            if (clsidKey == null)
                return new { error = "Cannot open HKCR\\CLSID", objects = found };

            // Walks every CLSID subkey on the machine, so its cost grows with the number of
            // registered classes.
            foreach (var clsid in clsidKey.GetSubKeyNames())
            {
                // Per-entry try: a key that cannot be opened or read is skipped without stopping
                // the scan.
                try
                {
                    using var clsidEntry = clsidKey.OpenSubKey(clsid);
                    if (clsidEntry == null) continue;

                    // Get the server path from InprocServer32 or LocalServer32
                    string? serverPath = null;
                    string serverType = "Unknown";

                    // InprocServer32 is checked first. LocalServer32 is consulted only when the
                    // in-process key is absent or has no default value, and in that case its type
                    // label replaces the in-process one.
                    using (var inproc = clsidEntry.OpenSubKey("InprocServer32"))
                    {
                        if (inproc != null)
                        {
                            serverPath = inproc.GetValue("")?.ToString();
                            serverType = "InProc32 (DLL)";
                        }
                    }

                    if (serverPath == null)
                    {
                        using var local = clsidEntry.OpenSubKey("LocalServer32");
                        if (local != null)
                        {
                            serverPath = local.GetValue("")?.ToString();
                            serverType = "LocalServer32 (EXE)";
                        }
                    }

                    // Check if the server name or path contains "Siemens", "S7", "SIMATIC"
                    bool isSiemens = false;
                    // The CLSID key's default value serves as the description and is always
                    // tested; the server path is tested as well when one was found. Example: a
                    // class whose server path ends in \S7BIN\s7wspsmx.dll matches on S7 even if
                    // its description is empty.
                    var description = clsidEntry.GetValue("")?.ToString() ?? "";
                    if (serverPath != null)
                    {
                        isSiemens = ContainsSiemensKeyword(serverPath) || ContainsSiemensKeyword(description);
                    }
                    else
                    {
                        isSiemens = ContainsSiemensKeyword(description);
                    }

                    if (!isSiemens) continue;

                    // Get ProgID
                    string? progId = null;
                    // ProgID and TypeLib are read only for matching entries; missing keys become
                    // empty strings in the output object.
                    using (var pidKey = clsidEntry.OpenSubKey("ProgID"))
                    {
                        progId = pidKey?.GetValue("")?.ToString();
                    }

                    // Check TypeLib
                    string? typelib = null;
                    using (var typelibKey = clsidEntry.OpenSubKey("TypeLib"))
                    {
                        typelib = typelibKey?.GetValue("")?.ToString();
                    }

                    found.Add(new
                    {
                        Clsid = clsid,
                        ProgId = progId ?? "",
                        Description = description,
                        ServerPath = serverPath ?? "",
                        ServerType = serverType,
                        TypeLib = typelib ?? ""
                    });
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, objects = found };
        }

        return new
        {
            count = found.Count,
            objects = found,
            note = "Look for COM objects related to source generation (AWL, STL, SCL). " +
                   "LocalServer32 (EXE) servers work from both x86 and x64 processes. " +
                   "InProc32 (DLL) servers require x86 process."
        };
    }

    /// <summary>
    /// Finds the STEP7 V5 installation path from the registry.
    /// </summary>
    public static string? FindStep7InstallPath()
    {
        // Registry key and value name pairs, tried in order
        var regLookups = new[]
        {
            new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\SIEMENS\STEP7", "Path" },
            new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\SIEMENS\STEP7", "Path" },
            new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\SIEMENS\STEP 7", "Path" },
            new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\SIEMENS\STEP 7", "Path" },
            new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\SIEMENS\STEP7", "InstallPath" },
            new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\SIEMENS\STEP7", "InstallPath" },
            new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\SIEMENS\STEP7", "SetupPath" },
            new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\SIEMENS\STEP7", "SetupPath" },
        };

        // Lookups run in order, and the first non-empty value that names an existing directory
        // wins; a missing key or a non-string value gives null and moves on. Registry hits are not
        // checked for S7BIN.
        foreach (var lookup in regLookups)
        {
            var path = Registry.GetValue(lookup[0], lookup[1], null) as string;
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                return path;
            }
        }

        // Fallback: common install directories
        var commonPaths = new[]
        {
            @"C:\Siemens\Step7",
            @"C:\Program Files (x86)\Siemens\Step7",
            @"C:\Program Files\Siemens\Step7",
            @"D:\Siemens\Step7",
            @"C:\Siemens\STEP 7",
            @"C:\Program Files (x86)\Siemens\STEP 7",
        };

        // The hard-coded fallbacks are stricter than the registry: a directory counts only if it
        // also contains S7BIN.
        foreach (var p in commonPaths)
        {
            if (Directory.Exists(p) && Directory.Exists(Path.Combine(p, "S7BIN")))
                return p;
        }

        // Null means neither source matched; Detect reports that as not installed.
        return null;
    }

    /// <summary>
    /// Case-insensitive substring test. S7 matches anywhere, so any text containing s7 in any case,
    /// such as a path through S7BIN, counts.
    /// </summary>
    internal static bool ContainsSiemensKeyword(string text)
    {
        return text.Contains("S7", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("Siemens", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("SIMATIC", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("Step7", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("STEP 7", StringComparison.OrdinalIgnoreCase);
    }
}
