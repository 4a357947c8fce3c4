/*
 * Tool button whose title and description are looked up by prefixing Id with "t_" and "d_".
 */
using System.Windows;

namespace MiteDex.Client;

/// <summary>Ein Werkzeugknopf.</summary>
public sealed class ToolItem : Observable
{
    public string Id { get; init; } = "";
    public string Glyph { get; init; } = "";
    public bool Confirm { get; init; }
    public string Title => Loc.I[$"t_{Id}"];
    public string Desc => Loc.I[$"d_{Id}"];
}
