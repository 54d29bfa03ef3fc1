using System.Drawing.Drawing2D;
using App.Planning;

namespace IdeaBoard2;

/// <summary>
/// Fenêtres surgissantes du programme : menus, bulles d'aide et boîtes de message. Quand l'écran
/// simple est affiché (<see cref="Actif"/>), menus et boîtes prennent l'habillage sombre du
/// programme au lieu de l'aspect natif.
/// </summary>
internal static class PopupHelpers
{
    public static readonly Color VertClair = Color.FromArgb(95, 208, 104);

    /// <summary>Dit si l'écran simple est affiché ; posé par la fenêtre principale.</summary>
    public static Func<bool>? Actif { get; set; }

    /// <summary>Les fenêtres surgissantes du programme remplacent les natives.</summary>
    public static bool EstActif => Actif?.Invoke() == true;

    /// <summary>Bulle d'aide aux délais communs.</summary>
    public static ToolTip CreateTooltip() => new() { InitialDelay = 400, ReshowDelay = 100, AutoPopDelay = 15000, ShowAlways = true };

    /// <summary>Rectangle arrondi (le chemin appartient à l'appelant).</summary>
    public static GraphicsPath CreateRoundedPath(RectangleF zone, float rayon) => ClaudeRunner.ProviderIcons2.CreateRoundedPath(zone, rayon);

    /// <summary>
    /// Affiche le menu au point d'écran donné, habillé, quand les fenêtres du programme sont
    /// actives ; sinon ne fait rien et répond <see langword="false"/> pour que l'appelant le place
    /// lui-même. Avec <paramref name="retourner"/>, un menu qui déborderait en bas s'ouvre vers le haut.
    /// </summary>
    public static bool TryShowContextMenu(ToolStripDropDown menu, Point position, bool retourner)
    {
        if (!EstActif) return false;
        Habiller(menu);
        var zone = Screen.FromPoint(position).WorkingArea;
        var taille = menu.GetPreferredSize(Size.Empty);
        var sens = retourner && position.Y + taille.Height > zone.Bottom ? ToolStripDropDownDirection.AboveRight : ToolStripDropDownDirection.BelowRight;
        menu.Show(position, sens);
        return true;
    }

    /// <summary>Habille le menu à chaque ouverture tant que les fenêtres du programme sont actives.</summary>
    public static void AttachOpeningHandler(ToolStripDropDown menu)
    {
        menu.Opening += delegate
        {
            if (EstActif) Habiller(menu);
        };
    }

    private static void Habiller(ToolStripDropDown menu)
    {
        menu.BackColor = Palette2.FondBloc;
        menu.ForeColor = Palette2.Texte;
        menu.Font = Fonts.Normale;
        foreach (ToolStripItem element in menu.Items)
        {
            element.BackColor = Palette2.FondBloc;
            element.ForeColor = Palette2.Texte;
        }
    }

    /// <summary>La boîte de message du programme, aux couleurs de l'écran simple.</summary>
    public static DialogResult ShowMessage(IWin32Window? proprietaire, string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        using var boite = new Form
        {
            Text = Translator.Translate(title),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = proprietaire is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            BackColor = Palette2.Fond,
            ForeColor = Palette2.Texte,
            Font = Fonts.Normale,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16),
        };
        var texte = new Label { Text = message, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 0, 0, 16) };
        var barre = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        var reponses = buttons switch
        {
            MessageBoxButtons.OKCancel => new[] { DialogResult.OK, DialogResult.Cancel },
            MessageBoxButtons.YesNo => new[] { DialogResult.Yes, DialogResult.No },
            MessageBoxButtons.YesNoCancel => new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel },
            MessageBoxButtons.RetryCancel => new[] { DialogResult.Retry, DialogResult.Cancel },
            MessageBoxButtons.AbortRetryIgnore => new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore },
            _ => new[] { DialogResult.OK },
        };
        // The last answer is the one that cancels (Escape); the first is the default (Enter).
        foreach (var reponse in reponses.Reverse())
        {
            var bouton = Palette2.CreateBarButton(reponse.ToString(), 100, delegate { });
            bouton.DialogResult = reponse;
            barre.Controls.Add(bouton);
        }
        boite.AcceptButton = (IButtonControl)barre.Controls[barre.Controls.Count - 1];
        boite.CancelButton = (IButtonControl)barre.Controls[0];
        if (icon is MessageBoxIcon.Warning or MessageBoxIcon.Error) texte.ForeColor = icon == MessageBoxIcon.Error ? Palette2.Rouge : Palette2.Orange;
        var pile = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        pile.Controls.Add(texte, 0, 0);
        pile.Controls.Add(barre, 0, 1);
        boite.Controls.Add(pile);
        return proprietaire is null ? boite.ShowDialog() : boite.ShowDialog(proprietaire);
    }
}
