// Stand-in for the System.Drawing icon types the tray uses (System.Drawing.Common's Icon is
// Windows-only on .NET 10; see README). An icon here holds no image.
namespace System.Drawing;

public sealed class Icon { }

public static class SystemIcons
{
    public static Icon Application { get; } = new();
}
