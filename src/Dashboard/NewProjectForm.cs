using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Dashboard;

/// <summary>
/// Fiche d'un projet, pour le créer (<paramref name="projet"/> null) ou le modifier : nom,
/// description, dossier (existant ou à créer), catégorie, mod (nom et dossier de livraison), lien
/// des retours ; onglet avancé : modèle et effort de l'IA, consigne, limite de crédit, projets liés,
/// espaces liés et arrêt au seuil. <see cref="ShowForResult"/> rend le <see cref="ChoixProjet"/>
/// validé, ou null ; en modification, la fiche peut aussi demander le retrait du projet, son
/// rechargement ou l'ouverture des options.
/// </summary>
internal sealed class NewProjectForm : Form
{
    private readonly AppSettings config;
    private readonly Project? projet;
    private readonly List<ModEntry> categories;
    private readonly TextBox nom, description, dossier, nomMod, livraison, lienRetours, modele, effort, consigne;
    private readonly CheckBox creerDossier, estMod, sansLimite, espacesLies, retenir, lierCategorie;
    private readonly ComboBox groupe;
    private readonly NumericUpDown limite;
    private readonly CheckedListBox lies;
    private readonly Label erreur;
    private ChoixProjet? choix;

    public bool RetraitDemande { get; private set; }
    public bool RechargementDemande { get; private set; }
    public bool OptionsDemandees { get; private set; }

    public NewProjectForm(AppSettings config, Project? projet, List<ModEntry> categories, string? dossierPropose, string? nomPropose,
        string? descriptionProposee, bool modPropose, int onglet, List<Project> projets)
    {
        this.config = config;
        this.projet = projet;
        this.categories = categories;
        Text = Translator.Translate(projet == null ? "Nouveau projet" : "Projet") + (projet == null ? "" : " — " + projet.Nom);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(620, 560);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        Font = new Font(StringResources.GetString162(), 9.5f);

        var onglets = new TabControl { Dock = DockStyle.Fill };
        TableLayoutPanel general = AddTab(onglets, Translator.Translate("Projet"));
        TableLayoutPanel avance = AddTab(onglets, Translator.Translate("Avancé"));

        nom = AddText(general, "Nom", projet?.Nom ?? nomPropose ?? "");
        description = AddText(general, "Description", projet?.Description ?? descriptionProposee ?? "", 60);
        dossier = AddText(general, "Dossier", projet?.Dossier ?? dossierPropose ?? "");
        // Once the project exists its folder is fixed. It can only be chosen at creation.
        dossier.ReadOnly = projet != null;
        // The box starts ticked only for a new project with no proposed folder. It is hidden and
        // unticked for an existing project, so the folder checks in Confirm do not apply to
        // existing projects.
        creerDossier = AddCheck(general, "Créer un nouveau dossier dans le dossier des projets", projet == null && dossierPropose == null);
        creerDossier.Visible = projet == null;
        if (projet == null)
        {
            var parcourir = new Button { Text = "…", Width = 32, FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Right };
            parcourir.Click += (_, _) => PickFolder();
            // The grid has two columns and every row adds two controls. This empty label fills the
            // first cell so the browse button lands in the second column.
            general.Controls.Add(new Label());
            general.Controls.Add(parcourir);
        }
        groupe = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte };
        groupe.Items.AddRange(categories.Select(c => (object)c.Nom).ToArray());
        groupe.Text = projet?.Groupe ?? ModListStore.GetDefaultName(categories);
        AddRow(general, "Catégorie", groupe);
        // The initial tick comes from the category matching the name shown when the form opens. An
        // unknown name leaves it unticked.
        lierCategorie = AddCheck(general, "Lier les projets de cette catégorie", ModListStore.FindByName(categories, groupe.Text)?.LierProjets ?? false);
        estMod = AddCheck(general, "Mod de jeu", projet?.Categorie == ChangeKind.Mod || (projet == null && modPropose));
        nomMod = AddText(general, "Nom du mod", projet?.NomMod ?? "");
        livraison = AddText(general, "Dossier de livraison", projet?.DossierLivraison ?? "");
        lienRetours = AddText(general, "Page des retours", projet?.NexusUrl ?? "");

        modele = AddText(avance, "Modèle de l'IA", projet?.ModeleIa ?? "");
        effort = AddText(avance, "Effort de l'IA", projet?.EffortIa ?? "");
        consigne = AddText(avance, "Consigne", projet?.Consigne ?? "", 70);
        sansLimite = AddCheck(avance, "Sans limite de crédit", projet?.LimiteCredit == null);
        // NumericUpDown throws when Value is outside Minimum..Maximum, so the stored limit is
        // clamped first. For example, 150 becomes 100 and 0 becomes 1.
        limite = new NumericUpDown { Minimum = 1, Maximum = 100, DecimalPlaces = 0, Value = (decimal)Math.Clamp(projet?.LimiteCredit ?? config.CreditLimitFor(null), 1, 100), Width = 90 };
        limite.Enabled = !sansLimite.Checked;
        sansLimite.CheckedChanged += (_, _) => limite.Enabled = !sansLimite.Checked;
        AddRow(avance, "Limite de crédit (%)", limite);
        lies = new CheckedListBox { Dock = DockStyle.Fill, Height = 90, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte, BorderStyle = BorderStyle.None, CheckOnClick = true };
        // Linked projects are named by their group, as ApplyLinkedProjects reads them.
        foreach (string autre in projets.Where(p => p != projet).Select(p => p.Groupe).OfType<string>().Distinct())
            lies.Items.Add(autre, projet != null && projets.Any(p => p != projet && p.Groupe == autre && ProjectLinker.AreLinked(projet, p)));
        AddRow(avance, "Projets liés", lies);
        espacesLies = AddCheck(avance, "Autoriser les espaces liés", projet?.EspacesLiesAutorises ?? false);
        // The box is the inverse of ContinuerAuSeuil. It is ticked for a new project and for any
        // project that does not continue.
        retenir = AddCheck(avance, "S'arrêter au seuil d'économie", !(projet?.ContinuerAuSeuil ?? false));

        erreur = new Label { Dock = DockStyle.Bottom, Height = 24, ForeColor = Palette2.Orange, Padding = new Padding(12, 4, 12, 0) };
        var boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 0) };
        var valider = CreateButton(Translator.Translate(projet == null ? "Créer" : "Enregistrer"), Confirm);
        var annuler = CreateButton(Translator.Translate("Annuler"), () => DialogResult = DialogResult.Cancel);
        boutons.Controls.Add(annuler);
        boutons.Controls.Add(valider);
        if (projet != null)
        {
            // Remove, reload and options each close the dialog with their own result (Abort,
            // Retry, Ignore) and set a flag the caller reads. choix stays null in all three cases.
            boutons.Controls.Add(CreateButton(Translator.Translate("Retirer"), () => { RetraitDemande = true; DialogResult = DialogResult.Abort; }));
            boutons.Controls.Add(CreateButton(Translator.Translate("Recharger"), () => { RechargementDemande = true; DialogResult = DialogResult.Retry; }));
        }
        // The options button is shown for new projects as well.
        boutons.Controls.Add(CreateButton(StringResources.asq(), () => { OptionsDemandees = true; DialogResult = DialogResult.Ignore; }));
        AcceptButton = valider;

        Controls.Add(onglets);
        Controls.Add(erreur);
        Controls.Add(boutons);
        // The tab index is clamped to the tabs that exist. With two tabs, 5 becomes 1 and −1
        // becomes 0.
        onglets.SelectedIndex = Math.Clamp(onglet, 0, onglets.TabCount - 1);
    }

    /// <summary>Montre la fiche et rend le choix validé, ou null (annulée ou autre demande).</summary>
    public ChoixProjet? ShowForResult(IWin32Window proprietaire)
    {
        ShowDialog(proprietaire);
        // choix is set only by Confirm, so any other way of closing returns null.
        return choix;
    }

    /// <summary>Pastille colorée portant un libellé traduit.</summary>
    internal sealed class PillLabel : Label
    {
        public PillLabel(string texte, Color teinte)
        {
            Text = Translator.Translate(texte);
            AutoSize = true;
            Padding = new Padding(8, 2, 8, 2);
            ForeColor = teinte;
            // An alpha of 40 out of 255 gives a faint background in the same hue as the text.
            BackColor = Color.FromArgb(40, teinte);
        }
    }

    private void PickFolder()
    {
        using var choixDossier = new FolderBrowserDialog { ShowNewFolderButton = true };
        if (choixDossier.ShowDialog(this) != DialogResult.OK) return;
        dossier.Text = choixDossier.SelectedPath;
        creerDossier.Checked = false;
        // The name is taken from the chosen folder only while the name field is empty, so a typed
        // name is never overwritten.
        if (nom.Text.Trim().Length == 0) nom.Text = Path.GetFileName(choixDossier.SelectedPath);
    }

    private void Confirm()
    {
        string nomChoisi = nom.Text.Trim();
        // A new folder takes the project name inside the projects folder; an existing one must exist.
        string dossierChoisi = projet == null && creerDossier.Checked ? Path.Combine(config.DossierProjets, nomChoisi) : dossier.Text.Trim();
        // Only the first failing check is reported. The forbidden-character check matters only
        // when a folder is to be created from the name.
        string? probleme = nomChoisi.Length == 0 ? "Le nom manque."
            : nomChoisi.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 && creerDossier.Checked ? "Le nom contient un caractère interdit dans un nom de dossier."
            : projet == null && !creerDossier.Checked && !Directory.Exists(dossierChoisi) ? "Le dossier n'existe pas."
            : projet == null && creerDossier.Checked && Directory.Exists(dossierChoisi) ? "Ce dossier existe déjà."
            : null;
        if (probleme != null)
        {
            erreur.Text = Translator.Translate(probleme);
            return;
        }
        string nomGroupe = groupe.Text.Trim();
        ModEntry? categorie = ModListStore.FindByName(categories, nomGroupe);
        choix = new ChoixProjet(
            estMod.Checked ? ChangeKind.Mod : ChangeKind.Autre, estMod.Checked && projet == null, projet == null && creerDossier.Checked,
            dossierChoisi, nomChoisi, description.Text.Trim(), nomGroupe.Length == 0 ? null! : nomGroupe, categorie?.ModRdr2 ?? estMod.Checked,
            Empty(nomMod), Empty(livraison), Empty(lienRetours), Empty(modele), Empty(effort), Empty(consigne),
            sansLimite.Checked ? null : (double)limite.Value, projet?.LimiteFenetre, projet?.PauseLe, projet?.Couleur,
            projet?.ConsignesTypes, lies.CheckedItems.Cast<string>().ToList(), lierCategorie.Checked, espacesLies.Checked, retenir.Checked);
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// A blank field, including one holding only spaces, gives null. Any other value is returned
    /// trimmed.
    /// </summary>
    private static string Empty(TextBox champ) => champ.Text.Trim().Length == 0 ? null! : champ.Text.Trim();

    internal static TableLayoutPanel AddTab(TabControl onglets, string titre)
    {
        var page = new TabPage(titre) { BackColor = Palette2.Fond, ForeColor = Palette2.Texte, Padding = new Padding(10) };
        // Labels take a fixed 170-pixel column and the controls fill the rest. Every helper adds
        // exactly two controls, so labels and controls stay paired row by row.
        var grille = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        page.Controls.Add(grille);
        onglets.TabPages.Add(page);
        return grille;
    }

    internal static void AddRow(TableLayoutPanel grille, string intitule, Control controle)
    {
        grille.Controls.Add(new Label { Text = Translator.Translate(intitule), AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 7, 8, 4) });
        controle.Margin = new Padding(0, 3, 0, 3);
        grille.Controls.Add(controle);
    }

    internal static TextBox AddText(TableLayoutPanel grille, string intitule, string valeur, int hauteur = 0)
    {
        var champ = new TextBox
        {
            Text = valeur, Dock = DockStyle.Fill, Multiline = hauteur > 0, Height = hauteur > 0 ? hauteur : 24,
            ScrollBars = hauteur > 0 ? ScrollBars.Vertical : ScrollBars.None,
            BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte, BorderStyle = BorderStyle.FixedSingle,
        };
        AddRow(grille, intitule, champ);
        return champ;
    }

    internal static CheckBox AddCheck(TableLayoutPanel grille, string texte, bool valeur)
    {
        var caseACocher = new CheckBox { Text = Translator.Translate(texte), Checked = valeur, AutoSize = true, Margin = new Padding(0, 4, 0, 4) };
        // The empty label fills the label column so the check box sits in the second column.
        grille.Controls.Add(new Label());
        grille.Controls.Add(caseACocher);
        return caseACocher;
    }

    internal static Button CreateButton(string texte, Action clic)
    {
        var bouton = new Button { Text = texte, AutoSize = true, MinimumSize = new Size(100, 30), FlatStyle = FlatStyle.Flat, Margin = new Padding(6, 0, 0, 0) };
        bouton.Click += (_, _) => clic();
        return bouton;
    }
}
