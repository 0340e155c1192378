/*
 * Plain data for one block; Name and BlockType start empty, not null.
 */
namespace Step7Bridge.Models;

public class BlockInfoDto
{
    public string Name { get; set; } = "";
    public string BlockType { get; set; } = "";
    public int BlockNumber { get; set; }
    public bool Deleted { get; set; }
}
