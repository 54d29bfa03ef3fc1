/*
 * This part of MainForm builds and restores the "bureaux": the set of desk layouts on each surface
 * (a WindowSlot, either the main workspace or a project page), each holding a DockLayoutPanel of
 * CollapsiblePanel blocks. LoadBureaux reads the JSON state from FichierBureaux, or derives one
 * from config on first run. It applies each surface in turn, handling page-less surfaces before
 * project pages, and passes one shared set so that each block is placed at most once. Global
 * blocks left unplaced are then opened, personalized surfaces are copied into desk presets, and
 * saved floating windows are reopened before the state is saved. While this runs,
 * chargementBureaux is true.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Planning;
using ClaudeRunner;
using Dashboard2;
using Domain;
using IdeaBoard;
using IdeaBoard2;
using Resources;
using SuiviClaude;
using TaskDashboard;
using Workbench.Ui;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    private const string CleWorkspace = "workspace";
    private const string DispositionProjet = "H(taches*0.32,dialogue*1)";
    private const string AncienneDispositionProjet = "H(taches*0.548,dialogue*0.677)";
    /// <summary>
    /// Fallback surface for SurfaceCourante whenever the visible page is not a project task list
    /// with its own surface.
    /// </summary>
    private WindowSlot surfaceWorkspace = null!;
    /// <summary>
    /// True only while LoadBureaux is running; bureauxCharges becomes true once it has finished.
    /// </summary>
    private bool chargementBureaux;
    private bool bureauxCharges;
    private PillButton? boutonModules;
    private bool bureauxAuClavier;
    private double ouvertureTiroir;
    private double departTiroir;
    private double cibleTiroir;
    private const double DureeTiroir = 260d;
    private DrawerOutsideClickFilter? clicHorsDuTiroir;
    private AnnouncementToast? bandeauComparatif;
    private bool sansAbonnementSignale;
    private bool deconnexionSignalee;
    private bool connexionsEnLecture;
    private const int Largeur = 400;
    /// <summary>
    /// Standard Windows per-user Run key, whose values start programs at logon; NomDemarrage and
    /// AncienNomDemarrage name values under it.
    /// </summary>
    private const string CleDemarrage = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string NomDemarrage = "CrewWorkbench";
    private const string AncienNomDemarrage = "SuiviClaudeMax";
    private readonly VisibleProjects ouverts;
    private readonly TaskOrchestrator orchestrateur;
    private PillButton? ongletWorkspace;
    private Button? ongletOptions;
    private Button? flecheGauche;
    private Button? flecheDroite;
    private Control? ongletDebug;
    private int decalageOnglets;
    private AnnotationPanel? feuilleDessin;
    private CollapsiblePanel? blocDessin;
    private CollapsiblePanel? blocCredits;
    private CollapsiblePanel? blocChat;
    private DeskPresetPanel pageModules = null!;
    private readonly ProjectOverviewPanel workspace;
    private readonly ActivityTimeline historique;
    private readonly IdeaBoardPanel bulles;
    private readonly WindowShaker tremblement;
    private bool analyseEnCours;
    private bool ideesEnCours;
    private bool dansZoneIdees;
    private int secondesIdees;
    private bool bilansEnCours;
    private bool bilansARefaire;
    private bool resumesEnCours;
    private bool resumesARefaire;
    private Control? pageVisible;
    private string? cleIcone;
    private Control? pageFete;
    private Button? boutonCategories;
    private CollapsiblePanel? blocQuota;
    private readonly Button boutonEnvoyer;
    private bool chatEnCours;
    private DateTimeOffset? controlePrevu;
    private EtatCompte? compte;
    private PillButton? ongletCompte;
    private DateTimeOffset? prochainEssai;
    private int echecsControle;
    private DateTimeOffset? pauseConnexion;
    private string? raisonConnexion;
    private int coupures;
    private bool demarrerReduit;
    private bool actualisationEnCours;
    private string? derniereErreur;
    private Icon? iconeCourante;
    private bool bloqueParMiseAJour;
    private bool installationMiseAJour;
    private UpdateService.Publication? miseAJourDisponible;
    private const string CompteCourt = "👤";
    private const int LargeurCompteEntier = 1250;
    /// <summary>
    /// French instruction text asking for two or three sentences on what blocks the account, what
    /// remains and what the app will do next, with no invented figures.
    /// </summary>
    private const string ConsigneSecours = "Claude (abonnement Max de l'utilisateur) ne répond pas ou refuse encore les requêtes. À partir des faits fournis, écris en français 2 à 3 phrases pour l'utilisateur : ce qui bloque, ce qu'il reste (pourcentages, délai avant le reset) et ce que l'application va faire (nouvel essai à l'heure indiquée, tâches qui reprendront ensuite). N'invente aucun chiffre ; si une information manque, dis-le.";
    private string? categorieOuverte;
    private bool projetsAuClavier;
    private const string EtatFerme = "fermé · tâches gardées";
    private const double SeuilConsommationOrange = 30d;
    private const double SeuilConsommationRouge = 60d;
    private double? cinqAvant;
    private DateTimeOffset? resetAvant;
    private DateTimeOffset? mesureAvant;
    private (Project, Config2)? tacheConsommation;
    private AiSelection.SearchForm? fenetreRecherche;
    private const int LargeurQuotaEntier = 1440;
    private const int LargeurQuotaEntierTrois = 1700;
    private FormWindowState etatAvantReduction;
    private long derniereMiseEnPage;
    private System.Windows.Forms.Timer? miseEnPageDifferee;
    private bool quitter;
    private VersionButton? notificationNouveautes;
    private bool notificationSuitLaTaille;
    private bool licenceEnCours;
    private bool visiteEnCours;
    private const int MaxAnnulations = 40;
    private string? avantAction;
    private System.Windows.Forms.Timer? retourMemos;
    private ProjectScreen? ecranSimple;
    private WindowSlot? surfaceSimple;
    private ExpandButton? basculeAffichage;
    private Control? boutonRecherche;
    private Animation.SearchForm? fenetreArbres;

    /// <summary>
    /// Win32 imports: DestroyIcon frees an icon handle, RegisterWindowMessage returns a message id
    /// shared by every process that registers the same string, and ChangeWindowMessageFilterEx lets
    /// such a message through User Interface Privilege Isolation.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string message);

    [DllImport("user32.dll")]
    private static extern bool ChangeWindowMessageFilterEx(nint handle, int message, int action, nint filterStatus);

    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(nint handle);

    /// <summary>
    /// Enumerates the top-level windows of a thread through the callback; the other imports here
    /// test the visibility, enabled state and class name of each handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint threadId, WindowEnumProc callback, nint parameter);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint handle, StringBuilder className, int maxCount);

    /// <summary>
    /// Path of the persisted bureaux state, which ReadSavedState reads.
    /// </summary>
    private static string FichierBureaux => Path.Combine(AppPaths.Donnees, StringResources.aqf());

    /// <summary>
    /// A visible TaskListPanel selects its project's surface by folder; any other page, or a
    /// project without a surface, gives the workspace surface.
    /// </summary>
    private WindowSlot SurfaceCourante =>
        pageVisible is TaskListPanel pageProjet && surfaces.TryGetValue(pageProjet.Projet.Dossier, out var surface)
            ? surface
            : surfaceWorkspace;

    /// <summary>
    /// Returns the project's surface by folder, or null when that folder has no surface.
    /// </summary>
    private WindowSlot? ApplyPreset(Project projet) => surfaces.GetValueOrDefault(projet.Dossier);

    /// <summary>Tous les bureaux, toutes surfaces confondues.</summary>
    private IEnumerable<Workspace> TousLesBureaux => surfaces.Values.SelectMany(s => s.Bureaux);

    /// <summary>Bureau et surface du bloc donné : où il s'affiche aujourd'hui.</summary>
    private (WindowSlot Surface, Workspace Bureau)? FindBureauFor(CollapsiblePanel bloc)
    {
        // Linear scan that returns the first bureau whose layout contains the block; null means
        // the block sits in no bureau on any surface.
        foreach (var surface in surfaces.Values)
            foreach (var bureau in surface.Bureaux)
                if (bureau.Disposition.ContainsBloc(bloc)) return (surface, bureau);
        return null;
    }

    private DockLayoutPanel? DispositionOf(CollapsiblePanel bloc) => FindBureauFor(bloc)?.Bureau.Disposition;

    /// <summary>Libellé de l'onglet du bureau : le nom de la surface pour une page de projet, sinon le
    /// nom saisi, ou à défaut le nom de la surface suivi du rang du bureau.</summary>
    private static string BureauDisplayName(WindowSlot s, Workspace b)
    {
        // Project pages have a single bureau, so the surface name is enough.
        if (s.Page is not null) return s.Nom;
        // Example: the third bureau of surface X, when it carries the GetString138 name, is shown
        // as X + GetString197() + "3". The rank comes from its current position in the list, so it
        // follows any reordering.
        return b.Nom.Trim() == StringResources.GetString138() ? s.Nom + StringResources.GetString197() + (s.Bureaux.IndexOf(b) + 1)
            : b.Nom;
    }

    /// <summary>Titre de la fenêtre : celui de la surface s'il est fixé, sinon la surface et le bureau
    /// actif.</summary>
    private static string BureauWindowTitle(WindowSlot s, Workspace b) => s.Titre ?? (s.Page is null && b.Nom.Trim() != StringResources.GetString138()
        ? s.Nom + StringResources.GetString314() + b.Nom : BureauDisplayName(s, b));

    /// <summary>Nom saisi pour un bureau, ramené au nom par défaut s'il en a la forme.</summary>
    private static string NormalizeName(string nom) =>
        System.Text.RegularExpressions.Regex.IsMatch(nom.Trim(), StringResources.aqG())
            ? StringResources.GetString138()
            : nom.Trim();

    /// <summary>Nom retenu pour un bureau de la surface : un nom formé de la surface et d'un rang redevient
    /// le nom par défaut.</summary>
    private static string UniqueBureauName(WindowSlot s, string nom)
    {
        // Example: on surface X, a typed name of X followed by one character and "2" becomes the
        // GetString138 name. A rank-based name is therefore never stored literally, and
        // BureauDisplayName recomputes it from the position.
        string propre = NormalizeName(nom);
        // Skips the surface name plus one character and requires the remainder to parse as an
        // integer; any other name is kept trimmed.
        return propre.StartsWith(s.Nom + StringResources.GetString197(), StringComparison.OrdinalIgnoreCase)
            && int.TryParse(propre.Substring(s.Nom.Length + 1), out _)
            ? StringResources.GetString138()
            : propre;
    }

    private void RefreshTitle()
    {
        WindowSlot s = SurfaceCourante;
        // Comparing first avoids reassigning Text with an identical value on every refresh.
        string nouveau = BureauWindowTitle(s, s.BureauActif) + StringResources.ZM();
        if (Text != nouveau) Text = nouveau;
    }

    /// <summary>Le bloc peut-il s'afficher sur cette surface ? Un bloc de projet n'apparaît que sur la
    /// surface de son projet.</summary>
    private static bool MatchesProject(CollapsiblePanel bloc, WindowSlot s) => bloc.Projet is null || s.Page?.Projet == bloc.Projet;

    /// <summary>Clés des blocs d'un bureau retenues pour sa disposition.</summary>
    private ISet<string> CollectBlockNames(DockLayoutPanel disposition) =>
        disposition.Blocs.Select(b => b.Key).Where(IsModuleHidden).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Réapplique la disposition courante d'un bureau.</summary>
    private void ApplyDisposition(DockLayoutPanel disposition) =>
        disposition.ApplyLayout(disposition.SerializeLayout(), CollectBlockNames(disposition));

    /// <summary>Bloc porté par son identifiant : tâches et dialogue pour une page de projet, sinon l'un
    /// des blocs globaux.</summary>
    private CollapsiblePanel? FindBlock(WindowSlot s, string cle) =>
        s.Page is { } page && cle == StringResources.GetString329() ? page.BlocTaches
        : s.Page is { } pageDialogue && cle == StringResources.aqg() ? pageDialogue.BlocDialogue
        : blocsGlobaux.FirstOrDefault(b => b.Key == cle);

    /// <summary>Blocs de la surface : ceux du projet d'abord, puis les blocs globaux sans projet.</summary>
    private IEnumerable<CollapsiblePanel> BlocksOf(WindowSlot s) => (s.Page is { } page
        ? new[] { page.BlocTaches, page.BlocDialogue }
        : Array.Empty<CollapsiblePanel>()).Concat(blocsGlobaux.Where(b => b.Projet is null));

    /// <summary>Ajoute un bureau à la surface : nom et disposition propre.</summary>
    private Workspace AddBureau(WindowSlot s, string nom, string? id = null)
    {
        // An empty or null id leaves the Workspace with whatever Id it creates for itself.
        Workspace b = id is { Length: > 0 } ? new Workspace { Id = id, Nom = UniqueBureauName(s, nom) } : new Workspace { Nom = UniqueBureauName(s, nom) };
        b.Disposition.MenuVideDemande += p => ShowBureauMenu(s, b, b.Disposition);
        b.Disposition.AjoutDemande += () => OpenModulesDrawer();
        // The backdrop seed is derived from the surface key and the bureau id, so bureaux on
        // different surfaces or with different ids get different seeds.
        BackdropPainter.SetSeed(b.Disposition, BackdropPainter.ComputeHash(s.Cle + StringResources.GetString296() + b.Id));
        b.Disposition.RedimensionnementCommence += () => BureauDisplayName(s, b);
        // After a resize, the layout is serialized and applied again with the current set of
        // hidden-module keys.
        b.Disposition.Redimensionnee += () => ApplyDisposition(b.Disposition);
        // The layout control joins the surface host before the bureau is listed, so later
        // visibility toggles act on a control that is already parented.
        s.Hote.Controls.Add(b.Disposition);
        s.Bureaux.Add(b);
        return b;
    }

    /// <summary>Bureaux assumés quand l'état d'une surface manque ou n'en porte aucun : trois pour
    /// l'accueil, un pour un projet.</summary>
    private static List<SavedDesktop> DefaultBureaux(bool projet) => projet ?
    [
        new SavedDesktop { Disposition = StringResources.aqj() },
    ] :
    [
        new SavedDesktop { Nom = StringResources.aqH(), Disposition = StringResources.aqh() },
        new SavedDesktop { Nom = StringResources.aqI(), Disposition = StringResources.aqi() },
        new SavedDesktop { Nom = StringResources.aqJ(), Disposition = StringResources.Jp() },
    ];

    /// <summary>Applique l'état mémorisé d'une surface : ses bureaux (un seul pour un projet) replacent
    /// leurs blocs, les anciennes dispositions de projet sont remplacées, et les blocs des bureaux
    /// écartés sont replacés ou signalés.</summary>
    private void ApplySurfaceState(WindowSlot s, SavedLayout? etatSurface, HashSet<CollapsiblePanel> places)
    {
        // A missing state, or one with no bureaux, falls back to one default layout for a project
        // page or three for the main workspace.
        List<SavedDesktop> bureaux = etatSurface is { Bureaux.Count: > 0 } etat ? etat.Bureaux : DefaultBureaux(s.Page is not null);
        // On project pages, a layout equal to aqK, or one matching aqk when the state version is
        // below 2, is replaced by the default project layout. A missing state counts as version 0.
        if (s.Page is not null)
            foreach (var surBureau in bureaux)
                if (surBureau.Disposition == StringResources.aqK()
                    || ((etatSurface?.Version ?? 0) < 2
                        && System.Text.RegularExpressions.Regex.IsMatch(surBureau.Disposition, StringResources.aqk())))
                    surBureau.Disposition = StringResources.aqj();
        int actif = etatSurface?.Actif ?? 0;
        var aMettreEnCache = new List<string>();
        // A project page keeps a single bureau: the active one (index clamped, so 5 with 3 bureaux
        // gives index 2) if it holds a key for which IsDefaultName is true. Otherwise the first
        // bureau holding such a key is kept, or else the active one.
        if (s.Page is not null && bureaux.Count > 1)
        {
            var actifTravail = bureaux[Math.Clamp(actif, 0, bureaux.Count - 1)];
            var garde = DockLayoutPanel.ExtractKeys(actifTravail.Disposition).Any(IsDefaultName) ? actifTravail
                : bureaux.FirstOrDefault(surBureau => DockLayoutPanel.ExtractKeys(surBureau.Disposition).Any(IsDefaultName))
                  ?? actifTravail;
            var autres = bureaux.Where(bureau => bureau != garde)
                .SelectMany(bureau => DockLayoutPanel.ExtractKeys(bureau.Disposition)).ToList();
            // Default-named keys found only in the discarded bureaux are queued and re-placed into
            // the kept bureau after all bureaux are built.
            aMettreEnCache.AddRange(autres.Where(IsDefaultName).Except(DockLayoutPanel.ExtractKeys(garde.Disposition)));
            foreach (string cleCachee in autres.Where(cle => !DockLayoutPanel.ExtractKeys(garde.Disposition).Contains(cle)))
            {
                // Blocks of discarded bureaux that are not placed yet are listed in modulesRanges
                // together with the surface name, for the single log entry written by LoadBureaux.
                CollapsiblePanel? nu = FindBlock(s, cleCachee);
                if (nu is not null && !places.Contains(nu))
                    modulesRanges.Add(Translator.Translate(nu.DisplayName) + StringResources.GetString262() + s.Nom + StringResources.di());
            }
            // The kept bureau keeps its id and layout but not its name.
            bureaux = [new SavedDesktop { Id = garde.Id, Disposition = garde.Disposition }];
            actif = 0;
        }
        foreach (SavedDesktop surBureau in bureaux)
        {
            // A saved name equal to aqL is loaded as aqH.
            Workspace bureau = AddBureau(s, surBureau.Nom == StringResources.aqL() ? StringResources.aqH() : surBureau.Nom, surBureau.Id);
            foreach (string cle in DockLayoutPanel.ExtractKeys(surBureau.Disposition))
            {
                // places.Add succeeds only the first time, so a block named by several bureaux or
                // surfaces lands in the first one met; earlier surfaces in LoadBureaux's order
                // take precedence.
                CollapsiblePanel? bloc = FindOrCreateBloc(s, cle);
                if (bloc is not null && MatchesProject(bloc, s) && places.Add(bloc))
                    bureau.Disposition.AddBloc(bloc, false);
            }
            // The saved layout string is applied after the blocks are added, so its keys can
            // resolve to controls already in the panel.
            bureau.Disposition.ApplyLayout(surBureau.Disposition, CollectBlockNames(bureau.Disposition));
        }
        // The bureaux list is non-empty here, so Count - 1 is at least 0 and the clamp is valid
        // even when the saved active index is out of range.
        s.Actif = Math.Clamp(actif, 0, s.Bureaux.Count - 1);
        foreach (Workspace bureau in s.Bureaux) bureau.Disposition.Visible = bureau == s.BureauActif;
        // A queued block is placed only if it is still in no bureau, because another surface may
        // already have claimed it.
        foreach (string cle in aMettreEnCache)
            if (FindBlock(s, cle) is { } nu && FindBureauFor(nu) is null) PlaceBloc(nu, s, s.Bureaux[0], null, null, false);
    }

    /// <summary>Enregistre les bureaux personnalisés des surfaces comme préréglages, s'ils n'y figurent
    /// pas encore.</summary>
    private void SyncPersonalModules(LayoutState etat)
    {
        // Nothing is loaded or saved when no surface in the state is personalized.
        var renommes = etat.Surfaces.Where(HasPersonalizedSurface).ToList();
        if (renommes.Count == 0) return;
        var applications = DeskPresets.LoadPresets();
        foreach (var (cle, surface) in renommes)
        {
            // The workspace surface gets the plain translated label; other surfaces append the
            // separator and their surface name.
            string nom = cle == StringResources.aql() ? Translator.Translate(StringResources.aqM())
                : Translator.Translate(StringResources.aqM()) + StringResources.GetString314() + surfaces[cle].Nom;
            // Matching by name makes repeated loads idempotent: a preset that already exists is
            // not added again.
            if (applications.Any(a => a.Nom == nom)) continue;
            applications.Add(new WorkspaceSettings
            {
                Nom = nom,
                Description = Translator.Translate(StringResources.aqm() + surfaces[cle].Nom
                    + (surface.PersoLe?.LocalDateTime.ToString(StringResources.JW()) is { } date
                        ? StringResources.aqN() + date + StringResources.GetString232() : StringResources.GetString294())),
                Actifs = GetActiveModules(),
                Bureaux = surface.Perso,
                Fenetres = surface.PersoFenetres
                    ?.Select(f => f with { Surface = cle }).ToList(),
            });
        }
        // A failed write is reported without stopping the load; the presets page is reloaded in
        // either case.
        try { DeskPresets.SavePresets(applications); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { ErrorReporter.Report(ex, false); }
        pageModules.Reload();
    }

    private void LoadBureaux()
    {
        chargementBureaux = true;
        LayoutState etat = ReadSavedState() ?? BuildDefaultState();
        // Case-insensitive copy, so surface keys match whatever casing was saved.
        var etats = new Dictionary<string, SavedLayout>(etat.Surfaces, StringComparer.OrdinalIgnoreCase);
        connus.UnionWith(etat.Connus);
        // Entries from the file overwrite any already held for the same folder.
        foreach (var (dossier, epoque) in etat.Utilises ?? [])
            utilises[dossier] = epoque;
        var places = new HashSet<CollapsiblePanel>();
        // Page-less surfaces sort before project pages, so they claim shared blocks first; ToList
        // iterates over a snapshot of the surfaces.
        foreach (WindowSlot s in surfaces.Values.OrderBy(s => s.Page is null ? 0 : 1).ToList())
            ApplySurfaceState(s, etats.GetValueOrDefault(s.Cle), places);
        // Global blocks that no saved bureau claimed are still opened somewhere rather than lost.
        foreach (CollapsiblePanel b in blocsGlobaux.Where(b => !places.Contains(b)).ToList())
            OpenBlocInBureau(b);
        connus.UnionWith(blocsGlobaux.Select(b => b.Key));
        SyncPersonalModules(etat);
        foreach (WindowBounds fenetre in etat.Fenetres)
        {
            WindowSlot? s = surfaces.GetValueOrDefault(fenetre.Surface);
            CollapsiblePanel? b = s is null ? null : FindBlock(s, fenetre.Cle);
            // A window is reopened only if its surface and block still resolve and the block sits
            // in a bureau.
            if (b is null || FindBureauFor(b) is null) continue;
            OpenWindow(b, new Rectangle(fenetre.Left, fenetre.Top, fenetre.Largeur, fenetre.Hauteur), false);
        }
        // Both flags change before SaveBureaux, so the save runs with loading marked as finished.
        chargementBureaux = false;
        bureauxCharges = true;
        SaveBureaux();
        // All blocks moved aside are reported in one entry, and the list is cleared so the next
        // load starts empty.
        if (modulesRanges.Count > 0)
            LogEvent(StringResources.aqn() + string.Join(StringResources.dB(), modulesRanges) + StringResources.aqO());
        modulesRanges.Clear();
    }

    /// <summary>L'état des bureaux persisté, null s'il manque ou est illisible.</summary>
    private LayoutState? ReadSavedState()
    {
        // Returns null for a missing file, for an I/O, access or JSON error (reported as
        // non-fatal), or when the JSON is the literal null; other exceptions propagate.
        try
        {
            if (File.Exists(FichierBureaux))
                return JsonSerializer.Deserialize<LayoutState>(File.ReadAllText(FichierBureaux), OptionsBureaux);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { ErrorReporter.Report(ex, false); }
        return null;
    }

    /// <summary>Premier démarrage : les bureaux se dérivent des réglages — disposition et blocs masqués
    /// du bureau de travail, blocs affichés ailleurs comme bureaux ou fenêtres, et blocs connus.</summary>
    private LayoutState BuildDefaultState()
    {
        LayoutState initial = new();
        var fenetresAilleurs = config.FenetresAilleurs;
        // The entries can only name blocks this form knows.
        var modulesPanneaux = blocsGlobaux.Select(b => b.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Both names refer to the same set of known global block keys.
        var modulesFenetres = modulesPanneaux;
        // Config entries whose value names a known block are pulled out of the main layout, and
        // each gets a bureau of its own.
        var aFenetre = fenetresAilleurs.Where(paire => modulesPanneaux.Contains(paire.Value))
            .Select(paire => paire.Value).ToList();
        var masques = config.WorkspaceMasques.Concat(aFenetre)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A stored layout equal to the GetString138 string is replaced by the main workspace's
        // default layout aqh.
        string dispo = config.WorkspaceDisposition.Trim() == StringResources.GetString138()
            ? StringResources.aqh() : config.WorkspaceDisposition;
        // Hidden blocks, and blocks shown elsewhere, are stripped from the main layout.
        SavedLayout travail = new() { Bureaux = { new SavedDesktop { Disposition = DockLayoutPanel.RemoveKeys(dispo, masques) } } };
        foreach (string cle in aFenetre)
        {
            CollapsiblePanel? bloc = blocsGlobaux.FirstOrDefault(b => b.Key == cle);
            if (bloc is not null) travail.Bureaux.Add(new SavedDesktop { Nom = bloc.DisplayName, Disposition = bloc.Key });
        }
        initial.Surfaces[StringResources.aql()] = travail;
        // Only entries whose key is a known block are used; the text after '@' must split into
        // four integers, otherwise the entry is skipped. Example: a value ending in
        // "@10,20,800,600" gives Left 10, Top 20, Largeur 800, Hauteur 600.
        foreach (var (cle, valeur) in fenetresAilleurs.Where(paire => modulesFenetres.Contains(paire.Key)))
        {
            var morceaux = valeur.Contains('@') ? valeur[(valeur.IndexOf('@') + 1)..]
                .Split(',').Select(int.Parse).ToArray() : [];
            if (morceaux.Length != 4) continue;
            // A block opened as a window must also sit in a bureau, because LoadBureaux skips
            // windows whose block is in none. It is appended to the first layout, or becomes the
            // whole layout when that layout equals the GetString138 string.
            if (!DockLayoutPanel.ExtractKeys(travail.Bureaux[0].Disposition).Contains(cle, StringComparer.OrdinalIgnoreCase))
                travail.Bureaux[0].Disposition = travail.Bureaux[0].Disposition == StringResources.GetString138() ? cle
                    : StringResources.aqo() + travail.Bureaux[0].Disposition + StringResources.PK() + cle + StringResources.di();
            initial.Fenetres.Add(new WindowBounds { Cle = cle, Surface = StringResources.aql(), Left = morceaux[0],
                Top = morceaux[1], Largeur = morceaux[2], Hauteur = morceaux[3] });
        }
        // Without configured known windows, five fixed keys from the resources are used.
        initial.Connus = config.FenetresConnues?.ToList() ??
        [
            StringResources.aFA(),
            StringResources.hL(),
            StringResources.MK(),
            StringResources.aqi(),
            StringResources.aqP(),
        ];
        return initial;
    }
}
