/*
 * Manages where collapsible panels (blocs) live: on a surface (one per project folder, plus the
 * workspace surface), inside one of its bureaux (each holding a dock layout), or floating in a
 * PanelHostForm tracked in the fenetres dictionary. PlaceBloc, RemoveBloc, OpenWindow and
 * CloseWindow handle the moves between these states. They record an undo state, dispose any
 * floating window before re-docking, and usually persist through SaveBureaux. Dragging drives
 * ShowDropHint while the pointer moves and DropBloc on release; both resolve tab targets through
 * FindTabAt and GetTabTarget. While chargementBureaux is set, SaveBureaux writes nothing and
 * PlaceBloc skips its cross-surface side effects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Sends a bloc to the workspace surface. One particular key, or any key with a given prefix
    /// (compared case-insensitively), gets a fresh bureau named after the bloc. Every other bloc
    /// goes to the first bureau. Both paths place with save set to false, so nothing is written
    /// here.
    /// </summary>
    private void OpenBlocInBureau(CollapsiblePanel bloc)
    {
        string cle = bloc.Key;
        // Returns when the key equals either of the two excluded keys; the double negation is
        // equivalent to "cle is one of them".
        if (!(cle != StringResources.GetString4451() && cle != StringResources.GetString4452()))
        {
            return;
        }
        if (bloc.Key == StringResources.GetString967() || bloc.Key.StartsWith(StringResources.GetString4453(), StringComparison.OrdinalIgnoreCase))
        {
            Workspace bureau = AddBureau(surfaceWorkspace, bloc.DisplayName, null);
            PlaceBloc(bloc, surfaceWorkspace, bureau, null, null, false);
            // The new layout is made visible only if that bureau is the surface's active one, so
            // adding it does not cover the layout currently on screen.
            bureau.Disposition.Visible = bureau == surfaceWorkspace.BureauActif;
        }
        else
        {
            // Requires the workspace surface to have at least one bureau.
            PlaceBloc(bloc, surfaceWorkspace, surfaceWorkspace.Bureaux[0], null, null, false);
        }
    }

    private void SaveBureaux()
    {
        // Placements made while the bureaux are loading would otherwise each trigger a write of a
        // half-built state.
        if (chargementBureaux)
        {
            return;
        }
        CloseAllBlocs();
        try
        {
            // The data folder may not exist yet on first run; the atomic write needs it in place.
            Directory.CreateDirectory(AppPaths.Donnees);
            FileWriter.WriteAtomic(FichierBureaux, JsonSerializer.Serialize(BuildState(), OptionsBureaux));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, false);
        }
    }

    /// <summary>
    /// Registers a surface keyed by the project folder, replacing any existing entry with that key.
    /// The page's Centre becomes the host for its layouts. Layout state is applied, and the result
    /// saved, only once bureauxCharges is set; before that, the surface is registered bare.
    /// </summary>
    private WindowSlot CreateSurface(TaskListPanel page, SavedLayout etatSurface = null)
    {
        WindowSlot surface = new WindowSlot
        {
            Cle = page.Projet.Dossier,
            Page = page,
            Hote = page.Centre
        };
        surfaces[surface.Cle] = surface;
        if (bureauxCharges)
        {
            ApplySurfaceState(surface, etatSurface, new HashSet<CollapsiblePanel>());
            SaveBureaux();
        }
        return surface;
    }

    /// <summary>
    /// Moves a surface from an old page to a replacement page of the same project. ApplyPreset
    /// returning null means there is no surface, and nothing changes. For the task and dialogue
    /// blocs, any floating window is closed but its bounds are kept, and every layout swaps the old
    /// bloc for the new one. The layouts are then reparented into the new page and the windows
    /// reopened at the kept bounds. The draft is copied over, and one save happens at the end.
    /// </summary>
    private void ReplacePage(TaskListPanel oldPage, TaskListPanel newPage)
    {
        WindowSlot surface = ApplyPreset(oldPage.Projet);
        if (surface == null)
        {
            return;
        }
        surface.Page = newPage;
        surface.Hote = newPage.Centre;
        List<(CollapsiblePanel, Rectangle)> list = new List<(CollapsiblePanel, Rectangle)>();
        (CollapsiblePanel, CollapsiblePanel)[] array = new (CollapsiblePanel, CollapsiblePanel)[2]
        {
            (oldPage.BlocTaches, newPage.BlocTaches),
            (oldPage.BlocDialogue, newPage.BlocDialogue)
        };
        (CollapsiblePanel, CollapsiblePanel)[] array2 = array;
        for (int i = 0; i < array2.Length; i++)
        {
            var (bloc, bloc2) = array2[i];
            // The window's bounds are captured before disposal, so the new bloc can reopen at the
            // same screen position.
            if (fenetres.Remove(bloc, out var value))
            {
                list.Add((bloc2, value.Bounds));
                value.ReleaseContent();
                value.Close();
                value.Dispose();
            }
            foreach (Workspace bureau in surface.Bureaux)
            {
                bureau.Disposition.ReplaceBloc(bloc, bloc2);
            }
        }
        foreach (Workspace bureau2 in surface.Bureaux)
        {
            // Adding a control to a new Controls collection removes it from its previous parent,
            // so this moves each layout out of the old page.
            newPage.Centre.Controls.Add(bureau2.Disposition);
        }
        foreach (var (blocCache, rectangle) in list)
        {
            // Reopening runs after the layouts already hold the new blocs, so OpenWindow finds
            // each one through DispositionOf instead of placing it afresh.
            OpenWindow(blocCache, rectangle, false);
        }
        newPage.ApplyDraft(oldPage.CaptureDraft());
        SaveBureaux();
    }

    private void CloseProject(TaskListPanel page)
    {
        CloseSurface(page.Projet.Dossier, page.Projet.Nom);
    }

    /// <summary>
    /// Tears down the surface for a folder key; an unknown key does nothing. Each layout's blocs
    /// are iterated over a ToList snapshot because RemoveBloc changes Blocs during the loop.
    /// Floating windows are closed, and each bloc is taken out of its layout before the layout is
    /// disposed.
    /// </summary>
    private void CloseSurface(string key, string projectName)
    {
        if (!surfaces.Remove(key, out var surface))
        {
            return;
        }
        List<string> list = new List<string>();
        foreach (Workspace bureau in surface.Bureaux)
        {
            foreach (CollapsiblePanel item in bureau.Disposition.Blocs.ToList())
            {
                if (fenetres.Remove(item, out var value))
                {
                    value.ReleaseContent();
                    value.Close();
                    value.Dispose();
                }
                bureau.Disposition.RemoveBloc(item);
                // Instance-suffixed blocs are passed to RemoveBloc. Other blocs without a project
                // are collected by display name so the log can name them.
                if (HasInstanceSuffix(item))
                {
                    RemoveBloc(item);
                }
                else if (item.Projet == null)
                {
                    list.Add(item.DisplayName);
                }
            }
            DisposeDisposition(surface, bureau.Disposition);
        }
        // The event is logged only when at least one project-less bloc was on the closed surface.
        if (list.Count > 0)
        {
            LogEvent($"{StringResources.GetString4454()}{projectName}{StringResources.GetString4455()}{string.Join(StringResources.GetString366(), list)}{StringResources.GetString4456()}");
        }
        SaveBureaux();
    }

    /// <summary>
    /// Merges other open pages into this page's project after a Yes/No confirmation and a backup.
    /// filter carries the page, this form and later the project, and its predicate methods pick the
    /// pages, tasks and surface keys involved. The merged pages' chosen tasks are appended, and
    /// their projects and pages are dropped. Matching surfaces are closed, floating task and
    /// dialogue windows are closed, and a fresh page replaces the original in place. The old pages
    /// are disposed only after navigation.
    /// </summary>
    private void MergePage(TaskListPanel page)
    {
        PageSwitchFilter filter = new PageSwitchFilter();
        filter.page = page;
        filter.mainForm = this;
        // A page no longer in the list has already been merged or closed, so the call does
        // nothing.
        if (!pagesProjets.Contains(filter.page))
        {
            return;
        }
        string text = StringResources.GetString4457() + filter.page.Projet.Nom + StringResources.GetString4458();
        if (MessageDialog.Ask(this, text, StringResources.GetString4459(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        FileWriter.Backup(StringResources.GetString4460());
        filter.projet = filter.page.Projet;
        // invalidate records whether the visible page is one of those being replaced, so
        // navigation can move to the new page.
        bool invalidate = pageVisible == filter.page;
        List<TaskListPanel> previs = pagesProjets.Where(filter.IsOtherPageSameFolder).ToList();
        foreach (TaskListPanel item in previs)
        {
            invalidate |= pageVisible == item;
            filter.projet.Taches.AddRange(item.Projet.Taches.Where(filter.IsTacheUnused));
            // ??= keeps the project's own description; otherwise the first merged page with a
            // non-null description supplies it.
            filter.projet.Description ??= item.Projet.Description;
            projets.Remove(item.Projet);
            pagesProjets.Remove(item);
        }
        foreach (string item2 in surfaces.Keys.Where(filter.IsOtherFolder).ToList())
        {
            CloseSurface(item2, filter.projet.Nom);
        }
        foreach (TaskListPanel item3 in previs.Append(filter.page))
        {
            CollapsiblePanel[] array = new CollapsiblePanel[2]
            {
                item3.BlocTaches,
                item3.BlocDialogue
            };
            foreach (CollapsiblePanel bloc in array)
            {
                if (fenetres.Remove(bloc, out var value))
                {
                    value.ReleaseContent();
                    value.Close();
                    value.Dispose();
                }
            }
        }
        // Tasks selected by IsRunningUnassigned are reset to EnAttente on the merged project.
        foreach (Config2 item4 in filter.projet.Taches.Where(filter.IsRunningUnassigned))
        {
            item4.Statut = JobState.EnAttente;
        }
        TaskListPanel newPage = CreateProjectPage(filter.projet);
        // filter.page is still in pagesProjets, because only the pages in previs were removed, so
        // IndexOf finds its slot.
        pagesProjets[pagesProjets.IndexOf(filter.page)] = newPage;
        CreateSurface(newPage);
        ProjectStore.SaveProjects(projets);
        RecentProjectStore.Record(filter.projet, projets);
        RebuildTabs();
        if (bureauxCharges)
        {
            RebuildBureauButtons();
        }
        if (invalidate)
        {
            NavigateToPage(newPage);
        }
        // Disposal comes after NavigateToPage, so no disposed page is left on screen.
        foreach (TaskListPanel item5 in previs.Append(filter.page))
        {
            item5.Dispose();
        }
        RefreshStatus();
        LogEvent(StringResources.GetString4461() + filter.projet.Nom + StringResources.GetString4462() + TextFormatter.Plural(filter.projet.Taches.Count, StringResources.GetString4099()) + StringResources.GetString4463() + ((previs.Count > 0) ? (StringResources.GetString262() + string.Join(StringResources.GetString366(), previs.Select((TaskListPanel merged) => merged.Projet.Nom)) + StringResources.GetString4464()) : StringResources.GetString232()));
    }

    /// <summary>
    /// Makes one bureau of a surface the visible one. Math.Clamp bounds the index to [0, Count-1]:
    /// with 3 bureaux, index 5 becomes 2 and index -1 (IndexOf not finding a bureau) becomes 0.
    /// Math.Clamp throws when Count is 0, so the surface needs at least one bureau.
    /// </summary>
    private void ActivateBureau(WindowSlot surface, int index, bool save = true)
    {
        surface.Actif = Math.Clamp(index, 0, surface.Bureaux.Count - 1);
        // Only the active bureau's layout stays visible. The page is then invalidated; surfaces
        // without a page use pageWorkspace for the workspace surface, or the host otherwise.
        foreach (Workspace bureau in surface.Bureaux)
        {
            bureau.Disposition.Visible = bureau == surface.BureauActif;
        }
        ((Control)surface.Page ?? (surface == surfaceWorkspace ? pageWorkspace : surface.Hote)).Invalidate();
        // The bureau buttons are rebuilt only when the change concerns a surface they reflect.
        if (surface == SurfaceCourante || surface == surfaceWorkspace)
        {
            RebuildBureauButtons();
        }
        ((PanelBase)pageModules)?.RefreshContent();
        RefreshBlocks();
        UpdateLockState();
        RefreshMemoVisibility();
        if (save)
        {
            SaveBureaux();
        }
    }

    private void ShowSurfacePage(WindowSlot surface)
    {
        // A surface without a page (the workspace surface) is shown through pageWorkspace.
        // Navigation happens only when that page is not already visible.
        Control control = (Control)surface.Page ?? pageWorkspace;
        if (pageVisible != control)
        {
            NavigateToPage(control);
        }
    }

    /// <summary>
    /// A floating bloc reports its window's visibility. A docked bloc counts as visible only if the
    /// current surface's active layout displays it, so a bloc on another bureau reads as hidden.
    /// </summary>
    private bool IsBlocVisible(CollapsiblePanel bloc)
    {
        if (!fenetres.TryGetValue(bloc, out var value))
        {
            return SurfaceCourante.BureauActif.Disposition.IsDisplayed(bloc);
        }
        return value.Visible;
    }

    /// <summary>
    /// Brings a bloc into view. A floating window is shown with this form as owner if hidden, then
    /// activated. A docked bloc has its surface page shown, its bureau activated, and is expanded
    /// if collapsed. A bloc docked nowhere is placed, with a save, on its project's surface or else
    /// the current surface.
    /// </summary>
    private void ShowBloc(CollapsiblePanel bloc)
    {
        if (fenetres.TryGetValue(bloc, out var value))
        {
            if (!value.Visible)
            {
                value.Show(this);
            }
            value.Activate();
        }
        else if (FindBureauFor(bloc).HasValue)
        {
            var (surface, bureau) = FindBureauFor(bloc).Value;
            ShowSurfacePage(surface);
            ActivateBureau(surface, surface.Bureaux.IndexOf(bureau));
            if (bloc.Replie)
            {
                TogglePanelReplied(bloc);
            }
        }
        else
        {
            Project projet = bloc.Projet;
            WindowSlot surfaceCible = (projet != null && ApplyPreset(projet) is WindowSlot found) ? found : SurfaceCourante;
            ShowSurfacePage(surfaceCible);
            PlaceBloc(bloc, surfaceCible, surfaceCible.BureauActif, null);
        }
    }

    /// <summary>
    /// Docks a bloc into a bureau's layout. It does nothing if the bloc's project does not match
    /// the surface or the bloc is disposed. The previous surface is read first, so later steps can
    /// tell a cross-surface move from a move within the same surface.
    /// </summary>
    private void PlaceBloc(CollapsiblePanel bloc, WindowSlot surface, Workspace bureau, string cible = null, DockLayoutPanel.Anchor? ancre = null, bool save = true)
    {
        if (!MatchesProject(bloc, surface) || bloc.IsDisposed)
        {
            return;
        }
        RecordUndoState(false);
        WindowSlot previous = FindBureauFor(bloc)?.Item1;
        // A floating window is closed so the bloc returns to docked form before it is moved.
        if (fenetres.Remove(bloc, out var value))
        {
            value.ReleaseContent();
            value.Close();
            value.Dispose();
        }
        DockLayoutPanel disposition = DispositionOf(bloc);
        // The old layout loses the bloc and is re-applied, so no gap remains where the bloc was.
        if (disposition != null && disposition != bureau.Disposition)
        {
            disposition.RemoveBloc(bloc);
            ApplyDisposition(disposition);
        }
        // A bloc already in this layout but marked elsewhere (by OpenWindow's MoveElsewhere) is
        // returned to its own slot instead of being added again.
        if (disposition == bureau.Disposition)
        {
            bureau.Disposition.ReturnFromElsewhere(bloc);
        }
        else
        {
            bureau.Disposition.AddBloc(bloc, false);
        }
        ApplyDisposition(bureau.Disposition);
        // An explicit anchor docks the bloc relative to cible. A bloc new to this layout is docked
        // at the window centre. A bloc returning to its own layout keeps its old slot.
        if (ancre.HasValue)
        {
            bureau.Disposition.MoveBloc(bloc.Key, cible, ancre.Value);
        }
        else if (disposition != bureau.Disposition)
        {
            bureau.Disposition.DockToWindowCenter(bloc.Key);
        }
        RefreshBlocks();
        if (bloc.Contenu is ChatView chat)
        {
            chat.RefreshProjectButton();
            // Chat views get HandlePageRequest only when the surface actually changed and no load
            // is in progress.
            if (previous != surface && !chargementBureaux)
            {
                HandlePageRequest(chat, surface);
            }
        }
        if (!chargementBureaux && previous != surface)
        {
            ModuleManifest module = ModuleStore.FindModule(StripInstanceSuffix(bloc.Key));
            if (module != null)
            {
                // The verification task is discarded without awaiting, so placement does not wait
                // for it and its result is not observed here.
                _ = VerifyModuleAsync(module);
            }
        }
        // The timestamp is keyed without the instance suffix, so every instance of one module
        // updates the same entry.
        utilises[StripInstanceSuffix(bloc.Key)] = DateTimeOffset.Now;
        if (save)
        {
            SaveBureaux();
            ((PanelBase)pageModules)?.RefreshContent();
        }
    }

    /// <summary>
    /// Gives a bloc its own new bureau on the workspace surface. Blocs that belong to a project are
    /// refused. PlaceBloc runs without saving; the following ActivateBureau saves once by default.
    /// </summary>
    private void PlaceBlocInNewBureau(CollapsiblePanel bloc, string nom = null)
    {
        if (bloc.Projet != null)
        {
            return;
        }
        RecordUndoState(false);
        WindowSlot surfaceWorkspace = this.surfaceWorkspace;
        ClearCategory();
        Workspace bureau = AddBureau(surfaceWorkspace, nom ?? bloc.DisplayName, null);
        PlaceBloc(bloc, surfaceWorkspace, bureau, null, null, false);
        ShowSurfacePage(surfaceWorkspace);
        ActivateBureau(surfaceWorkspace, surfaceWorkspace.Bureaux.IndexOf(bureau));
    }

    /// <summary>
    /// Takes a bloc out of its floating window and its layout. The removal is logged only for blocs
    /// without an instance suffix, and only when save is true; with save false, the log, the write
    /// and the modules refresh are all skipped.
    /// </summary>
    private void RemoveBloc(CollapsiblePanel bloc, bool save = true)
    {
        RecordUndoState(false);
        if (fenetres.Remove(bloc, out var value))
        {
            value.ReleaseContent();
            value.Close();
            value.Dispose();
        }
        DockLayoutPanel disposition = DispositionOf(bloc);
        if (disposition != null)
        {
            disposition.RemoveBloc(bloc);
            ApplyDisposition(disposition);
        }
        bool flag = HasInstanceSuffix(bloc);
        if (flag)
        {
            RemoveBloc(bloc);
        }
        RefreshBlocks();
        if (!save)
        {
            return;
        }
        if (!flag)
        {
            LogEvent(StringResources.GetString2176() + bloc.TitreFenetre + StringResources.GetString4465());
        }
        SaveBureaux();
        ((PanelBase)pageModules)?.RefreshContent();
    }

    /// <summary>
    /// Detaches a bloc into a PanelHostForm. An already floating bloc is only activated. A bloc
    /// docked nowhere is first placed on its project's surface, or the current surface. That way it
    /// still has a layout slot, which MoveElsewhere marks and ReturnFromElsewhere later restores.
    /// </summary>
    private void OpenWindow(CollapsiblePanel bloc, Rectangle? bounds, bool save = true)
    {
        BlocRemover remover = new BlocRemover();
        remover.mainForm = this;
        remover.bloc = bloc;
        if (fenetres.TryGetValue(remover.bloc, out var value))
        {
            value.Activate();
            return;
        }
        RecordUndoState(false);
        if (DispositionOf(remover.bloc) == null)
        {
            Project projet = remover.bloc.Projet;
            WindowSlot surface = ((projet != null && ApplyPreset(projet) is WindowSlot found) ? found : SurfaceCourante);
            PlaceBloc(remover.bloc, surface, surface.BureauActif, null, null, false);
        }
        DockLayoutPanel disposition = DispositionOf(remover.bloc);
        // Still no layout means PlaceBloc refused the bloc (project mismatch or disposed), so no
        // window is created.
        if (disposition == null)
        {
            return;
        }
        disposition.MoveElsewhere(remover.bloc);
        PanelHostForm value2 = (fenetres[remover.bloc] = new PanelHostForm(remover.bloc, bounds));
        // RetourDemande is routed to remover's RemoveBloc handler, which holds this form and the
        // bloc. Every move or resize reported by PlaceChangee triggers a save.
        value2.RetourDemande += remover.RemoveBloc;
        value2.PlaceChangee += SaveBureaux;
        // The window is registered even when not shown, for example while the main form is hidden
        // or the module is hidden.
        if (base.Visible && !IsModuleHidden(remover.bloc.Key))
        {
            value2.Show(this);
        }
        if (save)
        {
            SaveBureaux();
            ((PanelBase)pageModules)?.RefreshContent();
        }
    }

    /// <summary>
    /// Snapshots floating windows as WindowBounds records holding the bloc key, surface key and
    /// rectangle. A null seulement includes every surface; otherwise only windows whose bloc sits
    /// on that surface are kept. Windows whose bloc has no bureau are skipped.
    /// </summary>
    private List<WindowBounds> CaptureWindowStates(WindowSlot seulement)
    {
        List<WindowBounds> list = new List<WindowBounds>();
        foreach (var (panel, fenetre) in fenetres)
        {
            var tuple = FindBureauFor(panel);
            if (tuple.HasValue && (seulement == null || tuple.GetValueOrDefault().Item1 == seulement))
            {
                list.Add(new WindowBounds
                {
                    Cle = panel.Key,
                    Surface = tuple.GetValueOrDefault().Item1.Cle,
                    Left = fenetre.Bounds.X,
                    Top = fenetre.Bounds.Y,
                    Largeur = fenetre.Bounds.Width,
                    Hauteur = fenetre.Bounds.Height
                });
            }
        }
        return list;
    }

    /// <summary>
    /// Reapplies saved window states. Entries whose surface key is unknown, whose bloc cannot be
    /// found or created, or whose module is hidden are skipped. Existing windows only get new
    /// bounds. Other blocs are placed on the target surface's active bureau if they are not already
    /// there, then floated.
    /// </summary>
    private void RestoreWindowStates(IReadOnlyList<WindowBounds> states, WindowSlot seulement = null)
    {
        RecordUndoState(false);
        HashSet<CollapsiblePanel> hashSet = new HashSet<CollapsiblePanel>();
        foreach (var item in states)
        {
            WindowSlot surface = surfaces.GetValueOrDefault(item.Surface);
            if (surface == null)
            {
                continue;
            }
            CollapsiblePanel panel = FindOrCreateBloc(surface, item.Cle);
            if (panel == null || IsModuleHidden(panel.Key))
            {
                continue;
            }
            hashSet.Add(panel);
            Rectangle bounds = new Rectangle(item.Left, item.Top, item.Largeur, item.Hauteur);
            if (fenetres.TryGetValue(panel, out var value))
            {
                value.Bounds = bounds;
            }
            else
            {
                (WindowSlot, Workspace)? found = FindBureauFor(panel);
                if (!found.HasValue || found.Value.Item1 != surface)
                {
                    PlaceBloc(panel, surface, surface.BureauActif, null, null, false);
                }
                OpenWindow(panel, bounds, false);
            }
        }
        // Floating windows not named in states are docked back, limited to seulement's surface
        // when given. A floating bloc of a hidden module was skipped above, so it is never in
        // hashSet and gets closed here.
        foreach (CollapsiblePanel panel2 in fenetres.Keys.ToList())
        {
            if (hashSet.Contains(panel2))
            {
                continue;
            }
            if (seulement != null && FindBureauFor(panel2)?.Item1 != seulement)
            {
                continue;
            }
            CloseWindow(panel2);
        }
        // A single save covers the whole restore, since the inner calls all pass save as false.
        SaveBureaux();
        ((PanelBase)pageModules)?.RefreshContent();
    }

    /// <summary>
    /// Re-docks a floating bloc. The ContainsKey check comes before RecordUndoState, so closing a
    /// bloc that is not floating adds no undo entry. After disposal, the bloc returns to its slot
    /// in its layout and the result is saved.
    /// </summary>
    private void CloseWindow(CollapsiblePanel bloc)
    {
        if (!fenetres.ContainsKey(bloc))
        {
            return;
        }
        RecordUndoState(false);
        fenetres.Remove(bloc, out var fenetre);
        if (fenetre != null)
        {
            fenetre.ReleaseContent();
            fenetre.Close();
            fenetre.Dispose();
            DockLayoutPanel disposition = DispositionOf(bloc);
            if (disposition != null)
            {
                disposition.ReturnFromElsewhere(bloc);
                ApplyDisposition(disposition);
            }
            SaveBureaux();
            ((PanelBase)pageModules)?.RefreshContent();
        }
    }

    private PillButton FindTabAt(Point screenPoint)
    {
        ControlUnderCursorMatcher matcher = new ControlUnderCursorMatcher();
        matcher.ecran = screenPoint;
        // Bureau buttons are searched before project tabs. The first button that
        // matcher.IsControlUnderCursor accepts for the screen point wins.
        return bandeSous.BoutonsBureaux.Concat(bandeSous.Onglets).FirstOrDefault(matcher.IsControlUnderCursor);
    }

    /// <summary>
    /// Maps a tab to a drop destination. A Workspace tag targets that bureau on the workspace
    /// surface. A page tag targets the active bureau of that project's surface. A null tab, another
    /// tag, or a page without a surface yields null.
    /// </summary>
    private (WindowSlot s, Workspace b)? GetTabTarget(PillButton tab)
    {
        if (tab?.Tag is Workspace bureau)
        {
            return (surfaceWorkspace, bureau);
        }
        if (tab?.Tag is TaskListPanel page)
        {
            WindowSlot surface = ApplyPreset(page.Projet);
            if (surface != null)
            {
                return (surface, surface.BureauActif);
            }
        }
        return null;
    }

    /// <summary>
    /// Highlights tabs from real state, plus the hovered tab. A bureau button is active when the
    /// workspace page is visible and its bureau is the active one; a project tab is active when its
    /// page is visible. Passing null restores the plain state after a drag.
    /// </summary>
    private void UpdateTabsActive(PillButton activeTab)
    {
        foreach (PillButton item in bandeSous.BoutonsBureaux)
        {
            if (item.Tag is Workspace bureau)
            {
                item.Actif = pageVisible == pageWorkspace && bureau == surfaceWorkspace.BureauActif || item == activeTab;
            }
        }
        foreach (PillButton item2 in bandeSous.Onglets)
        {
            if (item2.Tag is TaskListPanel page)
            {
                item2.Actif = page == pageVisible || item2 == activeTab;
            }
        }
    }

    /// <summary>
    /// Updates drag feedback. Hovering a group header opens its category. flag tells whether the
    /// bloc may go to the hovered tab's surface, or else to the current surface. Dock anchors
    /// appear only when no tab is hovered and the drop is allowed. The tooltip combines the bloc
    /// title with a hint, or shows the title alone when the drop is disallowed.
    /// </summary>
    private void ShowDropHint(CollapsiblePanel bloc, Point screenPoint, bool copie = false)
    {
        WindowSlot surface = SurfaceCourante;
        if (FindTabAt2(screenPoint)?.Tag is EnteteGroupe enteteGroupe)
        {
            OpenCategory(enteteGroupe.Nom, false);
        }
        PillButton tab = FindTabAt(screenPoint);
        (WindowSlot, Workspace)? target = GetTabTarget(tab);
        bool flag = target.HasValue ? MatchesProject(bloc, target.Value.Item1) : MatchesProject(bloc, surface);
        UpdateTabsActive((tab != null && flag) ? tab : null);
        DockLayoutPanel disposition = surface.BureauActif.Disposition;
        if (tab == null && flag)
        {
            disposition.ShowAnchorsAt(bloc, screenPoint, copie);
        }
        else
        {
            disposition.HideAnchors();
        }
        string text;
        if (!flag)
        {
            text = null;
        }
        else if (target.HasValue)
        {
            text = Translator.Translate(StringResources.GetString4467() + BureauDisplayName(target.Value.Item1, target.Value.Item2) + StringResources.GetString614());
        }
        else
        {
            text = disposition.GetHintText(bloc, screenPoint, copie);
            // Outside the main form with no layout hint, the detach hint applies when copying or
            // when the bloc is not already floating, since re-floating a floating bloc has no
            // effect.
            if (text == null && !base.Bounds.Contains(screenPoint) && (copie || !fenetres.ContainsKey(bloc)))
            {
                text = Translator.Translate(StringResources.GetString4466());
            }
        }
        string text2 = text;
        string text3 = (copie ? (StringResources.GetString3613() + Translator.Translate(bloc.DisplayName)) : (HasInstanceSuffix(bloc) ? BuildBlocTitle(bloc) : bloc.TitreFenetre));
        // Moving a docked bloc that lives on a bureau other than the active one adds a note naming
        // its current bureau.
        if (!copie && text2 != null && !fenetres.ContainsKey(bloc))
        {
            (WindowSlot, Workspace)? current = FindBureauFor(bloc);
            if (current.HasValue && current.Value.Item2 != surface.BureauActif)
            {
                text2 = text2 + StringResources.GetString933() + Translator.Translate(StringResources.GetString4468() + BureauWindowTitle(current.Value.Item1, current.Value.Item2) + StringResources.GetString4469());
            }
        }
        Tooltip.Show3((text2 == null) ? text3 : (text3 + StringResources.GetString4470() + text2), screenPoint, (tab == null && flag) ? disposition.WindowAnchorsBounds() : null);
    }

    /// <summary>
    /// Completes a drag in one of three zones: a tab, outside the active layout, or inside it. In
    /// every placing path, the panel actually placed comes from ResolveSurface, which receives
    /// state by reference; a null result cancels the drop.
    /// </summary>
    private void DropBloc(CollapsiblePanel bloc, Point screenPoint, bool copie = false)
    {
        CopyState state = default;
        state.copie = copie;
        state.owner = this;
        state.bloc = bloc;
        Tooltip.Hide2();
        RecordUndoState(false);
        WindowSlot surface = SurfaceCourante;
        PillButton tab = FindTabAt(screenPoint);
        UpdateTabsActive(null);
        DockLayoutPanel disposition = surface.BureauActif.Disposition;
        disposition.HideAnchors();
        (WindowSlot, Workspace)? target = GetTabTarget(tab);
        if (target.HasValue)
        {
            var (targetSurface, targetBureau) = target.Value;
            if (MatchesProject(state.bloc, targetSurface))
            {
                // Dropping on a tab acts when copying, when the target layout lacks the bloc, or
                // when the bloc is floating. Otherwise the bloc is already docked there and
                // nothing changes. The method returns in every tab case.
                if (state.copie || !targetBureau.Disposition.ContainsBloc(state.bloc) || fenetres.ContainsKey(state.bloc))
                {
                    CollapsiblePanel resolved = ResolveSurface(ref state);
                    if (resolved != null)
                    {
                        PlaceBloc(resolved, targetSurface, targetBureau);
                    }
                }
            }
            return;
        }
        if (!disposition.ContainsScreenPoint(screenPoint))
        {
            if (state.copie || !fenetres.ContainsKey(state.bloc))
            {
                if (!base.Bounds.Contains(screenPoint))
                {
                    CollapsiblePanel resolved = ResolveSurface(ref state);
                    if (resolved != null)
                    {
                        // The window's top-left sits 60 px left of and 15 px above the pointer,
                        // sized at least 560×420. For example, a 300×500 bloc dropped at
                        // (1000,400) gives (940,385,560,500), which is then clamped into that
                        // screen's working area.
                        OpenWindow(resolved, Placement.ClampRectangleInside(new Rectangle(screenPoint.X - 60, screenPoint.Y - 15, Math.Max(560, state.bloc.Width), Math.Max(420, state.bloc.Height)), Placement.GetWorkingAreaAt(screenPoint)));
                    }
                }
            }
            return;
        }
        if (!MatchesProject(state.bloc, surface))
        {
            LogEvent(StringResources.GetString2176() + state.bloc.TitreFenetre + StringResources.GetString4471());
            return;
        }
        // ResolveDrop decides whether the drop applies and returns the target key and anchor that
        // PlaceBloc passes to MoveBloc.
        var (flag, cible, ancre) = disposition.ResolveDrop(state.bloc, screenPoint, state.copie);
        if (flag)
        {
            CollapsiblePanel resolved = ResolveSurface(ref state);
            if (resolved != null)
            {
                PlaceBloc(resolved, surface, surface.BureauActif, cible, ancre);
            }
        }
    }

    /// <summary>
    /// Adds the modules and consumption buttons to the right side of the strip and registers two
    /// keyboard message filters application-wide. Each call adds two more filters and another Click
    /// handler, so calling it more than once duplicates them.
    /// </summary>
    private void SetupModulesButton()
    {
        boutonModules = CreateTabButton(StringResources.GetString4472(), OnRefreshRequested);
        boutonModules.Margin = Padding.Empty;
        bullesOnglets.SetToolTip(boutonModules, Translator.Translate(StringResources.GetString4473()));
        consommation.Click += RestoreConsumingTask;
        bandeSous.Droite.Controls.Add(consommation);
        bandeSous.Droite.Controls.Add(boutonModules);
        Application.AddMessageFilter(new BureauKeyboardFilter(this));
        Application.AddMessageFilter(new ProjectKeyboardFilter(this));
    }

    private PillButton CreateTabButton(string text, EventHandler onClick)
    {
        // A zero in MinimumSize or MaximumSize leaves that dimension unconstrained. Buttons grow
        // to at least 30 px tall and at most 220 px wide, with no other limit.
        PillButton obj = new PillButton
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(0, 30),
            MaximumSize = new Size(220, 0),
            Padding = new Padding(10, 0, 10, 0),
            Margin = new Padding(0, 0, 4, 0),
            Font = new Font(StringResources.GetString162(), 9f),
            ForeColor = Palette2.Texte
        };
        obj.Click += onClick;
        return obj;
    }

    /// <summary>
    /// Rebuilds the workspace bureau buttons. Each button gets its own handler object holding the
    /// bureau, index and button, so clicks and right-click menus act on the right bureau. A button
    /// is active only when the workspace page is visible and its index is the active one. The last
    /// button, tagged with a string instead of a bureau, is wired to activator.ActivateSurface.
    /// </summary>
    private void RebuildBureauButtons()
    {
        SurfaceActivator activator = new SurfaceActivator();
        activator.mainForm = this;
        activator.surface = surfaceWorkspace;
        bool actif = pageVisible == pageWorkspace;
        List<PillButton> list = new List<PillButton>();
        for (int i = 0; i < activator.surface.Bureaux.Count; i++)
        {
            BureauButtonHandlers handlers = new BureauButtonHandlers();
            handlers.parent = activator;
            handlers.bureau = handlers.parent.surface.Bureaux[i];
            handlers.index = i;
            handlers.bouton = CreateTabButton(BureauDisplayName(handlers.parent.surface, handlers.bureau), handlers.SelectBureauByKeyboard);
            handlers.bouton.Tag = handlers.bureau;
            handlers.bouton.Teinte = Palette2.Vert;
            handlers.bouton.Actif = actif && i == handlers.parent.surface.Actif;
            handlers.bouton.MouseUp += handlers.OpenBureauMenuOnRightClick;
            // The tooltip count leaves out ChatView blocs, so a bureau with three blocs, one of
            // them a chat, reports two.
            int value = handlers.bureau.Disposition.Blocs.Count((CollapsiblePanel panel) => !(panel is ChatView));
            bullesOnglets.SetToolTip(handlers.bouton, Translator.Translate($"{TextFormatter.Plural(value, StringResources.GetString4474())}{StringResources.GetString4475()}"));
            list.Add(handlers.bouton);
        }
        PillButton item = CreateTabButton(StringResources.GetString4095(), activator.ActivateSurface);
        item.Tag = StringResources.GetString4476();
        bullesOnglets.SetToolTip(item, Translator.Translate(StringResources.GetString4477()));
        list.Add(item);
        bandeSous.SetDesks(StringResources.GetString4478(), Palette2.Vert, list);
        // The modules button's state follows TiroirOuvert each time the strip is rebuilt.
        boutonModules.Actif = TiroirOuvert;
        RefreshTitle();
    }
}
