/*
 * Opens and closes the modules drawer, a panel that slides in from the right edge of its parent,
 * and lists the modules it shows. SetDrawerOpen sets a target openness of 0 or 1. It then either
 * animates toward that target on a timer with a cubic ease-out, or jumps straight to it; in both
 * cases the openness fraction sets the drawer's left edge in LayoutModulesDrawer. GetModuleWindows
 * describes each known panel by where it sits, where it comes from, its description and its date,
 * with descriptions resolved through GetBlocTitle.
 */
using App.Planning;
using ClaudeRunner;
using Domain;
using Resources;
using SuiviClaude;

namespace Dashboard;

internal sealed partial class MainForm
{
    private void ToggleModulesDrawer()
    {
        if (TiroirOuvert)
        {
            CloseModulesDrawer();
            return;
        }

        OpenModulesDrawer();
    }

    /// <summary>
    /// Follows the target, not the current openness, so toggling during an animation reverses it.
    /// </summary>
    private bool TiroirOuvert => cibleTiroir > 0.5;

    private void OpenModulesDrawer()
    {
        SetDrawerOpen(true);
    }

    private void CloseModulesDrawer()
    {
        SetDrawerOpen(false);
    }

    private void SetDrawerOpen(bool ouvert)
    {
        double cible = ouvert ? 1 : 0;
        // Does nothing when the target is unchanged and either the animation is already running or
        // the visibility already matches.
        if (cibleTiroir == cible && (animationTiroir.Enabled || tiroirModules.Visible == ouvert))
        {
            return;
        }

        cibleTiroir = cible;
        // Starts from the current openness, so a reversal continues from wherever the drawer is.
        departTiroir = ouvertureTiroir;
        boutonModules.Actif = ouvert;
        // The outside-click filter is installed on the first call and then kept.
        if (clicHorsDuTiroir == null)
        {
            clicHorsDuTiroir = new DrawerOutsideClickFilter(this);
            Application.AddMessageFilter(clicHorsDuTiroir);
        }

        if (ouvert)
        {
            // The content is refreshed and laid out before the drawer is shown, so it appears at
            // its current openness.
            pageModules.RefreshWindows();
            LayoutModulesDrawer();
            tiroirModules.Visible = true;
            tiroirModules.BringToFront();
            tiroirModules.Refresh();
        }
        // Animates only when both animation switches allow it and the window handle exists;
        // otherwise it jumps to the target below.
        if (ModuleRegistry.IsModuleAllowed(StringResources.AnimationsFeature()) && EffectCatalog.IsAnimationAllowed(StringResources.DrawerAnimation()) && IsHandleCreated)
        {
            // The Tag marks the Tick handler as attached, so it is hooked only once.
            if (animationTiroir.Tag == null)
            {
                animationTiroir.Tag = true;
                animationTiroir.Tick += OnDrawerAnimationTick;
            }

            horlogeTiroir.Restart();
            animationTiroir.Start();
            return;
        }
        ouvertureTiroir = cibleTiroir;
        FinishDrawerAnimation();
    }

    private void AnimateDrawer()
    {
        // The elapsed fraction is clamped to [0, 1]. The ease-out 1 - (1 - t)^3 turns t = 0.5 into
        // 0.875, so when opening from 0 the drawer is 87.5% out at half time.
        double avancement = Math.Clamp(horlogeTiroir.Elapsed.TotalMilliseconds / DureeTiroir, 0, 1);
        double progression = 1 - Math.Pow(1 - avancement, 3);
        ouvertureTiroir = departTiroir + ((cibleTiroir - departTiroir) * progression);
        LayoutModulesDrawer();
        tiroirModules.Update();
        // Reaching the full duration ends the animation on the exact target.
        if (avancement >= 1)
        {
            FinishDrawerAnimation();
        }
    }

    private void FinishDrawerAnimation()
    {
        animationTiroir.Stop();
        LayoutModulesDrawer();
        // The drawer is hidden only when the target is closed.
        if (cibleTiroir < 0.5)
        {
            tiroirModules.Visible = false;
        }
        else
        {
            pageModules.Invalidate(true);
        }
    }

    private void LayoutModulesDrawer()
    {
        Control? parent = tiroirModules.Parent;
        if (parent == null)
        {
            return;
        }

        // Width is the lesser of the scaled 470 and the parent width minus 40, but never below
        // 260. A 1000-wide parent at scale 1 gives 470; a 280-wide parent gives 260.
        int largeur = Math.Min(ZoomState.ScaleValue(470), Math.Max(260, parent.ClientSize.Width - 40));
        // An openness of 0 puts the left edge at the parent's right edge, and 1 puts the drawer
        // flush right. With width 1000, drawer width 470 and openness 0.5, the left edge is at
        // 765.
        int gauche = parent.ClientSize.Width - (int)Math.Round(largeur * ouvertureTiroir);
        tiroirModules.SetBounds(gauche, 0, largeur, parent.ClientSize.Height);
    }

    private IReadOnlyList<FenetreModule> GetModuleWindows()
    {
        WindowSlot courante = SurfaceCourante;
        List<FenetreModule> modules = [];
        // Panels are sorted by the position of their key among visible global panels; keys not in
        // that list get int.MaxValue and go last. Ties put project panels first.
        List<string> ordre = blocsGlobaux.Where(b => b.Visible).Select(b => b.Key).ToList();
        IOrderedEnumerable<CollapsiblePanel> tries = blocsGlobaux
            .OrderBy(b =>
            {
                int rang = ordre.IndexOf(b.Key);
                return rang < 0 ? int.MaxValue : rang;
            })
            .ThenBy(b => b.Projet != null ? 0 : 1);
        TaskListPanel? page = courante.Page;
        // The current page's task and dialogue panels are listed ahead of the sorted ones.
        IEnumerable<CollapsiblePanel> connus = (page != null ? new[] { page.BlocTaches, page.BlocDialogue } : Array.Empty<CollapsiblePanel>()).Concat(tries);
        foreach (CollapsiblePanel bloc in connus)
        {
            ShareScope portee;
            string? lieu;
            // Placement is Fenetre for floating panels, Ici for the active desk, AutreBureau for
            // another desk, and Range when the panel is on no desk.
            if (fenetres.ContainsKey(bloc))
            {
                portee = ShareScope.Fenetre;
                lieu = null;
            }
            else if (FindBureauFor(bloc) is { } place)
            {
                portee = ReferenceEquals(place.Item2, courante.BureauActif) ? ShareScope.Ici : ShareScope.AutreBureau;
                lieu = BureauWindowTitle(place.Item1, place.Item2);
            }
            else
            {
                portee = ShareScope.Range;
                lieu = null;
            }

            string cle = StripInstanceSuffix(bloc.Key);
            bool copie = HasInstanceSuffix(bloc);
            // A personal manifest is looked up only for keys with the personal prefix.
            ModuleManifest? perso = cle.StartsWith(StringResources.PersonalPrefix(), StringComparison.OrdinalIgnoreCase) ? ModuleStore.FindModule(cle) : null;
            string origine = bloc.Projet != null ? StringResources.GetString276() : cle.StartsWith(StringResources.PersonalPrefix(), StringComparison.OrdinalIgnoreCase) ? StringResources.PersonalLabel() : StringResources.BuiltInLabel();
            // The recorded usage date in utilises takes precedence over the manifest's creation
            // date.
            DateTimeOffset? creeLe = utilises.TryGetValue(cle, out DateTimeOffset memoire) ? memoire : perso?.CreeLe;
            // Instance copies get the silent description and no manifest.
            modules.Add(new FenetreModule(bloc.Key, BuildBlocTitle(bloc), copie ? StringResources.SilentDescription() : GetBlocTitle(bloc, perso), NormalizeSection(bloc.Key), portee, lieu, copie ? null : perso, IsSpecialKey(cle), copie, origine, creeLe));
        }

        return modules;
    }

    /// <summary>
    /// Five fixed keys map to fixed descriptions. After them, the personal manifest wins, then the
    /// built-in registry entry for the normalized section, and finally GetString138.
    /// </summary>
    private static string GetBlocTitle(CollapsiblePanel bloc, ModuleManifest? perso)
    {
        string cle = StripInstanceSuffix(bloc.Key);
        if (cle == StringResources.GetString329())
        {
            return StringResources.ModuleDescription1();
        }

        if (cle == StringResources.ModuleKey2())
        {
            return StringResources.ModuleDescription2();
        }

        if (cle == StringResources.ModuleKey3())
        {
            return StringResources.ModuleDescription3();
        }

        if (cle == StringResources.ModuleKey4())
        {
            return StringResources.ModuleDescription4();
        }

        if (cle == StringResources.ModuleKey5())
        {
            return StringResources.ModuleDescription5();
        }

        if (perso != null)
        {
            return perso.Description;
        }

        string? section = NormalizeSection(bloc.Key);
        if (section == null)
        {
            return StringResources.GetString138();
        }

        return ModuleRegistry.Integres.FirstOrDefault(m => m.Cle == section)?.Description ?? StringResources.GetString138();
    }

    private CollapsiblePanel FindBloc(string cle)
    {
        // Searches only the current surface.
        return FindBlock(SurfaceCourante, cle);
    }
}
