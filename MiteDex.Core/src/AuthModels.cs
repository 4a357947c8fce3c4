/*
 * Immutable request and response records for staff account edits, password changes and resets,
 * e-mail two-factor setup, code entry, and the signed-in user's profile and permissions.
 */
namespace MiteDex.Core;

/// <summary>
/// Disabled and Require2fa are nullable, so a request may leave them unset; Email defaults to null
/// when omitted.
/// </summary>
public record StaffUpdateRequest(string DisplayName, string Role, bool? Disabled, bool? Require2fa, string? Email = null);

public record PasswordChangeRequest(string OldPassword, string NewPassword);

public record PasswordResetResponse(string TemporaryPassword);

/// <summary>E-mail address for setting up 2FA.</summary>
public record EmailSetupRequest(string Email);

public record EmailSetupResponse(string EmailHint);

public record CodeRequest(string Code);

public record MeResponse(string Username, string DisplayName, string Role, string[] Permissions,
    bool TwoFactorActive, bool MustChangePassword, bool MustSetup2fa, string? Email = null);
