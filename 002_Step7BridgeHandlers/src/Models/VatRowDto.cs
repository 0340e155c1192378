/*
 * One VAT row as plain strings, each starting empty rather than null.
 */
namespace Step7Bridge.Models;

public class VatRowDto
{
    public string Address { get; set; } = "";
    public string DataType { get; set; } = "";
    public string Comment { get; set; } = "";
}
