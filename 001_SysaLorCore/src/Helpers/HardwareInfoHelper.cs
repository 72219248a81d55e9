/*
 * Builds a 13-character machine id from the first processor's id, the first baseboard serial and
 * the MAC of the first network interface that is up and is neither loopback nor tunnel. The three
 * values are joined with dashes, hashed with SHA-256, and the 32-byte digest is folded into
 * base-62 characters. Each lookup falls back to a fixed text when the value is missing or an
 * exception occurs. The id therefore stays the same only while the same hardware and the same
 * first active adapter are reported.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace SysaLor.Core.Helpers;

public static class HardwareInfoHelper
{
    private const string Base62Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    public static string GenerateClientId()
    {
        string cpuId = GetCpuId();
        string motherboardId = GetMotherboardId();
        string macAddress = GetMacAddress();

        string rawString = $"{cpuId}-{motherboardId}-{macAddress}";
        
        using var sha256 = SHA256.Create();
        byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawString));
        
        return ToBase62(bytes);
    }

    private static string GetCpuId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            var result = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
            return result?["ProcessorId"]?.ToString()?.Trim() ?? "UNKNOWN_CPU";
        }
        catch { return "ERR_CPU"; }
    }

    private static string GetMotherboardId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            var result = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
            return result?["SerialNumber"]?.ToString()?.Trim() ?? "UNKNOWN_MB";
        }
        catch { return "ERR_MB"; }
    }

    private static string GetMacAddress()
    {
        try
        {
            // The order of interfaces comes from the OS. If a different adapter becomes the first
            // one up, the MAC changes and so does the id.
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(nic => nic.OperationalStatus == OperationalStatus.Up && 
                                       nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                       nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
            
            return nic?.GetPhysicalAddress().ToString() ?? "UNKNOWN_MAC";
        }
        catch { return "ERR_MAC"; }
    }

    private static string ToBase62(byte[] bytes)
    {
        StringBuilder result = new();
        
        for (int i = 0; i < 13; i++)
        {
            // Byte i is XORed with its mirror byte 31-i, so the 13 pairs use bytes 0–12 and 19–31
            // and leave bytes 13–18 unused. For example, 0x41 and 0x03 give 0x42 = 66, and 66 % 62
            // = 4 selects '4'. Since 256 = 4×62 + 8, characters 0–7 come up slightly more often.
            int value = (bytes[i] ^ bytes[31 - i]) & 0xFF;
            result.Append(Base62Chars[value % 62]);
        }

        return result.ToString();
    }
}
