/*
 * Lists every published version, one block each, and lets the user pick one. The fetch starts only
 * after the window is shown, so the status label can report progress, failure or the count while
 * the list fills. Clicking a block's button stores its publication in Choisie and ends the dialog
 * with OK. A cancellation source is cancelled on close, disposed with the form, and the loader
 * checks IsDisposed after its await before it touches any control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Planning;

namespace Animation;

/// <summary>
/// Fenêtre des changements — pour chacun, au premier coup d'œil : ça parle de
/// quoi et ça vient d'où.
/// </summary>
internal sealed class VersionPickerForm : Form
{
    /// <summary>
    /// Read only when loading starts, so the settings used are those current at that moment.
    /// </summary>
    private readonly Func<global::App.Drawing.AppSettings> config;
    /// <summary>
    /// Stays null unless a version button was clicked; callers should read it only after an OK
    /// result.
    /// </summary>
    public global::App.Planning.UpdateService.Publication? Choisie { get; private set; }
    private readonly FlowLayoutPanel liste = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        BackColor = Palette2.Fond,
        Padding = new Padding(20, 4, 20, 10),
    };
    private readonly Label etat = new()
    {
        AutoSize = true,
        ForeColor = Palette2.TexteDiscret,
        Margin = new Padding(0, 6, 0, 0),
    };
    private readonly CancellationTokenSource annulation = new();

    public VersionPickerForm(Func<global::App.Drawing.AppSettings> config)
    {
        this.config = config;
        Text = global::Resources.StringResources.FH();
        Icon = Palette2.Icone;
        Font = new Font(global::Resources.StringResources.GetString162(), 10f);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(720, 600);
        MinimumSize = new Size(560, 400);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;

        var retour = Palette2.CreateBarButton(global::Resources.StringResources.Fh(), 110, (_, _) => Close());
        retour.Margin = new Padding(0, 0, 14, 0);
        var titre = new Label
        {
            Text = global::Resources.StringResources.FI(),
            AutoSize = true,
            Font = new Font(global::Resources.StringResources.GetString164(), 16f),
            ForeColor = Palette2.Texte,
            Margin = new Padding(0, 0, 0, 0),
        };
        var entete = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        entete.Controls.AddRange([retour, titre]);

        var explication = new Label
        {
            Text = global::Resources.StringResources.Fi() + global::App.Planning.UpdateService.NomActuel + global::Resources.StringResources.FJ(),
            AutoSize = true,
            MaximumSize = new Size(660, 0),
            ForeColor = Palette2.TexteDiscret,
            Margin = new Padding(0, 8, 0, 0),
        };
        var haut = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(20, 16, 20, 8),
            BackColor = Palette2.Fond,
        };
        haut.Controls.AddRange([entete, explication, etat]);

        Controls.Add(liste);
        // Added after the list, so the header docks at the top first and the list fills what
        // remains.
        Controls.Add(haut);

        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // Loading is tied to Shown rather than the constructor, so the window is already visible
        // while the network call runs.
        Shown += SurAffichage;
        // Cancelling here stops a fetch still in flight when the window closes; the loader then
        // takes its catch path.
        FormClosed += delegate { annulation.Cancel(); };
    }
    protected override void Dispose(bool deposer)
    {
        // The token source is disposed only on explicit disposal, after FormClosed has already had
        // the chance to cancel it.
        if (deposer) annulation.Dispose();
        base.Dispose(deposer);
    }

    private async void SurAffichage(object? sender, EventArgs e) => await Charger();

    private async Task Charger()
    {
        etat.Text = global::Resources.StringResources.bFe();
        List<global::App.Planning.UpdateService.VersionPubliee> liste;
        try
        {
            liste = await global::App.Planning.UpdateService.FetchAllVersionsAsync(config(), annulation.Token);
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            // The form may have been disposed during the await, and its controls must not be
            // touched then.
            if (IsDisposed) return;
            etat.Text = global::Resources.StringResources.bFF() + e.Message;
            etat.ForeColor = Palette2.Orange;
            return;
        }
        if (IsDisposed) return;
        // With no versions one message is shown; otherwise the count is followed by a plural
        // suffix only when there is more than one, so 3 versions take the plural form and 1 does
        // not.
        etat.Text = liste.Count == 0
            ? global::Resources.StringResources.bFG()
            : TextFormatter.FormatCount(liste.Count, global::Resources.StringResources.MM()) + global::Resources.StringResources.bFf()
                + (liste.Count > 1 ? global::Resources.StringResources.Fd() : global::Resources.StringResources.GetString138()) + global::Resources.StringResources.GetString232();

        // Layout is suspended so all blocks are laid out in a single pass instead of once per
        // block.
        this.liste.SuspendLayout();
        foreach (var v in liste) this.liste.Controls.Add(CreerBloc(v));
        this.liste.ResumeLayout();
        AjusterLargeurs();
        // Hooked only after the blocks exist; the resize keeps their widths matched to the list.
        this.liste.Resize += (_, _) => AjusterLargeurs();
    }

    /// Chaque bloc occupe toute la largeur et adapte les messages en
    /// conséquence. On recalcule quand tout ça bouge.
    private void AjusterLargeurs()
    {
        Size ecran = liste.ClientSize;
        // Room for a vertical scrollbar is always reserved. With the list 720 pixels wide, its 40
        // pixels of padding and a 17-pixel scrollbar, blocks get 663, and they never get less than
        // 300.
        int largeur = ecran.Width - liste.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
        largeur = Math.Max(300, largeur);
        foreach (Control c in liste.Controls)
        {
            // Equal minimum and maximum widths fix each block's width; the height of 0 leaves
            // height free for auto-sizing.
            c.MaximumSize = c.MinimumSize = new Size(largeur, 0);
            foreach (var l in c.Controls.OfType<Label>())
                l.MaximumSize = new Size(Math.Max(200, largeur - 270), 0);
        }
    }

    private Control CreerBloc(global::App.Planning.UpdateService.VersionPubliee v)
    {
        var p = v.Publication;
        // The block for the running version is tinted green, and its button is disabled.
        bool actuelle = p.Numero == global::App.Planning.UpdateService.Actuelle;
        var bloc = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 2,
            AutoSize = true,
            BackColor = actuelle ? Color.FromArgb(30, 52, 34) : Palette2.FondBloc,
            Padding = new Padding(14, 10, 10, 10),
            Margin = new Padding(0, 0, 0, 8),
        };
        // The text column takes all spare width and the button column shrinks to fit the button.
        bloc.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        bloc.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var numero = new Label
        {
            Text = global::Resources.StringResources.dA() + p.Numero.ToString(3) + (actuelle ? global::Resources.StringResources.Fj() : global::Resources.StringResources.GetString138()),
            AutoSize = true,
            Font = new Font(global::Resources.StringResources.GetString164(), 11f),
            ForeColor = actuelle ? Color.FromArgb(95, 208, 104) : Palette2.Texte,
            Margin = Padding.Empty,
        };
        // Takes the first meaningful line of the notes. Each line is trimmed and stripped of
        // leading #, -, * and spaces, and lines that are empty, end with a colon or start with a
        // set prefix are skipped. For example, "## Changes:\n- Fixed export" yields "Fixed
        // export".
        string message = p.Notes.Split('\n')
            .Select(l => l.Trim().TrimStart('#', '-', '*', ' ').Replace(global::Resources.StringResources.kQ(), global::Resources.StringResources.GetString138()))
            .FirstOrDefault(l => l.Length > 0 && !l.EndsWith(':')
                && !l.StartsWith(global::Resources.StringResources.aNV(), StringComparison.OrdinalIgnoreCase))
            ?? global::Resources.StringResources.GetString138();
        // Date, source and message are joined, and any that are null or empty are left out, so a
        // version without a date shows only the other two.
        var meta = new Label
        {
            Text = string.Join(global::Resources.StringResources.GetString314(),
                new[]
                {
                    v.Le?.ToLocalTime().ToString(global::Resources.StringResources.FK()),
                    v.Source,
                    TextFormatter.Truncate(message, 110),
                }
                .Where(s => !string.IsNullOrEmpty(s))),
            AutoSize = true,
            MaximumSize = new Size(480, 0),
            ForeColor = Palette2.TexteDiscret,
            Font = new Font(global::Resources.StringResources.GetString162(), 9f),
            Margin = new Padding(0, 3, 0, 0),
        };
        // Three labels: one for the current version, one for older numbers, and one for newer
        // numbers.
        var bouton = Palette2.CreateBarButton(actuelle ? global::Resources.StringResources.Fl() : p.Numero < global::App.Planning.UpdateService.Actuelle
            ? global::Resources.StringResources.FL()
            : global::Resources.StringResources.Fk(),
            0,
            (_, _) =>
            {
                Choisie = p;
                // Setting DialogResult on a modal form closes it, so ShowDialog returns OK with
                // Choisie already set.
                DialogResult = DialogResult.OK;
            });
        bouton.AutoSize = true;
        bouton.Padding = new Padding(8, 0, 8, 0);
        bouton.Enabled = !actuelle;
        bouton.Anchor = AnchorStyles.Right;
        bouton.Margin = new Padding(10, 0, 0, 0);
        bloc.Controls.Add(numero, 0, 0);
        bloc.Controls.Add(meta, 0, 1);
        bloc.Controls.Add(bouton, 1, 0);
        // The button spans both rows and, anchored right, sits vertically centred at the block's
        // right edge.
        bloc.SetRowSpan(bouton, 2);
        return bloc;
    }
}
