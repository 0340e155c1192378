/*
 * Drives the SIMATIC Manager COM automation server through late-bound dynamic calls. It reports
 * the server's state, lists open projects with their programs, and opens or finds a project from
 * an .s7p path. Each public method returns a dictionary or anonymous object describing results or
 * errors, and failures inside the project collections are turned into error entries. DoCheck,
 * DoListProjects and DoOpenProject get their instance from GetRunningOrCreateSimatic, which
 * attaches to a running object and otherwise creates one. DoEnsureProject first checks for a
 * running process and then creates an instance directly. The COM collections are walked from index
 * 1 to Count, and each method that gets an instance releases its reference without closing the
 * application.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Step7ComHelper.Handlers;

/// <summary>
/// Handler for project operations:
/// - Check automation status
/// - List projects
/// - Open project
/// - Ensure project is open
/// </summary>
public static class ProjectHandler
{
    /// <summary>
    /// Retrieves a running instance of a registered COM object.
    /// </summary>
    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(
        ref Guid rclsid,
        IntPtr pvReserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

    /// <summary>
    /// Creates a new Simatic Manager application object.
    /// </summary>
    private static object CreateSimatic(Guid simaticClsid)
    {
        // With throwOnError true, an unresolvable CLSID throws here instead of yielding null; the
        // exception reaches the caller of GetRunningOrCreateSimatic.
        var t = Type.GetTypeFromCLSID(simaticClsid, throwOnError: true)!;
        return Activator.CreateInstance(t)!;
    }

    /// <summary>
    /// Gets a running instance of Simatic Manager or creates a new one.
    /// IMPORTANT: We should NOT kill the running instance because that closes the SIMATIC Manager window.
    /// </summary>
    private static object GetRunningOrCreateSimatic(Guid simaticClsid, out bool attachedToRunning)
    {
        // Any exception from the lookup, not just a missing running object, sends control to the
        // catch; attachedToRunning tells the caller which path produced the object.
        try
        {
            // GetActiveObject takes the CLSID by ref, so a local copy is passed. With PreserveSig
            // false, a failing HRESULT surfaces as an exception rather than a return code.
            var clsid = simaticClsid;
            GetActiveObject(ref clsid, IntPtr.Zero, out var running);
            attachedToRunning = true;
            return running;
        }
        catch
        {
            // If no running instance, create a new one
            attachedToRunning = false;
            // If creation also fails, the exception propagates, so callers must be ready for it.
            return CreateSimatic(simaticClsid);
        }
    }

    /// <summary>
    /// Performs a check of automation instance state.
    /// </summary>
    public static object DoCheck(Guid simaticClsid)
    {
        // Results build up as named keys; arch records this process's bitness alongside the CLSID
        // being checked.
        var result = new Dictionary<string, object?>
        {
            ["arch"] = Environment.Is64BitProcess ? "x64" : "x86",
            ["clsid"] = simaticClsid.ToString(),
        };

        // 1. CLSID resolution check
        try
        {
            // Records whether the lookup returned a type; a throwing lookup is also recorded as
            // false instead of aborting the check.
            result["clsidRegistered"] = Type.GetTypeFromCLSID(simaticClsid, throwOnError: false) != null;
        }
        catch
        {
            result["clsidRegistered"] = false;
        }

        // 2. Create instance and enumerate projects (if any open)
        try
        {
            // canCreate is true whether the object was attached or newly created;
            // attachedToRunning tells the two apart.
            var instance = GetRunningOrCreateSimatic(simaticClsid, out var attached);
            result["canCreate"] = true;
            result["attachedToRunning"] = attached;

            // 3. Enumerate currently open projects (if any)
            try
            {
                // Members such as Projects, Count, Item, Name and LogPath are resolved at run time
                // through dynamic dispatch, so a missing member fails only when reached.
                dynamic simatic = instance!;
                dynamic projects = simatic.Projects;
                int pc = (int)projects.Count;
                result["projectCount"] = pc;

                var list = new List<object?>();
                // Items are indexed from 1 to Count; with Count 0 the loop is skipped and projects
                // is an empty list.
                for (int i = 1; i <= pc; i++)
                {
                    try
                    {
                        dynamic p = projects.Item(i);
                        list.Add(new
                        {
                            name = (string)p.Name,
                            logPath = (string)p.LogPath
                        });
                    }
                    catch (Exception ex)
                    {
                        // A failing item still adds an entry, so the list length stays equal to
                        // projectCount.
                        list.Add(new { error = ex.Message });
                    }
                }
                result["projects"] = list;
            }
            catch (Exception ex)
            {
                // If Projects or Count fails, canCreate stays true and the error is kept under its
                // own key; projectCount and projects may then be absent.
                result["projectsError"] = ex.Message;
            }

            // Release instance — but do NOT kill SIMATIC Manager
            Marshal.ReleaseComObject(instance!);
        }
        catch (Exception ex)
        {
            // Reached when neither attaching nor creating succeeded, so no instance exists to
            // release.
            result["canCreate"] = false;
            result["createError"] = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Lists all currently open projects.
    /// </summary>
    public static object DoListProjects(Guid simaticClsid)
    {
        // Unlike DoCheck, a failure to attach or create is not caught and propagates out of this
        // method.
        var instance = GetRunningOrCreateSimatic(simaticClsid, out var attached);

        try
        {
            dynamic simatic = instance!;
            dynamic projects = simatic.Projects;
            int count = (int)projects.Count;
            var list = new List<object?>();

            for (int i = 1; i <= count; i++)
            {
                try
                {
                    dynamic p = projects.Item(i);
                    string name = (string)p.Name;
                    string logPath = (string)p.LogPath;

                    var programs = new List<object?>();
                    try
                    {
                        // A failure to reach the Programs collection becomes a single error entry
                        // in programs, and the project itself is still listed.
                        dynamic progs = p.Programs;
                        int pc = (int)progs.Count;
                        for (int j = 1; j <= pc; j++)
                        {
                            try
                            {
                                dynamic pr = progs.Item(j);
                                programs.Add(new
                                {
                                    name = (string)pr.Name,
                                    logPath = (string)pr.LogPath
                                });
                            }
                            catch (Exception ex2)
                            {
                                programs.Add(new { error = ex2.Message });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        programs.Add(new { error = "Cannot list programs: " + ex.Message });
                    }

                    list.Add(new
                    {
                        name,
                        logPath,
                        programs
                    });
                }
                catch (Exception ex)
                {
                    list.Add(new { error = ex.Message });
                }
            }

            // count is the collection's Count; entries in projects may be error objects rather
            // than project data.
            return new { count, projects = list };
        }
        finally
        {
            // Runs on every return or exception after the instance exists.
            Marshal.ReleaseComObject(instance!);
        }
    }

    /// <summary>
    /// Opens a SIMATIC Manager project (.s7p file).
    /// </summary>
    public static object DoOpenProject(Guid simaticClsid, string? s7pPath)
    {
        // Both checks run before any COM work, so a bad path never attaches to or starts the
        // server.
        if (string.IsNullOrEmpty(s7pPath))
            return new { error = "path is required (full path to .s7p file)" };

        if (!System.IO.File.Exists(s7pPath))
            return new { error = "File not found: " + s7pPath };

        var instance = GetRunningOrCreateSimatic(simaticClsid, out var attached);

        try
        {
            dynamic simatic = instance!;
            dynamic projects = simatic.Projects;

            try
            {
                // Projects.Open is tried first. Its exception is kept so a later failure message
                // can include it.
                var proj = projects.Open(s7pPath);
                string name = proj.Name;
                return new
                {
                    opened = true,
                    alreadyOpen = false,
                    name,
                    method = "Projects.Open",
                    attachedToRunning = attached
                };
            }
            catch (Exception openEx)
            {
                try
                {
                    // Fallback when Open throws; method in the result records which call
                    // succeeded.
                    var proj = projects.Add(s7pPath);
                    string name = proj.Name;
                    return new
                    {
                        opened = true,
                        alreadyOpen = false,
                        name,
                        method = "Projects.Add",
                        attachedToRunning = attached
                    };
                }
                catch (Exception addEx)
                {
                    // Project may already be open in SIMATIC Manager
                    string fileName = System.IO.Path.GetFileNameWithoutExtension(s7pPath);
                    // Both calls failed, so the open list is searched for a project whose Name
                    // equals the file name without extension, ignoring case. For example,
                    // C:\Proj\Line1.s7p gives Line1, which matches a listed LINE1. Items that
                    // throw are skipped.
                    int count = (int)projects.Count;
                    for (int i = 1; i <= count; i++)
                    {
                        try
                        {
                            var existing = projects.Item(i);
                            string existingName = existing.Name;
                            if (existingName.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                            {
                                return new
                                {
                                    opened = true,
                                    alreadyOpen = true,
                                    name = existingName,
                                    method = "Projects.Item",
                                    attachedToRunning = attached,
                                    note = "Project is present in SIMATIC Manager project list, but Open/Add failed. Open: " + openEx.Message + " | Add: " + addEx.Message
                                };
                            }
                        }
                        catch { }
                    }

                    // No call succeeded and no name matched; both messages are joined so neither
                    // cause is lost.
                    return new
                    {
                        opened = false,
                        error = "Cannot open project. Open: " + openEx.Message + " | Add: " + addEx.Message
                    };
                }
            }
        }
        finally
        {
            Marshal.ReleaseComObject(instance!);
        }
    }

    /// <summary>
    /// Ensures a project is open in SIMATIC Manager.
    /// First checks if the project is already open in SIMATIC Manager.
    /// If not, tries to open it from the .s7p file.
    /// </summary>
    public static object DoEnsureProject(Guid simaticClsid, string projectName, string? s7pPath)
    {
        // Check if SIMATIC Manager is running first
        bool managerRunning = false;
        try
        {
            // Checks for a process named s7tgtopx. If enumeration throws, managerRunning stays
            // false and the method reports that the manager is not running.
            var procs = System.Diagnostics.Process.GetProcessesByName("s7tgtopx");
            managerRunning = procs.Length > 0;
        }
        catch { }

        if (!managerRunning)
        {
            return new
            {
                success = false,
                managerRunning = false,
                error = "SIMATIC Manager is not running. Please start SIMATIC Manager first. COM automation requires a running SIMATIC Manager instance."
            };
        }

        // Creates the object through Activator instead of GetActiveObject, so no attached flag is
        // reported. An unresolvable CLSID throws out of the method before the try.
        var instance = Activator.CreateInstance(
                                    Type.GetTypeFromCLSID(simaticClsid, throwOnError: true)!
                                    );

        try
        {
            dynamic simatic = instance!;
            // 1. Check if project is already open in SIMATIC Manager
            dynamic projects = simatic.Projects;
            // The count read here is reported back as openProjectCount if the project is not
            // found.
            int count = (int)projects.Count;

            // Check if project with this name is already open
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    dynamic proj = projects.Item(i);
                    string projName = proj.Name;
                    // The given name is compared ignoring case. A match returns at once, so a
                    // valid open project wins even when s7pPath is missing or invalid.
                    if (projName.Equals(projectName, StringComparison.OrdinalIgnoreCase))
                    {
                        return new
                        {
                            success = true,
                            managerRunning = true,
                            projectOpen = true,
                            name = projName
                        };
                    }
                }
                catch { }
            }

            // 2. Project not found in list
            if (string.IsNullOrEmpty(s7pPath))
            {
                return new
                {
                    success = false,
                    managerRunning = true,
                    projectOpen = false,
                    openProjectCount = count,
                    error = $"Project '{projectName}' is not open in SIMATIC Manager and no .s7p path provided to open it."
                };
            }

            // The file is checked only after the name search fails, so a missing file matters only
            // when the project must be opened.
            if (!System.IO.File.Exists(s7pPath))
            {
                return new
                {
                    success = false,
                    managerRunning = true,
                    projectOpen = false,
                    error = $"Project '{projectName}' not open and .s7p file not found: {s7pPath}"
                };
            }

            // 3. Try to open from .s7p
            try
            {
                // Here Add is tried before Open, the reverse of DoOpenProject. There is no later
                // name search if both fail.
                var openedProj = projects.Add(s7pPath);
                string openedName = openedProj.Name;
                return new
                {
                    success = true,
                    managerRunning = true,
                    projectOpen = true,
                    wasOpened = true,
                    name = openedName
                };
            }
            catch (Exception ex)
            {
                // Fallback - try Open method
                try
                {
                    var openedProj = projects.Open(s7pPath);
                    string openedName = openedProj.Name;
                    return new
                    {
                        success = true,
                        managerRunning = true,
                        projectOpen = true,
                        wasOpened = true,
                        name = openedName
                    };
                }
                catch (Exception ex2)
                {
                    // Both messages are included, in the order the calls were made.
                    return new
                    {
                        success = false,
                        managerRunning = true,
                        projectOpen = false,
                        error = $"Failed to open project in SIMATIC Manager. Add: {ex.Message} | Open: {ex2.Message}"
                    };
                }
            }
        }
        finally
        {
            // Runs after any of the returns above or an exception inside the try, releasing only
            // this method's reference.
            Marshal.ReleaseComObject(instance!);
        }
    }
}
