/*
 * Builds a one-shot snapshot of the local machine. Name, user and core count come straight from
 * Environment, while hostname, IPv4 address, OS description, CPU name, RAM and login time each
 * come from a separate probe. Each probe catches its own exceptions, so a failing source leaves
 * only that field null, except the OS description, which falls back to Environment.OSVersion. The
 * probes run in the initializer's order and share no state.
 */
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using Microsoft.Win32;

namespace EvdeVex.Core;

public static class MachineInfoCollector
{
    public static MachineInfoSnapshot Collect()
    {
        return new MachineInfoSnapshot
        {
            ComputerName = Environment.MachineName,
            LocalHostname = SafeGetHostname(),
            LocalUsername = Environment.UserName,
            InternalIp = SafeGetInternalIp(),
            WindowsVersion = SafeGetWindowsVersion(),
            CpuName = SafeGetCpuName(),
            CpuCores = Environment.ProcessorCount,
            TotalRamMb = SafeGetTotalRamMb(),
            LastLoginAt = SafeGetLastLoginAt()
        };
    }

    private static DateTime? SafeGetLastLoginAt()
    {
        try
        {
            // The start time of the first process named explorer, converted to UTC, stands in for
            // the login time. The result is null when no such process is running, and also when
            // reading StartTime throws (for example, on another user's process).
            using var p = Process.GetProcessesByName("explorer").FirstOrDefault();
            return p?.StartTime.ToUniversalTime();
        }
        catch { return null; }
    }

    private static string? SafeGetHostname()
    {
        try { return Dns.GetHostName(); } catch { return null; }
    }

    private static string? SafeGetInternalIp()
    {
        try
        {
            using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends no datagram; it only makes the OS pick the local
            // interface that would route to that address, and that interface's address is read
            // back.
            sock.Connect("8.8.8.8", 65530);
            var endpoint = sock.LocalEndPoint as IPEndPoint;
            return endpoint?.Address.ToString();
        }
        catch
        {
            try
            {
                // Fallback when no route exists: the first IPv4 address the host name resolves to,
                // or null.
                var host = Dns.GetHostEntry(Dns.GetHostName());
                var ipv4 = host.AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return ipv4?.ToString();
            }
            catch { return null; }
        }
    }

    private static string? SafeGetWindowsVersion()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var productName = key?.GetValue("ProductName") as string;
            // Windows 11 keeps reporting the "Windows 10" product name, so DisplayVersion
            // (e.g. "23H2") is the only reliable source of the actual feature version.
            var displayVersion = key?.GetValue("DisplayVersion") as string
                                 ?? key?.GetValue("ReleaseId") as string;
            var build = key?.GetValue("CurrentBuildNumber") as string;

            if (string.IsNullOrWhiteSpace(productName))
            {
                return Environment.OSVersion.VersionString;
            }

            // Blank parts are dropped before joining, so "Windows 10 Pro", "22H2" and "19045" give
            // "Windows 10 Pro 22H2 (build 19045)".
            var parts = new[] { productName, displayVersion, build != null ? $"(build {build})" : null }
                .Where(p => !string.IsNullOrWhiteSpace(p));
            return string.Join(" ", parts);
        }
        catch
        {
            return Environment.OSVersion.VersionString;
        }
    }

    private static string? SafeGetCpuName()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
            foreach (var mo in searcher.Get())
            {
                // Only the first processor returned is read.
                return mo["Name"]?.ToString()?.Trim();
            }
        }
        catch { }
        return null;
    }

    private static int? SafeGetTotalRamMb()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            foreach (var mo in searcher.Get())
            {
                if (mo["TotalPhysicalMemory"] is ulong bytes)
                {
                    // Integer division truncates to whole mebibytes, so 17179869184 bytes gives
                    // 16384.
                    return (int)(bytes / (1024 * 1024));
                }
            }
        }
        catch { }
        return null;
    }
}
