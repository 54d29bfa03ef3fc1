namespace App.Planning;

/// <summary>
/// Opens a context menu at a screen point. Windows of the app that close when they lose focus
/// check for this type among the active forms, so a menu opened from them does not close them.
/// </summary>
internal sealed class ContextMenuForm : Form
{
    /// <summary>
    /// Shows <paramref name="menu"/> at <paramref name="ecran"/>; with <paramref name="liberer"/>,
    /// the menu is disposed once it has closed (a menu built for one opening).
    /// </summary>
    public static void Show(ContextMenuStrip menu, Point ecran, bool liberer)
    {
        if (liberer)
            menu.Closed += (_, _) => menu.BeginInvoke(new Action(menu.Dispose));
        menu.Show(ecran);
    }
}
