// Stand-in for the STEP 7 project-file library, written from the bridge's calls: master systems
// and the nodes on them.
using System.Text.Json.Serialization;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Hardware.Step7V5;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Projectfolders;

namespace DotNetSiemensPLCToolBoxLibrary.DataTypes.Hardware
{
    public class MasterSystem : ProjectFolder
    {
        public List<MasterSystemNode> Children { get; set; } = new();
    }

    [JsonDerivedType(typeof(ProfibusNode), "ProfibusNode")]
    public class MasterSystemNode
    {
        public string? Name { get; set; }
        public int NodeId { get; set; }
    }
}

namespace DotNetSiemensPLCToolBoxLibrary.DataTypes.Hardware.Step7V5
{
    public class ProfinetMasterSystem : MasterSystem
    {
    }

    public class ProfibusMasterSystem : MasterSystem
    {
    }

    public class ProfibusNode : MasterSystemNode
    {
        public string? GsdFile { get; set; }
    }
}
