/*
 * Immutable description of a game with properties a WPF view can bind to, which hide the play,
 * verify and folder controls when their target is missing.
 */
using System.IO;
using System.Windows;

namespace MiteDex.Client;

public sealed class GameItem
{
    public string Source { get; init; } = "";
    public string AppId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Dir { get; init; } = "";
    public string Launch { get; init; } = "";
    public string Verify { get; init; } = "";
    public double SizeGB { get; init; }

    /// <summary>
    /// For example, 12.345 gives "12.3 GB"; zero or a negative size gives an empty string.
    /// </summary>
    public string SizeText => SizeGB > 0 ? $"{SizeGB:0.0} GB" : "";
    public Visibility PlayVisibility => string.IsNullOrEmpty(Launch) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility VerifyVisibility => string.IsNullOrEmpty(Verify) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Checks the disk on every read, so the result follows whether the folder exists right now.
    /// </summary>
    public Visibility FolderVisibility => Directory.Exists(Dir) ? Visibility.Visible : Visibility.Collapsed;
}
