/*
 * Hosts an embedded WebView2 browser for a chat site, with a toolbar row above it, and sends the
 * site's downloads into a local folder. The browser starts lazily: the first time the control is
 * visible, _Initialiser creates the environment on a shared profile folder and wires the
 * navigation, new-window and download handlers. Addresses asked for before then wait in enAttente
 * and are opened once the core is ready. Each completed download sets dernierRecu, refreshes the
 * received-files buttons through R_State and raises Recu. The host supplies Contexte (the current
 * project) and Destinations (attach targets); both are queried again on each use.
 */
using System.ComponentModel;
using System.Diagnostics;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Resources;

namespace App.Drawing;

/// <summary>
/// Site d'IA intégré. Les fichiers que l'IA produit sont rapatriés dans un dossier local.
/// On peut ensuite les ouvrir, les glisser ou les joindre à un projet.
/// </summary>
sealed class ChatView : UserControl
{
    const string Accueil = "https://claude.ai/";

    // Nouveau chat : home de claude.ai sans segment de discussion.
    public const string NouvelleConversation = "https://claude.ai/new";

    /// <summary>
    /// Stops initialisation from starting twice. It is set before the first await and cleared by
    /// P_Echec, so a later show, reload or navigation can retry after a failure.
    /// </summary>
    bool demarre;

    /// <summary>
    /// False until the browser core exists, since CoreWebView2 is null before initialisation; after
    /// that it is true when the current address contains the resource marker, ignoring case.
    /// </summary>
    public bool DansUneConversation =>
        vue.CoreWebView2?.Source is { } adresse
        && adresse.Contains(StringResources.JD(), StringComparison.OrdinalIgnoreCase);

    readonly WebView2 vue = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = FondSite,
    };
    readonly Label etat = new()
    {
        AutoSize = true,
        ForeColor = Palette2.TexteDiscret,
        Font = new Font(StringResources.GetString162(), 9F),
        Margin = new Padding(12, 9, 0, 0),
    };
    readonly ToolTip bulles = new();

    readonly PillButton boutonProjet;
    readonly PillButton boutonRecus;
    readonly PillButton boutonJoindreDernier;
    /// <summary>
    /// Turns the received-files button back from its green highlight to the plain count six seconds
    /// after a download completes. Its Tick handler stops the timer, so it fires once per Start.
    /// </summary>
    readonly System.Windows.Forms.Timer eclat = new() { Interval = 6000 };
    /// <summary>
    /// Full path of the latest completed download in this session; it drives the attach-last button
    /// and the bold entry in the received-files menu.
    /// </summary>
    string? dernierRecu;
    /// <summary>
    /// Address requested before the browser core existed; _Initialiser navigates to it instead of
    /// the home page, and a later request overwrites an earlier one.
    /// </summary>
    string? enAttente;

    /// <summary>
    /// Dossier receives every download; Profil is the WebView2 user data folder, so the site's
    /// session state is kept between runs.
    /// </summary>
    public static readonly string Dossier = Path.Combine(AppPaths.Donnees, StringResources.Jp());
    static readonly string Profil = AppPaths.ResolveSharedPath(StringResources.Jy(), StringResources.Jp());
    static readonly Color FondSite = Color.FromArgb(31, 31, 30);

    /// <summary>
    /// Both delegates are set at runtime and are hidden from designer serialization; null is
    /// treated as no destinations or no project.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<IReadOnlyList<(string Libelle, Action<string> Joindre)>>? Destinations { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<Project>? Contexte { get; set; }

    /// <summary>
    /// Builds one row with three columns: the navigation buttons plus the project button (auto
    /// width), the status label filling the remaining width, and the received-files buttons on the
    /// right (auto width).
    /// </summary>
    public ChatView()
    {
        Dock = DockStyle.Fill;
        BackColor = FondSite;
        ForeColor = Palette2.Texte;
        Padding = Padding.Empty;

        var barre = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
            Anchor = AnchorStyles.Left,
        };
        barre.Controls.AddRange([
            CreerBouton(StringResources.Jd(), StringResources.JE(), NaviguerAccueil),
            CreerBouton(StringResources.Je(), StringResources.JF(), NaviguerSection),
            CreerBouton(StringResources.Jf(), StringResources.JG(), Recharger),
            CreerBouton(StringResources.Jg(), StringResources.JH(), OuvrirDansNavigateur),
            CreerBouton(StringResources.Jh(), StringResources.JI(), DemanderConversations),
        ]);

        // Its text is set later by RefreshProjectButton; it stays hidden while Contexte returns no
        // project.
        boutonProjet = CreerBouton(StringResources.GetString138(), StringResources.Ji(), DemanderProjet);
        boutonProjet.Teinte = Palette2.Bleu;
        boutonProjet.Margin = new Padding(10, 0, 2, 0);
        barre.Controls.Add(boutonProjet);

        etat.Margin = new Padding(10, 7, 0, 0);
        etat.AutoEllipsis = true;
        etat.AutoSize = false;
        etat.Dock = DockStyle.Fill;

        // Hidden until R_State finds a project together with a last download that still exists on
        // disk.
        boutonJoindreDernier = CreerBouton(StringResources.GetString138(), StringResources.JJ(), JoindreDernier);
        boutonJoindreDernier.Teinte = Palette2.Vert;
        boutonJoindreDernier.Visible = false;

        boutonRecus = CreerBouton(StringResources.GetString138(), StringResources.Jj(), AfficherRecus);
        var cote = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
            Anchor = AnchorStyles.Right,
        };
        cote.Controls.AddRange([boutonJoindreDernier, boutonRecus]);

        var rangee = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 36,
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = new Padding(6, 4, 6, 4),
            BackColor = FondSite,
        };
        rangee.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        rangee.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        rangee.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        rangee.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        rangee.Controls.Add(barre, 0, 0);
        rangee.Controls.Add(etat, 1, 0);
        rangee.Controls.Add(cote, 2, 0);

        // One-shot timer: it stops itself, then R_State redraws the button without the highlight.
        eclat.Tick += (_, _) => { eclat.Stop(); R_State(false); };
        // The browser is added before the toolbar row. WinForms docks the last-added control
        // first, so rangee takes the top strip and vue fills what is left.
        Controls.Add(vue);
        Controls.Add(rangee);

        etat.Text = StringResources.JK();
        // Shows the count of files already in the folder from earlier runs, with no highlight.
        R_State();
        RefreshProjectButton();
    }

    public event Action<string>? Recu;
    public event Action? ConversationsDemandees;
    public event Action<ChatView, Project>? ProjetDemande;

    public void NavigateTo(string adresse)
    {
        P_VersNavigateur(adresse);
    }

    /// <summary>
    /// Walks the whole control tree through GetAllControls, so nested buttons are found too, and
    /// hides every PillButton whose text starts with the resource prefix.
    /// </summary>
    public void HideProjectButtons()
    {
        foreach (var bouton in GetAllControls(this).OfType<PillButton>()
            .Where(b => b.Text.StartsWith(StringResources.bgc(), StringComparison.Ordinal)))
            bouton.Visible = false;
    }

    /// <summary>
    /// Reads the project from the host each time it runs. The label is rewritten only when the name
    /// changed, and R_State runs again when a download exists so the attach-last button follows the
    /// current project.
    /// </summary>
    public void RefreshProjectButton()
    {
        var projet = Contexte?.Invoke();
        boutonProjet.Visible = projet is not null;
        if (projet is not null
            && boutonProjet.Text != StringResources.Jk() + projet.Nom + StringResources.fV())
            boutonProjet.Text = StringResources.Jk() + projet.Nom + StringResources.fV();
        if (dernierRecu is not null)
            R_State(false);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);

        // The browser is started on first show only; the project label is refreshed on every show.
        if (Visible && !demarre)
            _ = _Initialiser();

        if (Visible)
            RefreshProjectButton();
    }

    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        // Covers a control that is already marked visible but gets its parent later, when
        // OnVisibleChanged may not fire again.
        if (Visible && Parent is not null && !demarre)
            _ = _Initialiser();
    }

    /// <summary>
    /// Callers discard the returned Task, so every exception is caught here and shown in the status
    /// label through P_Echec.
    /// </summary>
    async Task _Initialiser()
    {
        demarre = true;
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: Profil);
            await vue.EnsureCoreWebView2Async(env);

            var coeur = vue.CoreWebView2;

            coeur.NavigationCompleted += (_, r) =>
            {
                // On success the status shows the current address truncated to 90 characters; on
                // failure it shows the WebErrorStatus in orange.
                etat.ForeColor = r.IsSuccess ? Palette2.TexteDiscret : Palette2.Orange;
                etat.Text = r.IsSuccess
                    ? TextFormatter.Truncate(coeur.Source, 90)
                    : Translator.Translate(StringResources.bgd())
                      + StringResources.GetString262() + r.WebErrorStatus + StringResources.bgE()
                      + Translator.Translate(StringResources.bge());
            };
            coeur.NavigationStarting += (_, n) =>
            {
                // Only user-initiated navigations to a parsable absolute address outside the
                // allowed set are cancelled and handed to the system browser. Scripted redirects,
                // unparsable addresses and allowed hosts stay in the view.
                if (!n.IsUserInitiated || !Uri.TryCreate(n.Uri, UriKind.Absolute, out var cible) || P_Mitoyen(cible))
                    return;
                n.Cancel = true;
                P_OuvrirLien(n.Uri);
            };
            coeur.NewWindowRequested += P_NouvelleFenetre;
            coeur.DownloadStarting += P_Telechargement;

            coeur.Navigate(enAttente ?? Accueil);
        }
        catch (Exception ex)
        {
            P_Echec(ex.Message);
        }
    }

    void P_Echec(string message)
    {
        demarre = false;
        etat.ForeColor = Palette2.Orange;
        etat.Text = Translator.Translate(message);
    }

    /// <summary>
    /// A target is allowed when its lower-cased host equals one of the listed names or ends with
    /// one of the listed suffixes, or when its scheme is one of three listed schemes.
    /// </summary>
    static bool P_Mitoyen(Uri cible)
    {
        string hote = cible.Host.ToLowerInvariant();
        bool mitoyen = hote == StringResources.JL() || hote == StringResources.Jl() || hote == StringResources.JM()
            || hote.EndsWith(StringResources.Jm()) || hote.EndsWith(StringResources.JN()) || hote == StringResources.Jn();
        string schema = cible.Scheme;
        return mitoyen
            || schema == StringResources.JO() || schema == StringResources.Jo() || schema == StringResources.JP();
    }

    void P_NouvelleFenetre(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Allowed targets are left to WebView2's default new-window handling. Everything else is
        // marked handled and passed to P_OuvrirLien, which drops anything that is not http or
        // https.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var cible) && P_Mitoyen(cible))
            return;

        e.Handled = true;
        P_OuvrirLien(e.Uri);
    }

    /// <summary>
    /// Moves each download into Dossier and sets Handled so WebView2 shows none of its own download
    /// UI. An empty file name falls back to a resource name.
    /// </summary>
    void P_Telechargement(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        Directory.CreateDirectory(Dossier);
        string nom = Path.GetFileName(e.ResultFilePath);
        if (string.IsNullOrWhiteSpace(nom)) nom = StringResources.Jp();
        string chemin = Path.Combine(Dossier, nom);
        // Counter for free names. If "a.pdf" exists, the next try is "a", a separator, 2, a
        // closing marker, then ".pdf"; the loop then tries 3, 4 and so on until the path is free.
        int ndx = 2;

        // Un fichier repris d'un tour au suivant ne remplace pas sa version active.
        while (File.Exists(chemin))
        {
            chemin = Path.Combine(Dossier, Path.GetFileNameWithoutExtension(nom) + StringResources.GetString262() + ndx + StringResources.di() + Path.GetExtension(nom));
            ndx++;
        }

        e.ResultFilePath = chemin;
        e.Handled = true;

        var operation = e.DownloadOperation;
        etat.ForeColor = Palette2.TexteDiscret;
        etat.Text = Translator.Translate(StringResources.JQ()) + StringResources.gA() + Path.GetFileName(chemin) + StringResources.Jq();

        // Runs on every state change of this one operation and captures its chosen path. Only
        // Completed and Interrupted change the UI; in-progress changes are ignored.
        void Traite(object? s, object? _)
        {
            if (operation.State == CoreWebView2DownloadState.Completed)
            {
                etat.ForeColor = Palette2.Vert;
                etat.Text = Translator.Translate(StringResources.bgF() + Path.GetFileName(chemin) + StringResources.bgf());
                dernierRecu = chemin;
                R_State(daccord: true);
                Recu?.Invoke(chemin);
            }
            else if (operation.State == CoreWebView2DownloadState.Interrupted)
            {
                etat.ForeColor = Palette2.Orange;
                etat.Text = Translator.Translate(StringResources.bgG())
                    + StringResources.GetString262() + operation.InterruptReason + StringResources.kC();
            }
        }
        operation.StateChanged += Traite;
    }

    /// <summary>
    /// Returns up to max files from Dossier, newest first by last write time, leaving out names
    /// that end with the resource suffix. Returns an empty list when the folder does not exist.
    /// </summary>
    static List<FileInfo> FichiersRecus(int max) =>
        !Directory.Exists(Dossier) ? [] :
        [.. new DirectoryInfo(Dossier).EnumerateFiles()
            .Where(f => !f.Name.EndsWith(StringResources.bgD(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => f.LastWriteTime).Take(max)];

    void R_State(bool daccord = false)
    {
        // The count comes from FichiersRecus(99), so it never goes above 99.
        int n = FichiersRecus(99).Count;
        boutonRecus.Text = n != 0 ? StringResources.JR() + n : StringResources.Jr();
        // After a download the button turns green, shows the file name truncated to 28 characters,
        // and eclat restarts, so the highlight lasts six seconds from the latest download.
        // Otherwise it is blue when files exist and has no tint when the folder is empty.
        if (daccord)
        {
            boutonRecus.Teinte = Palette2.Vert;
            boutonRecus.Text = StringResources.JS() + TextFormatter.Truncate(Path.GetFileName(dernierRecu ?? StringResources.GetString138()), 28) + StringResources.Js();
            eclat.Stop();
            eclat.Start();
        }
        else
            boutonRecus.Teinte = n > 0 ? Palette2.Bleu : null;
        boutonRecus.Font = n > 0
            ? Fonts.Get(StringResources.GetString164(), 9F, FontStyle.Regular)
            : Fonts.Get(StringResources.GetString162(), 9F, FontStyle.Regular);
        boutonRecus.Invalidate();

        var projet = Contexte?.Invoke();
        // The attach-last button shows only when there is a project, a last download, and that
        // file still exists.
        bool utile = projet is not null && dernierRecu is not null && File.Exists(dernierRecu);
        boutonJoindreDernier.Visible = utile;
        if (utile)
            boutonJoindreDernier.Text = StringResources.JT() + projet!.Nom + StringResources.fV();
    }

    /// <summary>
    /// Looks for the first destination whose label contains the project name between resource
    /// delimiters. With no match, FirstOrDefault returns a default tuple whose null Joindre fails
    /// the pattern, and the received-files menu opens instead.
    /// </summary>
    void P_Joindre(string chemin)
    {
        var dests = P_Destinations();
        var projet = Contexte?.Invoke();
        if (projet is not null
            && dests.FirstOrDefault(d => d.Libelle.Contains(StringResources.uW() + projet.Nom + StringResources.fV())).Joindre is { } planter)
        {
            planter(chemin);
            boutonJoindreDernier.Visible = false;
            etat.ForeColor = Palette2.Vert;
            etat.Text = Translator.Translate(StringResources.Jt() + Path.GetFileName(chemin) + StringResources.JU() + projet.Nom + StringResources.GetString294());
        }
        else
            P_Recus();
    }

    /// <summary>
    /// OrderBy is a stable sort: destinations for the current project move to the front, and the
    /// others keep the host's order.
    /// </summary>
    List<(string Libelle, Action<string> Joindre)> P_Destinations()
    {
        var liste = (Destinations?.Invoke() ?? []).ToList();
        var projet = Contexte?.Invoke();
        return projet is null ? liste
            : liste.OrderBy(d => d.Libelle.Contains(StringResources.uW() + projet.Nom + StringResources.fV()) ? 0 : 1).ToList();
    }

    /// <summary>
    /// Builds a new menu on each call with the 15 newest files, each with open, show-in-folder and
    /// attach-to-destination subitems.
    /// </summary>
    void P_Recus()
    {
        var menu = new ContextMenuStrip();
        var fichiers = FichiersRecus(15);
        if (fichiers is { Count: 0 })
            menu.Items.Add(new ToolStripMenuItem(StringResources.Ju()) { Enabled = false });
        else
            menu.Items.Add(new ToolStripMenuItem(StringResources.JV()) { Enabled = false });

        var dests = P_Destinations();
        foreach (var fichier in fichiers)
        {
            var item = new ToolStripMenuItem(
                TextFormatter.Truncate(fichier.Name, 44) + StringResources.Jv()
                + fichier.LastWriteTime.ToString(StringResources.JW(), Translator.Culture))
            { Tag = DarkMenuRenderer.TelQuel };
            item.Font = fichier.FullName == dernierRecu
                ? new Font(menu.Font, FontStyle.Bold) : menu.Font;

            // Point.Empty means no left press is pending. Once the cursor moves past the system
            // drag size, the menu closes and the file is dragged as a copy.
            var appui = Point.Empty;
            string cheminGlisse = fichier.FullName;
            item.MouseDown += (_, me) => appui = me.Button == MouseButtons.Left
                ? Cursor.Position : Point.Empty;
            item.MouseMove += (_, me) =>
            {
                if (me.Button != MouseButtons.Left || appui == Point.Empty) return;
                var tolerance = SystemInformation.DragSize;
                if (Math.Abs(Cursor.Position.X - appui.X) < tolerance.Width
                    && Math.Abs(Cursor.Position.Y - appui.Y) < tolerance.Height) return;
                appui = Point.Empty;
                menu.Close();
                DoDragDrop(new DataObject(DataFormats.FileDrop, new[] { cheminGlisse }),
                    DragDropEffects.Copy);
            };

            item.DropDownItems.Add(StringResources.Jw(), null, (_, _) => P_Ouvrir(fichier.FullName));
            item.DropDownItems.Add(StringResources.JX(), null,
                (_, _) => Process.Start(StringResources.aUN(), StringResources.aUn() + fichier.FullName + StringResources.GetString196()));
            if (dests.Count > 0)
                item.DropDownItems.Add(new ToolStripSeparator());
            foreach (var (libelle, joindre) in dests)
            {
                // Gives each menu click its own copy of the path.
                string chemin = fichier.FullName;
                item.DropDownItems.Add(new ToolStripMenuItem(Translator.Translate(StringResources.Jx() + libelle), null,
                    (_, _) => joindre(chemin)) { Tag = DarkMenuRenderer.TelQuel });
            }
            menu.Items.Add(item);
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(StringResources.JY(), null, (_, _) =>
        {
            Directory.CreateDirectory(Dossier);
            P_Ouvrir(Dossier);
        });
        // Libère le menu après sa fermeture, une fois ses gestionnaires exécutés.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        Placement.ShowDropDownRelative(menu, boutonRecus, new Point(boutonRecus.Width, boutonRecus.Height), true, false);
    }

    /// <summary>
    /// Navigates right away when the core exists. Otherwise it stores the address for _Initialiser
    /// and starts initialisation if it has not started yet.
    /// </summary>
    void P_VersNavigateur(string adresse)
    {
        var coeur = vue.CoreWebView2;
        if (coeur is not null)
            coeur.Navigate(adresse);
        else
        {
            enAttente = adresse;
            if (!demarre) _ = _Initialiser();
        }
    }

    /// <summary>
    /// Only absolute http and https addresses reach the shell; anything else is ignored.
    /// </summary>
    static void P_OuvrirLien(string adresse)
    {
        if (Uri.TryCreate(adresse, UriKind.Absolute, out var cible)
            && (cible.Scheme == Uri.UriSchemeHttp || cible.Scheme == Uri.UriSchemeHttps))
            P_Ouvrir(cible.AbsoluteUri);
    }

    /// <summary>
    /// Opens a file, folder or URL with its default handler through the shell. A Win32Exception,
    /// such as a missing file association, is reported; other exceptions propagate.
    /// </summary>
    static void P_Ouvrir(string chemin)
    {
        try
        {
            Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true });
        }
        catch (Win32Exception ex)
        {
            ErrorReporter.Report(ex, true);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip and the timer are not in Controls, so the base class would not dispose them.
        if (disposing) { bulles.Dispose(); eclat.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Recursive depth-first walk that yields each child before its own descendants.
    /// </summary>
    internal static IEnumerable<Control> GetAllControls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(enfant => new[] { enfant }.Concat(GetAllControls(enfant)));

    PillButton CreerBouton(string libelle, string info, Action action)
    {
        var bouton = new PillButton
        {
            Text = libelle,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(0, 28),
            Padding = new Padding(8, 0, 8, 0),
            Margin = new Padding(0, 0, 2, 0),
            Font = new Font(StringResources.GetString162(), 9F),
            ForeColor = Palette2.Texte,
        };
        bouton.Click += (_, _) => action();
        // The tooltip is translated once, when the button is created.
        bulles.SetToolTip(bouton, Translator.Translate(info));
        return bouton;
    }

    void NaviguerAccueil() => P_VersNavigateur(StringResources.JZ());

    void NaviguerSection() => P_VersNavigateur(StringResources.Jz());

    /// <summary>
    /// Reloads when the core is ready. Otherwise it starts initialisation, which also retries after
    /// a failure because P_Echec clears demarre.
    /// </summary>
    void Recharger()
    {
        var coeur = vue.CoreWebView2;
        if (coeur is not null)
            coeur.Reload();
        else if (!demarre)
            _ = _Initialiser();
    }

    /// <summary>
    /// Before the core exists, it opens the resource address instead.
    /// </summary>
    void OuvrirDansNavigateur() => P_OuvrirLien(vue.CoreWebView2?.Source ?? StringResources.JZ());

    void DemanderConversations() => ConversationsDemandees?.Invoke();

    void DemanderProjet()
    {
        var projet = Contexte?.Invoke();
        if (projet is not null) ProjetDemande?.Invoke(this, projet);
    }

    void JoindreDernier()
    {
        // Checks the file again because it may have been moved or deleted since the download.
        if (dernierRecu is not null && File.Exists(dernierRecu))
            P_Joindre(dernierRecu);
    }

    void AfficherRecus() => P_Recus();
}
