// Stand-in for the MiteDex server (not in this repository): its settings and records.
using MiteDex.Core;

namespace MiteDex.Server;

/// <summary>data/config.json: HTTPS port, local admin port and admin token.</summary>
public sealed class Config
{
    public int Port { get; set; } = 8443;
    public int AdminPort { get; set; } = 8444;
    public string AdminToken { get; set; } = "";
}

/// <summary>A staff account; the password is kept as a PBKDF2 hash.</summary>
public sealed class StaffRecord
{
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = Roles.Support;
    public string? Email { get; set; }
    public string PasswordHash { get; set; } = "";
    public string PasswordSalt { get; set; } = "";
    public bool TwoFactorActive { get; set; }
    public bool Require2fa { get; set; }
    public bool MustChangePassword { get; set; }
    public bool Disabled { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? LastLoginUtc { get; set; }
    /// <summary>The last mailed code and, during 2FA setup, the e-mail it went to.</summary>
    public string? PendingCode { get; set; }
    public string? PendingEmail { get; set; }

    public StaffInfo Info() => new(Username, DisplayName, Role, TwoFactorActive, Require2fa, MustChangePassword,
        Disabled, CreatedUtc, LastLoginUtc, false, Email!);
}

/// <summary>data/db.json: every record the server keeps.</summary>
public sealed class Db
{
    public List<KeyRecord> Keys { get; set; } = new();
    public List<ReportFull> Reports { get; set; } = new();
    public List<Ticket> Tickets { get; set; } = new();
    public List<StaffRecord> Staff { get; set; } = new();
    /// <summary>Times of activation attempts and of update downloads, for the daily statistics.</summary>
    public List<DateTime> Activations { get; set; } = new();
    public List<DateTime> Downloads { get; set; } = new();
    public UpdateInfo? Update { get; set; }
}
