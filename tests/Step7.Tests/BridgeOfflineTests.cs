/*
 * Checks the reply shapes of the bridge's offline requests on the sample project, serializing each
 * reply in camelCase as Program does and reading it back by its wire names. xUnit builds a new
 * instance per test, so each test starts with no project open. Several tests open the project
 * again with other options on the same handler, which shows that an open replaces the project
 * before it. The last test sends request lines to the built bridge process itself.
 */
using System.Text.Json;
using DotNetSiemensPLCToolBoxLibrary.DataTypes;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks.Step7V5;
using Step7Bridge.Handlers;

namespace Step7.Tests;

/// <summary>
/// The bridge's offline jobs, through its handlers joined as its Program joins them, on the sample
/// project description that the README opens.
/// </summary>
public class BridgeOfflineTests : IDisposable
{
    /// <summary>
    /// The sample description is read from the test output folder.
    /// </summary>
    private static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "Sample", "Sample.s7p");
    /// <summary>
    /// Matches Program's options, so property names are the ones a caller receives.
    /// </summary>
    private static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly ProjectHandler _projects = new();
    private readonly SymbolTableHandler _symbols;
    private readonly HardwareHandler _hardware;

    public BridgeOfflineTests()
    {
        _symbols = new SymbolTableHandler(_projects);
        // Wired as Program wires it, through the method, so the hardware handler sees each later
        // open.
        _hardware = new HardwareHandler(_projects.GetStep7V5Project);
    }

    public void Dispose() => _projects.Dispose();

    private static JsonElement Json(object reply) => JsonSerializer.SerializeToElement(reply, CamelCase);

    /// <summary>
    /// Keeps array order, so these asserts also check the order of the reply.
    /// </summary>
    private static string[] Strings(JsonElement array, string property) =>
        array.EnumerateArray().Select(e => e.GetProperty(property).GetString()!).ToArray();

    [Fact]
    public void OpenProject_ListsProgramsWithStationPath_CountingNoDeletedBlocks()
    {
        // Even with deleted blocks shown, blockCount is 6: the deleted FC2 is listed in the tree
        // but not counted.
        var opened = Json(_projects.OpenProject(SamplePath, showDeleted: true));

        Assert.Equal("Sample", opened.GetProperty("projectName").GetString());
        Assert.Equal(1, opened.GetProperty("programCount").GetInt32());
        var program = opened.GetProperty("programs")[0];
        Assert.Equal(0, program.GetProperty("index").GetInt32());
        Assert.Equal("S7 Program(1)", program.GetProperty("name").GetString());
        // The path names the station and CPU folders above the program, joined by " / ".
        Assert.Equal("SIMATIC 300(1) / CPU 315-2 PN/DP", program.GetProperty("path").GetString());
        Assert.Equal(6, program.GetProperty("blockCount").GetInt32());
    }

    [Fact]
    public void CloseProject_RefusesLaterCalls()
    {
        _projects.OpenProject(SamplePath, showDeleted: false);

        Assert.True(Json(_projects.CloseProject()).GetProperty("success").GetBoolean());

        // Closing leaves the handler empty. The hardware handler fails too, since it reads the
        // project through the same handler.
        Assert.Equal("No project is open", Assert.Throws<InvalidOperationException>(() => _projects.GetProjectTree()).Message);
        Assert.Throws<InvalidOperationException>(() => _hardware.GetHardwareConfig());
    }

    [Fact]
    public void GetProjectTree_GroupsInTypeOrder_WithSymbolsLanguagesAndSources()
    {
        _projects.OpenProject(SamplePath, showDeleted: false);

        var program = Json(_projects.GetProjectTree()).GetProperty("programs")[0];

        var groups = program.GetProperty("blockGroups");
        // Groups follow the PLCBlockType order. SFB and SFC, which the sample lacks, get no group.
        Assert.Equal(new[] { "OB", "FB", "FC", "DB", "VAT" }, Strings(groups, "group"));
        // groups[2] is FC. FC2 is deleted and left out without showDeleted.
        Assert.Equal(new[] { "FC1", "FC3" }, Strings(groups[2].GetProperty("blocks"), "name"));
        var fb10 = groups[1].GetProperty("blocks")[0];
        Assert.Equal("Conveyor", fb10.GetProperty("symbol").GetString());
        Assert.Equal("SCL", fb10.GetProperty("language").GetString());
        Assert.Equal(10, fb10.GetProperty("number").GetInt32());
        Assert.Equal(6, program.GetProperty("symbolCount").GetInt32());
        Assert.True(program.GetProperty("hasSymbolTable").GetBoolean());
        Assert.Equal(new[] { "Conveyor" }, Strings(program.GetProperty("sources"), "name"));

        // Opening again on the same handler replaces the project. With showDeleted, FC2 appears
        // between FC1 and FC3, flagged deleted.
        _projects.OpenProject(SamplePath, showDeleted: true);
        var fcs = Json(_projects.GetProjectTree()).GetProperty("programs")[0].GetProperty("blockGroups")[2].GetProperty("blocks");
        Assert.Equal(new[] { "FC1", "FC2", "FC3" }, Strings(fcs, "name"));
        Assert.True(fcs[1].GetProperty("deleted").GetBoolean());
    }

    [Fact]
    public void GetBlockList_ListsLiveBlocksByTypeThenNumber()
    {
        _projects.OpenProject(SamplePath, showDeleted: false);

        var blocks = Json(_projects.GetBlockList(0)).GetProperty("blocks");

        // Here DB10 comes first, unlike in the tree's groups, and within a type the numbers rise:
        // FC1 before FC3.
        Assert.Equal(new[] { "DB10", "FB10", "FC1", "FC3", "OB1", "VAT1" }, Strings(blocks, "name"));
        Assert.Equal("VAT", blocks[5].GetProperty("blockType").GetString());
        Assert.Equal(3, blocks[3].GetProperty("blockNumber").GetInt32());
        // The sample has one program, so index 1 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => _projects.GetBlockList(1));
    }

    [Fact]
    public void GetSymbolTable_InEnglish_TranslatesOperandsButNotNames()
    {
        // en selects English mnemonics; EN works too, as a later test shows.
        _projects.OpenProject(SamplePath, showDeleted: false, mnemonicLanguage: "en");

        var reply = Json(_symbols.GetSymbolTable(0));

        Assert.Equal("S7 Program(1)", reply.GetProperty("folderName").GetString());
        var table = reply.GetProperty("table");
        Assert.Equal(new[] { "OB 1", "FB 10", "DB 10", "I 0.0", "Q 4.0", "PIW 256" }, Strings(table, "address"));
        Assert.Equal("Start", table[3].GetProperty("symbol").GetString());
        Assert.Equal("BOOL", table[3].GetProperty("dataType").GetString());
        Assert.Equal("Start button", table[3].GetProperty("comment").GetString());
        Assert.Equal("Alarm", _projects.ConvertOperandMnemonic("Alarm"));
        // Operand conversion swaps the German prefix (PED to PID) and leaves a name that is no
        // operand unchanged.
        Assert.Equal("PID4", _projects.ConvertOperandMnemonic("PED4"));

        _projects.OpenProject(SamplePath, showDeleted: false, mnemonicLanguage: "de");
        // table[3] is the input I 0.0, which reads E 0.0 in German.
        Assert.Equal("E 0.0", Json(_symbols.GetSymbolTable(0)).GetProperty("table")[3].GetProperty("address").GetString());
    }

    [Fact]
    public void GetVatTable_ReadsItsRows_AndRefusesOtherBlocks()
    {
        _projects.OpenProject(SamplePath, showDeleted: false);

        var vat = Json(_symbols.GetVatTable(0, "VAT1"));

        Assert.Equal(1, vat.GetProperty("blockNumber").GetInt32());
        var rows = vat.GetProperty("rows");
        // Opened with no override, the rows read in German, the project's language.
        Assert.Equal(new[] { "E 0.0", "PEW 256" }, Strings(rows, "address"));
        Assert.Equal("Int", rows[1].GetProperty("dataType").GetString());
        Assert.Equal("Belt speed", rows[1].GetProperty("comment").GetString());
        // Assert.Throws needs exactly Exception here, so the handler throws the base type, not a
        // subclass.
        Assert.Equal("Block FB10 is not a VAT", Assert.Throws<Exception>(() => _symbols.GetVatTable(0, "FB10")).Message);
    }

    [Fact]
    public void GetHardwareConfig_ListsStationCpuCpAndMasterSystem()
    {
        _projects.OpenProject(SamplePath, showDeleted: false);

        var station = Json(_hardware.GetHardwareConfig()).GetProperty("stations")[0];

        Assert.Equal("SIMATIC 300(1)", station.GetProperty("name").GetString());
        var cpu = station.GetProperty("cpus")[0];
        Assert.Equal("6ES7 315-2EH14-0AB0", cpu.GetProperty("orderNumber").GetString());
        Assert.Equal(2, cpu.GetProperty("slot").GetInt32());
        var interfaces = cpu.GetProperty("networkInterfaces");
        // interfaceType is the NetworkType name as text. The second interface is MPI with address
        // 2.
        Assert.Equal("Ethernet", interfaces[0].GetProperty("interfaceType").GetString());
        Assert.Equal("255.255.255.0", interfaces[0].GetProperty("subnetMask").GetString());
        Assert.Equal("Mpi", interfaces[1].GetProperty("interfaceType").GetString());
        Assert.Equal(2, interfaces[1].GetProperty("address").GetInt32());
        Assert.Equal("CP 343-1", station.GetProperty("cps")[0].GetProperty("name").GetString());
        var master = station.GetProperty("masterSystems")[0];
        // A Profibus master system reports systemType Profibus, and its node 3 carries its GSD
        // file name.
        Assert.Equal("Profibus", master.GetProperty("systemType").GetString());
        Assert.Equal(3, master.GetProperty("children")[0].GetProperty("nodeId").GetInt32());
        Assert.Equal("SIEM80E0.GSD", master.GetProperty("children")[0].GetProperty("gsdFile").GetString());
    }

    [Fact]
    public void BuildSclSourceCache_KeysASourceBySymbolicBlockName()
    {
        _projects.OpenProject(SamplePath, showDeleted: false);

        var cache = _projects.BuildSclSourceCache(_projects.GetProgramFolders()[0]);

        // The source names its block by the symbol "Conveyor", yet the key is FB10, that symbol's
        // block. Looking up fb10 shows that keys ignore case.
        Assert.Equal(new[] { "FB10" }, cache.Keys);
        Assert.Contains("FUNCTION_BLOCK \"Conveyor\"", cache["fb10"]);
    }

    [Fact]
    public void MnemonicOverride_ReachesBlocksRowsAndConvertingOptions()
    {
        // EN in capitals is accepted like en.
        _projects.OpenProject(SamplePath, showDeleted: false, mnemonicLanguage: "EN");
        var fb = (S7FunctionBlock)_projects.GetBlocksFolder(_projects.GetProgramFolders()[0])!.GetBlock("FB10")!;

        // With an override, the block and each of its AWL rows take that language.
        _projects.ApplyMnemonicLanguage(fb);
        // useSymbols false turns off DB access replacement but leaves DI access replacement on.
        var options = _projects.BuildSourceConvertingOptions(useSymbols: false);

        Assert.Equal(MnemonicLanguage.English, fb.MnemonicLanguage);
        Assert.All(fb.AWLCode!, row => Assert.Equal(MnemonicLanguage.English, row.MnemonicLanguage));
        Assert.Equal(MnemonicLanguage.English, options.Mnemonic);
        Assert.False(options.ReplaceDBAccessesWithSymbolNames);
        Assert.True(options.ReplaceDIAccessesWithSymbolNames);

        // Without an override the project's language is used and blocks keep theirs.
        _projects.OpenProject(SamplePath, showDeleted: false);
        var ob = (S7FunctionBlock)_projects.GetBlocksFolder(_projects.GetProgramFolders()[0])!.GetBlock("OB1")!;
        // The language is set by hand first, so its still reading English afterwards shows that,
        // without an override, a block's language is left alone.
        ob.MnemonicLanguage = MnemonicLanguage.English;
        _projects.ApplyMnemonicLanguage(ob);
        Assert.Equal(MnemonicLanguage.English, ob.MnemonicLanguage);
        // With no override the options take the project's language, German.
        Assert.Equal(MnemonicLanguage.German, _projects.BuildSourceConvertingOptions(useSymbols: true).Mnemonic);
    }

    [Fact]
    public void ConvertDataRows_NestsChildren_AndLeavesLeavesWithoutThem()
    {
        // Built in code, since ConvertDataRows is static and needs no open project.
        var root = new S7DataRow
        {
            Name = "DB10",
            Children =
            {
                new S7DataRow { Name = "Speed", DataType = "INT", Comment = "Belt speed" },
                new S7DataRow { Name = "Status", DataType = "STRUCT", Children = { new S7DataRow { Name = "Running", DataType = "BOOL" } } },
            },
        };

        // The result lists the root's children, not the root itself.
        var rows = Json(ProjectHandler.ConvertDataRows(root)!);

        Assert.Equal(new[] { "Speed", "Status" }, Strings(rows, "name"));
        // A leaf has no children property at all, not an empty list.
        Assert.False(rows[0].TryGetProperty("children", out _));
        Assert.Equal("Belt speed", rows[0].GetProperty("comment").GetString());
        // A missing comment comes back as an empty string.
        Assert.Equal("", rows[1].GetProperty("comment").GetString());
        // Data types go out under type here, not dataType.
        Assert.Equal("BOOL", rows[1].GetProperty("children")[0].GetProperty("type").GetString());
        // A row without children converts to null, as null does.
        Assert.Null(ProjectHandler.ConvertDataRows(root.Children[0]));
        Assert.Null(ProjectHandler.ConvertDataRows(null));
    }

    [Fact]
    public void BridgeProcess_AnswersARequestLine()
    {
        using var bridge = new LineProcess("Step7Bridge.dll");

        // @params serializes as params. With no showDeleted, deleted blocks stay out.
        bridge.Send(JsonSerializer.Serialize(new { id = 7, method = "openProject", @params = new { path = SamplePath } }));
        var reply = bridge.Read();

        Assert.Equal(7, reply.GetProperty("id").GetInt32());
        // The reply keeps id 7 and has the same six blocks the handler test counts.
        Assert.Equal(6, reply.GetProperty("result").GetProperty("programs")[0].GetProperty("blockCount").GetInt32());
        // quit gets no reply, so the test waits for the process to exit instead of reading.
        bridge.Send("""{"id":8,"method":"quit"}""");
        Assert.True(bridge.WaitForExit());
    }
}
