using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace FenleRo.Shared;

/// <summary>
/// Collects the inventory the server registers the device by.
/// </summary>
public sealed class AuditCollector(ViewerSettings settings)
{
    public object Collect()
    {
        var rustDesk = RustDeskIntegration.Probe(settings);
        try
        {
            RustDeskIntegration.SaveProbe(SharedAppData.DirectoryPath, rustDesk);
        }
        catch
        {
        }

        return new Dictionary<string, object>
        {
            ["device_uid"] = GetDeviceUid(),
            ["computer_name"] = Environment.MachineName,
            ["user_name"] = Environment.UserName,
            ["os"] = RuntimeInformation.OSDescription,
            ["os_version"] = Environment.OSVersion.Version.ToString(),
            ["agent_version"] = ViewerBuildInfo.Version,
            ["viewer_token"] = settings.ViewerToken,
            ["rustdesk"] = new Dictionary<string, object?>
            {
                ["id"] = rustDesk.Id,
                ["status"] = rustDesk.Status,
                ["executable_path"] = rustDesk.ExecutablePath,
                ["version"] = rustDesk.Version,
                ["error"] = rustDesk.Error
            },
            ["processor_count"] = Environment.ProcessorCount,
            ["drives"] = DriveInfo.GetDrives()
                .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                .Select(drive => new Dictionary<string, object>
                {
                    ["name"] = drive.Name,
                    ["format"] = drive.DriveFormat,
                    ["total_bytes"] = drive.TotalSize,
                    ["free_bytes"] = drive.TotalFreeSpace
                })
                .ToList(),
            ["network_adapters"] = NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(adapter => new Dictionary<string, object>
                {
                    ["name"] = adapter.Name,
                    ["mac"] = BitConverter.ToString(adapter.GetPhysicalAddress().GetAddressBytes()),
                    ["ipv4_addresses"] = adapter.GetIPProperties().UnicastAddresses
                        .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(address => address.Address.ToString())
                        .ToList()
                })
                .ToList(),
            ["collected_at"] = DateTimeOffset.Now
        };
    }

    /// <summary>
    /// The first call stores a new id in the agent state, so later calls and other processes get
    /// the same one.
    /// </summary>
    public string GetDeviceUid()
    {
        var state = AgentStateStore.Load();
        if (!string.IsNullOrWhiteSpace(state.DeviceUid))
            return state.DeviceUid!;

        var deviceUid = Guid.NewGuid().ToString("N");
        AgentStateStore.MarkRegistrationPending(deviceUid, "Czekam na pierwszą rejestrację urządzenia.");
        return deviceUid;
    }
}
