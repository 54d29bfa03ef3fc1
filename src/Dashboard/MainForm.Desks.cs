/*
 * Manages the desks of a window slot: selecting, adding, renaming, reordering and closing them,
 * and the context menus for a desk and for a single panel. Each operation that changes the desk
 * list first calls RecordUndoState, then ends with ActivateBureau so the shown desk and its
 * buttons match the list. Closing a desk moves its project panels onto the first other desk of the
 * same surface, removes its remaining panels, and then tears down its layout host with
 * DisposeDisposition. Menus are built fresh each time they open, and their disposal is queued with
 * BeginInvoke once they close.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Dashboard;

internal sealed partial class MainForm
{
    /// <summary>
    /// Always works on the workspace surface. If another page is showing, it switches to the
    /// workspace page first; otherwise it only clears the category, and then it activates the desk
    /// at the given index.
    /// </summary>
    private void SelectBureauAt(int index)
    {
        if (!ReferenceEquals(pageVisible, pageWorkspace))
        {
            NavigateToPage(pageWorkspace);
        }
        else
        {
            ClearCategory();
        }

        ActivateBureau(surfaceWorkspace, index, true);
    }

    /// <summary>Ajoute un bureau à la suite de la surface, ou de la surface de travail si la surface est une page de projet.</summary>
    private void AddBureau(WindowSlot surface)
    {
        if (surface.Page != null)
        {
            surface = surfaceWorkspace;
        }

        // The undo snapshot is taken before the desk exists, so undoing removes it again.
        RecordUndoState(false);
        Workspace bureau = AddBureau(surface, StringResources.GetString138(), null);
        bureau.Disposition.ApplyLayout(StringResources.GetString138(), CollectBlockNames(bureau.Disposition));
        if (!ReferenceEquals(pageVisible, pageWorkspace))
        {
            NavigateToPage(pageWorkspace);
        }
        else
        {
            ClearCategory();
        }

        // The new desk is appended, so Count - 1 is its index. It is activated on the surface that
        // actually received it, which is the workspace surface when a project page was passed in.
        ActivateBureau(surface, surface.Bureaux.Count - 1, true);
    }

    /// <summary>The bureau menu at a point of the screen, over the bureau's layout.</summary>
    private void ShowBureauMenu(WindowSlot surface, Workspace bureau, Point ecran) => ShowBureauMenu(surface, bureau, bureau.Disposition, bureau.Disposition.PointToClient(ecran));

    /// <summary>
    /// The move entries appear only when a neighbour exists on that side. Delete appears only with
    /// at least two desks, which matches the guard in CloseBureau. Without a position, the menu
    /// opens at the bottom-left corner of the anchor.
    /// </summary>
    private void ShowBureauMenu(WindowSlot surface, Workspace bureau, Control ancrage, Point? position = null)
    {
        ContextMenuStrip menu = new();
        // The index is looked up when the item is clicked, not when the menu is built.
        menu.Items.Add(StringResources.ShowBureauOnOwnTab(), null, (_, _) => ActivateBureau(surface, surface.Bureaux.IndexOf(bureau), true));

        int index = surface.Bureaux.IndexOf(bureau);
        if (index > 0)
        {
            menu.Items.Add(StringResources.MoveBureauLeft(), null, (_, _) => MoveBureau(surface, bureau, -1));
        }

        if (index < surface.Bureaux.Count - 1)
        {
            menu.Items.Add(StringResources.MoveBureauRight(), null, (_, _) => MoveBureau(surface, bureau, 1));
        }

        menu.Items.Add(StringResources.RenameBureauText(), null, (_, _) => RenameBureau(surface, bureau));
        if (surface.Bureaux.Count > 1)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(StringResources.DeleteBureauText(), null, (_, _) => CloseBureau(surface, bureau));
        }

        // Disposal is queued on the message loop instead of running inside the menu's own Closed
        // handler.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        Placement.ShowDropDownRelative(menu, ancrage, position ?? new Point(0, ancrage.Height), false, false);
    }

    private void RenameBureau(WindowSlot surface, Workspace bureau)
    {
        string? nouveauNom = InputDialog.ShowInputDialog(this, StringResources.NameBureauTitle(), StringResources.NameBureauPrompt(), BureauDisplayName(surface, bureau), false, true);
        // A null result means the dialog was cancelled, and the name is left unchanged.
        if (nouveauNom == null)
        {
            return;
        }

        RecordUndoState(false);
        // The default name is the surface name, a separator and the desk's 1-based position. For
        // the third desk of surface "A" it is "A" + separator + "3". Typing exactly that, ignoring
        // case and surrounding spaces, stores GetString138 instead of the typed text.
        string nomParDefaut = $"{surface.Nom}{StringResources.GetString197()}{surface.Bureaux.IndexOf(bureau) + 1}";
        bureau.Nom = nouveauNom.Trim().Equals(nomParDefaut, StringComparison.OrdinalIgnoreCase) ? StringResources.GetString138() : NormalizeName(nouveauNom);
        RebuildBureauButtons();
        SaveBureaux();
    }

    private void MoveBureau(WindowSlot surface, Workspace bureau, int sens)
    {
        RecordUndoState(false);
        // The active desk is remembered by reference because the indexes are about to shift.
        Workspace bureauActif = surface.BureauActif;
        int index = surface.Bureaux.IndexOf(bureau);
        surface.Bureaux.RemoveAt(index);
        // After RemoveAt the list is one shorter, and the clamp to [0, Count] still allows
        // inserting at the end. For example, with 3 desks, moving index 2 to the right gives Count
        // 2 after removal; 3 is clamped to 2, so the desk goes back to the end.
        surface.Bureaux.Insert(Math.Clamp(index + sens, 0, surface.Bureaux.Count), bureau);
        ActivateBureau(surface, surface.Bureaux.IndexOf(bureauActif), true);
    }

    /// <summary>
    /// Detaches every panel before disposing the host. Disposing a WinForms control also disposes
    /// its child controls, so any panel still parented here would be destroyed with it.
    /// </summary>
    private void DisposeDisposition(WindowSlot surface, DockLayoutPanel hote)
    {
        // ToList takes a snapshot because RemoveBloc changes Blocs during the loop.
        foreach (CollapsiblePanel bloc in hote.Blocs.ToList())
        {
            hote.RemoveBloc(bloc);
        }

        // Catches CollapsiblePanel children that are still in Controls after the blocks have been
        // removed.
        foreach (CollapsiblePanel enfant in hote.Controls.OfType<CollapsiblePanel>().ToList())
        {
            hote.Controls.Remove(enfant);
        }

        surface.Hote.Controls.Remove(hote);
        hote.Dispose();
    }

    /// <summary>Retire le bureau et replace ses blocs de projet sur un autre bureau de la surface.</summary>
    private void CloseBureau(WindowSlot surface, Workspace bureau)
    {
        // The last desk of a surface is never closed.
        if (surface.Bureaux.Count <= 1)
        {
            return;
        }

        // Only project panels are listed and moved; the user is asked to confirm only when there
        // is at least one.
        List<CollapsiblePanel> encadres = bureau.Disposition.Blocs.Where(b => b.Projet != null).ToList();
        string nomBureau = BureauDisplayName(surface, bureau);
        if (encadres.Count > 0 && MessageDialog.Ask(this,
            $"{StringResources.DeleteBureauQuestionStart()}{nomBureau}{StringResources.DeleteBureauQuestionMiddle()}{string.Join(StringResources.ListSeparator(), encadres.Select(BuildBlocTitle))}{StringResources.DeleteBureauQuestionEnd()}",
            StringResources.GetString161(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        RecordUndoState(false);
        // If the closed desk was the active one, actif stays null and desk 0 is activated
        // afterwards.
        Workspace? actif = ReferenceEquals(surface.BureauActif, bureau) ? null : surface.BureauActif;
        // The guard above ensures another desk exists, so First always finds one.
        Workspace secours = surface.Bureaux.First(b => !ReferenceEquals(b, bureau));
        foreach (CollapsiblePanel bloc in bureau.Disposition.Blocs.ToList())
        {
            if (bloc.Projet != null)
            {
                // The floating state is read before removal so that the panel is added to the
                // other desk in the same state.
                bool flottante = fenetres.ContainsKey(bloc);
                bureau.Disposition.RemoveBloc(bloc);
                secours.Disposition.AddBloc(bloc, flottante);
                ApplyDisposition(secours.Disposition);
            }
            else
            {
                // Panels without a project are removed, not moved.
                RemoveBloc(bloc, false);
            }
        }

        // The desk leaves the list before its host is disposed.
        surface.Bureaux.Remove(bureau);
        DisposeDisposition(surface, bureau.Disposition);
        ActivateBureau(surface, actif == null ? 0 : surface.Bureaux.IndexOf(actif), true);
        // The log entry is written only when project panels were moved.
        if (encadres.Count > 0)
        {
            LogEvent($"{StringResources.BureauDeletedStart()}{nomBureau}{StringResources.BureauDeletedMiddle()}{string.Join(StringResources.ListSeparator(), encadres.Select(BuildBlocTitle))}{StringResources.BureauDeletedEnd()}");
        }
    }

    /// <summary>
    /// Builds the menu for one panel: float or dock it, move it to another desk, and a few entries
    /// that depend on its key, its project and its state.
    /// </summary>
    private void ShowBlocMenu(CollapsiblePanel bloc)
    {
        ContextMenuStrip menu = new();
        if (fenetres.ContainsKey(bloc))
        {
            menu.Items.Add(StringResources.CloseFloatingWindow(), null, (_, _) => PinChat(bloc.Key));
        }
        else
        {
            menu.Items.Add(StringResources.MoveToFloatingWindow(), null, (_, _) => OpenChatDetached(bloc.Key));
        }

        if (bloc.Projet == null)
        {
            menu.Items.Add(StringResources.LeaveProjects(), null, (_, _) => OpenChatAtDefaultBounds(bloc.Key));
        }

        ToolStripMenuItem deplacer = new(StringResources.MoveTo());
        (WindowSlot, Workspace)? ici = FindBureauFor(bloc);
        // A panel that is on no desk is treated as belonging to the current surface.
        WindowSlot sienne = ici?.Item1 ?? SurfaceCourante;
        // Project panels can only move within their own surface. Other panels can move to any
        // surface, with their own surface listed first. Desks of the own surface go straight under
        // "move to"; each other surface gets a nested submenu.
        foreach (WindowSlot surface in surfaces.Values.Where(s => ReferenceEquals(s, sienne) || bloc.Projet == null).OrderBy(s => ReferenceEquals(s, sienne) ? 0 : 1))
        {
            ToolStripMenuItem menuSurface;
            if (ReferenceEquals(surface, sienne))
            {
                menuSurface = deplacer;
            }
            else
            {
                menuSurface = new(surface.Nom) { Tag = DarkMenuRenderer.TelQuel };
            }

            // Desks that already hold the panel are left out.
            foreach (Workspace bureau in surface.Bureaux.Where(b => !b.Disposition.ContainsBloc(bloc)))
            {
                ToolStripMenuItem element = new(BureauDisplayName(surface, bureau)) { Tag = DarkMenuRenderer.TelQuel };
                WindowSlot surface2 = surface;
                Workspace bureau2 = bureau;
                element.Click += (_, _) => PlaceBloc(bloc, surface2, bureau2, null, null, false);
                menuSurface.DropDownItems.Add(element);
            }

            // A submenu for another surface is added only when it has at least one desk.
            if (!ReferenceEquals(menuSurface, deplacer) && menuSurface.DropDownItems.Count > 0)
            {
                deplacer.DropDownItems.Add(menuSurface);
            }
        }

        // The "move to" entry is dropped when there is nowhere to move the panel.
        if (deplacer.DropDownItems.Count > 0)
        {
            menu.Items.Add(deplacer);
        }

        // Copying is offered only for the home panel, when the feature is allowed and at least one
        // message exists; it copies messages[0].
        if (bloc.Key == StringResources.HomeKey() && ModuleRegistry.IsModuleAllowed(StringResources.CopyMessageFeature()) && messages.Count > 0)
        {
            menu.Items.Add(StringResources.CopyTruncatedMessage(), null, (_, _) => CopyToClipboard(messages[0].Texte));
        }

        Project? projetDuBloc = bloc.Projet;
        if (projetDuBloc != null)
        {
            TaskListPanel? pageDuBloc = pagesProjets.FirstOrDefault(p => ReferenceEquals(p.Projet, projetDuBloc));
            // Task entries appear only on the task panel of the page that owns the panel's
            // project.
            if (pageDuBloc != null && ReferenceEquals(bloc, pageDuBloc.BlocTaches))
            {
                menu.Items.Add(StringResources.PreviewInitialExport(), null, (_, _) => pageDuBloc.StartNewTask());
                // The restore entry appears only when some tasks are retired, and its label
                // includes their count.
                if (pageDuBloc.Retirees > 0)
                {
                    menu.Items.Add(Translator.Translate($"{StringResources.RetiredTasksStart()}{pageDuBloc.Retirees}{StringResources.RetiredTasksEnd()}"), null, (_, _) => pageDuBloc.RestoreRetired());
                }
            }
        }

        // The key is checked with its instance suffix removed.
        if (IsSpecialKey(StripInstanceSuffix(bloc.Key)) && !IsModuleHidden(bloc.Key))
        {
            menu.Items.Add(StringResources.ConfigureModule(), null, (_, _) => OpenModulesDrawer());
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(HasInstanceSuffix(bloc) ? StringResources.FrameOptionOn() : StringResources.FrameOptionOff(), null, (_, _) => TogglePanelReplied(bloc));
        menu.Items.Add(StringResources.BlocTitleSettings(), null, (_, _) => ShowBloc(bloc));
        if (!fenetres.ContainsKey(bloc))
        {
            // The screen point is taken when the menu is built, offset (24, 40) into the panel.
            // The entry is offered only for panels that are not floating.
            Point ecranMemo = bloc.PointToScreen(new Point(24, 40));
            menu.Items.Add(MenuItemFactory.CreateMenuItem(() => ecranMemo));
        }

        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        // The menu opens at the bottom-right corner of the panel's menu button.
        Placement.ShowDropDownRelative(menu, bloc.BoutonMenu, new Point(bloc.BoutonMenu.Width, bloc.BoutonMenu.Height), true, false);
    }
}
