// Stands in for the part of System.Drawing (System.Drawing.Common) that TrayIcon uses, where the
// program is not built on Windows. Nothing is drawn. On Windows the real System.Drawing is used,
// through Windows Forms (net10.0-windows with UseWindowsForms).
namespace System.Drawing;

public abstract class Image;

[Flags]
public enum FontStyle { Regular = 0, Bold = 1 }

public sealed class Font
{
    internal Font() { }

    public Font(Font prototype, FontStyle newStyle) => Style = newStyle;

    public FontStyle Style { get; }
}

public sealed class Icon
{
    /// <summary>The icon of a file; here one icon stands for every file.</summary>
    public static Icon? ExtractAssociatedIcon(string filePath) => new();
}

public static class SystemIcons
{
    public static Icon Application { get; } = new();
}
