/*
 * Reads a Step 7 program's symbol table or one of its VAT blocks through the shared ProjectHandler
 * and returns them as anonymous objects that hold DTO lists. Both methods first ensure the project
 * is loaded, then pick a program folder by its index in the handler's folder list. Missing text
 * fields become empty strings.
 */
using System;
using System.Collections.Generic;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Blocks.Step7V5;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Projectfolders;
using Step7Bridge.Models;

namespace Step7Bridge.Handlers;

public class SymbolTableHandler
{
    private readonly ProjectHandler _project;

    public SymbolTableHandler(ProjectHandler project) => _project = project;

    // Returns { folderName, table: [{ symbol, address, dataType, comment }] }
    public object GetSymbolTable(int programIndex)
    {
        _project.EnsureProject();
        var folder = _project.GetProgramFolders()[programIndex];
        var table = new List<SymbolEntryDto>();

        // A folder that is not an IProgrammFolder, or has no symbol table, gives an empty table
        // rather than an error.
        if (folder is IProgrammFolder prog && prog.SymbolTable != null)
        {
            foreach (var entry in prog.SymbolTable.SymbolTableEntrys)
            {
                // The stored operand is passed through the project handler's mnemonic conversion
                // before it is returned as the address.
                table.Add(new SymbolEntryDto
                {
                    Symbol = entry.Symbol ?? "",
                    Address = _project.ConvertOperandMnemonic(entry.Operand ?? ""),
                    DataType = entry.DataType ?? "",
                    Comment = entry.Comment ?? ""
                });
            }
        }

        return new { folderName = folder.Name, table };
    }

    // Returns { blockName, blockNumber, rows: [{ address, dataType, comment }] }
    public object GetVatTable(int programIndex, string blockName)
    {
        _project.EnsureProject();
        var folder = _project.GetProgramFolders()[programIndex];
        var blocksFolder = _project.GetBlocksFolder(folder);
        // A missing blocks folder, a missing block and a block that is not a VAT all raise the
        // same exception.
        if (blocksFolder?.GetBlock(blockName) is not S7VATBlock vat)
            throw new Exception($"Block {blockName} is not a VAT");

        var rows = new List<VatRowDto>();
        if (vat.VATRows != null)
        {
            foreach (var row in vat.VATRows)
            {
                // The data type comes from the row's LibNoDaveValue tag type and is empty when the
                // row has no value attached.
                rows.Add(new VatRowDto
                {
                    Address = row.S7FormatAddress ?? "",
                    Comment = row.Comment ?? "",
                    DataType = row.LibNoDaveValue?.TagDataType.ToString() ?? ""
                });
            }
        }

        // blockName echoes the caller's argument, not a name read from the block.
        return new { blockName, blockNumber = vat.BlockNumber, rows };
    }
}
