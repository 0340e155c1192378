// Stand-in for the STEP 7 project-file library, written from the bridge's calls: the basic enums.
namespace DotNetSiemensPLCToolBoxLibrary.DataTypes;

public enum PLCBlockType
{
    OB,
    FB,
    FC,
    DB,
    SFB,
    SFC,
    VAT,
    SourceBlock,
}

public enum MnemonicLanguage
{
    German,
    English,
}
