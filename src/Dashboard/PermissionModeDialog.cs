/*
 * Shows a modal choice between three permission modes, drawn as cards, and returns the chosen mode
 * string, or null when the dialog is not confirmed. The constructor builds the cards through
 * AddCard, and each card gets its own ModeCardHandler that knows the card's mode. Clicking a card
 * calls SelectMode, which updates the stored mode, highlights only the matching card and refreshes
 * the warning label. Double-clicking a card, the OK button and Enter all end with DialogResult.OK.
 * Escape and the cancel button close without it.
 */
using Animation;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Dashboard;

/// <summary>Mode de permission — interface en clair, correspondance technique interne.</summary>
internal sealed class PermissionModeDialog : Form
{
    public const string Auto = "auto";
    public const string ToutAutoriser = "bypassPermissions";
    public const string Fichiers = "acceptEdits";

    /// <summary>Ouvre la sélection ; renvoie le mode choisi ou <c>null</c>.</summary>
    public static string? ShowDialog(IWin32Window? aa, string actuel)
    {
        using PermissionModeDialog ab = new(actuel);
        // The mode is read after the modal loop ends and before the using block disposes the form.
        return ab.ShowDialog(aa) == DialogResult.OK ? ab.mode : null;
    }

    /// <summary>
    /// After construction this always holds the mode of one of the three cards.
    /// </summary>
    private string mode;
    /// <summary>
    /// List order follows the AddCard calls, which is also the order the cards appear on screen.
    /// </summary>
    private readonly List<(string Mode, ChoiceCard Carte)> cartes = [];
    /// <summary>
    /// A maximum width of 560 with height 0 makes the auto-sized label wrap at 560 px and grow in
    /// height as needed.
    /// </summary>
    private readonly Label avertissement = new()
    {
        AutoSize = true,
        MaximumSize = new Size(560, 0),
        ForeColor = Palette2.Orange,
        Font = new(StringResources.GetString162(), 9.5f),
        Margin = new(0, 4, 0, 0)
    };

    /// <summary>Libellé clair du mode.</summary>
    public static string GetModeText(string aa) => Translator.Translate(aa switch
    {
        var ab when ab == StringResources.GetString4413() => StringResources.GetString4415(),
        var ab when ab == StringResources.GetString4414() => StringResources.GetString4416(),
        _ => StringResources.GetString4417()
    });

    private static readonly Color Vert = Color.FromArgb(95, 208, 104);

    private PermissionModeDialog(string aa)
    {
        // Any value other than the two recognized modes, including unknown text, falls back to the
        // first card's mode, so one card is always selected.
        this.mode = (aa == StringResources.GetString4413() || aa == StringResources.GetString4414()) ? aa : StringResources.GetString622();
        Text = Translator.Translate(StringResources.GetString4418());
        Icon = Palette2.Icone;
        Font = new Font(StringResources.GetString162(), 10f);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // Layout sizes are given at 96 DPI and scaled to the screen's real DPI.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // The form grows or shrinks to fit the panel's contents.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        ShowInTaskbar = false;

        // Une presse franche, pas un exposé : trois cartes qui s'expliquent d'un coup d'œil.
        FlowLayoutPanel corps = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new(24, 18, 24, 16) };
        corps.Controls.Add(new Label { Text = Translator.Translate(StringResources.GetString4419()), AutoSize = true, Font = new Font(StringResources.GetString164(), 15f), ForeColor = Color.White });
        corps.Controls.Add(new Label
        {
            Text = Translator.Translate(StringResources.GetString4420()),
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            ForeColor = Palette2.TexteDiscret,
            Margin = new(0, 4, 0, 12)
        });

        // The first card's mode is the same fallback mode used in the constructor.
        AddCard(StringResources.GetString622(), StringResources.GetString4421(), StringResources.GetString4422(), Vert);
        AddCard(StringResources.GetString4413(), StringResources.GetString4423(), StringResources.GetString4424(), Palette2.Orange);
        AddCard(StringResources.GetString4414(), StringResources.GetString4425(), StringResources.GetString4426(), Palette2.TexteDiscret);
        foreach ((string _, ChoiceCard carte) in cartes)
        {
            corps.Controls.Add(carte);
        }
        // The warning is added after the cards, so it shows below them.
        corps.Controls.Add(avertissement);

        Button fermer = Palette2.CreateButton(Translator.Translate(StringResources.GetString4427()), 140, OnOkClick);
        fermer.BackColor = Color.FromArgb(56, 142, 60);
        fermer.ForeColor = Color.White;
        fermer.FlatAppearance.BorderColor = Vert;
        Button annuler = Palette2.CreateButton(Translator.Translate(StringResources.GetString210()), 110, OnCancelClick);
        FlowLayoutPanel boutons = new() { AutoSize = true, Margin = new(0, 16, 0, 0) };
        boutons.Controls.AddRange([fermer, annuler]);
        corps.Controls.Add(boutons);

        Controls.Add(corps);
        // Enter triggers the OK path. Escape clicks the cancel button, which closes without OK, so
        // the static ShowDialog returns null.
        AcceptButton = fermer;
        CancelButton = annuler;
        // This must run after the AddCard calls, because SelectMode walks the cards list; run
        // earlier, no card would be highlighted.
        SelectMode(mode);
    }

    private void AddCard(string aa, string ab, string ac, Color ad)
    {
        // A separate handler object per card holds that card's mode, so both of its events select
        // the right mode.
        var ae = new ModeCardHandler
        {
            Dialog = this,
            Mode = aa
        };
        ChoiceCard af = new(ab, ac, ad, 96);
        af.Click += ae.OnCardClick;
        af.DoubleClick += ae.OnCardDoubleClick;
        cartes.Add((ae.Mode, af));
    }

    private void SelectMode(string aa)
    {
        mode = aa;
        foreach ((string item, ChoiceCard carte) in cartes)
        {
            // Only the card whose mode equals the selection is marked as chosen; all others are
            // cleared.
            carte.Choisie = (item == aa);
        }
        // A warning is shown only for the GetString4413 mode. Settings are reloaded on each
        // selection, and the text depends on whether LancerAdmin is set.
        avertissement.Text = ((aa != StringResources.GetString4413()) ? StringResources.GetString138() : (AppSettings.LoadSettings().LancerAdmin ? Translator.Translate(StringResources.GetString4429()) : Translator.Translate(StringResources.GetString4428())));
        // Visibility is derived from the text: the label is hidden whenever it holds the
        // no-warning value.
        avertissement.Visible = (avertissement.Text != StringResources.GetString138());
    }

    private void OnOkClick(object? aa, EventArgs? ab)
    {
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnCancelClick(object? aa, EventArgs? ab)
    {
        // DialogResult is not set here; closing a modal form this way makes ShowDialog return
        // Cancel.
        Close();
    }

    // Double-clic : choisit et valide sur l'instant (reflexe dialogue système).
    private sealed class ModeCardHandler
    {
        public PermissionModeDialog Dialog;
        public string Mode;

        internal void OnCardClick(object? aa, EventArgs? ab)
        {
            Dialog.SelectMode(Mode);
        }

        internal void OnCardDoubleClick(object? aa, EventArgs? ab)
        {
            // Selecting before confirming makes the double-clicked card's mode the result.
            Dialog.SelectMode(Mode);
            Dialog.DialogResult = DialogResult.OK;
            Dialog.Close();
        }
    }
}
