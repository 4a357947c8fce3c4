/*
 * These are the records for the client-server protocol. Activation sends a key with machine
 * details and gets a token back, and a module list pairs names with content.
 */
namespace MiteDex.Core;

public record ActivateRequest(
    string Key, string Hwid, string PcName, string Version, string Lang, string? UserName = null);

public record ActivateResponse(
    bool Ok, string? Error, string? Token,
    DateTime? KeyExpiresUtc, DateTime? TokenExpiresUtc, string? Note, string? OwnerName = null);

public record ModuleDto(string Name, string Content);

public record ModulesResponse(string Version, List<ModuleDto> Modules);
