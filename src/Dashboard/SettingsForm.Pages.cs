/*
 * Builds the pages of a tabbed settings window, searches their cards, and collects the edited
 * values when saving. The calls must run in order: AddPage sets the shared `page` and `nomPage`
 * fields, AddCard adds a card to that page and sets `grille`, and the Add* field helpers then put
 * label and control pairs into that grid. Each field helper stores a closure in `valeurs` under
 * its key, and the closure reads the control only when SaveAndClose runs. Search strips accents
 * and case from both the query and the card texts, then fills a separate results page whose
 * buttons jump to the matching card. Moving the data folder closes the window by a separate path
 * and sets DeplacementDemande instead of DialogResult.
 */
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using SuiviClaude;
using System.Globalization;
using System.Text;
using Resources;

namespace Dashboard;

// Fenetre d'options de Crew Workbench, en onglets : une carte par parametre (titre,
// controles), et une recherche sur les cartes de tous les onglets.
internal sealed partial class SettingsForm : Form
{
    // Cree une page comme enfant de la zone contenu, et son onglet dans le menu.
    void AddPage(string titre, string icone, string intro, bool special = false)
    {
        // Sets the shared `page` and `nomPage` fields, so later AddCard calls go onto the page
        // added most recently until the next AddPage.
        page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Visible = false, Padding = new Padding(36, 26, 24, 24), BackColor = Palette2.Fond };
        nomPage = titre;
        page.Controls.Add(new Label { Text = Translator.Translate(titre), AutoSize = true, Font = new("Bahnschrift", 20), ForeColor = Color.White, Margin = new(0, 0, 0, 2) });
        page.Controls.Add(new Label { Text = Translator.Translate(intro), AutoSize = true, MaximumSize = new(LargeurCarte, 0), Font = new("Bahnschrift", 10.5f), ForeColor = Palette2.TexteDiscret, Margin = new(1, 0, 0, 16) });
        // The Resize handler uses this local copy because the `page` field is replaced by the next
        // AddPage, and each page must resize its own cards.
        var cettePage = page;
        cettePage.Resize += (_, _) => ResizeCards(cettePage);
        contenu.Controls.Add(page);
        var onglet = new SidebarButton { Text = Translator.Translate(titre), Icone = icone };
        // The special flag only records the title in pagesSpeciales. Nothing else in this method
        // depends on it.
        if (special) pagesSpeciales.Add(titre);
        // Tabs are matched by title in ShowTab, so two pages with the same title would both be
        // shown together.
        onglet.Click += (_, _) => ShowTab(titre);
        menu.Controls.Add(onglet);
        onglets.Add((titre, onglet, page));
    }

    // Retient l'onglet a afficher et demande l'ouverture des options ; false si personne n'ecoute.
    public static event Action Demandees;

    /// <summary>
    /// Saves the requested tab even when no one subscribes, so it is still there when the window
    /// opens later. The delegate is copied to a local first, so an unsubscribe after the null check
    /// cannot make the call fail.
    /// </summary>
    public static bool RaiseTabRequested(string onglet)
    {
        dernierOnglet = onglet;
        var demandees = Demandees;
        if (demandees == null) return false;
        demandees();
        return true;
    }

    /// <summary>
    /// Hides the search results and shows only the page whose title matches. It also records that
    /// title, so clearing the search later returns to this tab.
    /// </summary>
    void ShowTab(string nom)
    {
        pageRecherche.Visible = false;
        foreach (var (titre, onglet, panneau) in onglets)
        {
            panneau.Visible = titre == nom;
            onglet.Actif = titre == nom;
        }
        dernierOnglet = nom;
    }

    // Etire les cartes a la largeur utile de la page.
    static void ResizeCards(FlowLayoutPanel panneau)
    {
        // Usable width is the client width minus padding and scrollbar, clamped to the range 360
        // to LargeurCarte. For example, a client width of 400 with 60 px of padding and a 17 px
        // scrollbar gives 323, which is raised to 360.
        int largeur = Math.Clamp(panneau.ClientSize.Width - panneau.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth, 360, LargeurCarte);
        foreach (Control contenu in panneau.Controls)
            if (contenu is CardDescriptor carte) carte.SetWidth(largeur);
    }

    /// <summary>
    /// Lowercases the text, splits accented letters into base letter plus combining mark (FormD),
    /// and drops the marks, so "Paramètres" becomes "parametres".
    /// </summary>
    static string RemoveAccents(string texte) =>
        new([.. texte.ToLowerInvariant().Normalize(NormalizationForm.FormD).Where(c => char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)]);

    // Recherche dans les textes des cartes de tous les onglets ; sans mot, revient a
    // l'onglet affiche en dernier.
    void RunSearch()
    {
        // The query is normalized the same way as the card texts, then split into words on spaces.
        // For example, "Audio  Terminal" gives ["audio", "terminal"].
        string[] mots = RemoveAccents(recherche.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim()).Where(m => m.Length > 0).ToArray();
        // An empty query only switches back when the results page is showing, so spaces typed
        // while on a tab change nothing. The fallback to onglets[0] needs at least one page.
        if (mots.Length == 0)
        {
            if (pageRecherche.Visible) ShowTab(dernierOnglet ?? onglets[0].Item1);
            return;
        }
        pageRecherche.SuspendLayout();
        // Tous les controles de l'onglet Recherche sont detruits a chaque frappe : on les libere.
        foreach (var vieux in pageRecherche.Controls.Cast<Control>().ToList()) vieux.Dispose();
        pageRecherche.Controls.Clear();
        // A card matches when every query word is a substring of its tab name or of any of its
        // texts. With "audio term", a card whose texts contain "audio" and "terminal" matches.
        var resultats = cartes
            .Select(x => (Carte: x.Item1, Onglet: x.Item2, Textes: x.Item1.CollectTexts()))
            .Where(x => mots.All(m => RemoveAccents(x.Onglet).Contains(m) || x.Textes.Any(t => RemoveAccents(t).Contains(m)))).ToList();
        pageRecherche.Controls.Add(new Label { Text = resultats.Count == 0 ? Translator.Translate("Aucun résultat pour " + recherche.Text.Trim() + ".") : Translator.Translate("Paramètres correspondant à « " + recherche.Text.Trim() + " »"), AutoSize = true, Font = new("Bahnschrift", 20), ForeColor = Color.White, Margin = new(0, 0, 0, 2) });
        // The subtitle text depends on the count: one text for no match, a singular form for one,
        // and the count followed by a plural form for more.
        string sousTitre = resultats.Count == 0 ? "Utilise les mots-clés des options : audio, navigateur, terminal."
            : resultats.Count == 1 ? "1 option trouvée — Entrée ouvre le premier, clic sur une ligne ouvre son option."
            : resultats.Count + " options trouvées — Entrée ouvre le premier, clic sur une ligne ouvre son option.";
        pageRecherche.Controls.Add(new Label { Text = Translator.Translate(sousTitre), AutoSize = true, Font = new("Bahnschrift", 10.5f), ForeColor = Palette2.TexteDiscret, Margin = new(1, 0, 0, 16) });
        foreach (var (carte, nom, textes) in resultats)
        {
            // textes[0] is the result title. The description is the first later text that contains
            // a query word, else the second text, else an empty string, and it is cut to 140
            // characters.
            string description = textes.Skip(1).FirstOrDefault(t => mots.Any(m => RemoveAccents(t).Contains(m))) ?? textes.Skip(1).FirstOrDefault() ?? "";
            var resultat = new PageLinkButton(textes[0], Translator.Translate(nom), TextFormatter.Truncate(description, 140));
            // Each button captures its own page name and card, so clicking it opens that card's
            // tab.
            resultat.Click += (_, _) => RevealCard(nom, carte);
            pageRecherche.Controls.Add(resultat);
        }
        // Result widths are set while layout is suspended, so the whole list is laid out once on
        // ResumeLayout.
        ResizeSearchResults();
        pageRecherche.ResumeLayout();
        // dernierOnglet is left unchanged here, so an empty query later returns to the tab that
        // was shown before the search.
        foreach (var (titre, onglet, panneau) in onglets) { panneau.Visible = false; onglet.Actif = false; }
        pageRecherche.Visible = true;
    }

    void ResizeSearchResults()
    {
        // Uses the same width formula as ResizeCards but sets Width directly on each result
        // button.
        int largeur = Math.Clamp(pageRecherche.ClientSize.Width - pageRecherche.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth, 360, LargeurCarte);
        foreach (Control contenu in pageRecherche.Controls)
            if (contenu is PageLinkButton resultat) resultat.Width = largeur;
    }

    /// <summary>
    /// The tab is shown first so its panel is visible before scrolling. The card is expanded
    /// through Deplier if set, scrolled into view, and then highlighted.
    /// </summary>
    void RevealCard(string nom, CardDescriptor carte)
    {
        ShowTab(nom);
        carte.Deplier?.Invoke();
        // FirstOrDefault on a tuple list gives a default tuple when no title matches, so Item3 is
        // null and the scroll is skipped.
        var panneau = onglets.FirstOrDefault(o => o.Item1 == nom).Item3;
        if (panneau != null) panneau.ScrollControlIntoView(carte);
        carte.StartGlow();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+F moves focus to the search box and selects its text, so the next keystroke
        // replaces the old query.
        if (keyData == (Keys.Control | Keys.F)) { recherche.Focus(); recherche.SelectAll(); return true; }
        // Escape is handled only when there is a query. With an empty box it falls through to the
        // base handling.
        if (keyData == Keys.Escape && recherche.Text != "") { recherche.Text = ""; return true; }
        // Enter is taken only while the search box has focus and at least one result exists.
        // Otherwise the key goes on to the base handler.
        if (keyData == Keys.Enter && recherche.Focused)
        {
            // Entrée ouvre le premier résultat, pour sauter direct sur un réglage.
            if (pageRecherche.Controls.OfType<PageLinkButton>().FirstOrDefault() is { } premier) { premier.PerformClick(); return true; }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // Carte d'un parametre : sa grille recoit les lignes ajoutees ensuite.
    void AddCard(string titre)
    {
        // Sets `grille` so the rows added next go into this card. The card is stored with the
        // current page name for search, then sized to the page's current width.
        var carte = new CardDescriptor(titre, Accent);
        grille = carte.Grille;
        page.Controls.Add(carte);
        cartes.Add((carte, nomPage));
        ResizeCards(page);
    }

    void AddNote(string texte)
    {
        // The note spans both grid columns, so it takes a whole row by itself.
        var note = new Label { Text = Translator.Translate(texte), AutoSize = true, MaximumSize = new(700, 0), ForeColor = Palette2.TexteDiscret, Font = new("Bahnschrift", 9), Margin = new(0, 0, 0, 10), Tag = FabriquantRecit.Separateur };
        grille.Controls.Add(note);
        grille.SetColumnSpan(note, 2);
    }

    // Ligne de grille: intitule et son controle en deux colonnes.
    void AddRow(string intitule, Control controle)
    {
        // Each row adds exactly two controls, label first, so the control just added is always
        // last and its label is at Count - 2.
        grille.Controls.Add(new Label { Text = Translator.Translate(intitule), AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(0, 8, 16, 6) });
        controle.Margin = new(0, 4, 0, 6);
        controle.Anchor = AnchorStyles.Right;
        grille.Controls.Add(controle);
    }

    public ChoixOptions ShowOptions(IWin32Window parent)
    {
        // Shows the window modally and returns `choix`, which SaveAndClose fills before it closes
        // the window.
        ShowDialog(parent);
        return choix;
    }

    public bool MiseAJourDemandee { get; private set; }

    void AttachFormHandlers(AppSettings config)
    {
        // The update check starts from the Shown event, so it only begins once the window is
        // visible. FormClosed cancels it through the token source created here.
        var verification = new UpdateChecker { config = config, OwnerForm = this };
        verification.etat = new PillButton { Text = Translator.Translate("v…"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new(0, 32), Padding = new(4, 0, 4, 0), Margin = new(0, 0, 0, 4), ForeColor = Palette2.TexteDiscret, Font = new("Bahnschrift", 9) };
        barreOnglets.Controls.Add(verification.etat);
        verification.annulation = new CancellationTokenSource();
        FormClosed += verification.CancelOnClose;
        Shown += verification.CheckForUpdateAsync;
    }

    Label AddPathRow(string intitule, string valeur)
    {
        // A trailing separator is trimmed, so "C:\Data\" is shown as "C:\Data". The returned label
        // lets the caller show errors next to the row.
        var dossier = new FolderOpener { chemin = valeur };
        dossier.chemin = dossier.chemin.TrimEnd(Path.DirectorySeparatorChar);
        var casier = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        var boite = new TextBox { Text = dossier.chemin, ReadOnly = true, Width = LargeurChamp, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte, BorderStyle = BorderStyle.FixedSingle, Margin = new(0, 2, 8, 4) };
        var bouton = Palette2.BoutonCompact("Déplacer…", 80, dossier.OpenFolder);
        bouton.Margin = new(0, 0, 10, 4);
        var erreur = new Label { AutoSize = true, ForeColor = Palette2.TexteDiscret, Font = new("Bahnschrift", 9), Margin = new(0, 7, 0, 0) };
        casier.Controls.AddRange([boite, bouton, erreur]);
        AddRow(intitule, casier);
        return erreur;
    }

    public string DeplacementDemande { get; private set; }

    /// <summary>
    /// With a given target, only the trailing separator is trimmed. Without one, a folder picker is
    /// shown, and cancelling it or getting an empty path ends the method without changes.
    /// </summary>
    void MoveDataFolder(string cible)
    {
        if (cible != null)
        {
            cible = cible.TrimEnd(Path.DirectorySeparatorChar);
        }
        else
        {
            using var dialogue = new FolderBrowserDialog { Description = Translator.Translate("Dossier visé pour « Crew Workbench »"), ShowNewFolderButton = true };
            if (dialogue.ShowDialog(this) != DialogResult.OK || dialogue.SelectedPath == "") return;
            cible = FolderRelocator.ResolveFolderPath(dialogue.SelectedPath);
        }
        Cursor = Cursors.WaitCursor;
        // Measuring the current data folder can take time, so the wait cursor is shown around the
        // call. The size is then passed to CheckDestination, which returns a message or null.
        long ko = FolderRelocator.MeasureFolderSize(AppPaths.Dossier);
        Cursor = Cursors.Default;
        string erreur = FolderRelocator.CheckDestination(cible, ko);
        if (erreur != null)
        {
            MessageDialog.Ask(this, erreur, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (MessageDialog.Ask(this, $"Taille : {FolderRelocator.FormatSize(ko)}\nDestination : {cible}" + "\n\nDéplacer Crew Workbench ?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The move itself is not done here. The target is exposed through DeplacementDemande and
        // the window closes without setting DialogResult to OK.
        DeplacementDemande = cible;
        Close();
    }

    // Champ texte ; un secret n'est pas affiche, laisse vide il garde sa valeur actuelle.
    void AddTextField(string cle, string intitule, string valeur, bool secret = false)
    {
        var saisie = new TextBox { Text = valeur, Width = LargeurChamp, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte, BorderStyle = BorderStyle.FixedSingle };
        // For a secret, the box starts empty and the placeholder shows the last up to four
        // characters of the saved value. For example, "abcdef" shows "…cdef" and "ab" shows "…ab".
        if (secret)
        {
            saisie.Text = "";
            saisie.PasswordChar = '*';
            saisie.PlaceholderText = valeur != ""
                ? Translator.Translate("Clé enregistrée") + " …" + valeur[^Math.Min(4, valeur.Length)..] + Translator.Translate(" — laisser vide pour la garder")
                : "";
            AddRow(intitule, saisie);
            // An empty box returns the saved value unchanged. Secret text is returned untrimmed,
            // while plain fields are trimmed.
            valeurs[cle] = () => saisie.Text == "" ? valeur : saisie.Text;
            return;
        }
        AddRow(intitule, saisie);
        valeurs[cle] = () => saisie.Text.Trim();
    }

    // Menu deroulant : une valeur actuelle hors liste est conservee comme element supplementaire.
    ComboBox AddComboBox(string cle, string intitule, string courant, bool droulant, params string[] specifiques)
    {
        var liste = new ComboBox { Width = LargeurChamp, DropDownStyle = droulant ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte };
        liste.Items.AddRange(specifiques);
        // A current value that is not empty and not in the list is appended, so it stays
        // selectable. This means that only an empty value falls back to specifiques[0], which must
        // exist in that case.
        if (!specifiques.Contains(courant) && courant != "") liste.Items.Add(courant);
        if (droulant) liste.Text = courant;
        else liste.SelectedItem = liste.Items.Contains(courant) ? courant : specifiques[0];
        AddRow(intitule, liste);
        // Both the editable and the fixed styles read the value from Text.
        valeurs[cle] = () => liste.Text;
        return liste;
    }

    void AddChoiceField(string cle, string intitule, string courant, (string Libelle, string Valeur)[] options)
    {
        var liste = new ComboBox { Width = 440, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte };
        liste.Items.AddRange([.. options.Select(o => (object)o.Libelle)]);
        // FindIndex returns -1 for an unknown value, and Math.Max turns that into the first
        // option.
        liste.SelectedIndex = Math.Max(0, Array.FindIndex(options, o => o.Valeur == courant));
        AddRow(intitule, liste);
        // The box shows labels, and the selected index maps back to the stored value.
        valeurs[cle] = () => options[liste.SelectedIndex].Valeur;
    }

    SliderControl AddSlider(string cle, string intitule, int valeur)
    {
        // The value is clamped to 0–100 and saved as an invariant-culture integer string.
        var glisseur = new SliderControl { Value = Math.Clamp(valeur, 0, 100), Width = LargeurChamp, Height = 30, Font = new("Bahnschrift", 9.5f) };
        AddRow(intitule, glisseur);
        valeurs[cle] = () => glisseur.Value.ToString(CultureInfo.InvariantCulture);
        return glisseur;
    }

    NumericUpDown AddNumericField(string cle, string intitule, decimal valeur, int minimum, int maximum, int decimales = 0)
    {
        // The step is 0.5 when decimals are allowed and 1 otherwise. The starting value is clamped
        // into range, because NumericUpDown rejects values outside its bounds.
        var nombre = new NumericUpDown { Minimum = minimum, Maximum = maximum, DecimalPlaces = decimales, Increment = decimales > 0 ? .5M : 1M, Value = Math.Clamp(valeur, minimum, maximum), Width = 90, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte, BorderStyle = BorderStyle.FixedSingle };
        AddRow(intitule, nombre);
        // Invariant culture keeps the decimal point as ".", so 2.5 is saved as "2.5" whatever the
        // user's locale.
        valeurs[cle] = () => Math.Round(nombre.Value, decimales).ToString(CultureInfo.InvariantCulture);
        return nombre;
    }

    void ConfigureCheckBox(PriorityToggle caseACocher, string texte, bool valeur)
    {
        caseACocher.Text = Translator.Translate(texte);
        caseACocher.Checked = valeur;
        caseACocher.Margin = new(0, 2, 0, 2);
        caseACocher.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        grille.Controls.Add(caseACocher);
        // The checkbox spans both columns, so it takes a whole row by itself.
        grille.SetColumnSpan(caseACocher, 2);
    }

    void BuildConversationRows(AppSettings config)
    {
        var active = AddCheckBox("conversation-pistes", "Convertit MP4, MKV ou WebM en audio AAC M4A, seulement si l’audio existe déjà. Tu peux aussi insérer audio, GoPro, VLC ou toutes, séparés par deux-points dans convert-audio-languages.conf.", config.ConversationPistes);
        // Replaces the closure registered by AddCheckBox, so this key saves "oui" or "non".
        valeurs["conversation-pistes"] = () => active.Checked ? "oui" : "non";
        // Le bloc detaille (max, importance) se grise quand « active » est decoche : ses
        // valeurs restent enregistrees, le bloc redevient modifiable d'un clic.
        var max = AddNumericField("max-conversation-pistes", "Pistes recopiées par conversation, de 1 à 5.", config.ConversationPistesMax, 1, 5);
        // The label AddRow placed just before the numeric field, taken so it can be greyed along
        // with the field.
        var libelleMax = grille.Controls[grille.Controls.Count - 2];
        valeurs["max-conversation-pistes"] = () => max.Value.ToString(CultureInfo.InvariantCulture);
        var importance = AddNumericField("importance-conversation-pistes", "Largeur relative de la deuxième piste quand deux pistes cohabitent : 1 à 10 (défaut 5).", config.ConversationPistesImportance, 1, 10);
        var libelleImportance = grille.Controls[grille.Controls.Count - 2];
        valeurs["importance-conversation-pistes"] = () => importance.Value.ToString(CultureInfo.InvariantCulture);
        AddNote("Pistes insérées dans le fichier converti");
        // Called once to set the initial enabled state, then again on every check change.
        Actif();
        active.CheckedChanged += (_, _) => Actif();

        void Actif() { max.Enabled = libelleMax.Enabled = importance.Enabled = libelleImportance.Enabled = active.Checked; }
    }

    PriorityToggle AddCheckBox(string cle, string texte, bool valeur)
    {
        var caseACocher = new PriorityToggle();
        ConfigureCheckBox(caseACocher, texte, valeur);
        // Saves one of two resource strings, chosen by the checked state.
        valeurs[cle] = () => caseACocher.Checked ? StringResources.GetString217() : StringResources.GetString216();
        return caseACocher;
    }

    void SaveAndClose()
    {
        // Every closure is read exactly once here. The validation below and the saved overrides
        // all use this snapshot.
        var avant = valeurs.ToDictionary(p => p.Key, p => p.Value());
        string erreur = null;
        // The execution-folder rules apply only when the window shows those fields.
        if (avant.ContainsKey("delai"))
        {
        // A comma is accepted as the decimal separator, so "1,5" parses as 1.5. These checks
        // expect the other execution keys to be registered whenever "delai" is.
        if (!double.TryParse(avant["delai"].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double cheminement) || cheminement <= 0d)
            erreur = "Le télé chant doit être un nombre strictement positif.";
        else if (avant["extensions-surveillees"].Split(',').Any(string.IsNullOrWhiteSpace))
            erreur = "Au moins une extension doit rester renseignée dans la liste surveillée.";
        else if (avant["dossier-execution"] == "")
            erreur = "Le dossier de scie d'exécution ne peut pas être vide.";
        else if (avant["terminal-hote"] == "portable" && avant["chemin-terminal-portable"] == "")
            erreur = "Le terminal hôte « portable » exige la MapPortingRTI de Crew ? un Windows Terminal 1.24 repère le processus Kgw.exe et échoue.";
        // Only the first failing check is reported, and the window stays open for correction.
        if (erreur != null) { MessageDialog.Ask(this, erreur, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        avant["delai"] = avant["delai"].Replace(',', '.');
        // Asks for confirmation only when the folder contains "Program Files" and
        // "reparation-invites" is "non". Answering No leaves the window open and saves nothing.
        if (avant["dossier-execution"].Contains("Program Files", StringComparison.OrdinalIgnoreCase) && avant["reparation-invites"] == "non"
            && MessageDialog.Ask(this, "Ce dossier peut empêcher le lancement. Enregistrer quand même ?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        }
        // The choice combines the snapshot with the states of the suivi and demarrage checkboxes.
        choix = new(avant, suivi.Checked, demarrage.Checked);
        // When enregistrerSeul is set, the overrides are also written at once through
        // AppSettings.SaveOverrides.
        if (enregistrerSeul) AppSettings.SaveOverrides(avant);
        DialogResult = DialogResult.OK;
        Close();
    }
}
