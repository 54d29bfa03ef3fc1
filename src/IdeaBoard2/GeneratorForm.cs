/*
 * Runs a window where the user picks a genre and an output format, types a request with optional
 * attachments, and starts a generation run through CreationService. The results appear as a
 * preview image and a list of deliverables with check boxes. The field `creation` holds the
 * current work folder, and `nouvelleSuite` decides whether the next run retouches that folder or
 * starts a new one. The field `arret` is non-null only while a run is active; it drives the busy
 * button states, the one-second status timer and the prompt shown on close. Generer starts the
 * run, and progress callbacks are posted back through Relayeur and ChoixRecu. When the run ends,
 * Fichiers rebuilds the results and SynchroniserSelection refreshes the buttons. Checked
 * deliverables can then be forwarded to the attachments of `cible`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Animation;
using App.Drawing;
using App.Planning;
using AiSelection;
using ClaudeRunner;
using Resources;
using static IdeaBoard2.CreationService;

namespace IdeaBoard2;

internal sealed partial class GeneratorForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Settings factory, called again at each use (constructor, ApercuNote, Generer), so each run
    /// reads the current settings rather than a copy taken when the window opened.
    /// </summary>
    private readonly System.Func<AppSettings> config;
    /// <summary>
    /// External text box that receives the checked deliverables in AjouterFichiers; its IsDisposed
    /// state is checked before each use because this window can outlive it.
    /// </summary>
    private readonly SpellCheckTextBox cible;
    private readonly SpellCheckTextBox demande = new();
    /// <summary>
    /// Each genre button paired with its genre name, so Choisir can highlight the one matching the
    /// current genre.
    /// </summary>
    private readonly List<(System.Windows.Forms.Button Bouton, string Nom)> boutonsGenres = [];
    /// <summary>
    /// Each format button paired with its index in Formats, so ChangerFormat can highlight the
    /// matching one.
    /// </summary>
    private readonly List<(System.Windows.Forms.Button Bouton, int Numero)> boutonsFormats = [];
    private readonly System.Windows.Forms.Label aideGenre = new() { AutoSize = true, ForeColor = Palette2.TexteDiscret, Font = new System.Drawing.Font("Segoe UI", 9), Margin = new System.Windows.Forms.Padding(0, 2, 0, 6) };
    private readonly System.Windows.Forms.PictureBox apercu = new() { Dock = System.Windows.Forms.DockStyle.Fill, SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom, BackColor = System.Drawing.Color.FromArgb(0x18, 0x18, 0x18), Visible = false };
    private readonly System.Windows.Forms.TableLayoutPanel resultat = new() { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new System.Windows.Forms.Padding(14, 6, 14, 6) };
    private readonly System.Windows.Forms.Label titreApercu = new() { AutoSize = true, ForeColor = Palette2.TexteDiscret, Cursor = System.Windows.Forms.Cursors.Hand, Visible = false, Margin = new System.Windows.Forms.Padding(0, 0, 0, 4) };
    private readonly System.Windows.Forms.FlowLayoutPanel choixSuite = new() { AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(0, 0, 0, 4), Visible = false };
    private readonly System.Windows.Forms.Label etat = new() { AutoSize = true, ForeColor = Palette2.TexteDiscret, Margin = new System.Windows.Forms.Padding(0, 6, 0, 2) };
    private readonly System.Windows.Forms.Label message = new() { AutoSize = true, ForeColor = Palette2.Texte, Margin = new System.Windows.Forms.Padding(0, 2, 0, 4) };
    private readonly System.Windows.Forms.FlowLayoutPanel listeFichiers = new() { AutoSize = true, WrapContents = true, Margin = new System.Windows.Forms.Padding(0, 2, 0, 2) };
    /// <summary>
    /// Ticks once per second while a run is active and calls Chrono to refresh the elapsed time
    /// shown in `etat`.
    /// </summary>
    private readonly System.Windows.Forms.Timer chrono = new() { Interval = 1000 };
    /// <summary>
    /// Rebuilt by Fichiers in the order given by ListDeliverables; Fichier,
    /// AfficherToutDansExplorateur and AjouterFichiers all read it.
    /// </summary>
    private readonly List<(System.Windows.Forms.CheckBox Case, string Fichier)> casesFichiers = [];
    private string genre = Genres[0].Nom;
    /// <summary>
    /// Index into Formats; Generer passes the dimensions of Formats[format] to the run.
    /// </summary>
    private int format;
    private readonly System.Windows.Forms.Button boutonGenerer, boutonNouvelle, boutonJoindre, boutonOuvrir, boutonDossier, boutonRetouche, boutonNouvelleSuite;
    /// <summary>
    /// When true, the next Generer creates a fresh work folder instead of retouching `creation`;
    /// Generer sets it back to false as soon as a run starts.
    /// </summary>
    private bool nouvelleSuite;
    private ProgressWindow? travail;
    /// <summary>
    /// Static, so collapsing or expanding the preview carries over to every instance of this window
    /// for the rest of the process.
    /// </summary>
    private static bool apercuReduit;
    /// <summary>
    /// Null before the first run and after Nouveau; once set, the window switches to retouch mode
    /// and the genre buttons are locked.
    /// </summary>
    private WorkspaceState? creation;
    private System.Threading.CancellationTokenSource? arret;
    private System.DateTime debut;
    /// <summary>
    /// Provider expected to answer, first picked in the constructor and then replaced by routing
    /// choices received during a run.
    /// </summary>
    private AiProvider iaPrevue;
    private string? relais;
    private System.Windows.Forms.Label? noteIa;
    /// <summary>
    /// Last step reported by the run, appended to the timer text; cleared when a run starts and
    /// after each routing choice.
    /// </summary>
    private string derniereEtape = "";

    public GeneratorForm(System.Func<AppSettings> config, SpellCheckTextBox cible)
    {
        this.config = config;
        this.cible = cible;
        // When no choice is returned, the provider falls back to the one the settings name, and no
        // relay label is shown.
        var choix = CreationService.PickChoice(config(), null);
        iaPrevue = choix?.Provider ?? ModelRouter.ProviderOf(config());
        relais = choix?.Relais;
        var nomIa = ModelRouter.ProviderDisplayName(iaPrevue);
        Text = Translator.Translate($"Créer avec {nomIa} · Brivalio Studio AI");
        base.Icon = Palette2.Icone;
        Font = new System.Drawing.Font("Segoe UI", 10);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        // Manual placement because OnLoad centres the window over its owner itself.
        base.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        base.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        base.ClientSize = new System.Drawing.Size(1000, 780);
        MinimumSize = new System.Drawing.Size(720, 560);

        var haut = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new System.Windows.Forms.Padding(14, 10, 14, 4) };
        haut.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        var genres = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = System.Windows.Forms.Padding.Empty };
        genres.Controls.Add(new System.Windows.Forms.Label { Text = "Je veux un", AutoSize = true, Font = new System.Drawing.Font("Segoe UI Semibold", 10.5F), ForeColor = Palette2.Vert, Margin = new System.Windows.Forms.Padding(0, 7, 10, 0) });
        foreach (var (nom, _) in Genres)
        {
            // Each lambda captures its own `nom` from the foreach, so every button selects its own
            // genre.
            var bouton = CreateStyledButton(nom, (_, _) => Choisir(nom));
            boutonsGenres.Add((bouton, nom));
            genres.Controls.Add(bouton);
        }
        var formats = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = System.Windows.Forms.Padding.Empty };
        formats.Controls.Add(new System.Windows.Forms.Label { Text = "Format", AutoSize = true, ForeColor = Palette2.TexteDiscret, Margin = new System.Windows.Forms.Padding(0, 8, 10, 0) });
        var bullesFormats = new System.Windows.Forms.ToolTip();
        // The tooltip holder is disposed together with the window.
        FormClosed += (_, _) => bullesFormats.Dispose();
        for (var i = 0; i < Formats.Length; i++)
        {
            var (nom, dimensions) = Formats[i];
            // Copied to a local because a `for` variable is shared by every iteration; capturing
            // `i` directly would make every button use the final value.
            var numero = i;
            var bouton = CreateStyledButton($"{nom} · {dimensions.Width} × {dimensions.Height}", (_, _) => ChangerFormat(numero));
            bouton.Font = new System.Drawing.Font("Segoe UI", 9);
            bouton.Height = 30;
            bullesFormats.SetToolTip(bouton, Translator.Translate("Un rendu FenviRio à cette exacte proportion."));
            boutonsFormats.Add((bouton, numero));
            formats.Controls.Add(bouton);
        }
        haut.Controls.Add(genres, 0, 0);
        haut.Controls.Add(formats, 0, 1);
        haut.Controls.Add(aideGenre, 0, 2);
        var note = new System.Windows.Forms.Label { Text = ApercuNote(), AutoSize = true, MaximumSize = new System.Drawing.Size(940, 0), ForeColor = Palette2.TexteDiscret, Font = new System.Drawing.Font("Segoe UI", 8.5F), Margin = new System.Windows.Forms.Padding(0, 0, 0, 6) };
        noteIa = note;
        haut.Controls.Add(note, 0, 3);

        choixSuite.Controls.Add(new System.Windows.Forms.Label { Text = "Bouton actif :", AutoSize = true, ForeColor = Palette2.TexteDiscret, Margin = new System.Windows.Forms.Padding(0, 8, 10, 0) });
        // Both buttons only set `nouvelleSuite`: false keeps the current work folder for a
        // retouch, true makes the next run start a new one.
        boutonRetouche = CreateStyledButton("✏️ Retoucher l’actif", (_, _) => NouvelleSuite(false));
        boutonNouvelleSuite = CreateStyledButton("🆕 Nouvelle suite", (_, _) => NouvelleSuite(true));
        var bullesSuite = new System.Windows.Forms.ToolTip();
        FormClosed += (_, _) => bullesSuite.Dispose();
        bullesSuite.SetToolTip(boutonRetouche, Translator.Translate(nomIa + " + pièces actives."));
        bullesSuite.SetToolTip(boutonNouvelleSuite, Translator.Translate("La consigne précédente s’efface."));
        choixSuite.Controls.AddRange([boutonRetouche, boutonNouvelleSuite]);
        haut.Controls.Add(choixSuite, 0, 4);

        // La demande a une hauteur devenue fixe : le défilement se fait dans
        // la commande, sans repousser les boutons hors de l’écran.
        demande.Multiline = true;
        demande.AcceptsReturn = true;
        demande.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        demande.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        demande.BackColor = Palette2.FondBloc;
        demande.ForeColor = Palette2.Texte;
        var pieces = demande.Pieces;
        demande.Dock = System.Windows.Forms.DockStyle.Fill;
        demande.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
        // Enter submits the request, and Shift+Enter still inserts a line break because
        // AcceptsReturn is set. SuppressKeyPress stops the plain Enter from also adding a line
        // break.
        demande.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Enter && !e.Shift)
            {
                e.SuppressKeyPress = true;
                await Generer();
            }
        };
        pieces.Dock = System.Windows.Forms.DockStyle.Fill;
        boutonGenerer = Palette2.CreateButton(StringResources.GetString5635(), 0, async (_, _) => await Generer());
        boutonGenerer.Dock = System.Windows.Forms.DockStyle.Fill;
        boutonGenerer.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
        boutonGenerer.FlatAppearance.BorderColor = Palette2.Vert;
        var boutonPiece = Palette2.CreateButton("➕ Pièce jointe", 0, (_, _) => AjouterReferences());
        boutonPiece.Dock = System.Windows.Forms.DockStyle.Fill;
        boutonPiece.Margin = System.Windows.Forms.Padding.Empty;
        new System.Windows.Forms.ToolTip().SetToolTip(boutonPiece, Translator.Translate(StringResources.GetString5637() + nomIa + " regarde ces fichiers avant de créer."));
        // The request box spans both rows on the left, and the right-hand column is fixed at 140
        // px, split 55/45 between the generate and attach buttons.
        var zoneDemande = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, Height = 104, ColumnCount = 2, RowCount = 2, Padding = new System.Windows.Forms.Padding(14, 0, 14, 0) };
        zoneDemande.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        zoneDemande.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 140));
        zoneDemande.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 55));
        zoneDemande.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 45));
        zoneDemande.Controls.Add(demande, 0, 0);
        zoneDemande.SetRowSpan(demande, 2);
        zoneDemande.Controls.Add(boutonGenerer, 1, 0);
        zoneDemande.Controls.Add(boutonPiece, 1, 1);
        var repliePieces = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true, Padding = new System.Windows.Forms.Padding(14, 0, 14, 0) };
        repliePieces.Controls.Add(pieces);

        resultat.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        // The preview row starts at zero height; SynchroniserApercu replaces this style depending
        // on whether an image exists and whether it is collapsed.
        resultat.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 0));
        resultat.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        resultat.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        resultat.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        apercu.Cursor = System.Windows.Forms.Cursors.Hand;
        apercu.DoubleClick += (_, _) => AfficherToutDansExplorateur();
        var appuiApercu = System.Drawing.Point.Empty;
        // Stores where the left button was pressed; Point.Empty means no drag is armed.
        apercu.MouseDown += (_, e) => appuiApercu = e.Button == System.Windows.Forms.MouseButtons.Left ? e.Location : System.Drawing.Point.Empty;
        apercu.MouseMove += (_, e) =>
        {
            // A drag starts only after the pointer moves a Manhattan distance of 8 px or more. For
            // example, 5 px right and 3 px down gives 8 and starts a drag, while 4 and 3 gives 7
            // and does not.
            if (e.Button != System.Windows.Forms.MouseButtons.Left || appuiApercu == System.Drawing.Point.Empty
                || Math.Abs(e.X - appuiApercu.X) + Math.Abs(e.Y - appuiApercu.Y) < 8) return;
            // Disarms at once so one press can start only one drag. The dragged item is a FileDrop
            // holding the path that Fichier returns, offered for copy.
            appuiApercu = System.Drawing.Point.Empty;
            var chemin = Fichier();
            if (chemin is null) return;
            var donnees = new System.Windows.Forms.DataObject();
            donnees.SetData(System.Windows.Forms.DataFormats.FileDrop, new[] { chemin });
            apercu.DoDragDrop(donnees, System.Windows.Forms.DragDropEffects.Copy);
        };
        new System.Windows.Forms.ToolTip().SetToolTip(apercu, Translator.Translate("Glisser cette image dans Maya · double-clic : ouvrir dans l’Explorateur."));
        titreApercu.Click += (_, _) => { apercuReduit = !apercuReduit; SynchroniserApercu(); };
        resultat.Controls.Add(titreApercu, 0, 0);
        resultat.Controls.Add(apercu, 0, 1);
        resultat.Controls.Add(etat, 0, 2);
        resultat.Controls.Add(message, 0, 3);
        resultat.Controls.Add(listeFichiers, 0, 4);
        // Label text wraps 40 px inside the results panel, never narrower than 200 px. For
        // example, a panel 900 px wide gives a 860 px wrap width.
        resultat.SizeChanged += (_, _) => message.MaximumSize = etat.MaximumSize = new System.Drawing.Size(Math.Max(200, resultat.Width - 40), 0);

        boutonJoindre = Palette2.CreateButton("📥 Ajouter des pièces intermédiaires", 190, (_, _) => AjouterFichiers());
        boutonJoindre.FlatAppearance.BorderColor = Palette2.Vert;
        boutonOuvrir = Palette2.CreateButton("📂 Ouvrir", 100, (_, _) => AfficherToutDansExplorateur());
        boutonDossier = Palette2.CreateButton("📁 Dossier", 150, (_, _) => ExporterDossier());
        boutonNouvelle = Palette2.CreateButton(StringResources.GetString5642(), 150, (_, _) => Nouveau());
        var boutonFermer = Palette2.CreateButton("Fermer", 100, (_, _) => Close());
        var actions = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, AutoSize = true, WrapContents = true, BackColor = Palette2.Barre, Padding = new System.Windows.Forms.Padding(12, 8, 12, 6) };
        actions.Controls.AddRange([boutonJoindre, boutonOuvrir, boutonDossier, boutonNouvelle, boutonFermer]);

        // Docked controls are laid out from the last one added backwards. So the action bar takes
        // the bottom first, then the header, request area and attachment strip stack at the top,
        // and `resultat` fills what is left.
        Controls.Add(resultat);
        Controls.Add(repliePieces);
        Controls.Add(zoneDemande);
        Controls.Add(haut);
        Controls.Add(actions);
        chrono.Tick += (_, _) => Chrono();
        // Applies the initial genre highlight, help text, default format and placeholder;
        // SynchroniserSelection then sets the first button states.
        Choisir(genre);
        SynchroniserSelection();
        Shown += (_, _) => demande.Focus();
        FormClosing += (_, e) =>
        {
            // Closing while idle goes ahead without asking. During a run, answering No keeps the
            // window open, and Yes cancels the run token before closing.
            if (arret is null) return;
            if (MessageDialog.Ask(this, Translator.Translate(ModelRouter.ProviderDisplayName(iaPrevue) + " travaille encore. L’arrêter et fermer la fenêtre ?"), Text, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            arret.Cancel();
        };
        // Frees the timer and the current preview image when the window closes.
        FormClosed += (_, _) => { chrono.Dispose(); apercu.Image?.Dispose(); };
    }

    /// <summary>
    /// `nom` always comes from Genres (from the button loop or from `genre`), so the First lookup
    /// finds a match. Choosing a genre also resets the format: the first genre selects format 1 and
    /// every other genre selects format 0.
    /// </summary>
    private void Choisir(string nom)
    {
        genre = nom;
        foreach (var (bouton, bouge) in boutonsGenres)
        {
            bouton.BackColor = bouge == nom ? Palette2.Selection : Palette2.FondBloc;
            bouton.FlatAppearance.BorderColor = bouge == nom ? Palette2.Vert : Palette2.Gris;
        }
        aideGenre.Text = Translator.Translate(Invitation(Enumerable.First(Genres, g => g.Nom == nom).Indication));
        ChangerFormat(nom == Genres[0].Nom ? 1 : 0);
        SynchroniserGenre();
    }

    private void ChangerFormat(int numero)
    {
        format = numero;
        foreach (var (bouton, bouge) in boutonsFormats)
        {
            bouton.BackColor = bouge == numero ? Palette2.Selection : Palette2.FondBloc;
            bouton.FlatAppearance.BorderColor = bouge == numero ? Palette2.Vert : Palette2.Gris;
        }
    }

    /// <summary>
    /// Switches between retouch and new-suite mode, then refreshes the placeholder, the button
    /// labels and the highlights.
    /// </summary>
    private void NouvelleSuite(bool reset)
    {
        nouvelleSuite = reset;
        SynchroniserGenre();
        SynchroniserSelection();
        demande.Focus();
    }

    /// <summary>
    /// Builds a sequence of the checked files followed by all files, and returns the first image in
    /// it, or null when there is none. For example, if only a.txt is checked among [a.txt, b.png],
    /// the checked part has no image, so b.png is returned from the fallback.
    /// </summary>
    private string? Fichier() => casesFichiers.Where(c => c.Case.Checked).Select(c => c.Fichier).Concat(
        casesFichiers.Select(c => c.Fichier)).FirstOrDefault(AttachmentHelper.IsImageFile);

    private void SynchroniserGenre()
    {
        // A genre-specific hint is shown before the first run or when a new suite is chosen; in
        // retouch mode a generic retouch hint is shown. The default arm covers genres past index
        // 4.
        var invitation = creation is null || nouvelleSuite ? genre switch
        {
            var g when g == Genres[0].Nom => "Un objet, un décor, un personnage…",
            var g when g == Genres[1].Nom => StringResources.GetString5644(),
            var g when g == Genres[2].Nom => StringResources.GetString5645(),
            var g when g == Genres[3].Nom => "L’action, le calque à ajouter ou votre choix…",
            var g when g == Genres[4].Nom => "Ce qu’un scientifique doit pouvoir manipuler, tester, expliquer ou modifier…",
            _ => Invitation(StringResources.GetString5648())
        } : "Votre choix : retouche, fusion, montage, nouvel angle…";
        demande.PlaceholderText = Translator.Translate(invitation);
    }

    private void SynchroniserSelection()
    {
        // Busy exactly while `arret` exists, which is from the start of a Generer run until its
        // finally block.
        var occupé = arret is not null;
        var pièces = creation is null ? new List<string>() : CreationService.ListDeliverables(creation);
        // The button text has three states: busy, a fresh creation (no folder yet, or a new suite)
        // and a retouch of the existing folder.
        boutonGenerer.Text = occupé ? "⏳ En cours…" : creation is null || nouvelleSuite ? StringResources.GetString5635() : StringResources.GetString5650();
        boutonGenerer.FlatAppearance.BorderColor = occupé ? Palette2.Orange : Palette2.Vert;
        choixSuite.Visible = creation is not null && !occupé;
        foreach (var (bouton, retouche) in new[] { (boutonRetouche, !nouvelleSuite), (boutonNouvelleSuite, nouvelleSuite) })
        {
            bouton.BackColor = retouche ? Palette2.Selection : Palette2.FondBloc;
            bouton.FlatAppearance.BorderColor = retouche ? Palette2.Vert : Palette2.Gris;
        }
        // Forwarding deliverables needs an idle window, at least one deliverable and a live target
        // box. Open and Folder only need a deliverable, so they stay usable during a run.
        boutonJoindre.Enabled = !occupé && pièces.Count > 0 && !cible.IsDisposed;
        boutonOuvrir.Enabled = boutonDossier.Enabled = pièces.Count > 0;
        boutonNouvelle.Enabled = !occupé && creation is not null;
        // Genre buttons are enabled only before any work folder exists; after that the genre stays
        // fixed until Nouveau clears `creation`.
        foreach (var bouton in boutonsGenres) bouton.Bouton.Enabled = !occupé && creation is null;
    }

    private void Chrono()
    {
        if (arret is null) return;
        // Elapsed time is shown as total minutes plus seconds padded to two digits; for example,
        // 125 s gives "2 min 05". The relay label is added before it when known, and the last step
        // after it.
        var temps = System.DateTime.Now - debut;
        etat.ForeColor = Palette2.TexteDiscret;
        etat.Text = (relais is null ? "" : Translator.Translate(relais) + " · ") + Translator.Translate(ModelRouter.ProviderDisplayName(iaPrevue) + " travaille depuis ") + $"{StringResources.GetString197()}{(int)temps.TotalMinutes} min {temps.Seconds:00}" + (derniereEtape == "" ? "" : " · " + Translator.Translate(derniereEtape));
    }

    /// <summary>
    /// Replaces a fixed model name in the hint with the display name of the planned provider,
    /// except for one provider value, whose text is kept unchanged.
    /// </summary>
    private string Invitation(string texte) => iaPrevue != AiProvider.ChatGpt ? texte.Replace("GPT Image 2", ModelRouter.ProviderDisplayName(iaPrevue)) : texte;

    private string ApercuNote()
    {
        var reglages = config();
        var nom = ModelRouter.ProviderDisplayName(iaPrevue);
        // The provider-specific case is tested before the general access check, so that provider
        // without access gets its own text. Any other provider without access gets a text naming
        // its subscription.
        var connexion = iaPrevue == AiProvider.ChatGpt && !ModelRouter.HasAccess(reglages, iaPrevue)
            ? "Connexion ChatGPT active, sélecteur conservé : choix ponctuels réalisable."
            : ModelRouter.HasAccess(reglages, iaPrevue)
                ? StringResources.GetString5655()
                : "Aucune connexion configurée pour " + ModelRouter.SubscriptionFor(reglages, iaPrevue).Nom + " · choix ponctuel possible.";
        return Translator.Translate(nom + " reçoit une image de contrôle de l’identité et un contrat de sortie.") + StringResources.GetString197() + Translator.Translate(connexion);
    }

    private void Relayeur(ContextResolver.Choix? choix)
    {
        // A null choice, or a choice without a provider, keeps the current provider, while the
        // relay label is always replaced (null clears it). The title, note, help text and
        // placeholder are then refreshed to match.
        iaPrevue = choix?.Provider ?? iaPrevue;
        relais = choix?.Relais;
        Text = Translator.Translate($"Créer avec {ModelRouter.ProviderDisplayName(iaPrevue)} · Brivalio Studio AI");
        if (noteIa is not null) noteIa.Text = ApercuNote();
        aideGenre.Text = Translator.Translate(Invitation(Enumerable.First(Genres, g => g.Nom == genre).Indication));
        SynchroniserGenre();
    }

    private void AjouterReferences()
    {
        // Opens the annotation dialog with no starting image; cancelling returns null and adds
        // nothing.
        using var annotation = new AnnotationDialog(null);
        var dessin = annotation.ShowAndGetResult(this);
        if (dessin is null) return;
        using (dessin)
        {
            // Hands a path factory that saves the drawn capture; the drawing is disposed when the
            // using block ends.
            demande.Pieces.AddPaths([() => AttachmentHelper.SaveCapture(dessin, "référence collée")]);
        }
        demande.Focus();
    }

    private void RestaurerDemande(string consigne, List<string> fichiers)
    {
        if (IsDisposed) return;
        // Puts the cancelled or failed request back only if the user has not started typing a new
        // one.
        if (demande.Text == "") demande.Text = consigne;
        if (fichiers.Count > 0) demande.Pieces.AddPaths(fichiers.Select<string, Func<string>>(f => () => f));
        var abandonnee = creation;
        // The folder is deleted only when the run left neither a Session nor any deliverable. A
        // folder that holds results, or a retouch of one, is kept.
        if (abandonnee is null || abandonnee.Session is not null || CreationService.ListDeliverables(abandonnee).Count > 0) return;
        try { System.IO.Directory.Delete(abandonnee.Dossier, true); }
        catch (System.Exception erreur) when (erreur is System.IO.IOException or System.UnauthorizedAccessException) { ErrorReporter.Report(erreur, false); }
        // Cleared even when deletion failed and was reported, so the next run creates a fresh
        // folder.
        creation = null;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (Owner is { } proprietaire)
        {
            // Centres the window on its owner. For example, an owner at (100, 100) sized 1200×900
            // has its centre at (700, 550), so a 1000×780 window starts at (200, 160) before being
            // clamped to the working area of the screen at that point.
            var centre = new System.Drawing.Point(proprietaire.Left + proprietaire.Width / 2, proprietaire.Top + proprietaire.Height / 2);
            Bounds = Placement.ClampRectangleInside(new System.Drawing.Rectangle(centre.X - Width / 2, centre.Y - Height / 2, Width, Height), Placement.GetWorkingAreaAt(centre));
        }
    }

    private void Fichiers()
    {
        var html = creation is null ? new List<string>() : CreationService.ListDeliverables(creation);
        // The old preview image is disposed before being replaced, because the picture box does
        // not free it.
        apercu.Image?.Dispose();
        // Prefers the first deliverable ending with one specific extension, read through Image;
        // otherwise the first image file that loads.
        var premiere = html.FirstOrDefault(f => f.EndsWith(StringResources.GetString3143(), StringComparison.OrdinalIgnoreCase));
        apercu.Image = (premiere is null ? null : Image(premiere))
            ?? html.Where(AttachmentHelper.IsImageFile).Select(DrawingSurface.LoadImageFile).FirstOrDefault(i => i is not null);
        SynchroniserApercu();
        listeFichiers.SuspendLayout();
        // Copied with ToList because disposing a control removes it from the collection being
        // enumerated.
        foreach (System.Windows.Forms.Control c in listeFichiers.Controls.Cast<System.Windows.Forms.Control>().ToList()) c.Dispose();
        casesFichiers.Clear();
        if (html.Count > 0) listeFichiers.Controls.Add(new System.Windows.Forms.Label { Text = "Réponses :", AutoSize = true, ForeColor = Palette2.TexteDiscret, Margin = new System.Windows.Forms.Padding(0, 4, 6, 0) });
        var principal = html.FirstOrDefault();
        foreach (var fichier in html)
        {
            var extension = System.IO.Path.GetExtension(fichier).ToLowerInvariant();
            var visuel = extension == StringResources.GetString3143() || extension == StringResources.GetString5623() || extension == StringResources.GetString1737();
            var scene = extension == StringResources.GetString999() || extension == StringResources.GetString2888() || extension == StringResources.GetString2767()
                || extension == StringResources.GetString2889() || extension == StringResources.GetString2890();
            // The first deliverable is always checked. Visual extensions are also checked for
            // genres 2 and 3, and scene extensions for genre 4, so those are ready to forward.
            var cocher = fichier == principal
                || visuel && (genre == Genres[2].Nom || genre == Genres[3].Nom)
                || scene && genre == Genres[4].Nom;
            var coche = new System.Windows.Forms.CheckBox { Text = System.IO.Path.GetFileName(fichier), AutoSize = true, Checked = cocher, Margin = new System.Windows.Forms.Padding(0, 2, 0, 0) };
            var lien = new System.Windows.Forms.LinkLabel { Text = "Ouvrir", AutoSize = true, LinkColor = Palette2.Bleu, ActiveLinkColor = Palette2.Bleu, Margin = new System.Windows.Forms.Padding(0, 4, 14, 0) };
            // Opens the file with the shell's default program for its type.
            lien.LinkClicked += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fichier) { UseShellExecute = true });
            casesFichiers.Add((coche, fichier));
            listeFichiers.Controls.AddRange([coche, lien]);
        }
        listeFichiers.ResumeLayout();
    }

    private void SynchroniserApercu()
    {
        var visible = apercu.Image is not null;
        titreApercu.Visible = apercu.Visible = visible;
        titreApercu.Text = Translator.Translate(apercuReduit ? "Aperçu sélectionné ▸" : "Aperçu sélectionné ▾");
        // Preview row height: 0 with no image, a fixed 120 px when collapsed, and otherwise all
        // the remaining space.
        resultat.RowStyles[1] = !visible ? new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 0)
            : apercuReduit ? new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 120) : new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100);
    }

    private static System.Drawing.Image? Image(string chemin)
    {
        // The whole file is read into memory first, so the file on disk is not held open by the
        // image. Read, access and format errors return null, which lets the caller fall back to
        // another file.
        try { return System.Drawing.Image.FromStream(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(chemin))); }
        catch (System.Exception err) when (err is System.IO.IOException or System.ArgumentException or System.UnauthorizedAccessException) { return null; }
    }

    private void AfficherToutDansExplorateur()
    {
        // Opens the first checked file, or else the first file. With an empty list, the default
        // tuple gives a null path and nothing opens.
        var exportée = casesFichiers.FirstOrDefault(c => c.Case.Checked).Fichier ?? casesFichiers.FirstOrDefault().Fichier;
        if (exportée is not null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exportée) { UseShellExecute = true });
    }

    private void ExporterDossier()
    {
        // Opens the work folder itself in the shell.
        if (creation is not null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(creation.Dossier) { UseShellExecute = true });
    }

    private void AjouterFichiers()
    {
        // Only checked deliverables are forwarded; when none is checked, or the target box is
        // gone, nothing happens.
        var chemins = casesFichiers.Where(c => c.Case.Checked).Select(c => c.Fichier).ToList();
        if (chemins.Count == 0 || cible.IsDisposed) return;
        // Each file goes through a factory that prepares it with a size argument of 25 × 1024 ×
        // 1024 = 26,214,400 bytes.
        cible.Pieces.AddPaths(chemins.Select<string, Func<string>>(f => () => AttachmentHelper.PrepareAttachment(f, 25L * 1024 * 1024)));
        etat.ForeColor = Palette2.Vert;
        etat.Text = Translator.Translate("Deux pièces prêtes") + " : " + string.Join(" & ", chemins.Select(System.IO.Path.GetFileName)) + ".";
    }

    private void Nouveau()
    {
        // `creation` must be cleared before Fichiers runs, so that the list and preview empty.
        // Choisir then resets the format and placeholder, and SynchroniserSelection unlocks the
        // genre buttons.
        creation = null;
        nouvelleSuite = false;
        apercu.Image?.Dispose();
        apercu.Image = null;
        message.Text = etat.Text = "";
        Fichiers();
        Choisir(genre);
        SynchroniserSelection();
        demande.Focus();
    }

    /// <summary>
    /// Shared helper that builds auto-sized buttons with 6 px side padding, used for the genre,
    /// format and suite buttons.
    /// </summary>
    internal static System.Windows.Forms.Button CreateStyledButton(string texte, EventHandler action)
    {
        var bouton = Palette2.CreateButton(texte, 0, action);
        bouton.AutoSize = true;
        bouton.Padding = new System.Windows.Forms.Padding(6, 0, 6, 0);
        bouton.Margin = new System.Windows.Forms.Padding(0, 0, 6, 4);
        return bouton;
    }

    /// <summary>
    /// Lance la création demandée : un nouveau dossier pour une première demande ou une nouvelle
    /// suite, sinon une retouche du même dossier ; la fenêtre suit l'avancement jusqu'à la fin.
    /// </summary>
    private async System.Threading.Tasks.Task Generer()
    {
        string texte = demande.Text.Trim();
        // Ignores a second start while a run is active, and ignores an empty request; either way
        // focus returns to the request box.
        if (arret is not null || texte == "") { demande.Focus(); return; }
        var fichiers = demande.Pieces.Chemins.ToList();
        // The request sent is the genre, the text and, when there are attachments, the list of
        // their paths, joined with separators taken from the string resources.
        var requete = genre + StringResources.GetString235() + texte
            + (fichiers.Count == 0 ? "" : StringResources.GetString274() + string.Join(StringResources.GetString242(), fichiers));
        // Creates a new work folder for a first request or a new suite; otherwise the run
        // retouches the existing folder.
        if (creation is null || nouvelleSuite) creation = CreationService.CreateWorkFolder(texte);
        nouvelleSuite = false;
        // The input is cleared before the run; RestaurerDemande puts it back if the run is
        // cancelled or fails.
        demande.Text = "";
        demande.Pieces.ClearPaths();
        // `arret` is set before SynchroniserSelection, so the buttons switch to their busy state,
        // and before Chrono, which returns early without it.
        arret = new System.Threading.CancellationTokenSource();
        debut = System.DateTime.Now;
        derniereEtape = "";
        travail = new ProgressWindow { Titre = texte, Genre = genre, Fenetre = this };
        CreationService.StartRun(travail);
        message.Text = "";
        chrono.Start();
        SynchroniserSelection();
        Chrono();
        string? annonce = null;
        try
        {
            // BeginInvoke queues both progress callbacks onto this window's UI thread before they
            // touch any control.
            await CreationService.RunWithRetriesAsync(config(), creation, requete, CreationService.Formats[format].Item2, true,
                etape => BeginInvoke(new Action(() => Relayeur(etape))), choix => BeginInvoke(new Action(() => ChoixRecu(choix))), arret.Token);
            message.Text = creation.Message ?? "";
            // The announcement is set only when the run succeeds; otherwise EndRun receives null.
            annonce = Translator.Translate(ModelRouter.ProviderDisplayName(iaPrevue)) + StringResources.GetString235() + texte;
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation, including the cancel from the close prompt, only restores the request
            // and shows no error.
            RestaurerDemande(texte, fichiers);
        }
        catch (System.Exception erreur) when (erreur is System.InvalidOperationException or System.IO.IOException or System.ComponentModel.Win32Exception)
        {
            etat.ForeColor = Palette2.Rouge;
            etat.Text = Translator.Translate(erreur.Message);
            RestaurerDemande(texte, fichiers);
        }
        finally
        {
            // `arret` is disposed and cleared before the refresh, so SynchroniserSelection sees an
            // idle window. The results are rebuilt only if the window still exists after a close
            // during the run.
            chrono.Stop();
            arret?.Dispose();
            arret = null;
            CreationService.EndRun(travail!, annonce);
            travail = null;
            if (!IsDisposed)
            {
                Fichiers();
                SynchroniserSelection();
            }
        }
    }

    private void Relayeur(string etape)
    {
        // Records a step reported by the run, shows it at once in the timer line and forwards it
        // to the progress window while one exists.
        derniereEtape = etape;
        Chrono();
        if (travail is not null) CreationService.SetStep(travail, etape);
    }

    private void ChoixRecu(ContextResolver.Choix? choix)
    {
        // A choice can arrive after the window closed; it is then ignored. Otherwise it is applied
        // and the step is cleared, because that step was reported before the new routing.
        if (IsDisposed) return;
        Relayeur(choix);
        derniereEtape = "";
        Chrono();
    }
}
