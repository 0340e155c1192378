// Stand-in for the STEP 7 project-file library, written from the bridge's calls: the network
// interfaces of CPUs and CPs.
using System.Text.Json.Serialization;

namespace DotNetSiemensPLCToolBoxLibrary.DataTypes.Network;

public enum NetworkType
{
    Ethernet,
    Mpi,
    Profibus,
}

[JsonDerivedType(typeof(EthernetNetworkInterface), "Ethernet")]
[JsonDerivedType(typeof(MpiProfiBusNetworkInterface), "MpiProfibus")]
public class NetworkInterface
{
    public NetworkType NetworkInterfaceType { get; set; }
    public string? Name { get; set; }
}

public class EthernetNetworkInterface : NetworkInterface
{
    public EthernetNetworkInterface() => NetworkInterfaceType = NetworkType.Ethernet;

    public string? IpAddress { get; set; }
    public string? SubnetMask { get; set; }
    public string? Router { get; set; }
    public string? Mac { get; set; }
    public bool UseIp { get; set; }
    public bool UseRouter { get; set; }
}

public class MpiProfiBusNetworkInterface : NetworkInterface
{
    public int Address { get; set; }
}
