/*
 * Defines three WinForms pieces: a panel that lets a provider draw itself and can lay a
 * translucent veil over it, a rounded pill sized to a translated label, and a modal folder picker
 * for an account service. The picker keeps the branch walked from the root in a list. Going down,
 * going up and creating a folder each change that list first, then reload the current folder's
 * children asynchronously. Confirming returns the last folder of the branch with its relative path
 * and its parent, or null when the dialog does not end with OK.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace Dashboard;

/// <summary>Aperçu d'un fournisseur, dessiné par lui-même ; estompé quand il est éteint.</summary>
internal sealed class DimmablePanel : Control
{
    /// <summary>
    /// Drawn on every paint; the dimmed flag is fixed at construction, so a change of state needs a
    /// new control.
    /// </summary>
    private readonly CloudProvider _fournisseur;
    private readonly bool _eteint;

    public DimmablePanel(CloudProvider fournisseur, bool eteint)
    {
        _fournisseur = fournisseur;
        _eteint = eteint;
        // User painting with double buffering means OnPaint does all the drawing off screen, which
        // avoids flicker when the provider draws.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.FromArgb(36, 37, 42);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The listed drawing errors are swallowed, so a provider that fails mid-draw leaves a
        // partly painted control instead of ending the paint cycle with an exception.
        try
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Insets the drawing area by 3 px on every side; a 100 by 60 control gives the
            // provider a 94 by 54 area at (3, 3).
            RectangleF zone = new(3, 3, Width - 6, Height - 6);
            _fournisseur.Draw(g, zone);
            if (_eteint)
            {
                // Voile semi-opaque : l'élément éteint reste reconnaissable, en plus pâle.
                using var voile = new SolidBrush(Color.FromArgb(165, BackColor));
                // The veil covers the whole client area, including the 3 px border, so border and
                // content fade equally.
                g.FillRectangle(voile, ClientRectangle);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OutOfMemoryException)
        {
        }
    }
}

/// <summary>Pastille aux angles arrondis portant un libellé traduit.</summary>
internal sealed class PillLabel : Control
{
    public PillLabel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint, true);
        Font = new Font(StringResources.GetString164(), 7.5f);
        // Measures the same translated text that OnPaint draws, using NoPadding, so the pill fits
        // its label exactly.
        Size size = TextRenderer.MeasureText(Translator.Translate(StringResources.GetString3622()), Font, Size.Empty,
            TextFormatFlags.NoPadding);
        // Adds 14 px of width and 4 px of height around the text; text measured at 40 by 13 gives
        // a 54 by 17 pill.
        Size = new Size(size.Width + 14, size.Height + 4);
        BackColor = Color.FromArgb(36, 37, 42);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        try
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset keeps the antialiased edge inside the bounds, and a radius of
            // half the height makes both ends fully round; at 17 px high the radius is 7.75.
            using (var path = PathHelper.CreateRoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), (Height - 1.5f) / 2))
            using (var brosse = new SolidBrush(Color.FromArgb(62, 64, 72)))
                g.FillPath(brosse, path);
            TextRenderer.DrawText(g, Translator.Translate(StringResources.GetString3622()), Font, ClientRectangle,
                Color.FromArgb(185, 190, 200), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
        }
    }
}

/// <summary>Sélecteur de dossier dans l'espace — arbre navigable.</summary>
internal sealed partial class FolderPickerDialog : Form
{
    private readonly IAccountService _espace;
    /// <summary>La branche, racine exclue : sa longueur dit la profondeur atteinte.</summary>
    private readonly System.Collections.Generic.List<FileEntry> _chemin = new();
    private readonly ListBox _liste;
    private readonly Label _ou = new();
    private readonly Label _etat = new();
    private readonly Button _monter;
    private readonly Button _nouveau;
    private readonly Button _choisir;
    /// <summary>
    /// Current listing; its order matches the ListBox items one for one, so Tracer and Descendre
    /// can index it with the ListBox indexes.
    /// </summary>
    private System.Collections.Generic.List<FileEntry> _dossiers = new();

    /// <summary>Ouvre le sélecteur ; null si rien n'a été choisi.</summary>
    public static (FileEntry Selection, string CheminRelatif, FileEntry? Parent, string ParentRelatif)? Show(IWin32Window? proprietaire, IAccountService espace, string racine)
    {
        using var f = new FolderPickerDialog(espace, racine);
        // Any way of closing other than Choisir leaves DialogResult unset, so only a confirmed
        // choice returns a value.
        return f.ShowDialog(proprietaire) == DialogResult.OK ? f._choisi : null;
    }

    private FolderPickerDialog(IAccountService espace, string racine)
    {
        _espace = espace;
        Text = Translator.Translate(StringResources.GetString3623()) + StringResources.GetString314() + racine;
        Icon = Palette2.Icone;
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        Font = new Font(StringResources.GetString162(), 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(500, 470);

        var en = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 92, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new Padding(22, 16, 22, 0), BackColor = Palette2.Fond };
        en.Controls.Add(new Label { Text = Translator.Translate(StringResources.GetString3624()), AutoSize = true,
            Font = new Font(StringResources.GetString164(), 13f), ForeColor = Color.White });
        _ou.AutoSize = true; _ou.MaximumSize = new Size(456, 0); _ou.ForeColor = Color.FromArgb(120, 170, 255);
        _ou.UseMnemonic = false; // des noms de dossier peuvent porter des « & »
        _etat.AutoSize = true; _etat.ForeColor = Palette2.TexteDiscret; _etat.Font = new Font(StringResources.GetString162(), 9f);
        en.Controls.AddRange(new Control[] { _ou, _etat });

        _liste = new ListBox(); _liste.Dock = DockStyle.Fill; _liste.BorderStyle = BorderStyle.None;
        _liste.BackColor = Color.FromArgb(36, 37, 42); _liste.ForeColor = Palette2.Texte;
        // Fixed owner drawing hands each 30 px row to Tracer; turning off IntegralHeight lets the
        // list fill its panel without snapping to whole rows.
        _liste.DrawMode = DrawMode.OwnerDrawFixed; _liste.ItemHeight = 30; _liste.IntegralHeight = false;
        _liste.DrawItem += Tracer; _liste.DoubleClick += (_, _) => Descendre(); _liste.KeyDown += Toucher;

        var corps = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 4, 22, 8), BackColor = Palette2.Fond };
        corps.Controls.Add(_liste);

        var bas = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(22, 10, 22, 12), BackColor = Palette2.Barre };
        // The choose button goes through Quitter to Choisir, which is the only place that sets
        // DialogResult.
        _choisir = Palette2.Bouton(Translator.Translate(StringResources.GetString3625()), 160, Quitter); _choisir.BackColor = Palette2.Bleu;
        _choisir.FlatAppearance.BorderColor = Palette2.Bleu; _choisir.ForeColor = Color.White;
        _choisir.Margin = System.Windows.Forms.Padding.Empty;
        _nouveau = Palette2.Bouton(StringResources.GetString3613() + Translator.Translate(StringResources.GetString3626()), 150, (_, _) => Creer()); _nouveau.Margin = new Padding(0, 0, 10, 0);
        _monter = Palette2.Bouton(StringResources.GetString3627(), 44, (_, _) => Monter()); _monter.Margin = new Padding(0, 0, 10, 0);
        bas.Controls.AddRange(new Control[] { _choisir, _nouveau, _monter });

        Controls.Add(corps); Controls.Add(en); Controls.Add(bas);
        // Docked controls are laid out from the back of the z-order, so bringing the Fill panel to
        // the front makes it take what is left after the top and bottom bands.
        corps.BringToFront();
        // The first load of the root waits for Shown, so the window is already visible when the
        // status text and list update.
        Shown += (_, __) => ChargerAsync();
    }

    private void Tracer(object? sender, DrawItemEventArgs e)
    {
        // Skips indexes outside the listing, such as -1 when the list is empty.
        if (e.Index < 0 || e.Index >= _dossiers.Count) return;
        using var fond = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Palette2.Selection : _liste.BackColor);
        e.Graphics.FillRectangle(fond, e.Bounds);
        // NoPrefix makes a folder name draw any ampersand literally; EndEllipsis cuts long names
        // at the right edge.
        TextRenderer.DrawText(e.Graphics, StringResources.GetString2510() + _dossiers[e.Index].Name, _liste.Font,
            new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 14, e.Bounds.Height), Palette2.Texte,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// Builds the path from the names in the branch; an empty branch, meaning the root, gives an
    /// empty string.
    /// </summary>
    private string Relatif() => string.Join(StringResources.GetString846(), _chemin.Select(d => d.Name));

    /// <summary>Dossier courant : le dernier de la branche, ou la racine.</summary>
    private string IdCourant => _chemin.Count == 0 ? _espace.RacineId : _chemin[_chemin.Count - 1].Id;

    private async void Creer()
    {
        string? nom = InputDialog.ShowInputDialog(this, Translator.Translate(StringResources.GetString3626()),
            Translator.Translate(StringResources.GetString9647()), StringResources.GetString1197(), false, false);
        // A cancelled prompt returns null and an empty entry is ignored; in both cases nothing is
        // created.
        if (nom == null || nom.Length == 0) return;
        using var jeton = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        // The new folder is appended to the branch, so the reload that follows opens the folder
        // just created.
        try { _chemin.Add(await _espace.CreateFolder(IdCourant, nom.Trim(), jeton.Token)); }
        catch (Exception ex) when (ex is ProviderException || ex is OperationCanceledException) { _etat.Text = ex is ProviderException te ? te.Message : Translator.Translate(StringResources.GetString9646()); _etat.ForeColor = Palette2.Rouge; return; }
        ChargerAsync();
    }

    private void Descendre()
    {
        if (_liste.SelectedIndex < 0 || _liste.SelectedIndex >= _dossiers.Count) return;
        // Moves into the selected folder; the guard above ignores the call when no row is
        // selected.
        _chemin.Add(_dossiers[_liste.SelectedIndex]);
        ChargerAsync();
    }

    private void Monter()
    {
        if (_chemin.Count == 0) return;
        // Dropping the last entry returns to the parent; at the root there is nothing to drop.
        _chemin.RemoveAt(_chemin.Count - 1);
        ChargerAsync();
    }

    private (FileEntry Selection, string CheminRelatif, FileEntry? Parent, string ParentRelatif)? _choisi;

    private void Choisir()
    {
        // OK prend le dossier affiché, non la ligne sélectionnée dans la liste.
        if (_chemin.Count == 0) return; // la racine même n'est pas un destinataire
        // Example: for the branch A, B, C the result is C, the path A, B, C, the parent B and the
        // parent path A, B; with a one-entry branch the parent is null and its path is empty.
        FileEntry? parent = _chemin.Count <= 1 ? null : _chemin[_chemin.Count - 2];
        _choisi = (_chemin[_chemin.Count - 1], Relatif(), parent,
            string.Join(StringResources.GetString846(), _chemin.Take(_chemin.Count - 1).Select(d => d.Name)));
        DialogResult = DialogResult.OK;
    }

    private void Quitter(object? sender, EventArgs e) => Choisir();

    /// <summary>Lit les sous-dossiers du dossier courant (hors corbeille) et les affiche, avec le
    /// chemin parcouru ; une erreur du service s'affiche en rouge et laisse la liste vide.</summary>
    private async void ChargerAsync()
    {
        _ou.Text = _chemin.Count == 0 ? Translator.Translate(StringResources.GetString3623()) : Relatif();
        _etat.ForeColor = Palette2.TexteDiscret;
        // Disabling the list while loading blocks going down or Enter on rows that are about to be
        // replaced.
        _etat.Text = "…";
        _monter.Enabled = _chemin.Count > 0;
        _choisir.Enabled = _chemin.Count > 0;
        _liste.Enabled = false;
        // Same 40-second limit as folder creation.
        using var jeton = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        try
        {
            // Keeps only folders that are not in the trash and sorts them by name, ignoring case
            // and following the current culture.
            _dossiers = (await _espace.GetItem(IdCourant, jeton.Token))
                .Where(d => d.Dossier && !d.Corbeille).OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            _etat.Text = string.Empty;
        }
        catch (Exception ex) when (ex is ProviderException || ex is OperationCanceledException)
        {
            _dossiers = new();
            _etat.Text = ex is ProviderException te ? te.Message : Translator.Translate(StringResources.GetString9646());
            _etat.ForeColor = Palette2.Rouge;
        }
        // The dialog may close while the service call is pending; the controls are then disposed
        // and must not be touched.
        if (IsDisposed) return;
        _liste.BeginUpdate();
        _liste.Items.Clear();
        // The items are filled in the same order as the listing, which keeps the index mapping
        // that Tracer and Descendre rely on.
        foreach (FileEntry dossier in _dossiers) _liste.Items.Add(dossier.Name);
        _liste.EndUpdate();
        _liste.Enabled = true;
    }

    private void Toucher(object? sender, KeyEventArgs e)
    {
        // Enter goes into the selected folder, the same as a double-click.
        if (e.KeyCode == Keys.Enter) Descendre();
    }
}
