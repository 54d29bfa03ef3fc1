using System.Drawing;
using System.Windows.Forms;

namespace Domain;

/// <summary>Le texte qui se trouve sous le pointeur, pour la lecture vocale quand rien n'est sélectionné.</summary>
internal static class ContextMenuFilter
{
    /// <summary>
    /// Walks up from the control under the pointer: in a text box, the paragraph under the point; in a
    /// list, the item under the point; on a label or a button, its text. Null when nothing is found.
    /// </summary>
    public static string? GetTextAtPoint(Control? controle, Point ecran)
    {
        for (var c = controle; c != null; c = c.Parent)
        {
            switch (c)
            {
                case TextBoxBase zone when zone.TextLength > 0:
                {
                    string texte = zone.Text;
                    int index = Math.Min(Math.Max(zone.GetCharIndexFromPosition(zone.PointToClient(ecran)), 0), texte.Length - 1);
                    int debut = texte.LastIndexOf('\n', index) + 1;
                    int fin = texte.IndexOf('\n', index);
                    if (fin < 0) fin = texte.Length;
                    string ligne = fin > debut ? texte.Substring(debut, fin - debut).Trim() : "";
                    return ligne.Length > 0 ? ligne : null;
                }
                case ListBox liste:
                {
                    int index = liste.IndexFromPoint(liste.PointToClient(ecran));
                    return index >= 0 ? liste.GetItemText(liste.Items[index]) : null;
                }
                case Label or ButtonBase when !string.IsNullOrWhiteSpace(c.Text):
                    return c.Text;
            }
        }
        return null;
    }
}
