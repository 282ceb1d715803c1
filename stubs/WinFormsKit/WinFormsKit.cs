using System.Drawing;

namespace SOLMEVIO.Tools.WinFormsKit;

// SKELETON: to be written (issue 7).
public enum TextRole { Muted }

public static class ThemeManager
{
    public static void Attach(Form form) { }
}

public static class ThemeApplier
{
    public static void SetRole(Control control, TextRole role) { }
}

public static class ScreenFit
{
    public static readonly Func<Screen> CursorTarget = () => Screen.FromPoint(Cursor.Position);
    public static void Init(Form form, Size preferred, Size minimum, Func<Screen> target) { }
}
