/*
 * Keeps at most one Step 7 project loaded and answers queries about it as anonymous objects or
 * DTOs, which callers can serialize. OpenProject closes any earlier project, loads the new one,
 * and records its path, the deleted-block filter and an optional mnemonic language. Queries walk a
 * fixed chain: GetProgramFolders, then GetBlocksFolder or the source folder, then
 * readPlcBlocksList. A program's index is its position in that folder list. The mnemonic setting
 * is shared by the converting options, ApplyMnemonicLanguage, ConvertOperandMnemonic and
 * BuildSclSourceCache's encoding choice. Read failures are mostly swallowed, so they show up as
 * zero counts, empty lists or empty strings.
 */
using System.Reflection;
using DotNetSiemensPLCToolBoxLibrary.DataTypes;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.AWL.Step7V5;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks.Step7V5;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Projectfolders;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Projectfolders.Step7V5;
using DotNetSiemensPLCToolBoxLibrary.Projectfiles;
using Step7Bridge.Models;
using System.Text.RegularExpressions;
using System.Text;

namespace Step7Bridge.Handlers;

public class ProjectHandler : IDisposable
{
    /// <summary>
    /// Null means no project is open; EnsureProject and GetProgramFolders test this field.
    /// </summary>
    private Project? _project;
    private string? _projectPath;
    /// <summary>
    /// CloseProject leaves this unchanged; only OpenProject overwrites it.
    /// </summary>
    private bool _showDeleted;
    /// <summary>
    /// Null when no code or an unknown code was given. Converting options then fall back to the
    /// project's own language, and operands are not translated.
    /// </summary>
    private MnemonicLanguage? _mnemonicLanguage;

    public bool ShowDeleted { get => _showDeleted; }
    public string? ProjectPath { get => _projectPath; }

    /// <summary>
    /// Throws InvalidOperationException when nothing is open, and a plain Exception when the loaded
    /// project is not a V5 project.
    /// </summary>
    public Step7ProjectV5 GetStep7V5Project()
    {
        EnsureProject();
        return _project as Step7ProjectV5
            ?? throw new Exception("Hardware config is only available for Step7 V5 projects");
    }

    public object OpenProject(string path, bool showDeleted, string? mnemonicLanguage = null)
    {
        // Closing first means that if LoadProject throws, the handler is left with no project
        // rather than the previous one.
        CloseProject();
        _showDeleted = showDeleted;
        // The match ignores case, so "EN" gives English; "fr", an empty string or null give null.
        _mnemonicLanguage = mnemonicLanguage?.ToLowerInvariant() switch
        {
            "de" => MnemonicLanguage.German,
            "en" => MnemonicLanguage.English,
            _ => null
        };
        _project = Projects.LoadProject(path, showDeleted);
        _projectPath = path;
        // The project's language is overridden only when a code was recognized.
        if (_mnemonicLanguage.HasValue)
            _project.ProjectLanguage = _mnemonicLanguage.Value;

        // blockCount counts only non-deleted blocks, even when showDeleted is true.
        var progs = GetProgramFolders();
        return new
        {
            projectName = Path.GetFileNameWithoutExtension(path),
            projectPath = path,
            programCount = progs.Count,
            programs = progs.Select((p, i) => new
            {
                index = i,
                name = p.Name,
                path = GetParentPath(p),
                blockCount = GetBlockCount(p),
            }).ToList(),
        };
    }

    /// <summary>
    /// Disposes the project only if it implements IDisposable. With nothing open it simply returns
    /// success.
    /// </summary>
    public object CloseProject()
    {
        (_project as IDisposable)?.Dispose();
        _project = null;
        _projectPath = null;
        return new { success = true };
    }

    public object GetProjectTree()
    {
        EnsureProject();
        var progs = GetProgramFolders();
        var result = new List<object>();

        for (int pi = 0; pi < progs.Count; pi++)
        {
            var prog = progs[pi];
            var blocksFolder = GetBlocksFolder(prog);
            // A program with no blocks folder gets an empty list, so it appears with no block
            // groups.
            var blockList = blocksFolder?.readPlcBlocksList() ?? new List<DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks.ProjectBlockInfo>();

            // Symbol table (optional, for enrichment)
            ISymbolTable? symTab = null;
            if (prog is IProgrammFolder pfSym)
                symTab = pfSym.SymbolTable;

            // Groups follow GetTypeOrder (OB, FB, FC, DB, sources, SFB, SFC, VAT, then any other
            // type), and blocks within a group are sorted by number.
            var children = blockList
                .Where(b => !b.Deleted || _showDeleted)
                .GroupBy(b => b.BlockType)
                .OrderBy(g => GetTypeOrder(g.Key))
                .Select(g => new
                {
                    group = g.Key.ToString(),
                    blocks = g.OrderBy(b => GetBlockNumber(b))
                    .Select(b =>
                    {
                        // PLC block infos carry their name in BlockName; other infos use Name, and
                        // the same name is looked up in the symbol table.
                        var name = b is ProjectPlcBlockInfo p ? p.BlockName : b.Name;
                        var symEntry = symTab?.GetEntryFromOperand(name);
                        var lang = "";
                        // Each block is loaded in full just to read its language; any load failure
                        // leaves the language empty.
                        try
                        {
                            var blk = blocksFolder?.GetBlock(name);
                            if (blk != null)
                                lang = blk.BlockLanguage.ToString();
                        }
                        catch { }
                        return new
                        {
                            name,
                            type = GetBlockTypeName(b),
                            number = GetBlockNumber(b),
                            deleted = b.Deleted,
                            symbol = symEntry?.Symbol?.Trim() ?? "",
                            language = lang,
                        };
                    }).ToList()
                }).ToList();

            // The source folder's list is read twice here, once for the count and once for the
            // entries.
            int symbolCount = GetSymbolCount(prog);
            int sourceCount = GetSourceCount(prog);
            var sources = GetSourceEntries(prog);

            result.Add(new
            {
                index = pi,
                name = prog.Name,
                path = GetParentPath(prog),
                blockGroups = children,
                hasSymbolTable = symbolCount > 0,
                symbolCount,
                sourceCount,
                sources,
            });
        }

        return new { programs = result };
    }

    /// <summary>
    /// programIndex is a position from OpenProject or GetProjectTree; an index outside the list
    /// throws from the List indexer.
    /// </summary>
    public object GetBlockList(int programIndex)
    {
        EnsureProject();
        var prog = GetProgramFolders()[programIndex];
        var blocksFolder = GetBlocksFolder(prog);
        var blockList = blocksFolder?.readPlcBlocksList() ?? new List<DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks.ProjectBlockInfo>();

        // Unlike GetProjectTree, this sorts alphabetically by the block type's enum name, then by
        // number.
        var blocks = blockList
            .Where(b => !b.Deleted || _showDeleted)
            .OrderBy(b => b.BlockType.ToString()).ThenBy(b => GetBlockNumber(b))
            .Select(b => new BlockInfoDto
            {
                Name = b is ProjectPlcBlockInfo p ? p.BlockName : b.Name,
                BlockType = GetBlockTypeName(b),
                BlockNumber = GetBlockNumber(b),
                Deleted = b.Deleted,
            }).ToList();

        return new { blocks };
    }

    public void EnsureProject()
    {
        if (_project == null) throw new InvalidOperationException("No project is open");
    }

    // GetProgramFolders returns all programm folders of the loaded Step 7 V5 project
    public List<IProjectFolder> GetProgramFolders()
    {
        // Returns an empty list instead of throwing when no project is open.
        if (_project == null) return new();
        if (_project is Step7ProjectV5 s7v5)
            return s7v5.S7ProgrammFolders.Cast<IProjectFolder>().ToList();
        // The property is read only for its side effect; the value is discarded before AllFolders
        // is filtered.
        _ = _project.ProjectStructure;
        return _project.AllFolders.Where(f => f is S7ProgrammFolder).Cast<IProjectFolder>().ToList();
    }
    //Every program folder contains a blocks offline folder (blockfolder)

    public BlocksOfflineFolder? GetBlocksFolder(IProjectFolder prog)
    {
        // Only S7ProgrammFolder exposes an offline blocks folder; callers treat null as "no
        // blocks".
        if (prog is S7ProgrammFolder s7)
            return s7.BlocksOfflineFolder;
        return null;
    }


    /// <summary>
    /// With no mnemonic override, _project is dereferenced, so a project must be open. Only
    /// DB-access symbol replacement follows useSymbols; DI and local-data replacement are always
    /// on.
    /// </summary>
    public S7ConvertingOptions BuildSourceConvertingOptions(bool useSymbols) => new S7ConvertingOptions(_mnemonicLanguage ?? _project!.ProjectLanguage)
    {
        GenerateCallsfromUCs = true,
        CombineDBOpenAndDBAccess = true,
        ReplaceDBAccessesWithSymbolNames = useSymbols,
        ReplaceDIAccessesWithSymbolNames = true,
        ReplaceLokalDataAddressesWithSymbolNames = true,
        UseComments = true
    };

    /// <summary>
    /// Sets the language on the block and on every AWL row of a function block, so text produced
    /// from either uses the chosen mnemonics. Does nothing when no override is set.
    /// </summary>
    public void ApplyMnemonicLanguage(Block block)
    {
        if (!_mnemonicLanguage.HasValue) return;
        var lang = _mnemonicLanguage.Value;
        if (block is S7Block s7) s7.MnemonicLanguage = lang;
        if (block is S7FunctionBlock s7fb && s7fb.AWLCode != null)
            foreach (var row in s7fb.AWLCode)
                if (row is S7FunctionBlockRow s7fbRow) s7fbRow.MnemonicLanguage = lang;
    }

    public string ConvertOperandMnemonic(string operand)
    {
        if (string.IsNullOrWhiteSpace(operand)) return operand;
        // Translation happens only when English was chosen; German and unset leave the operand as
        // is.
        if (_mnemonicLanguage != MnemonicLanguage.English) return operand;
        // A German area prefix at the start is replaced only when followed by whitespace or a
        // digit. For example, "EW 10" becomes "IW 10", "PEW256" becomes "PIW256" and "A 4.0"
        // becomes "Q 4.0", while "ABC" and "DB10" are left unchanged.
        return System.Text.RegularExpressions.Regex.Replace(
            operand,
            @"^(PED|PEW|PEB|PE|PAD|PAW|PAB|PA|ED|EW|EB|E|AD|AW|AB|A|Z)(?=\s|\d)",
            m => m.Value switch
            {
                "PED" => "PID",
                "PEW" => "PIW",
                "PEB" => "PIB",
                "PE" => "PI",
                "PAD" => "PQD",
                "PAW" => "PQW",
                "PAB" => "PQB",
                "PA" => "PQ",
                "ED" => "ID",
                "EW" => "IW",
                "EB" => "IB",
                "E" => "I",
                "AD" => "QD",
                "AW" => "QW",
                "AB" => "QB",
                "A" => "Q",
                "Z" => "C",
                _ => m.Value
            });
    }

    // Reads ALL source blocks once and builds a cache: name→sourceCode.
    // Also resolves symbol-table names (SCL local block keywords often use symbolic names) to real block names.
    public Dictionary<string, string> BuildSclSourceCache(IProjectFolder prog)
    {
        // Keys ignore case. A non-S7 folder, a missing source folder or a failed list read each
        // yield an empty cache.
        var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (prog is not S7ProgrammFolder s7pf) return cache;
        var sourceFolder = s7pf.SourceFolder;
        if (sourceFolder == null) return cache;

        List<DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks.ProjectBlockInfo> allSources;
        try { allSources = sourceFolder.readPlcBlocksList(); }
        catch { return cache; }
        if (allSources == null) return cache;

        // Build symbol-name → real-block-name map from the symbol table.
        // SCL local block keyword may use the symbolic name rather than the real block name.
        var symbolToReal = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // An operand "FB 10" is normalized to "FB10"; only FB, FC and DB operands are kept, and a
        // later entry with the same symbol overwrites an earlier one.
        if (prog is IProgrammFolder progFolder && progFolder.SymbolTable?.SymbolTableEntrys != null)
            foreach (var entry in progFolder.SymbolTable.SymbolTableEntrys)
            {
                if (!string.IsNullOrWhiteSpace(entry.Symbol) && !string.IsNullOrWhiteSpace(entry.Operand))
                {
                    var real = Regex.Replace(entry.Operand.Trim(), @"\s+", "").ToUpper();
                    if (Regex.IsMatch(real, @"^(FB|FC|DB)\d+$"))
                        symbolToReal[entry.Symbol.Trim()] = real;
                }
            }

        // Matches a block keyword at a line start, capturing a quoted name in group 1 or a bare
        // token in group 2.
        var blockKeywordRx = new Regex(
            @"(?:^|\n)\s*(?:FUNCTION_BLOCK|FUNCTION|DATA_BLOCK)\s+(?:""([^""]+)""|(\S+))",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        // Falls back to ISO-8859-1 when no project is loaded or the project reports no encoding.
        var sourceEnc = _project?.ProjectEncoding ?? Encoding.GetEncoding("ISO-8859-1");
        foreach (var src in allSources)
        {
            try
            {
                if (src is not DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks.Step7V5.S7ProjectSourceInfo sInfo) continue;
                // The raw read with the project encoding is preferred; the library's GetSource is
                // used only when that returns null.
                var code = ReadSourceWithCorrectEncoding(sInfo.Filename, sourceEnc);
                if (code == null) code = sourceFolder.GetSource(sInfo);
                if (string.IsNullOrWhiteSpace(code)) continue;

                // One source file can declare several blocks, and each key then maps to the whole
                // file text. For example, FUNCTION_BLOCK "Motor" with symbol Motor on "FB 10" is
                // stored under FB10.
                foreach (Match m in blockKeywordRx.Matches(code))
                {
                    var quotedName = m.Groups[1].Value.Trim();
                    var unquotedName = m.Groups[2].Value.Trim();

                    string? blockKey = null;

                    // First: try to parse the unquoted name in classic form (FB10, DB10, FC3)
                    if (!string.IsNullOrEmpty(unquotedName))
                    {
                        var unquotedReal = Regex.Replace(unquotedName, @"\s+", "").ToUpper();
                        if (Regex.IsMatch(unquotedReal, @"^(FB|FC|DB)\d+$"))
                            blockKey = unquotedReal;
                    }

                    // Second: check if the quoted name is a symbol name that maps to a real block
                    if (blockKey == null && !string.IsNullOrEmpty(quotedName))
                    {
                        if (symbolToReal.TryGetValue(quotedName, out var mapped))
                            blockKey = mapped;
                    }

                    // Keep the first source found for each block
                    if (blockKey != null && !cache.ContainsKey(blockKey))
                        cache[blockKey] = code;
                }
            }
            catch { /* skip unreadable sources */ }
        }
        return cache;
    }

    /// <summary>
    /// Collects ancestor names up to the root and reverses them to root-first order, then drops the
    /// first one. A chain Root → Station → CPU gives "Station / CPU". Non-ProjectFolder inputs give
    /// an empty string, not null.
    /// </summary>
    public static string? GetParentPath(IProjectFolder prog)
    {
        var parts = new List<string>();
        if (prog is ProjectFolder pf)
        {
            var cur = pf.Parent;
            while (cur != null)
            {
                if (!string.IsNullOrEmpty(cur.Name))
                    parts.Add(cur.Name);
                cur = cur.Parent;
            }
        }
        parts.Reverse();
        if (parts.Count > 0) parts.RemoveAt(0);
        return string.Join(" / ", parts);
    }

    public static int GetBlockNumber(DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks.ProjectBlockInfo info)
    {
        if (info is ProjectPlcBlockInfo p) return p.BlockNumber;
        // For other infos, the first run of digits in the name is used, so "DB12" gives 12. A name
        // without digits, or a null name, gives 0.
        var m = Regex.Match(info.Name ?? "", @"\d+");
        return m.Success ? int.Parse(m.Value) : 0;
    }

    public static string GetBlockTypeName(DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks.ProjectBlockInfo info)
    {
        var name = info is ProjectPlcBlockInfo p ? p.BlockName : info.Name;
        // The leading letters of the name are upper-cased, so "SFC20" gives "SFC". A name without
        // leading letters falls back to the BlockType enum name.
        var m = Regex.Match(name ?? "", @"^([A-Za-z]+)");
        return m.Success ? m.Value.ToUpperInvariant() : info.BlockType.ToString();
    }

    public static string GetBlockTypeName(string blockName)
    {
        // "fb5" gives "FB". Input without leading letters is returned unchanged, and null gives an
        // empty string.
        var m = Regex.Match(blockName ?? "", @"^([A-Za-z]+)");
        return m.Success ? m.Value.ToUpperInvariant() : blockName ?? "";
    }

    /// <summary>
    /// Recursively maps children to name/type/comment dictionaries; a child gets a "children" key
    /// only if it has children. Returns null when there is nothing to list.
    /// </summary>
    public static List<object>? ConvertDataRows(IDataRow? row)
    {
        if (row == null) return null;
        if (row.Children == null || row.Children.Count == 0) return null;
        return row.Children.Select(child =>
        {
            var item = new Dictionary<string, object?>
            {
                ["name"] = child.Name,
                ["type"] = child.DataType.ToString(),
                ["comment"] = child.Comment ?? "",
            };
            if (child.Children != null && child.Children.Count > 0)
                item["children"] = ConvertDataRows(child);
            return item;
        }).ToList<object>();
    }


    // These methods help to navigate through the folders
    private int GetBlockCount(IProjectFolder prog)
    {
        // Counts non-deleted blocks; any error or a missing folder counts as 0.
        try { return GetBlocksFolder(prog)?.readPlcBlocksList()?.Count(b => !b.Deleted) ?? 0; }
        catch { return 0; }
    }
    /// <summary>
    /// Ranks block types for display order in GetProjectTree; unlisted types get 99 and sort last.
    /// </summary>
    private static int GetTypeOrder(DotNetSiemensPLCToolBoxLibrary.DataTypes.PLCBlockType type) => type switch
    {
        PLCBlockType.OB => 0,
        PLCBlockType.FB => 1,
        PLCBlockType.FC => 2,
        PLCBlockType.DB => 3,
        PLCBlockType.SourceBlock => 4,
        PLCBlockType.SFB => 5,
        PLCBlockType.SFC => 6,
        PLCBlockType.VAT => 7,
        _ => 99,
    };

    /// <summary>
    /// Counts symbol-table entries; a non-program folder, missing table or null entry list gives 0.
    /// </summary>
    private static int GetSymbolCount(IProjectFolder prog) =>
        prog is IProgrammFolder pf && pf.SymbolTable != null
            ? pf.SymbolTable.SymbolTableEntrys?.Count ?? 0 : 0;

    /// <summary>
    /// Counts entries in the source folder; read errors give 0.
    /// </summary>
    private static int GetSourceCount(IProjectFolder prog)
    {
        if (prog is S7ProgrammFolder s7pf && s7pf.SourceFolder != null)
        {
            try { return s7pf.SourceFolder.readPlcBlocksList()?.Count ?? 0; }
            catch { }
        }
        return 0;
    }

    /// <summary>
    /// Lists source names only, with null names mapped to an empty string; read errors give an
    /// empty list.
    /// </summary>
    private static List<object> GetSourceEntries(IProjectFolder prog)
    {
        var list = new List<object>();
        if (prog is S7ProgrammFolder s7pf && s7pf.SourceFolder != null)
        {
            try
            {
                var sources = s7pf.SourceFolder.readPlcBlocksList();
                if (sources != null)
                    foreach (var src in sources)
                        list.Add(new { name = src.Name ?? "" });
            }
            catch { }
        }
        return list;
    }

    // Read raw bytes and decode with the correct encoding so German characters
    // (ä, ö, ü, ß) are preserved before passing source code to ConvertSource
    private string? ReadSourceWithCorrectEncoding(string filename, Encoding encoding)
    {
        try
        {
            // Try direct file path first (non-zipped project or loose file)
            if (File.Exists(filename))
                return File.ReadAllText(filename, encoding);

            // Zipped project: use the Step7ProjectV5's ZippedHelper via reflection
            if (_project is Step7ProjectV5 s7v5)
            {
                var helperField = typeof(Step7ProjectV5).GetField("_ziphelper",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var helper = helperField?.GetValue(s7v5);
                if (helper != null)
                {
                    dynamic dh = helper;
                    if ((bool)dh.FileExists(filename))
                    {
                        using var stream = (System.IO.Stream)dh.GetReadStream(filename);
                        using var reader = new System.IO.StreamReader(stream, encoding);
                        return reader.ReadToEnd();
                    }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Disposing is the same as CloseProject; the handler can open another project afterwards.
    /// </summary>
    public void Dispose()
    {
        CloseProject();
    }
}
