using System.Drawing;

namespace SOLMEVIO.Tools.WinFormsKit;

// Stand-in for the maker's Windows Forms helper library (themes and window placement), which is
// not to be had: only the members the window calls. The look stays the system's own.

/// <summary>What a piece of text is for, which decides how it is drawn.</summary>
public enum TextRole
{
    /// <summary>Explanations beside the controls: drawn in the system's grey text colour.</summary>
    Muted,
}

public static class ThemeManager
{
    /// <summary>The stand-in keeps the system's colours and fonts, so there is nothing to attach.</summary>
    public static void Attach(Form form) { }
}

public static class ThemeApplier
{
    public static void SetRole(Control control, TextRole role)
    {
        if (role == TextRole.Muted)
        {
            control.ForeColor = SystemColors.GrayText;
        }
    }
}

public static class ScreenFit
{
    /// <summary>The screen the mouse is on, where the person is looking when the window opens.</summary>
    public static readonly Func<Screen> CursorTarget = () => Screen.FromPoint(Cursor.Position);

    /// <summary>
    /// Sizes the form to <paramref name="preferred"/>, cut to the working area of the target screen
    /// but never below <paramref name="minimum"/>, and centres it there.
    /// </summary>
    public static void Init(Form form, Size preferred, Size minimum, Func<Screen> target)
    {
        var area = target().WorkingArea;
        var size = new Size(
            Math.Max(minimum.Width, Math.Min(preferred.Width, area.Width)),
            Math.Max(minimum.Height, Math.Min(preferred.Height, area.Height)));
        form.MinimumSize = minimum;
        form.StartPosition = FormStartPosition.Manual;
        form.Bounds = new Rectangle(
            area.Left + Math.Max(0, (area.Width - size.Width) / 2),
            area.Top + Math.Max(0, (area.Height - size.Height) / 2),
            size.Width,
            size.Height);
    }
}
