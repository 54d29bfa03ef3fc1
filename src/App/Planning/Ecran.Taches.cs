/*
 * Keeps a project's task panel in step with the project: ordering tasks, filling the list and
 * restoring selection and scroll, then refreshing the view tabs, buttons and tooltips.
 * RebuildTaskList is the central refresh: it orders the visible tasks through BuildVisibleOrder,
 * refills the list only when the order or a per-task signature changed, and then updates
 * everything else. ShowTask, ShowTaskDetail, StartNewTask and RefreshDetailState set the selection
 * along with modeNouvelle, partDe, brancheDemandee and petiteOuverte, which later rebuilds read
 * when deciding what to select. Small helper objects (VisibilityFilter, RankCalculator,
 * DetailLoader, ContextMenuHandler, AnimationStep) each get Owner = this and carry the state that
 * their delegate methods need. Enlarging the tree animates layout weights on a 16 ms WinForms
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

// mon vocabulaire non publié
#pragma warning disable CS1591

/// <summary>Le panneau des tâches d'un projet : le fil, l'arbre ou la communauté selon la vue
/// choisie, le détail de la tâche choisie et une saisie unique au bas.</summary>
internal sealed partial class TaskListPanel : Panel
{
    /// <summary>
    /// Null when nothing is selected or the selected item is not a Config2.
    /// </summary>
    private Config2 Choisie => liste.SelectedItem as Config2;

    /// <summary>Ordonne les tâches visibles : une grosse tâche se place à la hauteur de sa
    /// dernière petite.</summary>
    private List<Config2> BuildVisibleOrder(List<Config2> taches)
    {
        // The filter carries the sets and maps that its GetRank, ShouldHideTask and GetPlace
        // delegates read during the LINQ calls below.
        var filtre = new VisibilityFilter();
        filtre.Owner = this;
        filtre.visibles = taches.ToHashSet();
        filtre.grosses = new Dictionary<Config2, Config2>();
        foreach (var grosse in taches)
        {
            foreach (var petite in TaskOrchestrator.GetSeparatedTasks(Projet, grosse))
            {
                if (petite != grosse)
                {
                    // TryAdd keeps the first big task met in the taches order, so a small task
                    // listed under several big tasks stays tied to the earliest one. The small
                    // task need not be visible itself.
                    filtre.grosses.TryAdd(petite, grosse);
                }
            }
        }

        // Each task's index in the full project list, covering hidden tasks too.
        filtre.rangs = new Dictionary<Config2, int>();
        for (var i = 0; i < Projet.Taches.Count; i++)
        {
            filtre.rangs[Projet.Taches[i]] = i;
        }

        filtre.places = taches.ToDictionary(t => t, filtre.GetRank);
        foreach (var (petite, grosse) in filtre.grosses)
        {
            // A single pass lifts a big task to its furthest small task. For example, a big task
            // at place 2 with small tasks at 5 and 7 ends at 7. A small task that is not in places
            // counts as 0.
            if (filtre.places.GetValueOrDefault(petite) > filtre.places[grosse])
            {
                filtre.places[grosse] = filtre.places[petite];
            }
        }

        // OrderBy is stable, so tasks with equal places keep their taches order.
        return taches.Where(filtre.ShouldHideTask).OrderBy(filtre.GetPlace).ToList();
    }

    /// <summary>Sélectionne une tâche de l'arbre et ouvre son détail.</summary>
    public void ShowTask(Config2 tache)
    {
        // Showing a task always leaves new-task mode.
        modeNouvelle = false;
        // une sous-tâche se travaille depuis sa mère
        if (TaskOrchestrator.FindRoot(Projet, tache) != tache)
        {
            // Remembered so that a later rebuild keeps the small task selected; RebuildTaskList
            // clears it once another task is chosen.
            petiteOuverte = tache;
        }

        // Rebuilt with the current blocage, because the list must hold the new order before the
        // task can be selected.
        RebuildTaskList(blocage);
        // A task that the order filtered out is not in Items; the selection then stays as the
        // rebuild left it.
        if (liste.Items.Contains(tache))
        {
            liste.SelectedItem = tache;
        }

        BlocDemande?.Invoke(BlocDialogue);
    }

    /// <summary>Choisit la tâche et ouvre son détail à la zone demandée.</summary>
    public void ShowTaskDetail(Config2 tache, int? zone)
    {
        // The list and detail are hidden while the tree is enlarged, so the tree is shrunk back
        // first.
        if (arbreAgrandi)
        {
            ToggleTreeEnlarge(false);
        }

        modeNouvelle = false;
        if (liste.Items.Contains(tache))
        {
            liste.SelectedItem = tache;
        }

        // The detail is refreshed for the task even when the list does not contain it.
        detail.RequestRefresh(tache, zone);
        BlocDemande?.Invoke(BlocDialogue);
        nouvelle.Focus();
    }

    /// <summary>Remet au prochain tour de la fenêtre le traitement du mot.</summary>
    public void PostSearch(string mot)
    {
        // DetailLoader holds the word until the queued call runs.
        var chargeur = new DetailLoader();
        chargeur.Owner = this;
        chargeur.mot = mot;
        // BeginInvoke queues the call on the window's message loop, so it runs only after the
        // current handler returns.
        BeginInvoke(new Action(chargeur.InvokeRefresh));
    }

    /// <summary>Commence une nouvelle tâche à partir de la tâche choisie.</summary>
    public void StartNewTask() => PrepareNewTask();

    /// <summary>Commence une branche : la prochaine tâche sera fille de relatif, posée sous lui.</summary>
    public void RefreshDetailState(Config2 relatif)
    {
        if (liste.Items.Contains(relatif))
        {
            liste.SelectedItem = relatif;
        }

        // The order matters: PrepareNewTask sets partDe from the selection and resets
        // brancheDemandee to false, and the two lines after it then override both values. Calling
        // it last would lose the branch request.
        PrepareNewTask();
        partDe = relatif;
        brancheDemandee = true;
        // Called a second time so the actions reflect the branch flag.
        RefreshActions();
    }

    private void PrepareNewTask()
    {
        // With nothing selected, the previous partDe is kept.
        partDe = Choisie ?? partDe;
        brancheDemandee = false;
        EndEditing(false);
        modeNouvelle = true;
        // Because modeNouvelle is already true, RebuildTaskList will not pick a task to fill this
        // empty selection.
        liste.ClearSelected();
        RefreshActions();
        BlocDemande?.Invoke(BlocDialogue);
        nouvelle.Focus();
    }

    /// <summary>Enregistre le réglage du bonhomme puis prévient la fenêtre.</summary>
    private static void ApplyFigureSetting(bool tourner)
    {
        // Writes a single override whose value is one of two resource strings, chosen by the flag.
        AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.OS()] = tourner ? StringResources.GetString217() : StringResources.GetString216() });
        // Both notifications run only after the setting has been saved, so listeners read the new
        // value.
        EffortDialog.Recharger?.Invoke();
        BonhommeChange?.Invoke();
    }

    /// <summary>Signale un changement du réglage du bonhomme.</summary>
    public static event Action BonhommeChange;

    /// <summary>Ajoute au menu un séparateur et l'entrée de remise.</summary>
    private void BuildContextMenu(ContextMenuStrip menu)
    {
        // The handler holds the menu and both new items so that its OnOpening method can reach
        // them when the menu opens.
        var gestion = new ContextMenuHandler();
        gestion.Owner = this;
        gestion.menu = menu;
        gestion.separateur = new ToolStripSeparator();
        // The entry always applies the setting with true.
        gestion.remettre = new ToolStripMenuItem(Translator.Translate(StringResources.BoK()), null, (_, _) => ApplyFigureSetting(true));
        menu.Items.Add(gestion.separateur);
        menu.Items.Add(gestion.remettre);
        // Every call adds its own separator, entry and Opening subscription to the menu it is
        // given.
        menu.Opening += gestion.OnOpening;
    }

    public event Action ArbreGrandDemande;

    public event Action<Project, Config2> ProjetDemande;

    public event Action<TaskListPanel, CommunityPost> TacheCommunauteDemandee;

    /// <summary>
    /// ProcessCmdKey raises this with this panel and a null word on Ctrl+Shift+F.
    /// </summary>
    public event Action<TaskListPanel, string> RechercheDemandee;

    public void RebuildTaskList(string blocage)
    {
        var calcul = new RankCalculator();
        calcul.Owner = this;
        // Stored first because other paths, such as ShowTask, call back with this.blocage.
        this.blocage = blocage;
        var rectangle = liste.ClientRectangle;
        // Cursor.Position is in screen coordinates and is converted to list coordinates. The
        // tooltip is hidden only when the pointer is outside the list.
        if (!rectangle.Contains(liste.PointToClient(Cursor.Position)))
        {
            bulleInfos.Hide(liste);
        }

        var taches = BuildVisibleOrder(Projet.TachesVisibles.ToList());
        RebuildFilteredTree(taches);
        groupesFil = ComputeGroups(taches);
        // The index of each task in the visible order, read by the calculator's key methods.
        calcul.rangs = new Dictionary<Config2, int>();
        for (var i = 0; i < taches.Count; i++)
        {
            calcul.rangs[taches[i]] = i;
        }

        // This grouped order is used only as a fallback for the automatic selection further down,
        // where its last element is chosen.
        var visibles = taches.OrderBy(calcul.GetGroup).ThenBy(calcul.GetTeamRank).ThenBy(calcul.GetTeamIndex).ToList();
        // This order is what the list shows.
        var filOrdonne = taches.OrderBy(calcul.GetGroupOrder).ThenBy(calcul.GetSignedRank).ThenBy(calcul.GetTeamIndex).ToList();
        // The joined sort keys catch data changes that leave the item order unchanged.
        var signaturedFil = string.Join(StringResources.GetString296(), filOrdonne.Select(calcul.BuildSortKey));
        var memeFile = liste.Items.Cast<Config2>().SequenceEqual(filOrdonne);
        // The list is rebuilt when the items differ or when any sort key changed.
        var donneesChangees = !memeFile || signaturedFil != signatureFil;
        if (donneesChangees)
        {
            signatureFil = signaturedFil;
            filCourant = filOrdonne;
            BuildLayout(filOrdonne);
            // With the same items in the same order, only the row heights are recomputed, so
            // selection and scroll are untouched.
            if (memeFile)
            {
                ResizeItems();
            }
            else
            {
                // Selection, first visible row, the item at that row and the item count are
                // captured before the items are cleared.
                var tacheAvant = Choisie;
                var hautVisible = liste.TopIndex;
                var ancreAvant = hautVisible >= 0 && hautVisible < liste.Items.Count ? liste.Items[hautVisible] as Config2 : null;
                var nombreAvant = liste.Items.Count;
                // Held true only while the items are replaced; the finally block resets it even if
                // filling throws.
                enRemplissage = true;
                liste.BeginUpdate();
                try
                {
                    liste.Items.Clear();
                    liste.Items.AddRange(filOrdonne.ToArray());
                    // If the old selection is gone, for instance a small task that is now hidden,
                    // its root is selected when the root is shown.
                    if (tacheAvant != null && filOrdonne.Contains(tacheAvant))
                    {
                        liste.SelectedItem = tacheAvant;
                    }
                    else if (tacheAvant != null)
                    {
                        var mere = TaskOrchestrator.FindRoot(Projet, tacheAvant);
                        if (filOrdonne.Contains(mere))
                        {
                            liste.SelectedItem = mere;
                        }
                    }

                    if (liste.Items.Count > 0)
                    {
                        var ancreApres = ancreAvant == null ? -1 : filOrdonne.IndexOf(ancreAvant);
                        // When the count is unchanged or a row is selected, the list scrolls to 0
                        // if it was at the top, otherwise to the anchor's new index, otherwise to
                        // the old top clamped to the list. In any other case it scrolls to 0. For
                        // example, an anchor that moved from index 5 to 7 gives TopIndex 7.
                        liste.TopIndex = nombreAvant == liste.Items.Count || liste.SelectedIndex >= 0 ? hautVisible <= 0 ? 0 : ancreApres >= 0 ? ancreApres : Math.Clamp(hautVisible, 0, liste.Items.Count - 1) : 0;
                        // A selected row above the view, or one whose bottom passes the client
                        // height, is brought to the top.
                        if (liste.SelectedIndex >= 0 && (liste.SelectedIndex < liste.TopIndex || liste.GetItemRectangle(liste.SelectedIndex).Bottom > liste.ClientSize.Height))
                        {
                            liste.TopIndex = liste.SelectedIndex;
                        }
                    }
                }
                finally
                {
                    liste.EndUpdate();
                    enRemplissage = false;
                }

                if (Choisie != tacheAvant)
                {
                    // A real selection ends new-task mode; an empty one leaves the mode as it was.
                    if (liste.SelectedIndex >= 0)
                    {
                        modeNouvelle = false;
                    }

                    // The remembered small task is forgotten once the selection moves to another
                    // task.
                    if (Choisie is { } tacheOuverte && tacheOuverte != petiteOuverte)
                    {
                        petiteOuverte = null;
                    }
                }
            }

            ajusterAttente();
        }

        if (Choisie is { } tacheCourante && TaskOrchestrator.FindRoot(Projet, tacheCourante) is var mereCourante && mereCourante != tacheCourante)
        {
            // une petite tâche en cours reste choisie ; une fois finie, sa grosse reprend la sélection
            if (TaskSummary.IsAwaitingRun(orchestrateur, tacheCourante))
            {
                // The id is recorded while the small task awaits its run.
                petitesEnRoute.Add(tacheCourante.Id);
            }
            else if (petitesEnRoute.Remove(tacheCourante.Id))
            {
                if (tacheCourante.Statut != JobState.Echec && filOrdonne.Contains(mereCourante))
                {
                    liste.SelectedItem = mereCourante;
                }
            }
        }

        // With nothing selected and not in new-task mode, the first task matching orchestrateur.IsRunning
        // is chosen, or else the last task in grouped order. A small task is replaced by its root
        // when the root is shown.
        if (liste.SelectedIndex < 0 && liste.Items.Count > 0 && !modeNouvelle)
        {
            // Items always match filOrdonne at this point, so a non-empty list means visibles is
            // not empty either and its last index is valid.
            var apercu = filOrdonne.FirstOrDefault(orchestrateur.IsRunning) ?? visibles[visibles.Count - 1];
            var mereApercu = TaskOrchestrator.FindRoot(Projet, apercu);
            if (mereApercu != apercu && filOrdonne.Contains(mereApercu))
            {
                apercu = mereApercu;
            }

            liste.SelectedItem = apercu;
        }
        // The argument is true only when neither the order nor the signature changed.
        RefreshRowCache(!donneesChangees);
        sceneVerification.SetItem(verificationDe(Projet));
        UpdateAutoButton();
        RefreshViewState();
        var mots = Projet.Taches.Any(t => t.EnAmelioration);
        var motCompleter = Projet.Taches.Any(t => t.Statut == JobState.Terminee);
        // Priority: any finished task comes first, then any task being improved, then the default
        // label.
        var label = motCompleter ? StringResources.BoO() : mots ? StringResources.Bon() : StringResources.vP();
        // The text is reassigned only when its translated form would change.
        if (boutonAmelioration.Text != Translator.Translate(label))
        {
            boutonAmelioration.Text = label;
        }

        // The violet look applies only when auto-improvement is on and no task is being improved.
        var amlium = !mots && AutomationHelper.IsAutoImprovementOn(Projet);
        var violet = AutomationHelper.Violet;
        boutonAmelioration.ForeColor = motCompleter ? Palette2.Vert :
                                       mots ? Palette2.Orange :
                                       amlium ? violet : Palette2.TexteDiscret;
        // Each channel moves one sixth of the way from FondBloc toward violet, using integer
        // division. For example, 30 toward 150 gives 30 + 120 / 6 = 50.
        boutonAmelioration.BackColor = amlium
            ? Color.FromArgb(Palette2.FondBloc.R + (violet.R - Palette2.FondBloc.R) / 6,
                             Palette2.FondBloc.G + (violet.G - Palette2.FondBloc.G) / 6,
                             Palette2.FondBloc.B + (violet.B - Palette2.FondBloc.B) / 6)
            : Palette2.FondBloc;
        boutonAmelioration.FlatAppearance.BorderColor = amlium ? violet : Color.FromArgb(64, 64, 70);
        boutonAuto.Visible = ModuleRegistry.IsModuleAllowed(StringResources.EV());
        // The improvement button stays visible while a task is being improved, even if the module
        // is not allowed.
        boutonAmelioration.Visible = ModuleRegistry.IsModuleAllowed(StringResources.aHh()) || mots;
        boutonCommunaute.Visible = ModuleRegistry.IsModuleAllowed(StringResources.Bhi()) && Feedback.HasProjectUrl(Projet);
        boutonFile.Text = Projet.FileActive ? StringResources.BoP() : StringResources.Boo();
        boutonFile.BackColor = Projet.FileActive ? Palette2.Vert : Palette2.Gris;
        var pairs = Feedback.CountCommunityBugs(Projet);
        // A positive count is shown inside the label; zero uses a fixed label.
        var label2 = pairs > 0 ? StringResources.Bop() + pairs + StringResources.di() : StringResources.BOK();
        if (boutonCommunaute.Text != Translator.Translate(label2))
        {
            boutonCommunaute.Text = label2;
        }

        boutonCommunaute.ForeColor = pairs > 0 ? Palette2.Orange : Palette2.Texte;
        var preference = config();
        // The model text is picked by the first case that holds: a switchable provider; an active
        // provider other than Claude, or Claude with access; an autonomy level without a model;
        // otherwise the autonomy level's model and name. The suffixes reflect whether the project
        // sets its own provider, model or effort.
        var modele = ModelRouter.HasSwitchableProvider(Projet)
            ? StringResources.BoQ() + ModelRouter.ModelLabel(preference, Projet) + StringResources.GetString314() + Autonomy.DefaultModelName(Projet, preference) +
              StringResources.Bos()
            : ModelRouter.ActiveProviderFor(preference, Projet) != AiProvider.Claude || ModelRouter.HasAccess(preference, AiProvider.Claude)
                ? StringResources.BoQ() + ModelRouter.ModelLabel(preference, Projet) + StringResources.GetString314() + Projet.ResolveEffort(preference) +
                  (Projet.FournisseurIa == null ? StringResources.BoS() : StringResources.Boq())
                : Autonomy.AutonomyLevelOf(Projet).Modele == null
                    ? StringResources.BoQ() + Projet.ResolveModel(preference) + StringResources.GetString314() + Projet.ResolveEffort(preference) +
                      (Projet.ModeleIa == null && Projet.EffortIa == null && Projet.FournisseurIa == null ? StringResources.BoR() : StringResources.Boq())
                    : StringResources.BoQ() + Autonomy.ModelNameFor(Projet, preference, null) + StringResources.GetString314() + Autonomy.DefaultModelName(Projet, preference) +
                      StringResources.Bor() + Autonomy.AutonomyLevelOf(Projet).Nom + StringResources.di();
        var regle = Projet.BuildInstructions() == null ? StringResources.GetString138() : StringResources.BoT();
        var limite = Projet.LimiteCredit is { } limit ? StringResources.Bot() + limit.ToString(StringResources.dl()) + StringResources.dj() : StringResources.GetString138();
        var infos = modele + regle + limite;
        // Three cases: a mod project shows its name and latest version, with a fallback when no
        // version is found; the Mod category without EstMod uses a fixed text; every other project
        // shows its group name.
        var dossierCourt = Projet.EstMod ?
                           StringResources.Bou() + Projet.NomMod + StringResources.BoV() + (ModLocator.GetLatestVersion(Projet.DossierLivraison) ?? StringResources.dP()) :
                           Projet.Categorie == ChangeKind.Mod ?
                               StringResources.BoU() : StringResources.aTt() + Projet.NomGroupe + StringResources.fV();
        string actuel = Projet.Dossier + StringResources.GetString296() + Projet.DossierLivraison + StringResources.GetString296() +
                        dossierCourt + StringResources.GetString296() + infos;
        // The combined string is cached in texteInfos so the three tooltips are rebuilt only when
        // any of its parts changed.
        if (actuel != texteInfos)
        {
            texteInfos = actuel;
            bulleInfos.SetToolTip(boutonDossier, Projet.Dossier + StringResources.GetString242() + Translator.Translate(StringResources.Bov()));
            var livraison = Projet.DossierLivraison;
            // With no delivery folder, the export button keeps whatever tooltip it already had.
            if (livraison != null)
            {
                bulleInfos.SetToolTip(boutonExport, livraison + StringResources.GetString242() + Translator.Translate(StringResources.BoW()) + StringResources.GetString242() + Translator.Translate(dossierCourt));
            }

            bulleInfos.SetToolTip(boutonParametres,
                string.Join(StringResources.GetString242(), Translator.Translate(dossierCourt), Translator.Translate(infos), StringResources.GetString138(), Translator.Translate(StringResources.Bow())));
        }

        etatFile.Text = GetProjectStatus();
        RefreshActions();
    }

    /// <summary>Montre la vue choisie et recolore les onglets : l'onglet de cette vue prend
    /// le vert, les autres restent au gris.</summary>
    private void RefreshViewState()
    {
        // The community view is locked when the project has no URL or the module is not allowed.
        var sansAdresse = string.IsNullOrWhiteSpace(Projet.NexusUrl);
        var estConnecte = ModuleRegistry.IsModuleAllowed(StringResources.Bhi());
        var communauteVerrouillee = sansAdresse || !estConnecte;
        // A locked community view falls back to the list, unless communauteGriseeOuverte is this
        // project.
        if (communauteVerrouillee && VueChoisie == 2 && communauteGriseeOuverte != Projet)
        {
            VueChoisie = 1;
        }

        vueArbre.Visible = VueChoisie == 0;
        liste.Visible = VueChoisie == 1;
        vueCommunaute.Visible = VueChoisie == 2;
        // le bouton est propre à cette vue
        boutonNouvelleTache.Visible = VueChoisie == 1;
        // barreChef can be null, so it is checked before use.
        if (barreChef != null)
        {
            barreChef.Visible = VueChoisie == 1;
        }

        foreach (var (onglet, choisie) in new[] { (ongletArbre, VueChoisie == 0), (ongletFil, VueChoisie == 1), (ongletCommunaute, VueChoisie == 2) })
        {
            var verrouille = onglet == ongletCommunaute && communauteVerrouillee;
            // The selected tab is green; a locked community tab uses its own grey colours; any
            // other tab stays grey.
            onglet.FlatAppearance.BorderColor = choisie ? Palette2.Vert : verrouille ? OngletGriseBord : Palette2.Gris;
            onglet.ForeColor = choisie ? Palette2.Texte : verrouille ? OngletGriseTexte : Palette2.TexteDiscret;
        }

        // Comments are counted only when the community is unlocked.
        var pairs = !communauteVerrouillee ? Feedback.CountCommunityComments(Projet) : 0;
        if (pairs > 0 && VueChoisie != 2)
        {
            // This overrides the colour set in the loop so that pending comments stand out when
            // the community view is not shown.
            ongletCommunaute.ForeColor = Palette2.Orange;
        }

        var infosOnglets = estConnecte
            ? !sansAdresse
                ? pairs <= 0 ? StringResources.Bok() : $"{pairs}{StringResources.BoL()}"
                : StringResources.Bol()
            : StringResources.BoM();
        var infosCommunaute = Translator.Translate(infosOnglets);
        if (bulleInfos.GetToolTip(ongletCommunaute) != infosCommunaute)
        {
            bulleInfos.SetToolTip(ongletCommunaute, infosCommunaute);
        }

        // Add sits last in the chain, so a project is recorded only when every other condition
        // holds, and the tree is then requested once per project.
        if (VueChoisie == 0 && Projet.Arbre.Count == 0 && IdeaTreeBuilder.HasSubstantialWork(Projet) && !IdeaTreeBuilder.IsRunning(Projet) && arbresDemandes.Add(Projet))
        {
            // orchestrateur.RefreshAll is passed as the callback.
            IdeaTreeBuilder.UpdateProjectAsync(Projet, config(), orchestrateur.RefreshAll, false);
        }

        vueCommunaute.RefreshContent();
        ajusterAttente?.Invoke();
    }

    /// <summary>Le premier parent qui porte la disposition des blocs.</summary>
    private DockLayoutPanel FindContentHost()
    {
        // The search starts at BlocTaches' parent and walks up; it returns null when no ancestor
        // is a DockLayoutPanel.
        for (Control parent = BlocTaches.Parent; parent != null; parent = parent.Parent)
        {
            if (parent is DockLayoutPanel disposition)
            {
                return disposition;
            }
        }

        return null;
    }

    /// <summary>Agrandit ou rend l'arbre en animant les poids de la disposition.</summary>
    private void ToggleTreeEnlarge(bool agrandir)
    {
        var etape = new AnimationStep();
        etape.agrandir = agrandir;
        etape.Owner = this;
        etape.disposition = FindContentHost();
        // Both block weights must be available; otherwise the method returns before touching any
        // state or the timer.
        if (etape.disposition?.GetBlocWeight(StringResources.aqg()) is not double cible || etape.disposition.GetBlocWeight(StringResources.GetString329()) is not double pousse)
        {
            return;
        }

        etape.poidsTaches = pousse;
        // The running animation is stopped and disposed so that two timers never drive the weights
        // at once.
        animationAgrandir?.Stop();
        animationAgrandir?.Dispose();
        etape.depart = DateTime.Now;
        // The duration is 220 when the animation is allowed and 1 otherwise.
        etape.duree = EffectCatalog.IsAnimationAllowed(StringResources.Gs()) ? 220d : 1d;
        // For example, pousse 1 and cible 0.5 give 1 + 4 = 5.
        etape.grand = pousse + (cible * 8);
        arbreAgrandi = agrandir;
        // When shrinking, the weight is set to grand and the tree block is unmasked before the
        // animation starts. When enlarging, the tree view is selected instead.
        if (!agrandir)
        {
            etape.disposition.SetBlocWeight(StringResources.GetString329(), etape.grand);
            etape.disposition.SetMasked(StringResources.aqg(), false);
        }
        else
        {
            VueChoisie = 0;
        }

        RefreshViewState();
        vueArbre.Agrandi = agrandir;
        // A 16 ms interval gives about 60 ticks per second; the AnimationStep computes each tick
        // from depart and duree.
        animationAgrandir = new System.Windows.Forms.Timer { Interval = 16 };
        animationAgrandir.Tick += etape.OnAnimationTick;
        animationAgrandir.Start();
    }

    /// <summary>Ctrl+F ouvre la recherche de la vue, Ctrl+Maj+F la recherche demandée au-dehors.</summary>
    /// <returns>Vérité quand la touche a été gérée.</returns>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.F))
        {
            // While the tree is enlarged, Ctrl+F searches the tree; otherwise it searches the
            // detail.
            if (arbreAgrandi)
            {
                vueArbre.ShowSearch(null);
            }
            else
            {
                detail.AfficherRecherche(null, false);
            }

            // Returning true stops the key from reaching other controls.
            return true;
        }

        if (keyData == (Keys.Control | Keys.Shift | Keys.F))
        {
            RechercheDemandee?.Invoke(this, null);
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Demande l'adresse de la communauté du projet puis ouvre sa vue.</summary>
    private void PromptCommunityUrl()
    {
        // ShowInputDialog returns null when there is no input, and then nothing changes.
        var saisie = InputDialog.ShowInputDialog(FindForm(), Translator.Translate(StringResources.Bom()), Translator.Translate(StringResources.BoN()), StringResources.aZV(), false, false);
        // Only absolute URIs whose scheme matches one of two resource values are accepted;
        // anything else is ignored without a message.
        if (saisie == null || !Uri.TryCreate(saisie.Trim(), UriKind.Absolute, out var adresse)
            || (adresse.Scheme != StringResources.jb() && adresse.Scheme != StringResources.jC()))
        {
            return;
        }

        // The address is stored in the form Uri.ToString gives it, not as typed.
        Projet.NexusUrl = adresse.ToString();
        orchestrateur.RefreshAll();
        VueChoisie = 2;
        RefreshViewState();
        CommunauteDemandee?.Invoke(this);
    }

    private static void OpenFolder(string dossier)
    {
        // CreateDirectory does nothing when the folder exists, so the shell always gets a real
        // folder to open.
        Directory.CreateDirectory(dossier);
        Process.Start(new ProcessStartInfo(dossier) { UseShellExecute = true });
    }

    /// <summary>Pose le texte dans la saisie, à la suite du texte présent si l'on cumule,
    /// le curseur à la marque quand il y en a une.</summary>
    private void InsertNewTaskText(string texte)
    {
        // Line endings are unified before the text is joined to what is already there.
        texte = texte.ReplaceLineEndings(StringResources.Fp());
        // In cumulative mode, text that is not blank is trimmed at the end and followed by a
        // separator; otherwise the new text replaces it.
        var debut = cumuler.Checked && nouvelle.Text.Trim() != StringResources.GetString138() ? nouvelle.Text.TrimEnd() + StringResources.SQ() : StringResources.GetString138();
        var complet = debut + texte;
        // Only the first caret mark at or after the prefix sets the cursor, and every mark is then
        // removed. For example, with no prefix, "fix ‸ now" puts the cursor at 4; with no mark, it
        // goes to the end.
        var curseur = complet.IndexOf('‸', debut.Length);
        nouvelle.Text = complet.Replace('‸'.ToString(), StringResources.GetString138());
        nouvelle.Focus();
        nouvelle.SelectionStart = curseur >= 0 ? curseur : nouvelle.TextLength;
        nouvelle.SelectionLength = 0;
        nouvelle.ScrollToCaret();
    }
}
