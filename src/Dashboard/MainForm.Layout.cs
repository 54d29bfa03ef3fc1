/*
 * Connects the drawer's callbacks to the form and applies saved layouts to desks.
 * AssignBlocsToBureaux rebuilds a surface's whole desk list from saved desks, while ApplyLayout
 * reshapes only the active desk. Both take an undo snapshot and call ChooseBlocs to map layout
 * keys to existing panels. They then remove the panels that were not chosen, place the chosen
 * ones, and apply the layout text with its keys renamed to those of the chosen panels.
 */
using System.Security.Principal;
using ClaudeRunner;
using Resources;
using SuiviClaude;
using Workbench.Ui;

namespace Dashboard;

internal sealed partial class MainForm
{
    /// <summary>Relie les actions du tiroir des modules aux méthodes de la fenêtre principale.</summary>
    private DeskPresetPanel.PanelActions BuildModulesPanelHost()
    {
        // Each action maps to a form method; Importer calls the import click handler with a null
        // sender.
        return new()
        {
            Contexte = GetCurrentSurfaceInfo,
            Fermer = CloseModulesDrawer,
            Regler = ShowSurfaceStates,
            Fenetres = GetModuleWindows,
            MettreIci = OpenChatFromKey,
            Ranger = PinChat,
            BureauAPart = OpenChatDetached,
            Sortir = OpenChatAtDefaultBounds,
            Aller = CloseChatWindow,
            Ajouter = OpenChatOnSurface,
            Glisser = PlaceChatAt,
            Lacher = DropChatAt,
            ParDefaut = ConfirmSurfaceRemoval,
            Appliquer = ApplyPreset,
            EtatActuel = BuildPreset,
            Creer = ClearCurrentSelection,
            Retoucher = ShowModuleAsync,
            Supprimer = SupprimerModuleAsync,
            Partager = SaveModuleAs,
            Importer = () => OnImportModuleClick(null, EventArgs.Empty),
            SortOrder = GetModulesSortOrder,
            ReglerTri = SaveModulesSortOrder,
            Repliees = GetCollapsedModuleSections,
            ReglerRepliee = SetModuleSectionCollapsed,
            NouveauxActifs = GetNewModulesEnabled,
            ReglerNouveaux = SaveNewModulesEnabled,
        };
    }

    /// <summary>Répartit les groupes sur les bureaux de la surface, un bureau par groupe, et affiche le bureau demandé.</summary>
    private Dictionary<string, CollapsiblePanel> AssignBlocsToBureaux(WindowSlot surface, List<SavedDesktop> grappes, int surOngle = 0)
    {
        // An empty list changes nothing and takes no undo snapshot.
        if (grappes.Count == 0)
        {
            return new Dictionary<string, CollapsiblePanel>();
        }

        // A project page surface keeps only one desk: the group at surOngle, clamped into range.
        // With 3 groups and surOngle 5, group 2 is kept and the active index becomes 0.
        if (surface.Page != null && grappes.Count > 1)
        {
            grappes = [grappes[Math.Clamp(surOngle, 0, grappes.Count - 1)]];
            surOngle = 0;
        }
        RecordUndoState(false);

        // Keys from every group are matched in one pass, and only panels that match the surface's
        // project can be chosen.
        Dictionary<string, CollapsiblePanel> choix = ChooseBlocs(surface, grappes.SelectMany(g => DockLayoutPanel.ExtractKeys(g.Disposition)).ToList(), b => MatchesProject(b, surface));
        HashSet<CollapsiblePanel> gardees = choix.Values.ToHashSet();
        // Panels that were not chosen are removed from every desk, not only from the active one.
        foreach (Workspace bureau in surface.Bureaux)
        {
            foreach (CollapsiblePanel bloc in bureau.Disposition.Blocs.Where(b => !gardees.Contains(b)).ToList())
            {
                RemoveBloc(bloc, false);
            }
        }

        // Surplus desks are taken from the end until the counts match.
        while (surface.Bureaux.Count > grappes.Count)
        {
            List<Workspace> frontieres = surface.Bureaux;
            Workspace bureauEnTrop = frontieres[^1];
            surface.Bureaux.Remove(bureauEnTrop);
            DisposeDisposition(surface, bureauEnTrop.Disposition);
        }

        while (surface.Bureaux.Count < grappes.Count)
        {
            AddBureau(surface, StringResources.GetString138(), null);
        }

        for (int i = 0; i < grappes.Count; i++)
        {
            Workspace bureau = surface.Bureaux[i];
            bureau.Nom = UniqueBureauName(surface, grappes[i].Nom);
            // Keys without a chosen panel stay as they are.
            string montre = DockLayoutPanel.RenameKeys(grappes[i].Disposition, cle => choix.TryGetValue(cle, out CollapsiblePanel? choisi) ? choisi.Key : cle);
            foreach (string cle in DockLayoutPanel.ExtractKeys(montre))
            {
                CollapsiblePanel? bloc = FindBlock(surface, cle);
                // Places only panels of this project that are not already on the desk.
                if (bloc != null && MatchesProject(bloc, surface) && !bureau.Disposition.ContainsBloc(bloc))
                {
                    PlaceBloc(bloc, surface, bureau, null, null, false);
                }
            }

            bureau.Disposition.ApplyLayout(montre, CollectBlockNames(bureau.Disposition));
        }

        ActivateBureau(surface, surOngle, true);
        pageModules.RefreshWindows();
        return choix;
    }

    /// <summary>Applique une disposition au bureau actif de la surface courante en gardant les blocs qu'elle nomme.</summary>
    private void ApplyLayout(string disposition)
    {
        RecordUndoState(false);
        WindowSlot surface = SurfaceCourante;
        Workspace bureau = surface.BureauActif;
        // ChooseBlocs receives a predicate that tests membership in the active desk.
        Dictionary<string, CollapsiblePanel> choix = ChooseBlocs(surface, DockLayoutPanel.ExtractKeys(disposition), b => bureau.Disposition.ContainsBloc(b));
        HashSet<CollapsiblePanel> gardees = choix.Values.ToHashSet();
        foreach (CollapsiblePanel bloc in bureau.Disposition.Blocs.Where(b => !gardees.Contains(b)).ToList())
        {
            RemoveBloc(bloc, false);
        }

        foreach (CollapsiblePanel bloc in gardees)
        {
            // Chosen panels that are not yet on this desk are placed on it.
            if (!bureau.Disposition.ContainsBloc(bloc))
            {
                PlaceBloc(bloc, surface, bureau, null, null, false);
            }
        }

        bureau.Disposition.ApplyLayout(DockLayoutPanel.RenameKeys(disposition, cle => choix.TryGetValue(cle, out CollapsiblePanel? choisi) ? choisi.Key : cle), CollectBlockNames(bureau.Disposition));
        // Reactivating the current index refreshes the shown desk.
        ActivateBureau(surface, surface.Actif, true);
    }
}
