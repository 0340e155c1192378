/*
 * Probes a COM object model through late binding and returns anonymous objects or dictionaries
 * describing what it finds, as diagnostic data. Both methods create the manager object from a
 * class ID and find a project by path through ComNavigation, then a program inside that project.
 * They read each property defensively, so one failing COM call is recorded or skipped instead of
 * ending the whole report. DoExplore walks the program's Next chain and tries a fixed list of
 * collection keys. DoExploreSources finds an item named Sources or Quellen and lists what is under
 * it.
 */
using Step7ComHelper.Helpers;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Step7ComHelper.Handlers;

public static class ExploreHandler
{
    /// <summary>
    /// Returns an anonymous object with an error field when the project or program lookup gives
    /// null. Otherwise it returns a dictionary in which a key ending in _err holds the message from
    /// a read that threw.
    /// </summary>
    public static object DoExplore(Guid simaticClsid, string projectPath, string programName)
    {
        // Passing true makes an unknown class ID throw instead of returning null. That exception
        // leaves this method, because it comes before the try and the method has no catch.
        var managerType = Type.GetTypeFromCLSID(simaticClsid, true)!;
        dynamic manager = Activator.CreateInstance(managerType)!;
        try
        {
            var project = ComNavigation.FindProject(manager, projectPath);
            if (project == null) return new { error = $"Project not found: {projectPath}" };

            var program = ComNavigation.FindProgram(project, programName);
            if (program == null) return new { error = $"Program not found: {programName}" };

            var result = new Dictionary<string, object?>();

            // Each read has its own try, so a failing getter adds a Name_err or LogPath_err entry
            // and the later fields are still collected.
            try { result["Name"] = (string)program.Name; } catch (Exception ex) { result["Name_err"] = ex.Message; }
            try { result["LogPath"] = (string)program.LogPath; } catch (Exception ex) { result["LogPath_err"] = ex.Message; }

            // The cast to object makes GetType a normal static call on the runtime wrapper type.
            // The reflected interface, property and method names are whatever that wrapper type
            // exposes.
            var t = ((object)program).GetType();
            result["ComType"] = t.FullName ?? t.Name;
            var interfaces = t.GetInterfaces().Select(i => i.Name).ToArray();
            result["Interfaces"] = interfaces;

            var properties = new List<string>();
            var methods = new List<string>();
            foreach (var mi in t.GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                if (mi.MemberType == MemberTypes.Property) properties.Add(mi.Name);
                else if (mi.MemberType == MemberTypes.Method) methods.Add(mi.Name);
            }
            result["Properties"] = properties;
            result["Methods"] = methods;

            var children = new List<object?>();
            try
            {
                // The chain is walked by reading Next again on each node. The safety check passes
                // for safety values 0 to 99, so the walk stops after at most 100 nodes even if
                // Next never returns null.
                dynamic current = program.Next;
                int safety = 0;
                while (current != null && safety++ < 100)
                {
                    var child = new Dictionary<string, object?>();
                    try { child["Name"] = (string)current.Name; } catch (Exception ex) { child["Name_err"] = ex.Message; }
                    try { child["LogPath"] = (string)current.LogPath; } catch { }
                    try { child["ComType"] = ((object)current).GetType().FullName ?? "?"; } catch { }
                    try { child["Count"] = (int)current.Count; } catch { }
                    var items = new List<object?>();
                    try
                    {
                        // Count is read a second time to drive the loop. If it throws, the
                        // surrounding catch leaves items empty and the Items key is left out.
                        int count = current.Count;
                        // Item indices run from 1 to count inclusive. A count of 0 skips the loop.
                        for (int i = 1; i <= count; i++)
                        {
                            try
                            {
                                var item = current.Item(i);
                                var itemInfo = new Dictionary<string, object?>();
                                try { itemInfo["Name"] = (string)item.Name; } catch (Exception ex) { itemInfo["Name_err"] = ex.Message; }
                                try { itemInfo["LogPath"] = (string)item.LogPath; } catch { }
                                try { itemInfo["Count"] = (int)item.Count; } catch { }
                                try
                                {
                                    int ic = item.Count;
                                    var innerItems = new List<object?>();
                                    // Math.Min caps the nested sample at 20 entries. With ic = 50,
                                    // j runs from 1 to 20; with ic = 3, it runs from 1 to 3.
                                    for (int j = 1; j <= Math.Min(ic, 20); j++)
                                    {
                                        try
                                        {
                                            var inner = item.Item(j);
                                            var innerInfo = new Dictionary<string, object?>();
                                            try { innerInfo["Name"] = (string)inner.Name; } catch (Exception ex) { innerInfo["Name_err"] = ex.Message; }
                                            try { innerInfo["LogPath"] = (string)inner.LogPath; } catch { }
                                            innerItems.Add(innerInfo);
                                        }
                                        catch { }
                                    }
                                    // Items_sample is added only when at least one inner item
                                    // could be read.
                                    if (innerItems.Count > 0) itemInfo["Items_sample"] = innerItems;
                                }
                                catch { }
                                items.Add(itemInfo);
                            }
                            catch (Exception ex)
                            {
                                // A failing Item(i) call is kept as an error entry at that
                                // position, while failures inside the nested sample are dropped
                                // silently.
                                items.Add(new { error = ex.Message });
                            }
                        }
                    }
                    catch { }
                    if (items.Count > 0) child["Items"] = items;
                    children.Add(child);
                    // If reading Next throws, the loop ends and keeps the children gathered so
                    // far.
                    try { current = current.Next; } catch { break; }
                }
            }
            catch (Exception ex) { result["Next_err"] = ex.Message; }
            result["Children"] = children;

            try { var childrenProp = program.Children; result["Children_Count"] = (int)childrenProp.Count; } catch (Exception ex) { result["Children_prop_err"] = ex.Message; }
            try { var blocks = program.Blocks; result["Blocks_Count"] = (int)blocks.Count; } catch (Exception ex) { result["Blocks_err"] = ex.Message; }

            var extraCollections = new Dictionary<string, object?>();
            // Integer and string keys are passed to Collection as they are. Each result, either a
            // dictionary or the exception message, is stored under the key's ToString form, such
            // as "0" or "Blocks".
            var collNames = new object[] { 0, 1, 2, 3, 4, 5, "Blocks", "Bausteine", "Sources", "Quellen" };
            foreach (var ci in collNames)
            {
                try
                {
                    var coll = program.Collection(ci);
                    var collInfo = new Dictionary<string, object?>();
                    try { collInfo["Name"] = (string)coll.Name; } catch { }
                    try { collInfo["Count"] = (int)coll.Count; } catch { }
                    try { collInfo["ComType"] = ((object)coll).GetType().FullName ?? "?"; } catch { }
                    extraCollections[ci.ToString()!] = collInfo;
                }
                catch (Exception ex)
                {
                    extraCollections[ci.ToString()!] = ex.Message;
                }
            }
            result["Collections"] = extraCollections;

            return result;
        }
        finally
        {
            // The release runs on every exit path, including the early not-found returns.
            Marshal.ReleaseComObject(manager);
        }
    }

    /// <summary>
    /// Unlike DoExplore, this method catches any exception after the manager is created and returns
    /// it with success=false and the stack trace.
    /// </summary>
    public static object DoExploreSources(Guid simaticClsid, string projectPath, string programName)
    {
        var managerType = Type.GetTypeFromCLSID(simaticClsid, true)!;
        dynamic manager = Activator.CreateInstance(managerType)!;
        try
        {
            var project = ComNavigation.FindProject(manager, projectPath);
            if (project == null) return new { success = false, error = $"Project not found: {projectPath}" };

            var program = ComNavigation.FindProgram(project, programName);
            if (program == null) return new { success = false, error = $"Program not found: {programName}" };

            var level1 = new List<string>();
            // Here Next is used as a collection with Count and Item, not as a chain. Failures in
            // these reads have no guard of their own and go to the outer catch.
            dynamic next = program.Next;
            int progCount = next.Count;
            level1.Add($"program.Next.Count={progCount}");

            dynamic? sourcesItem = null;

            // The loop goes on after a match, so when several items match, the last one is kept.
            // Every name is still logged to level1.
            for (int i = 1; i <= progCount; i++)
            {
                var item = next.Item(i);
                string name = item.Name;
                level1.Add($"level1[{i}].Name={name}");
                // The comparison ignores case, so "SOURCES" or "quellen" also match.
                if (name.Equals("Sources", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Quellen", StringComparison.OrdinalIgnoreCase))
                {
                    sourcesItem = item;
                }
            }

            // level1 is returned with the failure, so the caller can see which names were found.
            if (sourcesItem == null)
                return new { success = false, error = "Sources item not found", level1 };

            var level2 = new List<string>();
            try { level2.Add($"sourcesItem.Name={sourcesItem.Name}"); } catch (Exception ex) { level2.Add("sourcesItem.Name err: " + ex.Message); }
            // A failure to read Type or TypeName is dropped without a line, whereas Name and Count
            // failures are logged.
            try { level2.Add($"sourcesItem.Type={sourcesItem.Type}"); } catch { }
            try { level2.Add($"sourcesItem.TypeName={sourcesItem.TypeName}"); } catch { }
            try { level2.Add($"sourcesItem.Count={sourcesItem.Count}"); } catch (Exception ex) { level2.Add("sourcesItem.Count err: " + ex.Message); }

            dynamic? inner = null;
            try
            {
                inner = sourcesItem.Next;
                level2.Add("sourcesItem.Next OK");
            }
            catch (Exception ex)
            {
                level2.Add("sourcesItem.Next err: " + ex.Message);
            }

            var level3 = new List<string>();
            // level3 is a list of strings when Next was read and the text "inner is null"
            // otherwise, so the two success results have different shapes.
            if (inner != null)
            {
                try { level3.Add($"inner.Count={inner.Count}"); } catch (Exception ex) { level3.Add("inner.Count err: " + ex.Message); }
                try { level3.Add($"inner.Name={inner.Name}"); } catch { }
                try { level3.Add($"inner.Type={inner.Type}"); } catch { }

                int ic = 0;
                // ic stays 0 if Count throws, which skips the listing.
                try { ic = inner.Count; } catch { }
                for (int i = 1; i <= ic; i++)
                {
                    try
                    {
                        var itemI = inner.Item(i);
                        string itemName = itemI.Name;
                        // itemType stays empty when Type can't be read, so the entry ends after
                        // the name, as in "inner[2]: Name=X".
                        string itemType = "";
                        try { itemType = $", Type={itemI.Type}"; } catch { }
                        level3.Add($"inner[{i}]: Name={itemName}{itemType}");
                    }
                    catch (Exception ex)
                    {
                        level3.Add($"inner[{i}] err: {ex.Message}");
                    }
                }
                return new { success = true, level1, level2, level3 };
            }

            return new { success = true, level1, level2, level3 = "inner is null" };
        }
        catch (Exception ex)
        {
            // Any unguarded COM failure, such as a missing Next or Count on the program, ends up
            // here.
            return new { success = false, error = ex.Message, stackTrace = ex.StackTrace };
        }
        finally
        {
            Marshal.ReleaseComObject(manager);
        }
    }
}
