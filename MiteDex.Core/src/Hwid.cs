/*
 * Builds a device identifier by joining registry values on Windows, or the machine id or host name
 * elsewhere, then hashing the prefixed text with SHA-256 into uppercase hex.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MiteDex.Core;

/// <summary>
/// Stable device fingerprint: a SHA-256 hash over machine, CPU and board identifiers
/// (or the machine id outside Windows).
/// </summary>
public static class Hwid
{
    public static string Get()
    {
        var sb = new StringBuilder();
        if (OperatingSystem.IsWindows())
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // A missing key or value appends nothing, but the separator is still written, so each
            // field keeps its slot in the joined text.
            sb.Append(hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid")).Append('|');
            using var cpu = hklm.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            sb.Append(cpu?.GetValue("ProcessorNameString")).Append('|').Append(cpu?.GetValue("Identifier")).Append('|');
            using var bios = hklm.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            sb.Append(bios?.GetValue("BaseBoardManufacturer")).Append('|').Append(bios?.GetValue("BaseBoardProduct")).Append('|');
            sb.Append(bios?.GetValue("SystemManufacturer")).Append('|').Append(bios?.GetValue("SystemProductName"));
        }
        else
        {
            // When /etc/machine-id is absent, the host name is used instead. Trim drops the
            // trailing newline so that it doesn't change the hash.
            sb.Append(File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName);
        }
        // The result is always 64 hex characters, whatever the length of the input.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("MiteDex|" + sb)));
    }
}
