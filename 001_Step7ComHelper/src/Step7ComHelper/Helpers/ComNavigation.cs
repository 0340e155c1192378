/*
 * Walks a COM automation object model through late-bound dynamic calls: from the projects
 * collection to a program, then through program.Next (the sync folder) to named child folders
 * ("Blocks"/"Bausteine", "Sources"/"Quellen") and their .Next containers, where blocks and sources
 * are found, counted, checked or removed. Every collection here is read as Count plus 1-based
 * Item(i). Apart from FindProject and FindProgram, which let COM errors propagate, the methods
 * swallow failing COM calls so that one bad item is skipped and the method yields null, zero,
 * false or a partial result. A caller typically goes FindProject, FindProgram, then
 * FindBlocksContainer or FindSourcesContainer, and passes that container on to the lookup, count
 * and remove helpers.
 */
using System;
using System.Linq;

namespace Step7ComHelper.Helpers;

/// <summary>
/// COM navigation helpers for the project object hierarchy of the automation model.
/// </summary>
public static class ComNavigation
{
    // =========================================================================
    // PROJECT NAVIGATION
    // =========================================================================

    public static dynamic? FindProject(dynamic sim, string projectPath)
    {
        // Returns the first project, in index order, whose LogPath or Name equals projectPath
        // ignoring case or whose LogPath contains it. Earlier entries win, so a short text like
        // "Line" can match a log path before a later project's exact name. No try blocks here, so
        // a failing COM read throws to the caller.
        dynamic? projects = sim.Projects;
        int count = projects.Count;

        for (int i = 1; i <= count; i++)
        {
            dynamic proj = projects.Item(i);
            string logPath = proj.LogPath;
            string name = proj.Name;

            // With an empty projectPath no project matches inside the loop; only the
            // single-project fallback below can return one.
            if (!string.IsNullOrEmpty(projectPath))
            {
                // Match on the log path, the project name, or a part of the log path
                if (logPath.Equals(projectPath, StringComparison.OrdinalIgnoreCase) ||
                    name.Equals(projectPath, StringComparison.OrdinalIgnoreCase) ||
                    logPath.Contains(projectPath, StringComparison.OrdinalIgnoreCase))
                {
                    return proj;
                }
            }
        }

        // Last resort: return first project if only one open
        if (count == 1 && string.IsNullOrEmpty(projectPath))
            return projects.Item(1);

        // Reached when nothing matched, or when projectPath is empty and zero or two or more
        // projects are open.
        return null;
    }

    // =========================================================================
    // PROGRAM NAVIGATION
    // =========================================================================

    /// <summary>
    /// Finds a program of the project by name or by a part of its log path.
    /// With no program name given, the first program is returned.
    /// </summary>
    public static dynamic? FindProgram(dynamic project, string programName)
    {
        // Reads Name before LogPath, so a failing Name read throws to the caller.
        dynamic programs = project.Programs;
        int count = programs.Count;

        for (int i = 1; i <= count; i++)
        {
            dynamic prog = programs.Item(i);
            string name = prog.Name;
            string logPath = "";
            // LogPath is optional: if reading it throws it stays "", which cannot contain a
            // non-empty programName, so such a program can only match by name.
            try { logPath = prog.LogPath; } catch { }

            // An empty programName makes the first program (index 1) the result.
            if (string.IsNullOrEmpty(programName))
                return prog;
            if (name.Equals(programName, StringComparison.OrdinalIgnoreCase))
                return prog;
            // Partial, case-insensitive match on the log path; checked after the exact name, but
            // only for this same program, so an earlier program's partial match still beats a
            // later exact name.
            if (logPath.Contains(programName, StringComparison.OrdinalIgnoreCase))
                return prog;
        }

        if (count == 1 && string.IsNullOrEmpty(programName))
            return programs.Item(1);

        return null;
    }

    /// <summary>
    /// Finds the Blocks container: program.Next is the sync folder, whose child
    /// named "Blocks" (or "Bausteine") is selected. If that child's .Next has
    /// children, it is returned instead.
    /// </summary>
    public static dynamic? FindBlocksContainer(dynamic program)
    {
        // We walk : program.Next -> sync folder -> its children -> pick "Blocks"

        try
        {
            dynamic? syncFolder = null;
            // Any failure getting program.Next is treated like a null sync folder and yields null.
            try { syncFolder = program.Next; } catch { }

            if (syncFolder == null) return null;

            // Now look at sync folder's children to find "Blocks"
            dynamic? blocks = null;
            try
            {
                // If Count cannot be read, blocks stays null and the method returns null.
                int syncCount = syncFolder.Count;
                for (int si = 1; si <= syncCount; si++)
                {
                    try
                    {
                        dynamic child = syncFolder.Item(si);
                        string childName = child.Name;
                        // Both the English and the German folder name are accepted; the first
                        // matching child in index order is taken.
                        if (childName.Equals("Blocks", StringComparison.OrdinalIgnoreCase) ||
                            childName.Equals("Bausteine", StringComparison.OrdinalIgnoreCase))
                        {
                            blocks = child;
                            break;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            if (blocks == null) return null;

            // Prefer the container behind .Next when it has children
            try
            {
                // blocks.Next is preferred only when it exists and reports Count > 0; e.g. a Next
                // with Count 0, or one whose Count throws, leaves the folder itself as the result.
                dynamic? blocksNext = blocks.Next;
                if (blocksNext != null)
                {
                    try
                    {
                        if ((int)blocksNext.Count > 0)
                            return blocksNext;
                    }
                    catch { }
                }
            }
            catch { }

            return blocks;
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Finds a specific block by name within the blocks container.
    /// </summary>
    public static dynamic? FindBlock(dynamic container, string blockName)
    {
        // Try direct index by name (fastest)
        try
        {
            // Lookup by name through Item(string); any exception, such as an unknown name, falls
            // through to the enumeration below.
            return container.Item(blockName);
        }
        catch { }

        // Enumerate all children, match by Name
        try
        {
            // Case-insensitive scan over indexes 1..Count; a child whose Name cannot be read is
            // skipped.
            int count = container.Count;
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    dynamic child = container.Item(i);
                    if (((string)child.Name).Equals(blockName, StringComparison.OrdinalIgnoreCase))
                        return child;
                }
                catch { }
            }
        }
        catch { }

        // Walk via .Next chain (fallback)
        try
        {
            // Follows container.Next and then each item's Next until null; any error while reading
            // ends the walk.
            dynamic? current = container.Next;
            while (current != null)
            {
                try
                {
                    if (((string)current.Name).Equals(blockName, StringComparison.OrdinalIgnoreCase))
                        return current;
                    current = current.Next;
                }
                catch { break; }
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Finds the Sources container from a program object.
    /// The Sources folder is a CHILD of the sync folder (program.Next),
    /// NOT of the program object itself.
    /// </summary>
    public static dynamic? FindSourcesContainer(dynamic program)
    {
        // Same search as FindSourcesContainerWithDiag, with the diagnostic text dropped.
        return FindSourcesContainerWithDiag(program).Item1;
    }

    /// <summary>
    /// Returns the found container together with a "; "-joined trace of the steps taken, for
    /// reporting why a search failed.
    /// </summary>
    public static (dynamic? container, string diag) FindSourcesContainerWithDiag(dynamic program)
    {
        var diag = new System.Collections.Generic.List<string>();
        try
        {
            // Navigate: program.Next = sync folder ("Program")
            dynamic? syncFolder = null;
            try { syncFolder = program.Next; }
            catch (Exception ex)
            {
                diag.Add("program.Next failed: " + ex.Message);
            }
            // The null message ends with any program.Next error recorded just above.
            if (syncFolder == null) return (null, "program.Next is null. " + string.Join("; ", diag));

            int count = 0;
            // A failing Count leaves 0, so both scans are skipped and the trace shows
            // "level1.Count=0".
            try { count = syncFolder.Count; } catch { }
            diag.Add($"level1.Count={count}");

            var childNames = new System.Collections.Generic.List<string>();
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    var child = syncFolder.Item(i);
                    string cName = child.Name;
                    childNames.Add(cName);

                    // A direct child named Sources or Quellen is resolved to its .Next. That value
                    // is returned as it is, even if it is null.
                    if (cName.Equals("Sources", StringComparison.OrdinalIgnoreCase) ||
                        cName.Equals("Quellen", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            var sourcesNext = child.Next;
                            diag.Add($"found '{cName}' at index {i}, .Next OK");
                            return (sourcesNext, string.Join("; ", diag));
                        }
                        catch
                        {
                            // If reading .Next throws, the folder object itself is returned
                            // instead.
                            diag.Add($"found '{cName}' at index {i}, .Next failed, returning item itself");
                            return (child, string.Join("; ", diag));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Items whose access fails are listed as "[err:message]" so they appear in the
                    // items trace.
                    childNames.Add($"[err:{ex.Message}]");
                }
            }

            diag.Add($"items=[{string.Join(", ", childNames)}]");

            // Deep scan: check children of each child, looking for 'Sources'
            foreach (var cnm in childNames)
            {
                // Second pass: for each direct child, its .Next container's items are searched for
                // Sources/Quellen. The trailing break means the enclosing foreach body runs at
                // most once, and not at all when no child names were collected.
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        var child = syncFolder.Item(i);
                        dynamic? nested = null;
                        // Children whose .Next throws or is null, or whose nested Count cannot be
                        // read, are skipped.
                        try { nested = child.Next; } catch { continue; }
                        if (nested == null) continue;

                        int nestedCount = 0;
                        try { nestedCount = nested.Count; } catch { continue; }

                        for (int j = 1; j <= nestedCount; j++)
                        {
                            try
                            {
                                var item = nested.Item(j);
                                string iName = item.Name;
                                if (iName.Equals("Sources", StringComparison.OrdinalIgnoreCase) ||
                                    iName.Equals("Quellen", StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        var sourcesNext = item.Next;
                                        // Records the match position as [outer index][nested
                                        // index], e.g. [2][1].
                                        diag.Add($"found '{iName}' nested under '{child.Name}' at [{i}][{j}]");
                                        return (sourcesNext, string.Join("; ", diag));
                                    }
                                    catch
                                    {
                                        // Unlike the direct case, this fallback adds no trace
                                        // entry.
                                        return (item, string.Join("; ", diag));
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
                break;
            }
        }
        catch (Exception ex)
        {
            diag.Add($"outer exception: {ex.Message}");
        }
        // Null with the trace when no Sources folder was found or an unexpected exception
        // occurred.
        return (null, string.Join("; ", diag));
    }

    /// <summary>
    /// Removes blocks from a container by matching normalized names (case +
    /// whitespace insensitive). Returns the raw names that were actually removed.
    /// </summary>
    public static System.Collections.Generic.List<string> RemoveBlocksFromContainer(
        dynamic blocksContainer,
        System.Collections.Generic.List<string> blockNames)
    {
        // Collects the original names (before normalization) of removed children; this list is the
        // result in every case.
        var removed = new System.Collections.Generic.List<string>();

        // A null container or an empty target list does nothing and returns the empty list.
        if (blocksContainer == null ||
            blockNames.Count == 0)
            return removed;

        try
        {
            int count = blocksContainer.Count;
            // Walks from the last index down, so any reindexing after Remove(i) only affects items
            // already visited.
            for (int i = count; i >= 1; i--)
            {
                try
                {
                    dynamic child = blocksContainer.Item(i);
                    string rawName = (string)child.Name;

                    // Trims, drops all whitespace and upper-cases the name, e.g. " FB 10 " becomes
                    // "FB10". The targets are not normalized, only compared ignoring case, so they
                    // must already be free of whitespace.
                    string normalized = System.Text.RegularExpressions.Regex
                        .Replace(rawName.Trim(), @"\s+", "")
                        .ToUpperInvariant();

                    foreach (string target in blockNames)
                    {
                        if (normalized.Equals(target, StringComparison.OrdinalIgnoreCase))
                        {
                            // Removal is by index; the break stops further target checks for this
                            // child, so each child is removed at most once.
                            blocksContainer.Remove(i);
                            removed.Add(rawName);
                            break;
                        }
                    }
                }
                catch { }
            }
        }
        catch { }

        // If reading Count fails, or an item's name or removal fails, that part is skipped and the
        // list holds only what was removed before.
        return removed;
    }

    // =========================================================================
    // SOURCES NAVIGATION
    // =========================================================================

    public static void RemoveSourceByName(dynamic sourcesContainer, string srcName)
    {
        try
        {
            // Scans from the last index down and removes only the first match found there, then
            // returns; nothing is reported when no item matches.
            int count = sourcesContainer.Count;
            for (int i = count; i >= 1; i--)
            {
                try
                {
                    dynamic child = sourcesContainer.Item(i);
                    string name = child.Name;
                    // Exact match after trimming both names, ignoring case.
                    if (name.Trim().Equals(srcName.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        sourcesContainer.Remove(i);
                        return;
                    }
                }
                catch
                {
                    // If reading the name, comparing it or removing the item throws, the item is
                    // read again and removed on a case-insensitive substring match, e.g. srcName
                    // "Main" matches "Main_Src".
                    try
                    {
                        dynamic child = sourcesContainer.Item(i);
                        string name = child.Name?.ToString() ?? "";
                        if (name.Contains(srcName, StringComparison.OrdinalIgnoreCase))
                        {
                            sourcesContainer.Remove(i);
                            return;
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    // =========================================================================
    // COUNT HELPERS
    // =========================================================================

    /// <summary>
    /// Counts the blocks in a container, counting the children of nested folders.
    /// </summary>
    public static int CountBlocks(dynamic blocksContainer)
    {
        // Sums one level: each child's own Count is added, and a child with no readable Count
        // counts as one block. Example: folders with 3 and 5 items plus one plain block give 9; an
        // empty folder adds 0.
        int total = 0;
        try
        {
            int count = blocksContainer.Count;
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    dynamic child = blocksContainer.Item(i);
                    // Try to count children (it's a folder)
                    try
                    {
                        int childCount = child.Count;
                        total += childCount;
                    }
                    catch
                    {
                        // It's a single block
                        total++;
                    }
                }
                catch { }
            }
        }
        catch
        {
            // Fallback to the container's own count
            try
            {
                // The outer catch is reached only when the first Count read fails; Count is then
                // read again, and total stays 0 if that fails too.
                total = blocksContainer.Count;
            }
            catch { }
        }
        return total;
    }

    /// <summary>
    /// Checks if a block with the given name exists in a container or in one of its
    /// direct sub-folders. Names are compared without whitespace and case.
    /// </summary>
    public static bool BlockExistsInContainer(dynamic blocksContainer, string blockName)
    {
        try
        {
            // Checks each direct child and, when it has a readable Count, that child's own items,
            // one level deep only.
            int count = blocksContainer.Count;
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    dynamic child = blocksContainer.Item(i);
                    // Child names get the same trim, whitespace-removal and upper-casing as in
                    // RemoveBlocksFromContainer; blockName itself is only compared ignoring case.
                    if (System.Text.RegularExpressions.Regex
                            .Replace(((string)child.Name).Trim(), @"\s+", "")
                            .ToUpperInvariant()
                            .Equals(blockName, StringComparison.OrdinalIgnoreCase))
                        return true;

                    // Check nested folders
                    try
                    {
                        // Children without a readable Count are treated as plain blocks and their
                        // nested check is skipped.
                        int nested = child.Count;
                        for (int j = 1; j <= nested; j++)
                        {
                            try
                            {
                                dynamic nestedChild = child.Item(j);
                                if (System.Text.RegularExpressions.Regex
                                        .Replace(((string)nestedChild.Name).Trim(), @"\s+", "")
                                        .ToUpperInvariant()
                                        .Equals(blockName, StringComparison.OrdinalIgnoreCase))
                                    return true;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
                catch { }
            }
        }
        catch { }
        // Also the result when the container's Count cannot be read.
        return false;
    }
}
