/*
 * Builds a modal dialog that asks whether the application should start with administrator rights,
 * and a drawn card control used for the two answers. The pending answer lives in `autoriser`: it
 * is read from saved settings, and the two cards change it through `SetChoice`, which also keeps
 * their selected states opposite. Nothing is saved until OK runs `ApplyChoice`. That method may
 * first register the elevation task, then writes one settings override and closes the dialog.
 * Cancel closes without saving. `ChoiceCard` paints a rounded card with a radio circle and grows
 * its height to fit its wrapped text.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace Animation;

/// <summary>
/// Boîte de choix du démarrage Windows : lancer ou non l'application avec les droits
/// administrateur.
/// </summary>
internal sealed class ElevationDialog : Form
{
    /// <summary>
    /// Accent shared by the "yes" card, the OK button border and the status text when elevation is
    /// active.
    /// </summary>
    private static readonly Color Vert = Color.FromArgb(95, 208, 104);
    /// <summary>
    /// Pending choice: seeded from `LancerAdmin` and written to settings only by `ApplyChoice`.
    /// </summary>
    private bool autoriser;
    private readonly ChoiceCard oui;
    private readonly ChoiceCard non;
    private readonly Label etat;

    /// <summary>Affiche la fenêtre centrée au-dessus de <paramref name="owner"/>.</summary>
    public static new void Show(IWin32Window owner)
    {
        using ElevationDialog dialog = new(AppSettings.LoadSettings());
        // `ShowDialog` blocks until the dialog closes, and the `using` disposes the form
        // afterwards; settings are reloaded on every call.
        dialog.ShowDialog(owner);
    }

    /// <summary>Libellé traduit du mode de lancement enregistré.</summary>
    public static string GetPromptText(AppSettings settings) =>
        settings.LancerAdmin
            ? Translator.Translate(StringResources.GetString200())
            : Translator.Translate(StringResources.GetString199());

    /// <summary>
    /// The label is built first because `RefreshStatus`, called at the end of the constructor,
    /// writes into it.
    /// </summary>
    private ElevationDialog(AppSettings settings)
    {
        // Libellé d'état, placé avant les boutons de validation.
        etat = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Font = new Font(StringResources.GetString162(), 9.5f),
            Margin = new Padding(0, 10, 0, 0),
        };
        autoriser = settings.LancerAdmin;
        Text = Translator.Translate(StringResources.GetString201());
        Icon = Palette2.Icone;
        Font = new Font(StringResources.GetString162(), 10f);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // Layout values are given at 96 dpi and scaled to the screen's DPI.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // With `GrowAndShrink` the window takes the size of its content, so no fixed size is set.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        ShowInTaskbar = false;

        // Top-down flow with no wrapping stacks every control in a single column.
        FlowLayoutPanel flowLayoutPanel = new()
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(24, 18, 24, 16),
        };
        flowLayoutPanel.Controls.Add(new Label
        {
            Text = Translator.Translate(StringResources.GetString202()),
            AutoSize = true,
            Font = new Font(StringResources.GetString164(), 15f),
            ForeColor = Color.White,
        });
        // A maximum width of 560 with height 0 wraps the text at 560 px and leaves its height
        // free; this matches the cards' width.
        flowLayoutPanel.Controls.Add(new Label
        {
            Text = Translator.Translate(StringResources.GetString203()),
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            ForeColor = Palette2.TexteDiscret,
            Margin = new Padding(0, 4, 0, 12),
        });

        oui = new ChoiceCard(StringResources.GetString204(), StringResources.GetString205(), Vert);
        non = new ChoiceCard(StringResources.GetString206(), StringResources.GetString207(), Palette2.TexteDiscret);
        oui.Click += OnYesClick;
        non.Click += OnNoClick;
        flowLayoutPanel.Controls.Add(oui);
        flowLayoutPanel.Controls.Add(non);
        flowLayoutPanel.Controls.Add(new Label
        {
            Text = Translator.Translate(StringResources.GetString208()),
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            ForeColor = Color.FromArgb(130, 130, 130),
            Font = new Font(StringResources.GetString162(), 9f),
            Margin = new Padding(0, 10, 0, 0),
        });
        flowLayoutPanel.Controls.Add(etat);

        Button button = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString209()), 140, OnOkClick);
        button.BackColor = Color.FromArgb(56, 142, 60);
        button.ForeColor = Color.White;
        button.FlatAppearance.BorderColor = Vert;
        Button button2 = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString210()), 110, OnCancelClick);
        FlowLayoutPanel flowLayoutPanel2 = new()
        {
            AutoSize = true,
            Margin = new Padding(0, 16, 0, 0),
        };
        flowLayoutPanel2.Controls.AddRange([button, button2]);
        flowLayoutPanel.Controls.Add(flowLayoutPanel2);
        Controls.Add(flowLayoutPanel);
        // Enter triggers OK and Escape triggers Cancel.
        AcceptButton = button;
        CancelButton = button2;

        // Runs after both cards exist, because `SetChoice` writes to both of them.
        SetChoice(autoriser);
        RefreshStatus();
    }

    private void SetChoice(bool allow)
    {
        autoriser = allow;
        oui.Choisie = allow;
        non.Choisie = !allow;
    }

    // État réel du démarrage Windows.
    private void RefreshStatus()
    {
        // The status joins two fragments before translating: one for whether elevation is active,
        // one for whether the task is registered.
        string text = AdminElevation.Actif ? StringResources.GetString212() : StringResources.GetString211();
        string text2 = AdminElevation.IsTaskRegistered() ? StringResources.GetString213() : StringResources.GetString138();
        etat.Text = Translator.Translate(text + text2);
        etat.ForeColor = AdminElevation.Actif ? Vert : Palette2.TexteDiscret;
    }

    // Enregistre le choix ; si la tâche d'élévation ne peut pas être créée, prévient
    // et n'enregistre rien.
    private void ApplyChoice()
    {
        // The `finally` block restores the cursor even after the early return or an exception.
        UseWaitCursor = true;
        try
        {
            // Registration is tried only when allowing and no task exists yet. If it fails, a
            // message is shown and the method returns before saving or setting `DialogResult`, so
            // the dialog stays open.
            if (autoriser && !AdminElevation.IsTaskRegistered() && !AdminElevation.RegisterElevationTask())
            {
                MessageDialog.Ask(this, StringResources.GetString214(), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!autoriser)
            {
                AdminElevation.CanElevate();
            }

            // Saves a single override whose value is one of two strings, chosen by `autoriser`.
            AppSettings.SaveOverrides(new Dictionary<string, string>
            {
                [StringResources.GetString215()] = autoriser ? StringResources.GetString217() : StringResources.GetString216()
            });
            // An extra message is shown when elevation was chosen but the current process is not
            // elevated.
            if (autoriser && !AdminElevation.Actif)
            {
                MessageDialog.Ask(this, StringResources.GetString218(), Text);
            }

            // Setting `DialogResult` on a modal form closes it.
            DialogResult = DialogResult.OK;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void OnYesClick(object? sender, EventArgs e)
    {
        SetChoice(true);
    }

    private void OnNoClick(object? sender, EventArgs e)
    {
        SetChoice(false);
    }

    private void OnOkClick(object? sender, EventArgs e)
    {
        ApplyChoice();
    }

    private void OnCancelClick(object? sender, EventArgs e)
    {
        // Closes without setting `DialogResult` to OK and saves nothing.
        Close();
    }
}

/// <summary>
/// Carte de choix dessinée, avec un bouton radio rond.
/// </summary>
internal sealed class ChoiceCard : Control
{
    private readonly string titre;

    private readonly string texte;

    private readonly Color couleur;

    /// <summary>
    /// Drawn as a filled radio circle, a tinted fill and a thicker border in the accent colour.
    /// </summary>
    private bool choisie;

    /// <summary>
    /// True while the pointer is over the card; it lightens the fill only when the card is not
    /// selected.
    /// </summary>
    private bool survol;

    private readonly int minimum;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Choisie
    {
        get => choisie;
        // Invalidating forces a repaint with the new selected state.
        set { choisie = value; Invalidate(); }
    }

    public ChoiceCard(string title, string text, Color color, int minimumHeight = 84)
    {
        titre = Translator.Translate(title);
        texte = Translator.Translate(text);
        couleur = color;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, value: true);
        Size = new Size(560, minimumHeight);
        Margin = new Padding(0, 0, 0, 10);
        Cursor = Cursors.Hand;
        Font = new Font(StringResources.GetString162(), 9.5f);
        // Setting `Size` and `Font` above already ran `UpdateHeight` while `minimum` was still 0.
        // The explicit call after assigning it applies the real floor.
        minimum = minimumHeight;
        UpdateHeight();
    }

    // Hauteur ajustée au texte pour la largeur actuelle.
    private void UpdateHeight()
    {
        // The wrap width is `Width` minus 64: the 48 px text offset plus a 16 px right margin.
        // `Math.Max` keeps it at 1 or more on very narrow cards, and height 0 leaves the height
        // unbounded. Example: at 560 wide, text wraps at 496 px; if it measures 40 px tall,
        // 36+40+14=90 exceeds 84, so the card becomes 90 high.
        Size size = TextRenderer.MeasureText(texte, Font, new Size(Math.Max(1, Width - 64), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        int num = Math.Max(minimum, 36 + size.Height + 14);
        // Changing `Height` raises `OnSizeChanged`, which calls this method again. The second pass
        // computes the same value and stops here.
        if (Height != num)
        {
            Height = num;
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        UpdateHeight();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        UpdateHeight();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        survol = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        survol = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        // Clearing with the parent's background makes the corners outside the rounded path blend
        // in.
        graphics.Clear(Parent?.BackColor ?? Palette2.Fond);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath path = EffortDialog.RoundedPath(new RectangleF(1f, 1f, Width - 2.5f, Height - 2.5f), 14f);
        using SolidBrush solidBrush = new((survol && !choisie) ? Color.FromArgb(34, 34, 34) : CollapsiblePanel.FondCarte);
        // The base fill is drawn first; a selected card then gets a translucent accent layer on
        // top, with alpha 40.
        graphics.FillPath(solidBrush, path);
        if (choisie)
        {
            using SolidBrush solidBrush2 = new(Color.FromArgb(40, couleur));
            graphics.FillPath(solidBrush2, path);
        }

        using Pen pen = new(choisie ? couleur : Color.FromArgb(70, 70, 70), choisie ? 2f : 1f);
        graphics.DrawPath(pen, path);
        // An 18 px circle placed 18 px from the left and centred vertically.
        RectangleF rect = new(18f, Height / 2f - 9f, 18f, 18f);
        using (Pen pen2 = new(choisie ? couleur : Palette2.TexteDiscret, 1.6f))
        {
            graphics.DrawEllipse(pen2, rect);
        }

        if (choisie)
        {
            using SolidBrush solidBrush3 = new(couleur);
            // Shrinking 4.5 px on each side leaves a 9 px inner dot.
            graphics.FillEllipse(solidBrush3, RectangleF.Inflate(rect, -4.5f, -4.5f));
        }

        using Font font = new(StringResources.GetString164(), 11.5f);
        TextCapture.DrawText(graphics, titre, font, new Point(48, 12), choisie ? Color.White : Palette2.Texte, TextFormatFlags.NoPrefix);
        // The body starts at y=36 and uses width `Width` minus 64, the same values `UpdateHeight`
        // uses to measure, so the measured text fits.
        TextCapture.DrawText(graphics, texte, Font, new Rectangle(48, 36, Width - 64, Height - 44), Palette2.TexteDiscret, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }
}
