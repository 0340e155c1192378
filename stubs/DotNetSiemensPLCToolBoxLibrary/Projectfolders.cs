// Stand-in for the STEP 7 project-file library, written from the bridge's calls: the project's
// folder tree, its programs with their blocks, sources and symbols, and the station folders.
using System.Text.Json.Serialization;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks.Step7V5;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Hardware;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Hardware.Step7V5;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Network;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Projectfolders.Step7V5;

namespace DotNetSiemensPLCToolBoxLibrary.DataTypes.Projectfolders
{
    public interface IProjectFolder
    {
        string Name { get; }
    }

    /// <summary>A folder of the project tree. In the description, "$type" names its kind.</summary>
    [JsonDerivedType(typeof(StationConfigurationFolder), "Station")]
    [JsonDerivedType(typeof(CPUFolder), "CPU")]
    [JsonDerivedType(typeof(CPFolder), "CP")]
    [JsonDerivedType(typeof(S7ProgrammFolder), "S7Program")]
    [JsonDerivedType(typeof(MasterSystem), "MasterSystem")]
    [JsonDerivedType(typeof(ProfinetMasterSystem), "ProfinetMasterSystem")]
    [JsonDerivedType(typeof(ProfibusMasterSystem), "ProfibusMasterSystem")]
    public class ProjectFolder : IProjectFolder
    {
        public string Name { get; set; } = "";

        [JsonIgnore]
        public ProjectFolder? Parent { get; set; }

        public List<ProjectFolder> SubItems { get; set; } = new();
    }

    public interface IProgrammFolder
    {
        ISymbolTable? SymbolTable { get; }
    }

    public interface ISymbolTable
    {
        List<SymbolTableEntry> SymbolTableEntrys { get; }
        SymbolTableEntry? GetEntryFromOperand(string operand);
    }

    public class SymbolTableEntry
    {
        public string? Symbol { get; set; }
        public string? Operand { get; set; }
        public string? DataType { get; set; }
        public string? Comment { get; set; }
    }
}

namespace DotNetSiemensPLCToolBoxLibrary.DataTypes.Projectfolders.Step7V5
{
    public class S7ProgrammFolder : ProjectFolder, IProgrammFolder
    {
        public BlocksOfflineFolder? BlocksOfflineFolder { get; set; }
        public SourceFolder? SourceFolder { get; set; }
        public SymbolTable? SymbolTable { get; set; }

        ISymbolTable? IProgrammFolder.SymbolTable => SymbolTable;
    }

    public class BlocksOfflineFolder
    {
        public List<ProjectPlcBlockInfo> Blocks { get; set; } = new();

        public List<ProjectBlockInfo> readPlcBlocksList() => Blocks.Cast<ProjectBlockInfo>().ToList();

        public Block? GetBlock(string blockName) =>
            Blocks.FirstOrDefault(b => b.BlockName.Equals(blockName, StringComparison.OrdinalIgnoreCase))?.Block;
    }

    public class SourceFolder
    {
        public List<S7ProjectSourceInfo> Sources { get; set; } = new();

        public List<ProjectBlockInfo> readPlcBlocksList() => Sources.Cast<ProjectBlockInfo>().ToList();

        public string GetSource(S7ProjectSourceInfo source) => File.ReadAllText(source.Filename);
    }

    public class SymbolTable : ISymbolTable
    {
        public List<SymbolTableEntry> SymbolTableEntrys { get; set; } = new();

        /// <summary>Finds an entry by operand, whitespace and case aside: "fb10" finds "FB 10".</summary>
        public SymbolTableEntry? GetEntryFromOperand(string operand) =>
            SymbolTableEntrys.FirstOrDefault(e => Normalize(e.Operand) == Normalize(operand));

        private static string Normalize(string? operand) =>
            string.Concat((operand ?? "").Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();
    }

    public class StationConfigurationFolder : ProjectFolder
    {
        public string StationType { get; set; } = "";
    }

    public class CPUFolder : ProjectFolder
    {
        public string CpuType { get; set; } = "";
        public string? MLFB_OrderNumber { get; set; }
        public int Rack { get; set; }
        public int Slot { get; set; }
        public List<NetworkInterface>? NetworkInterfaces { get; set; }
    }

    public class CPFolder : ProjectFolder
    {
        public int Rack { get; set; }
        public int Slot { get; set; }
        public List<NetworkInterface>? NetworkInterfaces { get; set; }
    }
}
