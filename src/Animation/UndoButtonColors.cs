using System.Drawing;
using App.Planning;

namespace Animation;

/// <summary>The accent colour that the task page's undo button takes.</summary>
internal static class UndoButtonColors
{
    public static readonly Color Accent = Palette2.Bleu;
}
