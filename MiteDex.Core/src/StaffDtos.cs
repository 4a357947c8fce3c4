/*
 * Positional records carry staff account data, plus login and account-creation requests and
 * responses; as records they compare by value, and trailing parameters such as Email default to
 * null.
 */
using System;

namespace MiteDex.Core;

public record StaffInfo(
    string Username,
    string DisplayName,
    string Role,
    bool TwoFactorActive,
    bool Require2fa,
    bool MustChangePassword,
    bool Disabled,
    DateTime CreatedUtc,
    DateTime? LastLoginUtc,
    bool Locked,
    string Email = null);

public record StaffLoginRequest(string Username, string Password, string Code);

public record StaffLoginResponse(
    bool Ok,
    string Error,
    string Token,
    string Username,
    string DisplayName,
    string Role,
    bool MustChangePassword,
    bool MustSetup2fa,
    string[] Permissions,
    string EmailHint = null);

public record StaffCreateRequest(
    string Username,
    string DisplayName,
    string Role,
    bool Require2fa,
    string Email = null,
    string Password = null);

/// <summary>
/// Returns the created account together with its InitialPassword as one value.
/// </summary>
public record StaffCreateResponse(StaffInfo Staff, string InitialPassword);
