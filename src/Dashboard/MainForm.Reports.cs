/*
 * Opens the form's secondary windows (project tree, report, support) and builds the plain-text
 * reports they show from the project list, the task orchestrator, two log files and the in-memory
 * event list. It also sets up the simplified screen, wires its events to the form's handlers, and
 * switches between it and the full view behind a ripple animation, optionally saving the chosen
 * mode. The report builders are passed to the dialogs as delegates, so the dialogs decide when the
 * text is produced. SwitchScreen and ApplyScreenMode return early until InitSimpleScreen has
 * created ecranSimple. A few static helpers and tables cover file names from free text and fixed
 * delays.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Canvas;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
  /// <summary>Ouvre la page d'un projet et y montre une tâche ; <paramref name="cycle"/> est transmis à la page.</summary>
  private void ShowTask(Project projet, Config2 tache, int? cycle)
  {
    // Pages are matched by reference, so a different project instance that only compares equal
    // finds no page, and nothing happens.
    TaskListPanel page = pagesProjets.FirstOrDefault(p => ReferenceEquals(p.Projet, projet));
    if (page is null)
      return;
    NavigateToPage(page);
    // A null task still navigates to the project page; only the detail view is skipped.
    if (tache is not null)
      page.ShowTaskDetail(tache, cycle);
  }

  /// <summary>Fenêtre des arbres de projets — réactive la fenêtre déjà ouverte s'il y en a une.</summary>
  private void OpenTreeWindow()
  {
    Animation.SearchForm existante = fenetreArbres;
    // Only one tree window is kept; a disposed instance left after closing counts as absent and is
    // replaced.
    if (existante != null && !existante.IsDisposed)
    {
      fenetreArbres.Activate();
      return;
    }
    // Both project delegates read the projets field when called, so the view sees a replaced list
    // rather than a snapshot.
    MindMapView vue = new MindMapView(() => projets, () => projets, orchestrateur.IsRunning, true)
      { Dock = DockStyle.Fill };
    vue.TacheChoisie += ShowTask;
    // When the chosen task is the group's owner itself, the merged task is shown in its place.
    vue.ReunieChoisie += (projet, tache, reunie, cycle) => ShowTask(projet, tache == TaskOrchestrator.FindGroupOwner(projet, reunie) ? reunie : tache, cycle);
    vue.ProjetDemande += (projet, tache) => FocusTaskPage(projet, tache);
    vue.BrancheDemandee += (projet, tache) => ShowTask(projet, tache, null);
    vue.NouvelleTacheDemandee += projet => SelectProjectPage(projet);
    vue.RefaireDemande += projet => ShowProjectStatus(projet);
    // The handler is held in a local so the very same delegate instance can be removed on close; a
    // fresh lambda would not unsubscribe.
    Action<Project> rafraichir = _ => vue.Invalidate();
    IdeaTreeBuilder.Change += rafraichir;
    fenetreArbres = new Animation.SearchForm(vue);
    // Without this, the static IdeaTreeBuilder.Change event would keep the closed view alive and
    // keep invalidating a disposed control.
    fenetreArbres.FormClosed += (_, _) => IdeaTreeBuilder.Change -= rafraichir;
    fenetreArbres.Show(this);
  }

  /// <summary>Ouvre le rapport : diagnostic complet ou rapport court.</summary>
  private void ShowReport(bool aide = true)
  {
    using ReportForm rapport = new ReportForm(aide ? new Func<string>(BuildDiagnosticReport) : BuildReportText, ShowActiveForm, aide);
    // The aide flag selects the builder passed in: the full diagnostic when true (the default),
    // the short report otherwise. The using disposes the form once the modal dialog closes.
    rapport.ShowDialog(this);
  }

  /// <summary>Ouvre la fenêtre d'aide avec les informations sur l'appli.</summary>
  private void ShowSupport(Form proprietaire = null, bool detaille = false)
  {
    using CaptureForm fenetre = new CaptureForm(GetConfigForSave, BuildActivityLog, BuildSystemInfo, detaille);
    // The owner falls back from the given form to the active form, then to this form.
    fenetre.ShowDialog(proprietaire ?? Form.ActiveForm ?? this);
  }

  /// <summary>Rapport court : les dernières lignes des deux journaux.</summary>
  private string BuildReportText()
  {
    StringBuilder rapport = new StringBuilder();
    rapport.AppendLine($"{UpdateService.NomActuel} — {DateTime.Now:yyyy-MM-dd HH:mm}");
    rapport.AppendLine();
    rapport.AppendLine(Translator.Translate(StringResources.GetString4951()));
    // Each log is capped: the last 80 lines of ErrorLog.Chemin here, the last 40 of
    // AppPaths.Erreurs below.
    foreach (string ligne in ReportForm.ReadLastLines(ErrorLog.Chemin, 80))
      rapport.AppendLine(ligne);
    rapport.AppendLine();
    rapport.AppendLine(Translator.Translate(StringResources.GetString4952()));
    foreach (string ligne in ReportForm.ReadLastLines(AppPaths.Erreurs, 40))
      rapport.AppendLine(ligne);
    return rapport.ToString();
  }

  /// <summary>Informations sur l'appli, le système et l'affichage.</summary>
  private string BuildSystemInfo()
  {
    Screen ecran = Screen.FromControl(this);
    // A null ecranSimple fails the property pattern and is reported like a hidden one. Memory uses
    // integer division, so a 157,286,400-byte working set prints as 150 Mo.
    return $"{UpdateService.NomActuel} — {(Translator.Anglais ? StringResources.GetString339() : StringResources.GetString1551())}\nWindows {(ecranSimple is { Visible: true } ? StringResources.GetString4954() : StringResources.GetString4953())}\n\n"
      + $"Windows : {Environment.OSVersion.VersionString} ; .NET {Environment.Version} ; {Environment.ProcessorCount} cœurs ; {Environment.WorkingSet / 1024 / 1024} Mo de mémoire vive\n"
      + $"Écran principal : {ecran.Bounds.Width}×{ecran.Bounds.Height} px ; facteur d'affichage {this.ScreenDpi} ; fenêtre {Width}×{Height} px\n"
      + $"Réglage serré : {config.ModeOptimise} ; Modèle des tâches (Claude) : {config.ModeleTaches}/{config.EffortTaches} ; local réduit : {config.ModeLeger}\n\n"
      + $"Projets : {projets.Count} ; tâches lancées : {orchestrateur.NombreEnCours}";
  }

  /// <summary>Journal des <paramref name="minutes"/> dernières minutes seulement.</summary>
  private string BuildActivityLog(int minutes)
  {
    // The cutoff is computed once so every block shares one window; minutes = 15 at 14:30 gives
    // 14:15.
    DateTime depuis = DateTime.Now.AddMinutes(-minutes);
    StringBuilder texte = new StringBuilder();
    WriteLogBlock(Translator.Translate($"Astuces des {minutes} dernières minutes :"), CaptureForm.ReadRecentLines(ErrorLog.Chemin, depuis));
    // Only this second log is capped, at its last 400 recent lines; the first block keeps every
    // line in the window.
    WriteLogBlock(Translator.Translate($"Nouvelles annulations des {minutes} dernières minutes :"), CaptureForm.ReadRecentLines(AppPaths.Erreurs, depuis).TakeLast(400));
    // Events are filtered on their timestamp in Item1 and printed with the time of day only.
    WriteLogBlock(Translator.Translate(StringResources.GetString4969()), from ev in evenements
          where ev.Item1 >= depuis
          select $"{ev.Item1:HH:mm:ss}  {ev.Item2}");
    foreach (Project projet in projets.Where(p => p.Taches.Count > 0))
      foreach (Config2 tache in projet.Taches.Where(t => t.Statut == JobState.Terminee && t.FinLe >= depuis))
        WriteLogBlock($"{(orchestrateur.IsRunning(tache) ? StringResources.GetString2222() : tache.Statut.ToString())} — {tache.Titre}  (id '{tache.Id}')", (orchestrateur.GetJournal(tache) ?? TaskOrchestrator.ReadJournalFile(tache)).TakeLast(25));
    return texte.ToString();

    // The local function appends to the texte builder declared above and ends each block with a
    // blank line.
    void WriteLogBlock(string titre, IEnumerable<string> lignes)
    {
      texte.AppendLine(titre);
      foreach (string ligne in lignes)
        texte.AppendLine(ligne);
      texte.AppendLine();
    }
  }

  /// <summary>Rapport de diagnostic complet : environnement, configuration, projets, tâches récentes et journaux.</summary>
  private string BuildDiagnosticReport()
  {
    StringBuilder rapport = new StringBuilder();
    rapport.AppendLine($"{UpdateService.NomActuel} — {DateTime.Now:yyyy-MM-dd HH:mm}");
    rapport.AppendLine($"Version : {Environment.ProcessPath}");
    rapport.AppendLine($"Dossier : {AppPaths.Dossier}{(AppPaths.Portable ? "  (portable)" : "")}{(AppPaths.Deplace ? "  (déplacé)" : "")}");
    rapport.AppendLine($"{Environment.OSVersion.VersionString} ; .NET {Environment.Version} ; {Environment.ProcessorCount} cœurs ; {Environment.WorkingSet / 1024 / 1024} Mo de mémoire vive");
    rapport.AppendLine($"Mode béta : {config.Beta} ; Layout simplifié : {config.EcranSimpleActif} ; Réglage serré : {config.ModeOptimise} ; Modèle des tâches (Claude) : {config.ModeleTaches}/{config.EffortTaches} ; Modules coupés à ne pas relancer : {(config.ModulesCoupes.Count > 0 ? string.Join(" ; ", config.ModulesCoupes) : "aucun")}");
    // The pattern binds the update to publication only when it is not null; otherwise "non" is
    // written.
    rapport.AppendLine($"Mise à jour disponible : {(miseAJourDisponible is { } publication ? publication.Numero.ToString(3) + " — voir Aide → Versions" : "non")}");
    rapport.AppendLine();
    List<Config2> taches = projets.SelectMany(p => p.Taches).ToList();
    rapport.AppendLine($"Projets : {projets.Count} ({projets.Count(p => p.Taches.Count > 0)} avec fichiers) ; tâches : {taches.Count} ; lancées : {orchestrateur.NombreEnCours}");
    // Tasks are grouped by status and ordered by the status value, so two groups of 3 and 1 tasks
    // print as "key:3 ; key:1".
    rapport.AppendLine("Statuts : " + string.Join(" ; ", from tache in taches
                                                    group tache by tache.Statut into groupe
                                                    orderby groupe.Key
                                                    select $"{groupe.Key}:{groupe.Count()}"));
    foreach (Project projet in projets.Where(p => p.Taches.Count > 0))
      foreach (Config2 tache in projet.Taches.Where(CanRunTask))
      {
        rapport.AppendLine();
        rapport.AppendLine($"{projet.Nom} — {tache.Statut} — {tache.Titre}  (id '{tache.Id}')");
        ProgressEstimator2 mesure = orchestrateur.GetProgress(tache);
        if (mesure != null)
          rapport.AppendLine($"  consommé : {mesure.Libelle} = {mesure.Valeur.ToString(StringResources.GetString751())}");
        string texte = orchestrateur.GetBlockingReason(projet, tache);
        // Null and empty blocking reasons are both left out.
        if (texte != null && texte.Length > 0)
          rapport.AppendLine($"  Stade de la tâche : {texte}");
        // Unlike BuildActivityLog there is no fallback to the journal file, so a task with no
        // in-memory journal prints no lines here.
        foreach (string line in (orchestrateur.GetJournal(tache) ?? System.Array.Empty<string>()).TakeLast(8))
          rapport.AppendLine("  " + line);
      }
    rapport.AppendLine();
    rapport.AppendLine(StringResources.GetString4991());
    foreach (string ligne in ReportForm.ReadLastLines(ErrorLog.Chemin, 40))
      rapport.AppendLine(ligne);
    rapport.AppendLine();
    rapport.AppendLine(StringResources.GetString4992());
    foreach (string ligne in ReportForm.ReadLastLines(AppPaths.Erreurs, 40))
      rapport.AppendLine(ligne);
    rapport.AppendLine();
    rapport.AppendLine(StringResources.GetString4993());
    // The last 30 events are listed whatever their age, unlike BuildActivityLog, which filters by
    // time.
    foreach ((DateTime horodatage, string detail) in evenements.TakeLast(30))
      rapport.AppendLine($"{horodatage:HH:mm:ss}  {detail}");
    return rapport.ToString();
  }

  /// <summary>Prépare l'écran simplifié, sa surface et son bureau, puis l'affiche si la configuration le demande.</summary>
  private void InitSimpleScreen()
  {
    // The screen starts hidden; the delegates let it query live state instead of copies.
    ecranSimple = new ProjectScreen(projets, orchestrateur, CreateProjectFromIdeaAsync, GetQuotaMiniState, GetCurrentProjectKey, GetLastMeasure, GetConfigForDisplay)
    {
      Visible = false,
      SigneCompte = GetCurrentProjectStyle,
      BulleCompte = GetCurrentProjectLabel,
    };
    ecranSimple.VersionCompleteDemandee += ClearSelection;
    ecranSimple.OptionsDemandees += ShowOptionsDialog;
    ecranSimple.CompteDemande += OpenSettingsAndRefresh;
    ecranSimple.QuotaDemande += ResetSelectionAction;
    ecranSimple.ProjetDemande += ShowProjectMenu;
    orchestrateur.Change += FreezeMonitor.CreateThrottledAction(ClearSimpleScreenAgain, StringResources.GetString4995(), 200);
    ecranSimple.MenuProjetDemande += ShowPageMenu;
    ecranSimple.MenuCategorieDemande += ShowTabMenu;
    PopupHelpers.Actif = IsSimpleScreenShown;
    // Docking is turned off so the control can be sized by Bounds and the four anchors, which keep
    // it stretched over the client area; the Resize handler is added as well.
    ecranSimple.Dock = DockStyle.None;
    ecranSimple.Bounds = ClientRectangle;
    ecranSimple.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
    Resize += ResizeSimpleScreen;
    Controls.Add(ecranSimple);
    // Moving it to the front of the z-order lets it cover the full view whenever it is visible.
    ecranSimple.BringToFront();
    // The surface hosts the simplified screen under the key "plus-simple" and gets a single
    // workspace with the same translated title.
    surfaceSimple = new WindowSlot
    {
      Cle = "plus-simple",
      Titre = Translator.Translate(StringResources.GetString4997()),
      Hote = ecranSimple,
    };
    surfaceSimple.Bureaux.Add(new Workspace
    {
      Nom = Translator.Translate(StringResources.GetString4997())
    });
    // persister is false so startup does not write back the setting it has just read.
    if (config.EcranSimpleActif)
      ApplyScreenMode(true, false);
  }

  /// <summary>Bascule entre l'écran simplifié et la vue complète avec une animation partant du curseur (à défaut, du centre de la fenêtre).</summary>
  private void SwitchScreen(bool simple, Action ensuite = null)
  {
    if (ecranSimple == null)
      return;
    // Already in the requested mode: the continuation runs at once, with no animation and no
    // debounce.
    if (ecranSimple.Visible == simple)
    {
      ensuite?.Invoke();
      return;
    }
    // Requests before prochaineBascule are dropped, continuation included; the gap is 400 ms in
    // optimised mode, 1180 ms otherwise.
    if (DateTime.Now < prochaineBascule)
      return;
    prochaineBascule = DateTime.Now.AddMilliseconds(ModuleRegistry.Optimise ? 400 : 1180);
    Point point = PointToClient(Cursor.Position);
    // A cursor outside the window falls back to the centre; an 800×600 client area gives (400,
    // 300).
    if (!ClientRectangle.Contains(point))
      point = new Point(ClientSize.Width / 2, ClientSize.Height / 2);
    Project projetAffiche;
    Config2 tacheAffichee;
    // Only when going back to the full view without a continuation is the task shown on the simple
    // screen captured, so the full view can open it after the switch.
    if (!simple && ensuite == null)
    {
      (projetAffiche, tacheAffichee) = ecranSimple.Affichee;
    }
    else
    {
      (projetAffiche, tacheAffichee) = (null, null);
    }
    // The mode change, the continuation and the task display all run inside the callback handed to
    // RippleOverlay.Show.
    RippleOverlay.Show(this, point, () =>
    {
      ApplyScreenMode(simple);
      ensuite?.Invoke();
      if (projetAffiche is not null)
        ShowTask(projetAffiche, tacheAffichee, null);
    });
    // RunShutdownAsync is started only for switches made without a continuation.
    if (ensuite == null)
      RunShutdownAsync(simple);
  }

  /// <summary>Affiche ou masque l'écran simplifié et, si <paramref name="persister"/>, enregistre le mode choisi dans la configuration.</summary>
  private void ApplyScreenMode(bool simple, bool persister = true)
  {
    if (ecranSimple == null)
      return;
    // The bounds are resynced only when not minimized, since the client rectangle then does not
    // match the normal layout.
    if (simple && WindowState != FormWindowState.Minimized)
    {
      ecranSimple.Bounds = ClientRectangle;
    }
    ecranSimple.Visible = simple;
    if (simple)
    {
      ecranSimple.BringToFront();
    }
    LayoutComparatifBandeau();
    // The delay is 0 in optimised mode and 1100 otherwise.
    ScheduleMemoReveal(ModuleRegistry.Optimise ? 0 : 1100);
    PlaceNotification();
    if (!persister)
      return;
    // Settings are reloaded after saving so the config field matches what was just written.
    AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString1430()] = simple ? StringResources.GetString217() : StringResources.GetString216() });
    config = AppSettings.LoadSettings();
  }

  private static string MakeSafeFileName(string texte)
  {
    // Only the first line is used (split limit 2); runs of at least 3 ASCII letters, digits,
    // underscores or hyphens are kept, stop words removed, the first 3 taken and capitalised.
    // "build the parser" gives "Build The Parser".
    List<string> mots = (from Match m in Regex.Matches(texte.Split(new char[1] { '\n' }, 2)[0], "[A-Za-z0-9_\\-]{3,}")
                       select m.Value into v
                       where !MainForm.MotsVides.Contains(v)
                       select v).Take(3).Select(v => char.ToUpperInvariant(v[0]) + v[1..]).ToList();
    // Splitting on invalid file-name characters and concatenating the pieces removes them;
    // trailing dots are then trimmed.
    string nom = string.Concat(string.Join(" ", mots).Split(Path.GetInvalidFileNameChars())).Trim().TrimEnd('.');
    // Under 2 characters the resource fallback name is returned; otherwise the name is cut to 40
    // by TextFormatter.Truncate.
    if (nom.Length < 2)
    {
      return StringResources.GetString4999();
    }
    return TextFormatter.Truncate(nom, 40);
  }


  /// <summary>
  /// One shared, indented serializer options instance, reused instead of being rebuilt per call.
  /// </summary>
  private static readonly JsonSerializerOptions OptionsBureaux = new()
  {
    WriteIndented = true
  };

  private static readonly TimeSpan MargeReset = TimeSpan.FromSeconds(10.0);

  /// <summary>
  /// Five increasing delays: 1, 2, 5, 10 and 15 minutes.
  /// </summary>
  private static readonly TimeSpan[] AttentesApresEchec =
  [
    TimeSpan.FromMinutes(1.0),
    TimeSpan.FromMinutes(2.0),
    TimeSpan.FromMinutes(5.0),
    TimeSpan.FromMinutes(10.0),
    TimeSpan.FromMinutes(15.0),
  ];

  /// <summary>
  /// Registered once in the static initializer; Windows returns the same message number for the
  /// same name in every process.
  /// </summary>
  private static readonly int MessageQuitter = RegisterWindowMessage(StringResources.GetString5000());

  /// <summary>
  /// Matching ignores case, so "Projet" and "PROJET" are both dropped by MakeSafeFileName.
  /// </summary>
  private static readonly HashSet<string> MotsVides = new(StringComparer.OrdinalIgnoreCase)
  {
    "revue", "premier", "jet", "cible", "doit", "egalement", "chantier",
    "essentiel", "type", "juge", "humain", "donnees", "regles", "images",
    "feuilles", "palettes", "polices", "vecteurs", "projet", "appli",
    "scripts", "scene", "testbench", "recette", "cycle", "quotidien", "docs",
    "fait", "suis", "avec", "pour", "dans", "plus", "tout", "etc",
    "structure", "composants", "architecture", "hardware", "code", "viterbi",
    "decoder", "spartan", "ultrascale", "virtex", "fpga", "bob", "smith",
    "terrain", "sol", "gazon", "arbre", "eau", "soleil", "vent",
  };

  /// <summary>
  /// True only for an exact match with one of the two resource strings.
  /// </summary>
  internal static bool IsDefaultName(string nom) => nom == StringResources.GetString329() || nom == StringResources.GetString4433();

  /// <summary>
  /// Needs a non-empty Perso list and a key already present in surfaces.
  /// </summary>
  private bool HasPersonalizedSurface(KeyValuePair<string, SavedLayout> entree) => entree.Value.Perso is { Count: > 0 } && surfaces.ContainsKey(entree.Key);

  private CollapsiblePanel ResolveSurface(ref CopyState copie)
  {
    // Without the copy flag the existing block is returned; otherwise a new block is made under a
    // unique key built from the original key with its instance suffix stripped.
    if (!copie.copie)
      return copie.bloc;
    return CreateBloc(CreateUniqueKey(StripInstanceSuffix(copie.bloc.Key)));
  }

  private void OnRefreshRequested(object sender, EventArgs e) => ToggleModulesDrawer();

  private void RestoreConsumingTask(object sender, EventArgs e)
  {
    // Only Item1 of the stored pair is passed on; nothing happens when no consuming task is
    // stored.
    if (tacheConsommation is { } consommation)
      ShowUsageBureau(consommation.Item1, null);
  }

  private void OnDrawerAnimationTick(object sender, EventArgs e) => AnimateDrawer();

  /// <summary>La surface courante, le nom de son bureau actif et la présence d'une page.</summary>
  private (string Surface, string Bureau, bool Copiable) GetCurrentSurfaceInfo() => (SurfaceCourante.Nom, BureauDisplayName(SurfaceCourante, SurfaceCourante.BureauActif), SurfaceCourante.Page is not null);

  private void ShowSurfaceStates(string nom, bool etat)
  {
    // The single name and state pair is wrapped in a DescendantSource so it goes through the same
    // path as other module demands.
    ApplyModuleDemands(new DescendantSource<(string, bool)>((nom, etat)));
  }
}
