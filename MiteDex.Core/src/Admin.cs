/*
 * Plain data types for keys, each carrying timing, device-limit and usage fields plus a list of
 * device records, with a status worked out on every read; the records after it carry request
 * bodies and report metadata.
 */
using System;
using System.Collections.Generic;

namespace MiteDex.Core;

public class DeviceRecord
{
    public string Hwid { get; set; } = "";
    public string PcName { get; set; } = "";
    public string UserName { get; set; } = "";
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
}

public class KeyRecord
{
    public string Code { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public long? DurationMinutes { get; set; }
    public bool StartsOnActivation { get; set; }
    public DateTime? ActivatedUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public bool Blocked { get; set; }
    public string Note { get; set; } = "";
    public string OwnerName { get; set; } = "";
    public int MaxDevices { get; set; } = 1;
    public List<DeviceRecord> Devices { get; set; } = new();
    public DateTime? LastSeenUtc { get; set; }
    public string LastIp { get; set; } = "";
    public int ActivationCount { get; set; }

    /// <summary>
    /// The checks run in a fixed order, so a blocked key reads "blocked" even after expiry, and an
    /// expired key reads "expired" even if never activated.
    /// </summary>
    public string Status
    {
        get
        {
            if (Blocked) return "blocked";
            // Compares against the current UTC clock on each read; a null ExpiresUtc never gives
            // "expired", and an expiry exactly equal to now is not yet expired.
            if (ExpiresUtc is { } exp && DateTime.UtcNow > exp) return "expired";
            if (ActivatedUtc == null) return "unused";
            return "active";
        }
    }
}

public record CreateKeysRequest(
    int Count,
    long? DurationMinutes,
    bool StartsOnActivation,
    int MaxDevices,
    string Note);

public record ExtendRequest(long Minutes);
public record NoteRequest(string Note);

public record ReportMeta(
    string Id, string Key, string KeyNote, string Hwid,
    string PcName, string Lang, DateTime CreatedUtc,
    int Errors, int Warnings, string UserName = "");
