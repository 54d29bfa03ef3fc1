/*
 * Manages the categories that group project tabs, and the tab strips used to move between pages.
 * Each category change follows the same steps: reload the ModEntry list from GetProjects, change
 * it, persist it with ModListStore.Save, then call RebuildTabs. Moving projects between categories
 * is saved separately, through ProjectStore.SaveProjects on the shared projets list. Navigation
 * goes through NavigateToPage, which may play a transition before ActivatePage switches
 * visibility, updates pageVisible and categorieOuverte, and refreshes the dependent UI.
 * RefreshTabs recomputes each tab's state from the visible page and the tasks the orchestrateur
 * reports as running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard;

internal sealed partial class MainForm
{
    /// <summary>Menu d'un onglet de catégorie.</summary>
    private ContextMenuStrip BuildCategoryMenu(string groupe)
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        // Inserts the new category right after this one, because AddCategory places it after the
        // entry named here.
        menu.Items.Add(StringResources.aTq(), null, (_, _) => AddCategory(groupe));

        ToolStripMenuItem couleurs = new ToolStripMenuItem(StringResources.aTR());
        // The current colour key is read once, when the menu is built, so the check marks show the
        // state at that moment.
        string? actuelle = ModListStore.FindByName(GetProjects(), groupe)?.Couleur;
        // The first entry has a null key and no preview, so choosing it clears the colour; the
        // other entries follow LanguageIcons.Palette in order. An item is checked when its key
        // equals Couleur, so a category with no colour checks the null entry.
        foreach ((string? cle, string libelle, Color? apercu) in new[] { ((string?)null, StringResources.hR(), (Color?)null) }
                     .Concat(LanguageIcons.Palette.Select(selection => ((string?)selection.Cle, (string?)selection.Libelle, (Color?)selection.Couleur))))
        {
            ToolStripMenuItem item = new ToolStripMenuItem(libelle, LanguageIcons.RenderIcon(apercu, 16)) { Checked = actuelle == cle };
            item.Click += (_, _) => SetCategoryColor(groupe, cle);
            couleurs.DropDownItems.Add(item);
        }
        menu.Items.Add(couleurs);

        // Checked only when the category exists and LierProjets is true; a category that is not
        // found shows unchecked.
        ToolStripMenuItem liens = new ToolStripMenuItem(StringResources.aTr()) { Checked = ModListStore.FindByName(GetProjects(), groupe)?.LierProjets == true };
        liens.Click += (_, _) => ToggleCategoryLink(groupe);
        menu.Items.Add(liens);
        menu.Items.Add(StringResources.asx(), null, (_, _) => EditCategory(groupe));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(StringResources.aTS(), null, (_, _) => RemoveCategory(groupe));
        return menu;
    }

    private void SetCategoryColor(string groupe, string? cle)
    {
        List<ModEntry> categories = GetProjects();
        ModEntry? categorie = ModListStore.FindByName(categories, groupe);
        // A category that is not found is ignored silently; a null key stores no colour.
        if (categorie == null) return;
        categorie.Couleur = cle;
        ModListStore.Save(categories);
        RebuildTabs();
    }

    /// <summary>Crée une catégorie, placée après celle donnée (en dernier sinon).</summary>
    private void AddCategory(string? apres = null)
    {
        (string Nom, bool ModRdr2, string? Consigne, string? Guide, string? Couleur, bool LierProjets)? saisie = new CategoryEditForm(new ModEntry { Guide = StringResources.hL() }, 0).ShowEditor(this);
        // A null result means the editor was cancelled. The editor starts from a blank entry with
        // Guide prefilled and a page count of 0.
        if (saisie is null) return;
        List<ModEntry> categories = GetProjects();
        // Duplicate names are rejected with FindByName's comparison, and nothing is saved.
        if (ModListStore.FindByName(categories, saisie.Value.Nom) != null)
        {
            MessageDialog.Ask(this, StringResources.aTs() + saisie.Value.Nom + StringResources.aTT(), StringResources.GetString161());
            return;
        }
        // FindIndex compares Nom exactly. Example: [A, B, C] with apres "A" gives 0, so the entry
        // is inserted at 1: [A, new, B, C]. A null or unknown apres gives -1, so the entry is
        // appended.
        int position = categories.FindIndex(classement => classement.Nom == apres);
        categories.Insert(position < 0 ? categories.Count : position + 1, new ModEntry
        {
            Nom = saisie.Value.Nom, ModRdr2 = saisie.Value.ModRdr2,
            Consigne = saisie.Value.Consigne, Guide = saisie.Value.Guide, Couleur = saisie.Value.Couleur,
            LierProjets = saisie.Value.LierProjets
        });
        ModListStore.Save(categories);
        RebuildTabs();
        LogEvent(StringResources.aTt() + saisie.Value.Nom + StringResources.aTU());
    }

    /// <summary>Supprime une catégorie ; ses projets passent dans une autre catégorie du même genre.</summary>
    private void RemoveCategory(string groupe)
    {
        List<ModEntry> categories = GetProjects();
        ModEntry? categorie = ModListStore.FindByName(categories, groupe);
        if (categorie == null) return;
        // The last remaining category cannot be removed: with one category, autres is empty and
        // only a message is shown.
        List<ModEntry> autres = categories.Where(autre => autre.Nom != groupe).ToList();
        if (autres.Count == 0)
        {
            MessageDialog.Ask(this, StringResources.uW() + groupe + StringResources.aTu(), StringResources.GetString161());
            return;
        }
        List<Project> rangés = projets.Where(apparenté => apparenté.Groupe == groupe).ToList();
        // For a ModRdr2 category, the destination is the first other ModRdr2 category. Otherwise
        // it is the category named by hk() if one remains, else the first non-ModRdr2 one.
        // Example: removing non-ModRdr2 X with others [M (ModRdr2), Y] and no hk match gives Y.
        string? destination = categorie.ModRdr2
            ? autres.FirstOrDefault(autre => autre.ModRdr2)?.Nom
            : (ModListStore.FindByName(autres, StringResources.hk()) ?? autres.FirstOrDefault(autre => !autre.ModRdr2))?.Nom;
        // Blocks only when projects need moving; an empty category can be removed even with no
        // destination of the same kind.
        if (rangés.Count > 0 && destination == null)
        {
            MessageDialog.Ask(this, categorie.ModRdr2
                    ? StringResources.aTV() + groupe + StringResources.aTW()
                    : StringResources.aTV() + groupe + StringResources.aTv(),
                StringResources.GetString161());
            return;
        }
        // The count and destination appear in the question only when projects will move.
        string question = rangés.Count != 0
            ? StringResources.aTw() + groupe + StringResources.aTX() + TextFormatter.FormatCount(rangés.Count, StringResources.GetString276()) +
              StringResources.aTx() + destination + StringResources.aTY()
            : StringResources.aTw() + groupe + StringResources.aTy();
        DialogResult confirmation = MessageDialog.Ask(this, question, StringResources.GetString161(), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirmation != DialogResult.Yes) return;

        // Projects are reassigned only after a Yes answer; any other answer leaves projects and
        // categories untouched.
        foreach (Project projet in rangés) projet.Groupe = destination;
        // Projects are saved only when some moved, and they are saved before the filtered category
        // list.
        if (rangés.Count > 0) ProjectStore.SaveProjects(projets);
        ModListStore.Save(categories.Where(autre => autre.Nom != groupe));
        // The category button is refreshed as well, because the categories that own open projects
        // may have changed.
        RebuildTabs(); RefreshCategoryButton();
        LogEvent(rangés.Count > 0
            ? StringResources.aTt() + groupe + StringResources.aTZ() + destination + StringResources.GetString294()
            : StringResources.aTt() + groupe + StringResources.aTz());
    }

    private void EditCategory(string groupe)
    {
        List<ModEntry> categories = GetProjects();
        ModEntry? categorie = ModListStore.FindByName(categories, groupe);
        if (categorie == null) return;
        // Pages are collected under the old name before editing; their count goes to the editor,
        // and the same list is updated afterwards.
        List<TaskListPanel> pages = GetPagesInGroup(groupe);
        (string Nom, bool ModRdr2, string? Consigne, string? Guide, string? Couleur, bool LierProjets)? saisie =
            new CategoryEditForm(categorie, pages.Count).ShowEditor(this);
        if (saisie is null) return;
        // The existence check is skipped when the name is unchanged per NamesEqual, so a category
        // never clashes with itself.
        if (!ModListStore.NamesEqual(saisie.Value.Nom, groupe) && ModListStore.FindByName(categories, saisie.Value.Nom) != null)
        {
            MessageDialog.Ask(this, StringResources.aTs() + saisie.Value.Nom + StringResources.aTT(), StringResources.GetString161());
            return;
        }

        // Records whether the ModRdr2 kind flipped before the entry is overwritten; the page
        // rebuild below depends on it.
        bool événement = categorie.ModRdr2 != saisie.Value.ModRdr2;
        categorie.Nom = saisie.Value.Nom;
        categorie.ModRdr2 = saisie.Value.ModRdr2;
        categorie.Consigne = saisie.Value.Consigne;
        categorie.Guide = saisie.Value.Guide;
        categorie.Couleur = saisie.Value.Couleur;
        categorie.LierProjets = saisie.Value.LierProjets;
        ModListStore.Save(categories);
        foreach (TaskListPanel page in pages)
        {
            // Each page's project follows the new name, and its Categorie becomes ChangeKind.Mod
            // or ChangeKind.Autre from ModRdr2.
            page.Projet.Groupe = saisie.Value.Nom; page.Projet.Categorie = saisie.Value.ModRdr2 ? ChangeKind.Mod : ChangeKind.Autre;
        }
        ProjectStore.SaveProjects(projets);
        // OngletsReplies stores names, so a rename moves the entry: the old name is removed and
        // the new one appended.
        if (!ModListStore.NamesEqual(saisie.Value.Nom, groupe) && config.OngletsReplies.Contains(groupe))
            SaveRepliedTabs(config.OngletsReplies.Where(nom => nom != groupe).Append(saisie.Value.Nom));
        // When the kind flipped, each page is recreated. The replacement takes the same index in
        // pagesProjets and is swapped into the container by ReplacePage. The old page is disposed
        // only after navigation has moved to the replacement if it was showing.
        if (événement)
        {
            foreach (TaskListPanel page in pages)
            {
                TaskListPanel remplacement = CreateProjectPage(page.Projet);
                pagesProjets[pagesProjets.IndexOf(page)] = remplacement; ReplacePage(page, remplacement);
                if (pageVisible == page) NavigateToPage(remplacement);
                page.Dispose();
            }
        }
        RebuildTabs();
        RefreshCategoryButton();
    }

    /// <summary>Texte et couleur du bouton des catégories : combien sont affichées parmi celles qui ont des projets ouverts.</summary>
    private void RefreshCategoryButton()
    {
        // Only categories with at least one open project are counted.
        List<ModEntry> categories = GetProjects()
            .Where(categorie => ouverts.Any(projet => projet.Groupe == categorie.Nom)).ToList();
        // Example: three categories with open projects, one listed in IdeesCategoriesCachees,
        // gives the text with 2 and 3, in orange. When all are shown, a fixed text is used in the
        // normal colour.
        int affichees = categories.Count(categorie => !config.IdeesCategoriesCachees.Contains(categorie.Nom));
        boutonCategories.Text = affichees != categories.Count
            ? StringResources.atA() + affichees + StringResources.IH() + categories.Count + StringResources.Me()
            : StringResources.ata();
        boutonCategories.ForeColor = affichees == categories.Count ? Palette2.Texte : Palette2.Orange;
    }

    /// <summary>Menu du bouton des catégories : une case par catégorie ayant des projets ouverts.</summary>
    private void ShowCategoryMenu()
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        foreach (ModEntry categorie in GetProjects())
        {
            int nombre = ouverts.Count(projet => projet.Groupe == categorie.Nom);
            // Categories without open projects get no entry.
            if (nombre == 0) continue;
            string nom = categorie.Nom;
            ToolStripMenuItem article = new ToolStripMenuItem(nom + StringResources.GetString262() + nombre + StringResources.di())
            {
                CheckOnClick = true, Checked = !config.IdeesCategoriesCachees.Contains(nom)
            };
            // nom is copied per iteration so each closure uses its own category; unchecking an
            // entry marks it hidden.
            article.CheckedChanged += (_, _) => SetIdeaCategoryHidden(nom, !article.Checked);
            menu.Items.Add(article);
        }
        // With no entries, a single disabled placeholder is shown.
        if (menu.Items.Count == 0)
            menu.Items.Add(new ToolStripMenuItem(StringResources.atB()) { Enabled = false });
        menu.Closing += (_, fermeture) =>
        {
            // Cancelling closes caused by item clicks keeps the menu open, so several boxes can be
            // toggled in one opening.
            if (fermeture.CloseReason == ToolStripDropDownCloseReason.ItemClicked) fermeture.Cancel = true;
        };
        // Disposal is deferred with BeginInvoke so the menu is not disposed inside its own Closed
        // handler.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        // Anchored at the point of the button's bottom-right corner.
        Placement.ShowDropDownRelative(menu, boutonCategories, new Point(boutonCategories.Width, boutonCategories.Height), true, false);
    }

    private void SaveRepliedTabs(IEnumerable<string> onglets)
    {
        // The whole list is written as one joined override value.
        AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.oa()] = string.Join(StringResources.dB(), onglets) });
        // config is reloaded so config.OngletsReplies reflects what was just saved; callers read
        // it from there.
        config = AppSettings.LoadSettings();
    }

    /// <summary>Tous les onglets : ceux de la barre puis ceux de la bande du bas.</summary>
    private IEnumerable<PillButton> GetAllTabs() =>
        barreOnglets.Controls.OfType<PillButton>().Concat(bandeSous.Onglets);

    /// <summary>Page précédente (-1) ou suivante (+1) parmi les onglets de la bande du bas.</summary>
    private void SelectAdjacentTab(int sens)
    {
        // Only visible tabs that carry a project page take part, in band order.
        List<PillButton> onglets = bandeSous.Onglets.Where(onglet => onglet.Visible && onglet.Tag is TaskListPanel).ToList();
        int position = onglets.FindIndex(onglet => (TaskListPanel)onglet.Tag! == pageVisible);
        int cible = position + sens;
        // There is no wrap-around. Example: tabs [P1, P2, P3] with P3 visible and sens +1 gives
        // cible 3, which is out of range, so nothing happens. A visible page not in the list, such
        // as the workspace, gives -1 and also stops.
        if (position < 0 || cible < 0 || cible >= onglets.Count) return;

        PillButton onglet = onglets[cible];
        NavigateToPage((TaskListPanel)onglet.Tag!);
        // When the tab cannot take focus, the form's active control is cleared instead.
        if (!onglet.Focus()) ActiveControl = null;
    }

    /// <summary>Crée un onglet de bande.</summary>
    private PillButton CreateTab(string titre, Control page, EventHandler? clic = null, bool cadre = false,
        bool fermable = false)
    {
        // Framed tabs get wider padding and margin. Closable tabs can also be dragged and are
        // capped at 190 px wide. A null page dims the text.
        PillButton onglet = new PillButton
        {
            Text = titre, Tag = page, Cadre = cadre, Fermable = fermable, Deplacable = fermable, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly, MinimumSize = new Size(0, 32),
            Padding = new Padding(cadre ? 14 : 10, 0, cadre ? 14 : 10, 0),
            Margin = new Padding(0, 0, cadre ? 8 : 6, 4),
            ForeColor = page == null ? Palette2.TexteDiscret : Palette2.Texte,
            MaximumSize = fermable ? new Size(190, 0) : Size.Empty   // au-delà, le nom se tronque
        };
        if (cadre) onglet.Font = new Font(StringResources.GetString164(), 10f);
        // An explicit handler replaces the default navigation; with neither a handler nor a page,
        // the tab gets no click handler.
        if (clic != null) onglet.Click += clic;
        else if (page != null) onglet.Click += (_, _) => NavigateToPage(page);
        onglet.MouseWheel += (_, molette) =>
        {
            // Framed tabs scroll bandeSous, the others scroll barreOnglets.
            ScrollableControl déroulable = onglet.Cadre ? bandeSous : barreOnglets;
            Point position = déroulable.AutoScrollPosition;
            // The AutoScrollPosition getter returns negative offsets while the setter takes
            // positive ones, hence the negation. Example: scrolled 50 px with Delta -120 gives X =
            // 50 + 120 = 170, so scrolling down moves right.
            déroulable.AutoScrollPosition = new Point(-position.X - molette.Delta, -position.Y);
        };
        return onglet;
    }

    /// <summary>Met à jour l'état des onglets : actif, en travail, tâches en attente.</summary>
    private void RefreshTabs()
    {
        // The workspace tab is outside GetAllTabs, so it is updated separately.
        if (ongletWorkspace != null) ongletWorkspace.Actif = pageVisible == pageWorkspace;
        foreach (PillButton onglet in GetAllTabs())
        {
            if (onglet.Tag is EnteteGroupe entete)
            {
                string nom = entete.Nom;
                // A group header shows as working when any page in the group whose tab is not
                // closed has a task the orchestrateur reports as running.
                bool travaille = GetPagesInGroup(nom).Where(page => !page.Projet.OngletFerme).ToList()
                    .Any(page => page.Projet.Taches.Any(orchestrateur.IsRunning));
                onglet.Travaille = travaille;
                // Text is assigned only when it differs.
                if (onglet.Text != nom) onglet.Text = nom;
            }
            else
            {
                onglet.Actif = onglet.Tag is Control page && page == pageVisible;
                if (onglet.Tag is not TaskListPanel bureau) continue;
                bool actif = bureau.Projet.Taches.Any(orchestrateur.IsRunning);
                // Counts the tasks in AttenteReset; the suffix is built only when the count is
                // above zero.
                int attente = bureau.Projet.Taches.Count(tache => tache.Statut == JobState.AttenteReset);
                // The title prefix depends on whether the project's group is special.
                string complément = IsSpecialGroup(bureau.Projet.NomGroupe) ? StringResources.asy() : StringResources.GetString138();
                onglet.Travaille = actif;
                onglet.Suffixe = attente > 0 ? StringResources.YJ() + attente + StringResources.di() : StringResources.GetString138();
                string titre = complément + bureau.Projet.Nom;
                if (onglet.Text != titre) onglet.Text = titre;
            }
        }
    }

    /// <summary>Affiche une page, avec une transition quand les bureaux sont chargés.</summary>
    private void NavigateToPage(Control page)
    {
        // A project whose tab was closed is reopened before it is shown.
        if (page is TaskListPanel onglet && onglet.Projet != null && onglet.Projet.OngletFerme) ReopenProject(onglet.Projet);
        // Recorded as recent only when the page actually changes.
        if (page is TaskListPanel rangeable && page != pageVisible)
            RecentProjectStore.Record(rangeable.Projet, projets);

        // A transition plays only once bureauxCharges is set and some page is already shown.
        if (page != pageVisible && bureauxCharges && pageVisible != null)
        {
            List<object> ordre = GetAllTabs().Select(bouton => bouton.Tag!).Prepend(pageWorkspace).ToList();
            int origine = ordre.IndexOf(pageVisible), cible = ordre.IndexOf(page);
            // Positions come from tab order with the workspace first. Example: [workspace, A, B],
            // going from A (1) to B (2) gives VersLaGauche, and B to A gives VersLaDroite. If
            // either page is missing, a fade is used.
            DrawerCommand sens = origine < 0 || cible < 0 ? DrawerCommand.Fondu : cible > origine ? DrawerCommand.VersLaGauche : DrawerCommand.VersLaDroite;
            // ActivatePage runs from the transition callback, and return avoids a second, direct
            // call.
            TransitionOverlay.PlayTransition(pages, sens, () => ActivatePage(page), 0); return;
        }
        ActivatePage(page);
    }

    private void ActivatePage(Control page)
    {
        // Every other child of pages is hidden, so exactly the target is shown if it is a child.
        foreach (Control autre in pages.Controls) autre.Visible = autre == page;
        Control? precedente = pageVisible;
        pageVisible = page;
        // A project page gives its group; any other page except the workspace keeps the open
        // category; the workspace gives null.
        string? categorie = page is TaskListPanel projet ? projet.Projet.NomGroupe : page != pageWorkspace ? categorieOuverte : null;
        // atb() replaces null on both sides so two nulls compare equal. The lower strip is rebuilt
        // when the category changes, or when moving to a different page in a special group.
        if (bureauxCharges && (!ModListStore.NamesEqual(categorie ?? StringResources.atb(), categorieOuverte ?? StringResources.atb()) ||
                               (page != precedente && page is TaskListPanel sousChantier && IsSpecialGroup(sousChantier.Projet.NomGroupe))))
        {
            categorieOuverte = categorie; RebuildTabs2();
        }
        if (bureauxCharges) { RebuildBureauButtons(); pageModules.RefreshContent(); }
        RefreshStatus();
        EnsureTabVisible();
        if (page is TaskListPanel)
        {
            // The bottom band scrolls to bring the matching tab into view.
            PillButton? onglet = bandeSous.Onglets.FirstOrDefault(candidat => ReferenceEquals(candidat.Tag, page));
            if (onglet != null) bandeSous.EnsureVisible(onglet);
        }
        UpdateLockState();
        RefreshMemoVisibility();
        UpdateQuotaBar();
    }

    /// <summary>Crée la page d'un projet, cachée, et la branche sur la fenêtre.</summary>
    private TaskListPanel CreateProjectPage(Project projet)
    {
        // The page is created hidden, so only ActivatePage makes it visible.
        TaskListPanel page = new TaskListPanel(projet, orchestrateur, CurrentConfig, GetVeilleForProject)
        {
            Visible = false
        };
        page.ReglagesDemandes += OnEditProjectPage;
        page.RechercheDemandee += OnSearchRequested;
        page.SkillsDemandes += ShowSkills;
        page.CommunauteDemandee += OpenProjectCommunity;
        page.TacheCommunauteDemandee += OnFeedbackFromPage;
        page.ProjetDemande += ShowTaskFromList;
        page.ArbreGrandDemande += OpenTreeWindow;
        page.PatchDemande += ApplyCorrection;
        page.ContinuerSurClaudeAiDemande += ContinueOnClaudeAi;
        WireBlocEvents(page.BlocTaches);
        WireBlocEvents(page.BlocDialogue);
        page.BlocDemande += EnsureBlocShown;
        page.Centre.SizeChanged += OnMemoLayoutChanged; page.Centre.Move += OnMemoVisibilityChanged;
        // The page joins the pages container that ActivatePage iterates; callers add it to
        // pagesProjets themselves.
        pages.Controls.Add(page);
        return page;
    }

    /// <summary>Ajoute la page d'un projet et sa surface.</summary>
    private void AddProjectPage(Project contenu)
    {
        TaskListPanel page = CreateProjectPage(contenu);
        pagesProjets.Add(page);
        CreateSurface(page, null);
    }

    /// <summary>Ajoute la catégorie d'un projet choisi si elle n'existe pas encore.</summary>
    private void AddCategoryFromChoice(SuiviClaude.ChoixProjet choix)
    {
        List<ModEntry> categories = GetProjects();
        // An existing category is left as is, and OngletsReplies is not touched.
        if (ModListStore.FindByName(categories, choix.Groupe) != null) return;
        // The new category is appended at the end, with Consigne and Guide defaults chosen by
        // GroupeModRdr2.
        categories.Add(new ModEntry
        {
            Nom = choix.Groupe, ModRdr2 = choix.GroupeModRdr2,
            Consigne = choix.GroupeModRdr2 ? StringResources.hK() : null,
            Guide = choix.GroupeModRdr2 ? StringResources.hj() : StringResources.hL(),
            LierProjets = choix.LierCategorie
        });
        ModListStore.Save(categories);
        // The name is removed from OngletsReplies only when it is listed there.
        if (config.OngletsReplies.Contains(choix.Groupe))
            SaveRepliedTabs(config.OngletsReplies.Where(nom => nom != choix.Groupe));
    }

    /// <summary>Rétablit les liens du projet avec les autres projets d'après la liste donnée.</summary>
    private void ApplyLinkedProjects(Project projet, IReadOnlyList<string>? lies)
    {
        // A null list leaves all links unchanged; an empty list unlinks the project from every
        // other project.
        if (lies == null) return;
        foreach (Project autre in projets.Where(apparenté => apparenté != projet))
            ProjectLinker.SetLink(projet, autre, lies.Any(nom => nom == autre.Groupe));
    }
}
