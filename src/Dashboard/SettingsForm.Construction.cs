using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Dashboard;

internal sealed partial class SettingsForm : Form
{
    /// <summary>The settings being edited and the window that edits them, as the handlers see them.</summary>
    private sealed class SettingsScope
    {
        public SettingsForm Form = null!;
        public AppSettings config = null!;
    }

    /// <summary>A list of labelled choices whose <see cref="Valeur"/> is the stored value of the selected one.</summary>
    private sealed class ChoiceList
    {
        public ComboBox liste = null!;
        public (string Libelle, string Valeur)[] options = [];
        /// <summary>
        /// An index of −1, meaning nothing is selected, falls back to the first option. options
        /// must hold at least one entry.
        /// </summary>
        public string Valeur => options[Math.Max(0, liste.SelectedIndex)].Valeur;
    }

    private sealed partial class AudioSettingsHandlers
    {
        public SettingsScope Owner = null!;
        public SliderControl volumeVoix = null!;
        public SliderControl volumeGeneral = null!;
        public SliderControl volumeMusique = null!;
        public SliderControl sensibilite = null!;
        public SliderControl seuilEcoute = null!;
        public PriorityToggle fermerFin = null!;
        public PriorityToggle tremblementMusique = null!;
        public PriorityToggle trembleEcoute = null!;
        public ChoiceList recherches = null!;
        public Label poids = null!;
        public HashSet<string> placees = [];
        public Panel champ = null!;
        public bool speciale;
    }

    private sealed partial class LayoutSizer
    {
        /// <summary>Saves the pair typed in the two fields; an edited pair whose heard side changed replaces the old one.</summary>
        internal void Validate()
        {
            // The key being edited is read before the add, because the edit is cleared further
            // down.
            string? ancien = enModification;
            try
            {
                // The new pair is added before the old one is removed, so a rejected or failed add
                // never loses the old pair.
                if (!PhraseStore.TryAddEntry(entendu.Text, voulu.Text, out string? erreur))
                {
                    ShowStatus(erreur ?? StringResources.GetString138(), true);
                    return;
                }
                // When the heard text differs only in case or outer spaces, the old entry is not
                // removed.
                if (ancien != null && !string.Equals(ancien, entendu.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                    PhraseStore.TryRemoveEntry(ancien);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                ErrorLog.ReportException(ex);
                ShowStatus(StringResources.bPP(), true);
                return;
            }
            // The fields are cleared and the list refreshed only on success. Every failure returns
            // earlier and leaves the fields as typed so they can be corrected.
            SetEditedEntry(null);
            RefreshList();
            entendu.Focus();
        }
    }

    /// <summary>
    /// Opened on its own (from the AI providers window), the options window saves what it
    /// changes itself when closed with Save, and answers OK.
    /// </summary>
    private readonly bool enregistrerSeul;

    /// <summary>
    /// The standalone window loads the settings itself and opens with full access, no tools and no
    /// projects. The flag is set after the chained constructor has run.
    /// </summary>
    public SettingsForm() : this(AppSettings.LoadSettings(), true, false, [], [], true)
    {
        enregistrerSeul = true;
    }

    /// <summary>
    /// The options window: a sidebar of tabs with a search field, and pages of cards. The tools
    /// (<paramref name="outils"/>) are buttons of the general page; the usage tracking and the
    /// start with Windows are its first two boxes. <paramref name="complet"/> gives access to the
    /// special pages.
    /// </summary>
    public SettingsForm(AppSettings config, bool suiviActif, bool demarrageAuto, (string, Func<Task>)[] outils, List<string> projets, bool complet)
    {
        // These collections must exist before AddPage, AddCard and the other helpers below fill
        // them.
        valeurs = new Dictionary<string, Func<string>>();
        onglets = [];
        cartes = [];
        pagesSpeciales = [];
        accesSpecial = complet;
        suivi = new PriorityToggle();
        demarrage = new PriorityToggle();

        Text = Translator.Translate(StringResources.GetString4781());
        Icon = Palette2.Icone;
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        Font = new Font(StringResources.GetString162(), 10f);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        // Sizes are given for 96 DPI and scaled to the screen. At 144 DPI, for example, the
        // 1060-pixel width becomes 1590.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1060, 720);
        MinimumSize = new Size(760, 480);
        KeyPreview = true;

        var portee = new SettingsScope { Form = this, config = config };
        var audio = new AudioSettingsHandlers { Owner = portee, speciale = complet };

        // Sidebar: the search field, the tabs, and the version bar at the bottom.
        lateral = new Panel { Dock = DockStyle.Left, Width = 240, BackColor = Palette2.Barre, Padding = new Padding(10, 14, 10, 10) };
        audio.champ = new Panel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(34, 9, 12, 6), BackColor = Palette2.Barre };
        recherche = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte };
        audio.champ.Controls.Add(recherche);
        audio.champ.Paint += audio.PaintFieldPanel;
        recherche.GotFocus += audio.RedrawFieldOnClick;
        recherche.LostFocus += audio.RedrawFieldOnChange;
        recherche.TextChanged += (_, _) => RunSearch();
        menu = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0, 12, 0, 0), BackColor = Palette2.Barre };
        barreOnglets = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, BackColor = Palette2.Barre };
        // Docked controls are laid out in reverse order of addition. The Fill panel is added first
        // so the bottom and top panels added after it claim their edges before it.
        lateral.Controls.Add(menu);
        lateral.Controls.Add(barreOnglets);
        lateral.Controls.Add(audio.champ);

        contenu = new Panel { Dock = DockStyle.Fill, BackColor = Palette2.Fond };
        pageRecherche = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Visible = false, Padding = new Padding(36, 26, 24, 24), BackColor = Palette2.Fond };
        pageRecherche.Resize += (_, _) => ResizeSearchResults();
        contenu.Controls.Add(pageRecherche);

        var boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 10), BackColor = Palette2.Fond };
        var annuler = Palette2.CreateButton(Translator.Translate("Annuler"), 110, (_, _) => Close());
        var enregistrer = Palette2.CreateButton(Translator.Translate("Enregistrer"), 130, (_, _) => SaveAndClose());
        boutons.Controls.Add(annuler);
        boutons.Controls.Add(enregistrer);
        // Escape closes without saving. There is no accept button, so Enter does not save.
        CancelButton = annuler;

        // By the same rule, the sidebar is docked first and spans the full height. The button row
        // then spans only the width of the content.
        Controls.Add(contenu);
        Controls.Add(boutons);
        Controls.Add(lateral);

        // ----- General -----
        AddPage("Général", "⚙", "Le suivi de la consommation, le démarrage et les outils.");
        AddCard("Suivi");
        ConfigureCheckBox(suivi, "Suivre la consommation", suiviActif);
        ConfigureCheckBox(demarrage, "Lancer au démarrage de Windows", demarrageAuto);
        AddCard("Outils");
        var rangee = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(700, 0), BackColor = Color.Transparent };
        foreach (var action in outils.Where(audio.IsUnplacedAction))
            rangee.Controls.Add(CreateActionButton(action.Item1, action.Item2));
        grille.Controls.Add(rangee);
        // The tool row spans both columns of the card.
        grille.SetColumnSpan(rangee, 2);
        AddCard("Données");
        AddPathRow("Dossier des données", AppPaths.Dossier);
        audio.poids = new Label { AutoSize = true, ForeColor = Palette2.TexteDiscret };
        AddRow("Taille", audio.poids);
        // The size of the data folder is computed asynchronously once the window is shown, so
        // building the form does not wait for it.
        Shown += audio.RefreshDurationAsync;

        // ----- Conversation and sounds -----
        AddPage("Conversation", "♪", "La voix, la musique et l'écoute.");
        AddCard("Voix");
        audio.volumeVoix = AddSlider(StringResources.GetString703(), "Volume de la voix", config.ConversationVolume);
        // valeurs maps each setting key to a function that reads its current value from the
        // controls.
        valeurs[StringResources.GetString703()] = audio.ConversationVolumeText;
        audio.volumeVoix.ValueChanged += audio.PreviewVoiceVolume;
        // Both handlers run on every change, in the order added: the preview first, then the
        // change handler.
        audio.volumeVoix.ValueChanged += audio.OnVoiceVolumeChanged;
        FormClosed += audio.RestoreVoiceVolumeOnClose;
        audio.fermerFin = AddCheckBox(StringResources.GetString1512(), "Fermer la conversation à la fin", config.ConversationFermerFin);
        valeurs[StringResources.GetString1512()] = audio.CloseAtEndLabel;
        (string, string)[] recherchesPermises = new[] { StringResources.GetString1543(), StringResources.GetString1544(), StringResources.GetString1545() }.Select(v => (v, v)).ToArray();
        var listeRecherches = new ComboBox { Width = LargeurChamp, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte };
        listeRecherches.Items.AddRange([.. recherchesPermises.Select(o => (object)o.Item1)]);
        // A stored value that is not among the allowed ones gives −1, which falls back to the
        // first choice.
        listeRecherches.SelectedIndex = Math.Max(0, Array.FindIndex(recherchesPermises, o => o.Item2 == config.ConversationRecherches));
        AddRow("Recherches", listeRecherches);
        audio.recherches = new ChoiceList { liste = listeRecherches, options = recherchesPermises };
        valeurs[StringResources.GetString1513()] = audio.SearchTextValue;
        AddCard("Sons");
        audio.volumeGeneral = AddSlider(StringResources.GetString1469(), "Volume général", config.VolumeSons);
        audio.volumeGeneral.ValueChanged += audio.ApplyGeneralVolume;
        // Changing the general volume also runs the music volume handler.
        audio.volumeGeneral.ValueChanged += audio.OnMusicVolumeChanged;
        audio.volumeMusique = AddSlider(StringResources.GetString1379(), "Volume de la musique", config.VolumeMusique);
        audio.volumeMusique.ValueChanged += audio.OnMusicVolumeChanged;
        audio.tremblementMusique = AddCheckBox(StringResources.GetString1456(), "La fenêtre tremble avec la musique", config.VibrationMusique);
        audio.tremblementMusique.CheckedChanged += audio.OnMusicTrembleChanged;
        AddCard("Écoute");
        audio.sensibilite = AddSlider(StringResources.GetString1480(), "Sensibilité", config.EcouteSensibilite);
        audio.sensibilite.ValueChanged += audio.OnSensitivityChanged;
        audio.seuilEcoute = AddSlider(StringResources.GetString1423(), "Seuil", config.EcouteSeuil);
        audio.seuilEcoute.ValueChanged += audio.OnThresholdChanged;
        audio.trembleEcoute = AddCheckBox(StringResources.GetString1487(), "La fenêtre tremble sur les temps forts", config.EcouteTremblement);
        audio.trembleEcoute.CheckedChanged += audio.OnListenTrembleChanged;

        // ----- Animations -----
        AddPage("Animations", "✦", "Les scènes et les effets, groupe par groupe.");
        var casesEffets = new List<(string, PriorityToggle)>();
        PopulateGroups(config, casesEffets);
        // The cut effects are the unticked boxes, saved as one list.
        valeurs[StringResources.GetString1486()] = () => string.Join(StringResources.GetString366(), casesEffets.Where(c => !c.Item2.Checked).Select(c => c.Item1));

        // ----- Quotas -----
        AddPage("Quotas", "▤", "Les sessions permises, pour tous les projets et par projet.");
        BuildQuotaSection(config);

        // ----- Dictation dictionary -----
        AddPage("Dictionnaire", "Aa", "Ce que la dictée entend, et ce qu'il fallait écrire.");
        AddCard("Dictionnaire");
        BuildLayout();

        AttachFormHandlers(config);
        // The tab shown last is opened again when it is allowed; otherwise the first one.
        var premier = onglets.FirstOrDefault(audio.IsSelectedTab);
        ShowTab(premier.Item1 ?? onglets[0].Item1);
    }
}
