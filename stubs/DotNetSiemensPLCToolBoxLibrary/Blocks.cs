// Stand-in for the STEP 7 project-file library, written from the bridge's calls: block list
// entries, the blocks themselves as far as the bridge reads them, and data rows.
using System.Text.Json.Serialization;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.AWL.Step7V5;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks.Step7V5;

namespace DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks
{
    /// <summary>An entry of a folder's block list.</summary>
    public class ProjectBlockInfo
    {
        public string Name { get; set; } = "";
        public PLCBlockType BlockType { get; set; }
        public bool Deleted { get; set; }
    }

    /// <summary>An entry of a program's offline block list, with the block it names.</summary>
    public class ProjectPlcBlockInfo : ProjectBlockInfo
    {
        public int BlockNumber { get; set; }

        /// <summary>The block's name from its type and number, for example "FB10".</summary>
        public string BlockName => $"{BlockType}{BlockNumber}";

        public Block? Block { get; set; }
    }

    [JsonDerivedType(typeof(S7Block), "S7Block")]
    [JsonDerivedType(typeof(S7FunctionBlock), "S7FunctionBlock")]
    [JsonDerivedType(typeof(S7VATBlock), "S7VATBlock")]
    public class Block
    {
        public string BlockLanguage { get; set; } = "";
    }

    public interface IDataRow
    {
        string Name { get; }
        string DataType { get; }
        string? Comment { get; }
        List<IDataRow> Children { get; }
    }
}

namespace DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks.Step7V5
{
    public class S7ProjectSourceInfo : ProjectBlockInfo
    {
        public S7ProjectSourceInfo() => BlockType = PLCBlockType.SourceBlock;

        /// <summary>The source file; relative in the description, full once loaded.</summary>
        public string Filename { get; set; } = "";
    }

    public class S7Block : Block
    {
        public MnemonicLanguage MnemonicLanguage { get; set; }
    }

    public class S7FunctionBlock : S7Block
    {
        public List<S7FunctionBlockRow>? AWLCode { get; set; }
    }

    public class S7VATBlock : S7Block
    {
        public int BlockNumber { get; set; }
        public List<S7VATRow>? VATRows { get; set; }
    }

    public class S7VATRow
    {
        public string? S7FormatAddress { get; set; }
        public string? Comment { get; set; }
        public S7VATValue? LibNoDaveValue { get; set; }
    }

    public class S7VATValue
    {
        public string TagDataType { get; set; } = "";
    }

    public class S7ConvertingOptions
    {
        public S7ConvertingOptions(MnemonicLanguage mnemonic) => Mnemonic = mnemonic;

        public MnemonicLanguage Mnemonic { get; }
        public bool GenerateCallsfromUCs { get; set; }
        public bool CombineDBOpenAndDBAccess { get; set; }
        public bool ReplaceDBAccessesWithSymbolNames { get; set; }
        public bool ReplaceDIAccessesWithSymbolNames { get; set; }
        public bool ReplaceLokalDataAddressesWithSymbolNames { get; set; }
        public bool UseComments { get; set; }
    }

    public class S7DataRow : IDataRow
    {
        public string Name { get; set; } = "";
        public string DataType { get; set; } = "";
        public string? Comment { get; set; }
        public List<IDataRow> Children { get; set; } = new();
    }
}

namespace DotNetSiemensPLCToolBoxLibrary.DataTypes.AWL.Step7V5
{
    /// <summary>A row of a code block's AWL code.</summary>
    public class S7FunctionBlockRow
    {
        public MnemonicLanguage MnemonicLanguage { get; set; }
    }
}
