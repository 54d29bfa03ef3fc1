using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;

namespace Dashboard;

/// <summary>Dialogue de configuration d'un projet : espaces liés (dossiers et comptes cloud),
/// proposition de lier les espaces détectés, et ajout ou connexion de comptes cloud.</summary>
internal sealed class SpacesDialog : Form
{
    /// <summary>Largeur du dialogue ; le contenu suit.</summary>
    private const int Largeur = 560;

    /// <summary>Projet repris à chaud : chargements et liaisons y inscrivent leurs espaces.</summary>
    private readonly Project projet;

    /// <summary>Action invoquée après chaque changement pour réécrire la configuration du projet.</summary>
    private readonly Action enregistrer;

    /// <summary>Grille descendante réécrite à chaque remplissage.</summary>
    private readonly FlowLayoutPanel contenu;

    /// <summary>Espaces détectés à proposer ; relevés à l'ouverture et à chaque actualisation.</summary>
    private List<ProviderInfo> detectes;

    /// <summary>Crée le dialogue comme une sous-fenêtre modale centrée sur la fenêtre propriétaire.</summary>
    /// <param name="proprietaire">Fenêtre propriétaire.</param>
    /// <param name="projet">Projet en cours.</param>
    /// <param name="enregistrer">Action invoquée après chaque changement pour réécrire la
    /// configuration du projet.</param>
    public static void ShowModal(IWin32Window proprietaire, Project projet, Action enregistrer)
    {
        using SpacesDialog dialogue = new SpacesDialog(projet, enregistrer); dialogue.ShowDialog(proprietaire);
    }

    /// <summary>Construit l'interface et remplit le contenu depuis l'état actuel du projet.</summary>
    /// <param name="projet">Projet en cours.</param>
    /// <param name="enregistrer">Action invoquée après chaque changement.</param>
    public SpacesDialog(Project projet, Action enregistrer)
    {
        this.projet = projet;
        this.enregistrer = enregistrer;

        Text  = Translator.Translate(StringResources.aIn()); Icon = Palette2.Icone;
        BackColor = Palette2.Fond; ForeColor = Palette2.Texte; Font = new Font(StringResources.GetString162(), 10.0F);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition   = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize      = new Size(Largeur + 48, Largeur);

        contenu = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true,
                                        FlowDirection = FlowDirection.TopDown, WrapContents = false,
                                        Padding = new Padding(22, 18, 10, 6), BackColor = Palette2.Fond };

        TableLayoutPanel barre = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 58, ColumnCount = 2,
                                                        Padding = new Padding(22, 10, 22, 12), BackColor = Palette2.Barre };
        barre.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F));
        barre.ColumnStyles.Add(new ColumnStyle());
        Button importer = Palette2.CreateBarButton(Translator.Translate(StringResources.aIO()), 0, Importer);
        importer.AutoSize = true; importer.Padding = new Padding(8, 0, 8, 0); importer.Anchor = AnchorStyles.Left;
        Button fermer = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString246()), 120, delegate { Close(); });
        fermer.BackColor = Palette2.Bleu; fermer.FlatAppearance.BorderColor = Palette2.Bleu;
        fermer.ForeColor = Color.White; fermer.Margin = Padding.Empty;
        barre.Controls.Add(importer, 0, 0); barre.Controls.Add(fermer, 1, 0);

        // contenu is brought to the front so the bottom bar docks first and the Fill panel takes
        // only the remaining space above it.
        Controls.Add(contenu); Controls.Add(barre); contenu.BringToFront();
        // Escape closes the dialog through the close button.
        CancelButton = fermer;

        // Detection runs once when the dialog opens; later redraws reuse this list unless Importer
        // asks for a fresh scan.
        detectes = CloudPaths.FindAllCloudRoots();
        Remplir(false);
    }

    /// <summary>Crée un libellé de texte pour la grille du dialogue.</summary>
    /// <param name="texte">Texte à afficher.</param>
    /// <param name="couleur">Couleur du texte.</param>
    /// <param name="taille">Taille du texte, en points.</param>
    /// <param name="gras">True si le texte est en gras.</param>
    /// <returns>Libellé prêt à l'emploi.</returns>
    private Label Libelle(string texte, Color couleur, float taille = 9.5F, bool gras = false)
    {
        return new Label { Text = texte, AutoSize = true, MaximumSize = new Size(Largeur - 40, 0), ForeColor = couleur,
                           Margin = new Padding(0, 0, 0, 4),
            Font = new Font(gras ? StringResources.GetString164() : StringResources.GetString162(), taille), UseMnemonic = false };
    }

    /// <summary>Crée le dossier demandé s'il manque puis l'ouvre dans l'explorateur de fichiers.</summary>
    /// <param name="chemin">Dossier à ouvrir.</param>
    private static void OuvrirDossier(string chemin)
    {
        // The folder is created first so opening a write folder that does not exist yet still
        // works; file system and shell errors are reported, not thrown.
        try { Directory.CreateDirectory(chemin); Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception) { ErrorReporter.Report(ex, false); }
    }

    /// <summary>Ouvre un lien internet dans le navigateur par défaut.</summary>
    /// <param name="url">Lien à ouvrir.</param>
    private static void OuvrirLien(string url)
    {
        // The returned process may be null; it is disposed right away, since only the launch
        // matters.
        try { using Process? processus = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { ErrorReporter.Report(ex, false); }
    }

    /// <summary>Réécrit la grille : espaces liés (avec leur état réel), espaces détectés non liés, message
    /// lorsqu'il n'y en a aucun, puis bloc des comptes cloud.</summary>
    /// <param name="actualiserDetectes">True relève de nouveaux espaces détectés, false réaffiche ceux déjà
    /// relevés.</param>
    private void Remplir(bool actualiserDetectes)
    {
        if (actualiserDetectes)
        {
            detectes = CloudPaths.FindAllCloudRoots();
        }
        // Layout is suspended while the whole grid is rebuilt and resumed once at the end.
        contenu.SuspendLayout();
        // Snapshot the controls into a list first, because disposing a child removes it from the
        // collection that would otherwise be enumerated.
        foreach (Control ancien in contenu.Controls.Cast<Control>().ToList())
        {
            ancien.Dispose();
        }
        contenu.Controls.Clear();

        contenu.Controls.Add(Libelle(Translator.Translate(StringResources.aIo() + projet.Nom + StringResources.fV()), Color.White, 15.0F, true));
        contenu.Controls.Add(Libelle(Translator.Translate(StringResources.aIP()), Palette2.TexteDiscret));
        // The spacing below the subtitle is set on the last added control, which is the label just
        // created.
        contenu.Controls[contenu.Controls.Count - 1].Margin = new Padding(0, 0, 0, 14);

        // The process list is gathered once and shared by every local space row rather than
        // queried per row.
        HashSet<string> surDisque = EnvironmentInfo.RunningKnownProcesses();
        foreach (SyncTarget espace in projet.EspacesLies)
        {
            contenu.Controls.Add(espace.Cloud ? Ligne(espace) : Ligne(espace, surDisque));
        }

        // Detected spaces are filtered against the current links, so a space that was just linked
        // disappears from the proposals on the next redraw.
        List<ProviderInfo> libres = detectes.Where(Libre).ToList();
        if (libres.Count > 0)
        {
            contenu.Controls.Add(Libelle(Translator.Translate(projet.EspacesLies.Count == 0 ? StringResources.aIQ() : StringResources.aIp()), Palette2.TexteDiscret, 9.0F, true));
            foreach (ProviderInfo detecte in libres)
            {
                // The click handler captures this local copy of the detected space.
                ProviderInfo autre = detecte;
                Button lier = Palette2.CreateBarButton(StringResources.Yt() + autre.DisplayName + StringResources.GetString314() + autre.Racine, 0, delegate
                {
                    List<string> avertissements = CloudPaths.LinkDetectedSpaces(projet, new DescendantSource<ProviderInfo>(autre));
                    if (avertissements.Count > 0)
                    {
                        MessageDialog.Ask(this, string.Join(StringResources.GetString242(), avertissements), StringResources.aBW(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    // The configuration is saved even when warnings were shown, then the grid is
                    // redrawn to move the space into the linked list.
                    enregistrer();
                    Remplir(false);
                });
                lier.AutoSize = true; lier.Padding = new Padding(8, 0, 8, 0);
                lier.Margin = new Padding(0, 2, 0, 6);
                contenu.Controls.Add(lier);
            }
        }

        // The empty-state panel appears only when there is neither a linked space nor a detected
        // one left to propose.
        if (projet.EspacesLies.Count == 0 && libres.Count == 0)
        {
            AccentPanel encadre = new AccentPanel { Teinte = Palette2.Gris };
            encadre.Controls.Add(Libelle(Translator.Translate(StringResources.aIq()), Color.White, 11.0F, true));
            encadre.Controls.Add(Libelle(Translator.Translate(StringResources.aIR()), Palette2.TexteDiscret));
            contenu.Controls.Add(encadre);
        }
        Dispositif();
        contenu.ResumeLayout();
    }

    /// <summary>Bloc des comptes cloud : un bouton par compte disponible pour y créer l'espace du projet,
    /// puis un bouton pour ajouter ou connecter un compte.</summary>
    private void Dispositif()
    {
        // After the connection form closes, the grid is rebuilt so new or reconnected accounts
        // show up.
        void Connecter(object sender, EventArgs e) { ConnectionForm.Open(this); Remplir(false); }
        // Only accounts whose provider is known and available, and that no space of this project
        // already uses, get a link button.
        List<ProviderAccount> comptes = AccountService.GetAccounts(null).Where(Libre).ToList();

        contenu.Controls.Add(Libelle(Translator.Translate(StringResources.aIr()), Palette2.TexteDiscret, 9.0F, true));
        Control.ControlCollection controles = contenu.Controls; controles[controles.Count - 1].Margin = new Padding(0, 8, 0, 4);
        foreach (ProviderAccount m2 in comptes)
        {
            ProviderAccount compte = m2;
            string nom = AccountService.BuildDisplayName(compte, compte.Fournisseur);
            // The button is declared before assignment so its own async handler can reference it
            // to disable itself and change its text.
            Button? lier = null;
            lier = Palette2.CreateBarButton(StringResources.Yt() + nom, 0, async delegate
            {
                // Disabling the button blocks a second link attempt on the same account while the
                // first call is still pending.
                lier!.Enabled = false; lier.Text = StringResources.bPG() + nom;
                using CancellationTokenSource attente = new CancellationTokenSource(TimeSpan.FromSeconds(60L));
                try
                {
                    SyncTarget liee = await CloudPaths.OpenProjectAsync(compte, projet.Nom, attente.Token);
                    // Linking is authorised on the project before the new space is added, and the
                    // configuration is saved only after a successful link.
                    projet.EspacesLiesAutorises = true; projet.EspacesLies.Add(liee); enregistrer();
                }
                catch (Exception ex) when (ex is ProviderException or OperationCanceledException)
                {
                    // A ProviderException shows its own message; a cancellation has none, so a
                    // translated fallback text is used.
                    MessageDialog.Ask(this, (ex as ProviderException)?.Message ?? Translator.Translate(StringResources.CHT()), StringResources.aBW(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // The dialog can be closed during the await; rebuilding would then touch disposed
                // controls, so the grid is only rebuilt while the form is alive.
                if (!IsDisposed) { Remplir(false); }
            });
            lier.AutoSize = true; lier.Padding = new Padding(8, 0, 8, 0);
            lier.Margin = new Padding(0, 2, 0, 6);
            contenu.Controls.Add(lier);
        }

        // A separate query decides whether the add button is emphasised in blue, which happens
        // when that account list is empty.
        bool aucunCompte = AccountService.GetAccounts(StringResources.aaL()).Count == 0;
        Button ajouter = Palette2.CreateBarButton(aucunCompte ? Translator.Translate(StringResources.aIs()) : Translator.Translate(StringResources.aIS()), 0, Connecter);
        ajouter.AutoSize = true; ajouter.Padding = new Padding(8, 0, 8, 0); ajouter.Margin = new Padding(0, 2, 0, 6);
        if (aucunCompte) { ajouter.BackColor = Palette2.Bleu; ajouter.FlatAppearance.BorderColor = Palette2.Bleu; ajouter.ForeColor = Color.White; }
        contenu.Controls.Add(ajouter);
    }

    /// <summary>Encadré d'un espace lié à un compte cloud : nom, état de la connexion, dossiers de lecture
    /// et d'écriture, contrôles et actions.</summary>
    /// <param name="espace">Espace lié.</param>
    /// <returns>Encadré construit.</returns>
    private Control Ligne(SyncTarget espace)
    {
        ProviderAccount? compte = AccountService.FindAccount(espace.Compte);
        ConnectionState etat = AccountService.GetConnectionState(compte);
        Color teinte = etat switch
        {
          ConnectionState.JetonExpire => Palette2.Orange,   ConnectionState.Connecte => Color.FromArgb(95, 208, 104),
          _                                  => Palette2.Rouge
        };
        // The panel turns grey when the space is inactive or its account can no longer be found.
        AccentPanel encadre = new AccentPanel { Teinte = espace.Actif && compte != null ? CloudPaths.ColorForProvider(espace.Fournisseur) : Palette2.Gris };
        encadre.Controls.Add(Libelle(espace.DisplayName, Color.White, 12.0F, true));
        encadre.Controls.Add(Libelle(StringResources.aIT() + Translator.Translate(StringResources.aIt()) + StringResources.GetString314() + (compte == null ? Translator.Translate(StringResources.aIU()) : AccountService.DescribeState(compte)), teinte, 9.0F));
        encadre.Controls.Add(Libelle(Translator.Translate(StringResources.aIu()) + StringResources.GetString235() + (espace.LireTout ? Translator.Translate(StringResources.aIV()) : espace.DossierProjet), Palette2.TexteDiscret, 9.0F));
        FlowLayoutPanel cible = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight,
                                                      WrapContents = false, Margin = Padding.Empty,
                                                      BackColor = encadre.BackColor };
        Label ecriture = Libelle(StringResources.aIv() + espace.EcritureCloud + (espace.Fournisseur == StringResources.aaL() ? StringResources.aIW() : StringResources.GetString138()), Color.FromArgb(120, 170, 255), 9.0F);
        ecriture.MaximumSize = new Size(420, 0);
        // The write folder becomes a clickable link only for this provider and only when its id
        // differs from the placeholder value used in the label.
        if (espace.Fournisseur == StringResources.aaL() && espace.EcritureCloudId != StringResources.GetString138())
        {
            // The id is escaped before it is appended to the link.
            ecriture.Cursor = Cursors.Hand; ecriture.Click += delegate { OuvrirLien(StringResources.boI() + Uri.EscapeDataString(espace.EcritureCloudId)); };
            new ToolTip().SetToolTip(ecriture, Translator.Translate(StringResources.aIw()));
        }
        Label modifier = Libelle(Translator.Translate(StringResources.aIX()), Palette2.TexteDiscret, 9.0F);
        modifier.Margin = new Padding(10, 0, 0, 4);
        modifier.Cursor = Cursors.Hand;
        modifier.Click += delegate
        { IAccountService? service = AccountService.GetWorkspace(espace.Compte);
          // Nothing happens when no workspace is found for the account or when the picker is
          // cancelled.
          if (service == null) { return; }
          (FileEntry, string, FileEntry, string)? choix = FolderPickerDialog.Show(this, service, espace.DisplayName);
          if (!choix.HasValue) { return; }
          (FileEntry, string, FileEntry, string) emplacement = choix.Value;
          // The new location is applied, then saved, then the grid is redrawn to show it.
          CloudPaths.ApplyCloudLocation(espace, emplacement.Item1, emplacement.Item2, emplacement.Item3, emplacement.Item4); enregistrer(); Remplir(false);
        };
        cible.Controls.AddRange(new Control[] { ecriture, modifier });
        encadre.Controls.Add(cible);
        // A reconnect button is offered when the token has expired, the provider is unavailable,
        // or the account is gone.
        if (etat is ConnectionState.JetonExpire or ConnectionState.Erreur || compte == null)
        {
            Button reconnecter = Palette2.CreateBarButton(Translator.Translate(StringResources.aIx()), 0, delegate { ConnectionForm.Open(this); Remplir(false); });
            reconnecter.AutoSize = true; reconnecter.Padding = new Padding(8, 0, 8, 0);
            reconnecter.Margin = new Padding(0, 4, 0, 2);
            encadre.Controls.Add(reconnecter);
        }
        SettingsForm.PriorityToggle utiliser, lireTout;
        encadre.Controls.Add(utiliser = new SettingsForm.PriorityToggle { Text = Translator.Translate(StringResources.aIY()), Width = 510, Checked = espace.Actif, Margin = new Padding(0, 6, 0, 0) });
        // Reading everything can only be changed while the space is in use.
        encadre.Controls.Add(lireTout = new SettingsForm.PriorityToggle { Text = Translator.Translate(StringResources.aIy()), Width = 510, Checked = espace.LireTout, Enabled = espace.Actif, Margin = new Padding(0, 0, 0, 0) });
        utiliser.CheckedChanged += delegate
        { espace.Actif = utiliser.Checked; enregistrer(); BeginInvoke(new Action(() => Remplir(false))); };
        lireTout.CheckedChanged += delegate
        { espace.LireTout = lireTout.Checked; enregistrer(); BeginInvoke(new Action(() => Remplir(false))); };
        return encadre;
    }

    /// <summary>Encadré d'un espace lié hors compte : nom, état d'accessibilité du dossier, dossiers de
    /// lecture et d'écriture, puis contrôles.</summary>
    /// <param name="espace">Espace lié.</param>
    /// <param name="surDisque">Relevé fait une seule fois par l'appelant pour la grille entière.</param>
    /// <returns>Encadré construit.</returns>
    private Control Ligne(SyncTarget espace, ISet<string> surDisque)
    {
        bool existe = Directory.Exists(espace.Racine);
        string accroche = CloudPaths.GetAccessStatus(espace, surDisque);
        // Accessibility is read from the start of the status text, so this test depends on
        // GetAccessStatus beginning with exactly this translated prefix.
        bool accessible = accroche.StartsWith(Translator.Translate(StringResources.aaU()), StringComparison.Ordinal);
        // A missing folder is red, an accessible one green, and an existing but inaccessible one
        // orange.
        Color teinte = !existe ? Palette2.Rouge : accessible ? Color.FromArgb(95, 208, 104) : Palette2.Orange;
        AccentPanel encadre = new AccentPanel { Teinte = espace.Actif ? CloudPaths.ColorForProvider(espace.Fournisseur) : Palette2.Gris,
          Controls = { Libelle(espace.DisplayName, Color.White, 12.0F, true), Libelle(StringResources.aIT() + accroche, teinte, 9.0F) } };
        encadre.Controls.Add(Libelle(Translator.Translate(StringResources.aIu()) + StringResources.GetString235() + espace.Lecture +
                                     (espace.LireTout ? Translator.Translate(StringResources.aaW()) : Translator.Translate(StringResources.aav())), Palette2.TexteDiscret, 9.0F));
        Label ecriture = Libelle(StringResources.aIv() + espace.Ecriture + StringResources.aIW(), Color.FromArgb(120, 170, 255), 9.0F);
        ecriture.Cursor = Cursors.Hand; ecriture.Click += delegate { OuvrirDossier(espace.Ecriture); };
        new ToolTip().SetToolTip(ecriture, Translator.Translate(StringResources.aIZ()));
        encadre.Controls.Add(ecriture);
        SettingsForm.PriorityToggle utiliser, lireTout;
        encadre.Controls.Add(utiliser = new SettingsForm.PriorityToggle { Text = Translator.Translate(StringResources.aIY()), Width = 510, Checked = espace.Actif, Margin = new Padding(0, 6, 0, 0) });
        // Reading everything can only be changed while the space is in use.
        encadre.Controls.Add(lireTout = new SettingsForm.PriorityToggle { Text = Translator.Translate(StringResources.aIy()), Width = 510, Checked = espace.LireTout, Enabled = espace.Actif, Margin = new Padding(0, 0, 0, 0) });
        utiliser.CheckedChanged += delegate
        { espace.Actif = utiliser.Checked; enregistrer(); BeginInvoke(new Action(() => Remplir(false))); };
        lireTout.CheckedChanged += delegate
        { espace.LireTout = lireTout.Checked; enregistrer(); BeginInvoke(new Action(() => Remplir(false))); };
        return encadre;
    }

    /// <summary>Relève de nouveau les espaces détectés et rafraîchit la grille.</summary>
    private void Importer(object sender, EventArgs e)
    {
        Remplir(true);
    }

    /// <summary>Vrai si cet espace détecté n'est pas encore lié au projet.</summary>
    private bool Libre(ProviderInfo detecte)
    {
        // Paths are compared with trailing separators ignored, so the same root written with or
        // without a final slash counts as already linked.
        return !projet.EspacesLies.Any(d => CloudPaths.SamePathIgnoringTrailing(d.Racine, detecte.Racine));
    }

    /// <summary>Vrai si le fournisseur de ce compte est connu et disponible et qu'aucun espace de ce projet
    /// n'est déjà lié à ce compte.</summary>
    private bool Libre(ProviderAccount compte)
    {
        CloudProvider? fournisseur = AccountService.FindProvider(compte.Fournisseur);
        // An account counts as taken when any linked space stores its AccountId.
        return fournisseur != null && fournisseur.Disponible && !projet.EspacesLies.Any(d => d.Compte == compte.AccountId);
    }
}
