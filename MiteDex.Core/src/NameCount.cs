namespace MiteDex.Core;

/// <summary>Pojmenovaná hodnota s četností.</summary>
public record NameCount(string Name, int Count);
