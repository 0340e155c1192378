/*
 * Reads the currently loaded Step 7 V5 project and turns its hardware tree into nested anonymous
 * objects: stations, each with its master systems, CPUs and CPs, and the CPUs' and CPs' network
 * interfaces. GetHardwareConfig walks the tree and hands each recognised item to a static builder.
 * CPU and CP builders share one network-interface builder. Null names and addresses become empty
 * strings, so consumers always get strings.
 */
using DotNetSiemensPLCToolBoxLibrary.Projectfiles;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Network;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Hardware;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Hardware.Step7V5;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Projectfolders.Step7V5;

namespace Step7Bridge.Handlers;

public class HardwareHandler
{
    /// <summary>
    /// Invoked on every GetHardwareConfig call, so each call reads whichever project the delegate
    /// returns at that moment rather than one fixed at construction.
    /// </summary>
    private readonly Func<Step7ProjectV5?> _getProject;

    public HardwareHandler(Func<Step7ProjectV5?> getProject)
    {
        _getProject = getProject;
    }

    public object GetHardwareConfig()
    {
        // A project must already be loaded, because the result is dereferenced below without a
        // null check.
        var project = _getProject();

        var stations = new List<object>();

        // Only direct children of the project structure that are station configuration folders
        // become stations; all other items are skipped.
        foreach (var child in project!.ProjectStructure.SubItems)
        {
            if (child is StationConfigurationFolder stationFolder)
            {
                var cpus = new List<object>();
                var cps = new List<object>();
                var masterSystems = new List<object>();

                // Only the station folder's direct children are examined, and items that are not
                // CPUs, CPs or master systems are ignored.
                foreach (var item in stationFolder.SubItems)
                {
                    if (item is CPUFolder cpuFolder)
                    {
                        cpus.Add(BuildCpuDto(cpuFolder));
                    }
                    else if (item is CPFolder cpFolder)
                    {
                        cps.Add(BuildCpDto(cpFolder));
                    }
                    else if (item is MasterSystem masterSystem)
                    {
                        masterSystems.Add(BuildMasterSystemDto(masterSystem));
                    }
                }

                // The three lists stay empty, not null, when a station has no matching items.
                stations.Add(new
                {
                    name = stationFolder.Name ?? "",
                    type = stationFolder.StationType.ToString(),
                    masterSystems,
                    cpus,
                    cps
                });
            }
        }

        return new { stations };
    }

    private static object BuildCpuDto(CPUFolder cpu)
    {
        return new
        {
            name = cpu.Name ?? "",
            cpuType = cpu.CpuType.ToString(),
            orderNumber = cpu.MLFB_OrderNumber ?? "",
            rack = cpu.Rack,
            slot = cpu.Slot,
            networkInterfaces = BuildNetworkInterfaceDtos(cpu.NetworkInterfaces)
        };
    }

    private static object BuildCpDto(CPFolder cp)
    {
        return new
        {
            name = cp.Name ?? "",
            rack = cp.Rack,
            slot = cp.Slot,
            networkInterfaces = BuildNetworkInterfaceDtos(cp.NetworkInterfaces)
        };
    }

    private static object BuildMasterSystemDto(MasterSystem ms)
    {
        // A master system that is neither Profinet nor Profibus is reported as Unknown rather than
        // rejected.
        var systemType = ms is ProfinetMasterSystem ? "Profinet"
            : ms is ProfibusMasterSystem ? "Profibus" : "Unknown";

        var children = ms.Children.Select(n => new {
            name = n.Name ?? "",
            nodeId = n.NodeId,
            gsdFile = n is ProfibusNode pn ? (pn.GsdFile ?? "") : ""
        }).ToList();

        return new {
            name = ms.Name ?? "",
            systemType,
            children
        };
    }

    private static List<object> BuildNetworkInterfaceDtos(List<NetworkInterface>? interfaces)
    {
        // A null interface list yields an empty list, so the output always has an array here.
        if (interfaces == null) return new List<object>();

        // The explicit type arguments let the three branches, which build different anonymous
        // types, share one object-typed projection.
        return interfaces.Select<NetworkInterface, object>(ni =>
        {
            if (ni is EthernetNetworkInterface eth)
            {
                return new {
                    interfaceType = "Ethernet",
                    name = eth.Name ?? "",
                    ipAddress = eth.IpAddress?.ToString() ?? "",
                    subnetMask = eth.SubnetMask?.ToString() ?? "",
                    router = eth.Router?.ToString() ?? "",
                    mac = eth.Mac?.ToString() ?? "",
                    useIp = eth.UseIp,
                    useRouter = eth.UseRouter
                };
            }
            if (ni is MpiProfiBusNetworkInterface mpi)
            {
                return new {
                    interfaceType = mpi.NetworkInterfaceType.ToString(),
                    name = mpi.Name ?? "",
                    address = mpi.Address
                };
            }
            // Fallback for any other interface kind: only its type and name are kept.
            return new {
                interfaceType = ni.NetworkInterfaceType.ToString(),
                name = ni.Name ?? ""
            };
        }).ToList<object>();
    }
}
