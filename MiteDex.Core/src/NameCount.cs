namespace MiteDex.Core;

/// <summary>A name with how often it occurred.</summary>
public record NameCount(string Name, int Count);
