/*
 * One symbol-table row as plain strings, each starting empty rather than null.
 */
namespace Step7Bridge.Models;

public class SymbolEntryDto
{
    public string Symbol { get; set; } = "";
    public string Address { get; set; } = "";
    public string DataType { get; set; } = "";
    public string Comment { get; set; } = "";
}
