/*
 * Manages the main form's group drawers and project tabs: opening and closing a group's drawer,
 * rebuilding the band of project tabs under the tab bar, the context menu of a project page, and
 * drag-and-drop that reorders groups, reorders pages or moves a page into another group. The
 * methods share the open group name `categorieOuverte` (null when no drawer is open),
 * `pageVisible`, the `projets` list and `pagesProjets`, which is re-sorted to follow `projets`
 * order after each reordering. Changes of group go through AssignGroup, which saves the projects
 * and the mod list; callers then rebuild the tabs. RebuildTabs2 has to run after
 * `categorieOuverte` changes so that the header flags and `bandeSous` match it.
 */
using System.Text;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using Resources;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using AiSelection;
using IdeaBoard2;
using ClaudeRunner;

namespace Dashboard;

internal sealed partial class MainForm : System.Windows.Forms.Form
{

    /// <summary>
    /// Sélectionne un groupe (par nom) : son tiroir s'ouvre, et l'affichage bascule vers sa page la plus récente.
    /// </summary>
    private void OpenCategory(string group, bool keepVisiblePage = true)
    {
        // A null open group is compared as the GetString138 value. Selecting the group that is
        // already open does nothing, so the page is not switched again.
        if (ModListStore.NamesEqual(group, categorieOuverte ?? StringResources.GetString138())) return;
        categorieOuverte = group;
        // The tabs are rebuilt before navigating, so the drawer shows the new group even when no
        // page change follows.
        RebuildTabs2();
        // L'affichage n'est pas changé si l'application du groupe y est déjà (restauration de session).
        if (keepVisiblePage && pageVisible is TaskListPanel visible && ModListStore.NamesEqual(visible.Projet.NomGroupe, group)) return;
        // Closed tabs are skipped. If every page of the group is closed, the drawer opens but the
        // display stays as it is.
        var pages = GetPagesInGroup(group).Where(candidate => !candidate.Projet.OngletFerme).ToList();
        if (pages.Count == 0) return;
        var recents = RecentProjectStore.Load(projets);
        // Projects that are missing from the recent list rank as int.MaxValue and sort last, and
        // OrderBy keeps ties in group order. Example: recents [B, A] and pages [A, C] give ranks 1
        // and MaxValue, so A is shown.
        var mostRecent = pages.OrderBy(candidate =>
            {
                var rank = recents.IndexOf(candidate.Projet);
                return rank < 0 ? int.MaxValue : rank;
            })
            .First();
        NavigateToPage(mostRecent);
    }

    /// <summary>Ferme le tiroir ouvert.</summary>
    private void ClearCategory()
    {
        // The early return avoids rebuilding the tabs when no drawer is open.
        if (categorieOuverte == null) return;
        categorieOuverte = null;
        RebuildTabs2();
    }

    /// <summary>Redessine la barre des onglets selon l'état courant.</summary>
    private void RebuildTabs2()
    {
        // Only header tabs, tagged with EnteteGroupe, get the Ouvert flag. The flag is set on the
        // header whose name matches the open group.
        foreach (var tab in barreOnglets.Controls.OfType<PillButton>())
        {
            if (tab.Tag is not EnteteGroupe header) continue;
            tab.Ouvert = ModListStore.NamesEqual(header.Nom, categorieOuverte ?? StringResources.GetString138());
        }
        var group = categorieOuverte;
        if (group == null)
        {
            // With no open group, the band is emptied with the default blue and no bounds
            // callback.
            bandeSous.SetTabs(null, Palette2.Bleu, null, Array.Empty<PillButton>());
            RefreshTabs();
            return;
        }
        var color = GetGroupColor(group);
        var tabs = new List<PillButton>();
        // The special group gets at most one tab, for the visible page when that page belongs to
        // it. It has no add tab and no close, drag or menu handlers.
        if (IsSpecialGroup(group))
        {
            if (pageVisible is TaskListPanel visible)
            {
                var project = visible.Projet;
                if (IsSpecialGroup(project.NomGroupe))
                {
                    var visibleTab = CreateTab(StringResources.GetString4677() + project.Nom, visible, null, false, false);
                    visibleTab.Groupe = color;
                    bullesOnglets.SetToolTip(visibleTab, Translator.Translate(StringResources.GetString4678()));
                    tabs.Add(visibleTab);
                }
            }
        }
        else
        {
            var pages = GetPagesInGroup(group)
                .Where(candidate => !candidate.Projet.OngletFerme)
                .ToList();
            foreach (var page in pages)
            {
                // Each closure captures its own `page`, so the close, drag, drop and menu actions
                // act on that tab's project even after the list changes.
                var tab = CreateTab(page.Projet.Nom, page, null, false, true);
                tab.Teinte = LanguageIcons.FindColor(page.Projet);
                tab.Groupe = color;
                tab.TeinteAuSurvol = true;
                var linked = ProjectLinker.FindRelatedProjects(page.Projet, projets);
                // Linked marks a tab whose project has related projects; the same list feeds the
                // tooltip below.
                tab.Linked = linked.Count > 0;
                tab.FermetureDemandee += closedTab =>
                {
                    ClosePage(page);
                };
                tab.Glisse += (draggedTab, point) => DropTab(draggedTab, point);
                tab.Lache += (droppedTab, point) => DropPage(page, point);
                // A middle click closes the page and a right click opens the page menu under the
                // tab.
                tab.MouseUp += (sender, e) =>
                {
                    if (e.Button == WinForms.MouseButtons.Middle)
                    {
                        ClosePage(page);
                        return;
                    }
                    if (e.Button == WinForms.MouseButtons.Right) ShowPageMenu(page, tab);
                };
                bullesOnglets.SetToolTip(tab, page.Projet.Nom + (linked.Count > 0 ? StringResources.GetString4679() + Translator.Translate(StringResources.GetString4680()) + StringResources.GetString197() + string.Join(StringResources.GetString366(), linked.Select(project => project.Nom)) : StringResources.GetString138()) + StringResources.GetString242() + Translator.Translate(StringResources.GetString4681()));
                tabs.Add(tab);
            }
            // The add tab's label differs when the group has no open tabs. Its AjoutGroupe tag
            // identifies it as the add tab for this group.
            var addTab = CreateTab(tabs.Count == 0 ? StringResources.GetString4668() : StringResources.GetString4095(), null, (sender, e) => AddCategory(group), false, false);
            addTab.Tag = new AjoutGroupe(group);
            addTab.Groupe = color;
            bullesOnglets.SetToolTip(addTab, Translator.Translate(StringResources.GetString4682() + group + StringResources.GetString614()));
            tabs.Add(addTab);
        }
        // The header bounds are passed as a function, so the band reads the header's position when
        // it needs it rather than now.
        bandeSous.SetTabs(group, color, () => FindGroupTab(group)?.Bounds, tabs);
        RefreshTabs();
    }

    /// <summary>
    /// Names are matched through NamesEqual, the same rule used for every group lookup in this
    /// code.
    /// </summary>
    private static bool IsSpecialGroup(string groupe)
    {
        return ModListStore.NamesEqual(groupe, StringResources.GetString4683());
    }

    private void ShowPageMenu(TaskListPanel page, WinForms.Control anchor)
    {
        var menu = BuildPageMenu(page);
        // The menu is built on each call, so it is disposed once it closes.
        menu.Closed += (sender, e) =>
        {
            menu.Dispose();
        };
        // The offset of the anchor's height places the menu just below the tab.
        Placement.ShowDropDownRelative(menu, anchor, new Drawing.Point(0, anchor.Height), false, false);
    }

    private WinForms.ContextMenuStrip BuildPageMenu(TaskListPanel page)
    {
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(StringResources.GetString4684(), null, (sender, e) => NavigateToPage(page));
        menu.Items.Add(StringResources.GetString4685(), null, (sender, e) => ReplacePage(page));
        // Couleur du menu.
        var colorMenu = new WinForms.ToolStripMenuItem(StringResources.GetString4686());
        var currentColor = page.Projet.Couleur;
        // A first entry with a null key means "no colour", followed by the palette. The check mark
        // compares the stored key with each entry's key, so an uncoloured project checks the first
        // entry.
        foreach (var (key, name, color) in new[] { ((string?)null, StringResources.GetString4687(), (Drawing.Color?)null) }.Concat(LanguageIcons.Palette.Select(entry => ((string?)entry.Item1, entry.Item2, (Drawing.Color?)entry.Item3))))
        {
            var item = new WinForms.ToolStripMenuItem(name, LanguageIcons.RenderIcon(color, 16)) { Checked = currentColor == key };
            item.Click += (sender, e) => SetPageColor(page, key);
            colorMenu.DropDownItems.Add(item);
        }
        menu.Items.Add(colorMenu);
        var groupMenu = new WinForms.ToolStripMenuItem(StringResources.GetString4688());
        // The special group is not offered as a destination.
        foreach (var mod in GetProjects().Where(entry => !IsSpecialGroup(entry.Nom)))
        {
            var groupName = mod.Nom;
            // A group can receive the page only when its ModRdr2 flag equals whether the page's
            // project is a mod. Other groups are disabled and show the reason as a tooltip.
            var allowed = mod.ModRdr2 == (page.Projet.Categorie == ChangeKind.Mod);
            var item = new WinForms.ToolStripMenuItem(groupName, null, (sender, e) => MoveToGroup(page, groupName)) { Checked = ModListStore.NamesEqual(groupName, page.Projet.NomGroupe) };
            item.Enabled = allowed;
            item.ToolTipText = allowed ? null : Translator.Translate(mod.ModRdr2 ? StringResources.GetString4690() : StringResources.GetString4689());
            groupMenu.DropDownItems.Add(item);
        }
        groupMenu.DropDownItems.Add(new WinForms.ToolStripSeparator());
        groupMenu.DropDownItems.Add(StringResources.GetString4675(), null, (sender, e) =>
        {
            var newGroup = InputDialog.ShowInputDialog(this, StringResources.GetString4675(), StringResources.GetString4675(), StringResources.GetString138(), false, false);
            // A null result means the dialog was cancelled.
            if (newGroup != null) MoveToGroup(page, newGroup);
        });
        menu.Items.Add(groupMenu);
        var linkedCount = ProjectLinker.FindRelatedProjects(page.Projet, projets).Count;
        // The label includes the number of related projects when there are any. Both labels close
        // the page.
        menu.Items.Add(linkedCount <= 0 ? StringResources.GetString4691() : StringResources.GetString4692() + linkedCount + StringResources.GetString4693(), null, (sender, e) => ClosePage(page));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(StringResources.GetString4694(), null, (sender, e) => RenamePage(page));
        menu.Items.Add(StringResources.GetString4695(), null, (sender, e) => CloseProject(page));
        return menu;
    }

    /// <summary>
    /// Returns true only when the project's group actually changed; the callers rebuild the tabs
    /// only in that case.
    /// </summary>
    private bool AssignGroup(TaskListPanel page, string groupName)
    {
        var project = page.Projet;
        // Commas become spaces and the ends are trimmed, so "Maps,Old" becomes "Maps Old".
        groupName = groupName.Replace(',', ' ').Trim();
        if (groupName == StringResources.GetString138() || ModListStore.NamesEqual(groupName, project.NomGroupe)) return false;
        var mods = GetProjects();
        var target = ModListStore.FindByName(mods, groupName);
        var isMod = project.Categorie == ChangeKind.Mod;
        // Mod projects and non-mod projects cannot share a group, so a kind mismatch only shows a
        // message and changes nothing.
        if (target != null && target.ModRdr2 != isMod)
        {
            MessageDialog.Ask(this, target.ModRdr2 ? StringResources.GetString2176() + target.Nom + StringResources.GetString4697() + project.Nom + StringResources.GetString4698() : StringResources.GetString2176() + project.Nom + StringResources.GetString4696(), StringResources.GetString161(), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
            return false;
        }
        if (target == null)
        {
            // An unknown group name creates a new entry with a guide, and for mods a consigne,
            // chosen by the project's kind. The entry is saved before the project moves.
            target = new ModEntry { Nom = groupName, ModRdr2 = isMod, Guide = isMod ? StringResources.GetString799() : StringResources.GetString802(), Consigne = isMod ? StringResources.GetString800() : null };
            mods.Add(target);
            ModListStore.Save(mods);
        }
        var previousGroup = project.NomGroupe;
        // The existing entry's name is used, so its stored spelling wins over the typed one.
        project.Groupe = target.Nom;
        // Le projet se range après le dernier projet de son nouveau groupe.
        var ordered = projets.Where(other => other != project).ToList();
        // FindLastIndex returns -1 when no other project is in the group, so the project goes to
        // the front. Example: [A(g1), B(g2), C(g1)] moved to g1 inserts at 2 + 1 = 3, at the end.
        ordered.Insert(ordered.FindLastIndex(other => ModListStore.NamesEqual(other.NomGroupe, target.Nom)) + 1, project);
        projets.Clear();
        projets.AddRange(ordered);
        pagesProjets.Sort((first, second) => projets.IndexOf(first.Projet).CompareTo(projets.IndexOf(second.Projet)));
        ProjectStore.SaveProjects(projets);
        RecentProjectStore.Record(project, projets);
        // The linked categories are reloaded because group membership changed.
        ProjectLinker.LoadLinkedCategories(GetProjects());
        // The guide part of the log appears only when the guide's resource file can be resolved.
        var guide = ResourceLoader.EnsureResourceFile(target.Guide) != null ? StringResources.GetString4699() + ResourceLoader.Translate(target.Guide) + StringResources.GetString614() : StringResources.GetString138();
        LogEvent(StringResources.GetString4700() + project.Nom + StringResources.GetString4701() + previousGroup + StringResources.GetString4702() + target.Nom + StringResources.GetString4703() + guide + StringResources.GetString4704() + target.Nom + StringResources.GetString614() + (target.LierProjets ? StringResources.GetString4705() : StringResources.GetString138()) + StringResources.GetString232());
        RefreshStatus();
        return true;
    }

    private void MoveToGroup(TaskListPanel page, string groupName)
    {
        if (!AssignGroup(page, groupName)) return;
        RebuildTabs();
        RefreshCategoryButton();
        // Clearing the open group first makes OpenCategory rebuild even when the page's new group
        // is already open. Passing false makes it navigate, and the explicit navigation after it
        // shows the moved page itself.
        categorieOuverte = null;
        OpenCategory(page.Projet.NomGroupe, false);
        NavigateToPage(page);
    }

    /// <summary>Change la couleur d'un projet (ou la retire quand <paramref name="cle"/> est nul).</summary>
    private void SetPageColor(TaskListPanel page, string? cle)
    {
        page.Projet.Couleur = cle;
        ProjectStore.SaveProjects(projets);
        RebuildTabs();
        // The bureau buttons are rebuilt only once they have been loaded.
        if (bureauxCharges) RebuildBureauButtons();
    }

    /// <summary>Renomme un projet.</summary>
    private void RenamePage(TaskListPanel page)
    {
        var newName = InputDialog.ShowInputDialog(this, StringResources.GetString4706(), StringResources.GetString4707(), page.Projet.Nom, false, false);
        // A cancelled dialog, an empty name or a name that matches after trimming leaves the
        // project untouched.
        if (newName == null || newName.Length <= 0 || newName.Trim() == page.Projet.Nom) return;
        page.Projet.Nom = newName.Trim();
        ProjectStore.SaveProjects(projets);
        RecentProjectStore.Record(page.Projet, projets);
        ReplacePage(page);
        LogEvent(StringResources.GetString4708() + page.Projet.Nom + StringResources.GetString294());
    }

    /// <summary>Recrée la page d'un projet pour refléter l'affichage courant.</summary>
    private void ReplacePage(TaskListPanel page)
    {
        // This is captured before the swap, because pageVisible still refers to the old page until
        // navigation.
        var wasVisible = pageVisible == page;
        var replacement = CreateProjectPage(page.Projet);
        // The replacement takes the old page's slot, so the page order is kept.
        pagesProjets[pagesProjets.IndexOf(page)] = replacement;
        ReplacePage(page, replacement);
        // The old page is disposed only after the control has been swapped out.
        page.Dispose();
        RebuildTabs();
        if (wasVisible) NavigateToPage(replacement);
    }

    /// <summary>
    /// Returns the tab under the point, or else the tab in the same row whose centre is nearest
    /// horizontally. Example: centres at 40 and 120 with X = 90 give distances 50 and 30, so the
    /// second tab is returned.
    /// </summary>
    private PillButton? TabAt(Drawing.Point screenPoint)
    {
        var point = barreOnglets.PointToClient(screenPoint);
        return barreOnglets.Controls.OfType<PillButton>().FirstOrDefault(tab => tab.Bounds.Contains(point))
            ?? barreOnglets.Controls.OfType<PillButton>().Where(tab => point.Y >= tab.Top && point.Y < tab.Bottom).OrderBy(tab => Math.Abs(tab.Left + tab.Width / 2 - point.X)).FirstOrDefault();
    }

    private string? GroupOfTab(WinForms.Control tab)
    {
        if (tab.Parent == barreOnglets)
        {
            // Walks back in child order to the nearest header, so this relies on each header
            // coming before its tabs in the bar.
            for (var index = barreOnglets.Controls.GetChildIndex(tab); index >= 0; index--)
            {
                if (barreOnglets.Controls[index].Tag is EnteteGroupe header) return header.Nom;
            }

            return null;
        }

        // Tabs in the lower band belong to the open group.
        return tab.Parent == bandeSous ? categorieOuverte : null;
    }

    /// <summary>
    /// Called while a tab is dragged. A header drag moves the placeholder `reperePlace`, and a page
    /// drag moves the tab in the band and highlights a possible target header.
    /// </summary>
    private void DropTab(PillButton tab, Drawing.Point screenPoint)
    {
        var target = TabAt(screenPoint);
        if (tab.Tag is EnteteGroupe)
        {
            var targetGroup = target == null ? null : GroupOfTab(target);
            var targetHeader = targetGroup == null ? null : barreOnglets.Controls.OfType<PillButton>().First(candidate => candidate.Tag is EnteteGroupe header && ModListStore.NamesEqual(header.Nom, targetGroup));
            // With no target, or with the dragged header itself as target, the placeholder is
            // removed.
            if (targetHeader == null || targetHeader == tab) { reperePlace.Parent = null; return; }
            if (reperePlace.Parent != barreOnglets) barreOnglets.Controls.Add(reperePlace);
            var index = barreOnglets.Controls.GetChildIndex(targetHeader);
            // When the placeholder already sits before the target, moving it shifts the target
            // down by one. Example: placeholder at 2 and header at 5 move the placeholder to 4,
            // just before the header.
            if (barreOnglets.Controls.GetChildIndex(reperePlace) < index) index--;
            barreOnglets.Controls.SetChildIndex(reperePlace, index);
            return;
        }
        if (tab.Tag is not TaskListPanel page) return;
        bandeSous.DragTab(tab, screenPoint);
        var hovered = FindTabAt2(screenPoint);
        // Only the hovered header of a different group is highlighted as a drop target.
        foreach (var candidate in barreOnglets.Controls.OfType<PillButton>()) candidate.Actif = ReferenceEquals(candidate, hovered) && candidate.Tag is EnteteGroupe groupHeader && !ModListStore.NamesEqual(groupHeader.Nom, page.Projet.NomGroupe);
    }

    /// <summary>
    /// Le rangement n'est plus une manipulation à part : on fait glisser un onglet vers sa place.
    /// Déposé sur un autre groupe, l'onglet rejoint ce groupe.
    /// </summary>
    private void DropPage(TaskListPanel page, Drawing.Point screenPoint)
    {
        // The drag state and all highlights are cleared before the drop is resolved.
        bandeSous.ReleaseTab();
        foreach (var tab in barreOnglets.Controls.OfType<PillButton>()) tab.Actif = false;
        var project = page.Projet;
        var target = FindTabAt2(screenPoint);
        if (target != null && target.Tag is EnteteGroupe header && !ModListStore.NamesEqual(header.Nom, project.NomGroupe))
        {
            var group = header.Nom;
            // On ne bascule pas entre les fichiers : image et mod ont chacun leur réceptacle.
            var isModGroup = ModListStore.FindByName(GetProjects(), group)?.ModRdr2 ?? false;
            if (isModGroup != (project.Categorie == ChangeKind.Mod))
            {
                MessageDialog.Ask(this, isModGroup ? StringResources.GetString2176() + group + StringResources.GetString4697() + project.Nom + StringResources.GetString4698() : StringResources.GetString2176() + project.Nom + StringResources.GetString4696(), StringResources.GetString161(), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
                RebuildTabs2();
                return;
            }
            // The band animates the tab toward the target header before the move is applied.
            bandeSous.SetTabTarget(page, () => FindGroupTab(group)?.Bounds);
            FindGroupTab(group)?.StartRipple();
            // Unlike MoveToGroup, the current drawer stays open, and AssignGroup's result is not
            // used.
            AssignGroup(page, group);
            RefreshCategoryButton();
            RebuildTabs2();
            return;
        }
        // The drawer's new order is written into the slots those projects already hold, and other
        // projects keep their places. Example: [A, X, B, C] with drawer order [C, A, B] becomes
        // [C, X, A, B].
        var inDrawer = bandeSous.Ordre.OfType<TaskListPanel>().Select(drawerPage => drawerPage.Projet).ToList();
        var next = new Queue<Project>(inDrawer);
        var reordered = projets.Select(other => inDrawer.Contains(other) ? next.Dequeue() : other).ToList();
        projets.Clear();
        projets.AddRange(reordered);
        pagesProjets.Sort((first, second) => projets.IndexOf(first.Projet).CompareTo(projets.IndexOf(second.Projet)));
        ProjectStore.SaveProjects(projets);
        RebuildTabs2();
    }

    private void ReorderGroup(string group, Drawing.Point screenPoint)
    {
        // The placeholder's index is -1 when it is not in the bar, which means there is no drop to
        // apply.
        var index = reperePlace.Parent == barreOnglets ? barreOnglets.Controls.GetChildIndex(reperePlace) : -1;
        reperePlace.Parent = null;
        if (index < 0) return;
        // After the placeholder is removed, the control that followed it sits at `index`, so this
        // finds the first header at or after the drop point.
        var nextGroup = barreOnglets.Controls.Cast<WinForms.Control>().Skip(index).Select(control => control.Tag).OfType<EnteteGroupe>().FirstOrDefault()?.Nom;
        var mods = GetProjects();
        var moved = ModListStore.FindByName(mods, group);
        // Dropping a group just before itself changes nothing.
        if (moved == null || ModListStore.NamesEqual(nextGroup ?? StringResources.GetString138(), group)) return;
        mods.Remove(moved);
        var position = nextGroup == null ? mods.Count : mods.FindIndex(mod => ModListStore.NamesEqual(mod.Nom, nextGroup));
        // With no following group, or one not found in the list, the moved group goes to the end.
        mods.Insert(position < 0 ? mods.Count : position, moved);
        ModListStore.Save(mods);
        RebuildTabs();
    }

    private void ClosePage(TaskListPanel page)
    {
        // A project with a running task cannot have its tab closed.
        if (page.Projet.Taches.Any(task => orchestrateur.IsRunning(task)))
        {
            MessageDialog.Ask(this, StringResources.GetString4709() + page.Projet.Nom + StringResources.GetString4710(), StringResources.GetString161());
            return;
        }
        // Only the tab is hidden: the project stays in `projets` and can be reopened.
        page.Projet.OngletFerme = true;
        ProjectStore.SaveProjects(projets);
        RecentProjectStore.Record(page.Projet, projets);
        // Closing the visible page switches the display to the workspace page.
        if (pageVisible == page) NavigateToPage(pageWorkspace);
        RebuildTabs();
        RefreshCategoryButton();
        RefreshStatus();
        LogEvent(StringResources.GetString4711() + page.Projet.Nom + StringResources.GetString4712());
    }

    private void ReopenProject(Project project)
    {
        // Reopening an open project is a no-op. Otherwise the tab is restored, saved, and the
        // orchestrator is refreshed.
        if (!project.OngletFerme) return;
        project.OngletFerme = false;
        ProjectStore.SaveProjects(projets);
        RebuildTabs();
        RefreshCategoryButton();
        orchestrateur.RefreshAll();
    }

    private void ShowGroupMenu(System.Windows.Forms.Button button, string group)
    {
        var menu = BuildCategoryMenu(group);
        // As with the page menu, this menu is built per call and disposed when it closes.
        menu.Closed += (sender, e) =>
        {
            menu.Dispose();
        };
        Placement.ShowDropDownRelative(menu, button, new Drawing.Point(0, button.Height), false, false);
    }

}
