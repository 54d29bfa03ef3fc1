using Microsoft.Win32;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Animation;
using App.Planning;
using AiSelection;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;
using Timer = System.Windows.Forms.Timer;
namespace Dashboard;

sealed partial class MainForm : Form
{
    /// <summary>Rétablit le dernier état de <paramref name="depuis"/> différent de l'état courant,
    /// qui passe alors dans <paramref name="vers"/>.</summary>
    void RestoreDeskLayout(List<string> depuis, List<string> vers)
    {
        // The undo snapshot is pushed before the stacks are walked; the current state is
        // serialized separately so it can be moved onto the opposite stack only once a differing
        // entry is found.
        PushUndoState();
        string f = SerializeState();
        while (depuis.Count > 0)
        {
            string s = depuis[^1];
            depuis.RemoveAt(depuis.Count - 1);
            // An entry equal to the current serialized state is dropped without counting as a
            // step, so undo or redo always lands on a layout that actually differs; if every entry
            // matches, the stacks are just drained and nothing is applied.
            if (s == f) continue;
            vers.Add(f);
            // A string that deserializes to null still consumes the step: the current state has
            // already gone to the opposite stack, but no layout is applied.
            if (JsonSerializer.Deserialize<LayoutState>(s) is { } e)
                ApplyLayout(e);
            return;
        }
    }

    /// <summary>Ramène les bureaux et les fenêtres à l'état enregistré.</summary>
    void ApplyLayout(LayoutState cible)
    {
        LayoutState actuel = BuildState();
        chargementBureaux = true;
        try
        {
            // Les fenêtres que l'état enregistré ne décrit pas se ferment d'abord.
            foreach (CollapsiblePanel bloc in fenetres.Keys.Where(ouvert => !cible.Fenetres.Any(f => f.Cle == ouvert.Key)).ToList())
                CloseWindow(bloc);
            var places = new HashSet<CollapsiblePanel>();
            // The workspace surface is processed first. A block can be placed only once across all
            // surfaces (see places), so the workspace surface gets first claim on any block also
            // named in another surface's saved layout.
            foreach (WindowSlot surface in surfaces.Values.OrderBy(s => s == surfaceWorkspace ? 0 : 1).ToList())
            {
                // A surface missing from the saved state, or saved with no desks, keeps its
                // current layout instead of being emptied.
                SavedLayout visee = cible.Surfaces.GetValueOrDefault(surface.Cle) is { Bureaux.Count: > 0 } enregistree
                    ? enregistree
                    : actuel.Surfaces[surface.Cle];
                // On démonte le surplus d'abord.
                while (surface.Bureaux.Count > visee.Bureaux.Count)
                {
                    Workspace dernier = surface.Bureaux[^1];
                    surface.Bureaux.Remove(dernier);
                    DisposeDisposition(surface, dernier.Disposition);
                }
                while (surface.Bureaux.Count < visee.Bureaux.Count) AddBureau(surface, StringResources.GetString138(), null);
                for (int co = 0; co < visee.Bureaux.Count; co++)
                {
                    Workspace bureau = surface.Bureaux[co];
                    SavedDesktop enregistre = visee.Bureaux[co];
                    bureau.Nom = UniqueBureauName(surface, enregistre.Nom);
                    var voulues = new List<CollapsiblePanel>();
                    foreach (string cle in DockLayoutPanel.ExtractKeys(enregistre.Disposition))
                    {
                        CollapsiblePanel? bloc = FindOrCreateBloc(surface, cle);
                        // places.Add rejects a block that an earlier desk or surface already took,
                        // so a key repeated in the saved data never puts one block in two
                        // dispositions.
                        if (bloc != null && MatchesProject(bloc, surface) && places.Add(bloc)) voulues.Add(bloc);
                    }
                    // Retrait d'abord, pose ensuite.
                    foreach (CollapsiblePanel bloc in bureau.Disposition.Blocs.Where(present => !voulues.Contains(present)).ToList())
                        bureau.Disposition.RemoveBloc(bloc);
                    foreach (CollapsiblePanel bloc in voulues.Where(voulu => !bureau.Disposition.Blocs.Contains(voulu)))
                    {
                        // A block is attached to one disposition at a time, so it is detached from
                        // its current desk before being added here.
                        DispositionOf(bloc)?.RemoveBloc(bloc);
                        bureau.Disposition.AddBloc(bloc, fenetres.ContainsKey(bloc));
                    }
                    // The saved split arrangement is applied only after the block set matches the
                    // saved keys, so every key it refers to has a block present.
                    bureau.Disposition.ApplyLayout(enregistre.Disposition, CollectBlockNames(bureau.Disposition));
                }
                // The saved active index may be out of range if the desk count changed; with one
                // desk or more it is clamped into 0..Count-1.
                surface.Actif = Math.Clamp(visee.Actif, 0, surface.Bureaux.Count - 1);
                foreach (Workspace colonne in surface.Bureaux)
                    colonne.Disposition.Visible = colonne == surface.BureauActif;
            }
            foreach (WindowBounds fenetre in cible.Fenetres)
            {
                if (surfaces.GetValueOrDefault(fenetre.Surface) is not { } surface) continue;
                if (FindBlock(surface, fenetre.Cle) is not { } bloc) continue;
                // A floating window is restored only for a block that ended up in some desk's
                // disposition; blocks left unplaced above get no window.
                if (FindBureauFor(bloc) is null) continue;                   // pas dans la disposition d'un bureau
                var bornes = new Rectangle(fenetre.Left, fenetre.Top, fenetre.Largeur, fenetre.Hauteur);
                if (fenetres.TryGetValue(bloc, out var hote))
                    hote.Bounds = bornes;
                else
                    OpenWindow(bloc, bornes, false);
            }
        }
        finally { chargementBureaux = false; }
        // The refresh and save steps run after the loading flag is cleared, so SaveBureaux records
        // the restored layout.
        RebuildBureauButtons();
        RefreshBlocks();
        UpdateLockState();
        SaveBureaux();
        pageModules.Rafraichir();
    }

    /// <summary>Vrai si le focus clavier est dans un champ de saisie : une touche de navigation
    /// lui revient alors à lui, pas à la disposition.</summary>
    bool IsTextInputFocused()
    {
        Control? c = ActiveControl;
        while (c is ContainerControl cc && cc.ActiveControl is { } a && a != cc) c = a;
        for (Control? e = c; e != null; e = e.Parent)
            if (e is TextBoxBase or ComboBox or NumericUpDown or AnnotationPanel or WebView2)
                return true;
        return false;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Les annulations ne partent pas d'un navigateur ou d'un champ de saisie.
        if ((keyData == (Keys.Control | Keys.Z) || keyData == (Keys.Control | Keys.Y)
             || keyData == (Keys.Control | Keys.Shift | Keys.Z))
            && !IsTextInputFocused())
        {
            // Ctrl+Y and Ctrl+Shift+Z both map to redo.
            if (keyData == (Keys.Control | Keys.Z)) Undo();
            else Redo();
            return true;
        }
        // Les fleches changent de bureau quand le focus est dans la zone de
        // disposition — hors des champs de saisie, qui gardent les leurs.
        if (keyData is Keys.Left or Keys.Right && bureauxAuClavier
            && ReferenceEquals(pageVisible, pageWorkspace) && !IsTextInputFocused())
        {
            WindowSlot s = surfaceWorkspace;
            // Clamped rather than wrapped: Left on the first desk or Right on the last leaves the
            // desk unchanged, yet the key is still consumed.
            int n = Math.Clamp(s.Actif + (keyData == Keys.Left ? -1 : 1), 0, s.Bureaux.Count - 1);
            if (n != s.Actif) SelectBureauAt(n);
            return true;
        }
        // Les fleches passent à l'autre projet quand la page visible est celle d'un projet.
        if (keyData is Keys.Left or Keys.Right && projetsAuClavier
            && pageVisible is TaskListPanel && !IsTextInputFocused())
        {
            SelectAdjacentTab(keyData == Keys.Left ? -1 : 1);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void HookFormEvents()
    {
        MenuItemFactory.Ajouter = AddMemoAt;
        bool corrige = false;
        foreach (WorkspaceWindow memo in JsonFileStore.LoadItems())
        {
            // A detached memo from saved data is converted into one shown on all pages at 40,40,
            // and the corrected list is saved once after loading.
            if (memo.Decolle)
            {
                memo.Decolle = false;
                memo.Partout = true; memo.Left = 40; memo.Top = 40;
                corrige = true;
            }
            CreateMemo(memo);
        }
        if (corrige) PersistMemos();
        // Les memos suivent la surface affichée.
        centreWorkspace.SizeChanged += (_, _) => RefreshMemoVisibility();
        pages.SizeChanged += (_, _) => RefreshMemoVisibility();
        Move += (_, _) => RefreshMemoVisibility();
        Resize += (_, _) => RefreshMemoVisibility();
        var filtre = new ClickMessageFilter(this);
        Application.AddMessageFilter(filtre);
        FormClosed += (_, _) => Application.RemoveMessageFilter(filtre);
    }

    /// <summary>Crée la fenêtre d'un memo et l'attache à <see cref="memos"/>.</summary>
    PinnedNote CreateMemo(WorkspaceWindow memo)
    {
        var fenetre = new PinnedNote(memo) { Owner = this };
        fenetre.Modifie += OnChangeApplied;
        fenetre.Deplace += OnMemoMoved;
        fenetre.BasculeDemandee += OnMemoSurfaceToggled;
        fenetre.AgrandissementDemande += OnMemoMaximizeToggled;
        fenetre.SuppressionDemandee += OnMemoDeleteRequested;
        fenetre.HauteurVoulue += OnMemoDesiredHeight;
        memos.Add(fenetre);
        return fenetre;
    }

    /// <summary>La fenêtre grandit jusqu'à <paramref name="hauteur"/> — bornée ici à la place
    /// de la surface qui l'accueille.</summary>
    void OnMemoDesiredHeight(PinnedNote fenetre, int hauteur)
    {
        WorkspaceWindow memo = fenetre.Memo;
        if (memo.Agrandi || GetMemoHost(memo) is not { } hote) return;
        // Growth is capped at the host's client height and the memo never shrinks here; a request
        // at or below the current height is ignored. Example: host 500 high, request 700 gives
        // 500; if the memo is already 500, nothing happens.
        int h = Math.Min(hauteur, hote.ClientSize.Height);
        if (h <= memo.Hauteur) return;
        memo.Hauteur = h;
        ClampMemoToSurface(memo, hote);
        PersistMemos();
        if (fenetre.Visible) fenetre.SetTargetBounds(ToScreenBounds(ComputeMemoBounds(memo, hote), hote), true);
    }

    /// <summary>Le bureau du memo — un memo dont le bureau a disparu revient dans le premier.</summary>
    static Workspace FindDeskForMemo(WorkspaceWindow memo, WindowSlot surface)
    {
        // Assumes the surface has at least one desk; the fallback id is written back so the memo
        // stays on that desk afterwards.
        Workspace bureau = surface.Bureaux.FirstOrDefault(b => b.Id == memo.Bureau) ?? surface.Bureaux[0];
        memo.Bureau = bureau.Id;
        return bureau;
    }

    /// <summary>Enregistre la position de tous les memos ouverts.</summary>
    void PersistMemos() => JsonFileStore.SaveItems(memos.Select(f => f.Memo));

    void AddMemoAt(Point a)
    {
        WindowSlot surface = SurfaceMemos;
        Point client = surface.Hote.PointToClient(a);
        WorkspaceWindow memo = new()
        {
            Surface = surface.Cle, Bureau = surface.BureauActif.Id,
            Left = client.X - 12, Top = client.Y - 10,
            // Une nouvelle note prend la couleur de la dernière.
            Couleur = memos.LastOrDefault()?.Memo.Couleur
        };
        ClampMemoToSurface(memo, surface.Hote);
        PinnedNote fenetre = CreateMemo(memo);
        PersistMemos();
        RefreshMemoVisibility();
        fenetre.ActivateAndFocus();
    }

    /// <summary>Garde <paramref name="a"/> dans la surface — la place a pu changer de taille.</summary>
    static void ClampMemoToSurface(WorkspaceWindow a, Control b)
    {
        // Math.Max(0, ...) keeps the upper bound from going negative when the memo is wider or
        // taller than the host, which would make Math.Clamp throw; such a memo is pinned to 0.
        a.Left = Math.Clamp(a.Left, 0, Math.Max(0, b.ClientSize.Width - a.Largeur));
        a.Top = Math.Clamp(a.Top, 0, Math.Max(0, b.ClientSize.Height - a.Hauteur));
    }

    /// <summary>L'hôte de la surface demandée, ou null si on n'a pas pu la nommer.</summary>
    Control? GetSurfaceHost(string a) => FindSurface(a)?.Hote;

    /// <summary>La surface où vivent les memos : celle du mode simple s'il est affiché, la courante sinon.</summary>
    WindowSlot SurfaceMemos
        => ecranSimple is { Visible: true } && surfaceSimple is { } simple ? simple : SurfaceCourante;

    /// <summary>La surface nommée — celle du mode simple si c'est elle qui l'est, sinon parmi les surfaces.</summary>
    WindowSlot? FindSurface(string a) => a == surfaceSimple?.Cle ? surfaceSimple : surfaces.GetValueOrDefault(a);

    /// <summary>L'hôte où <paramref name="memo"/> est montré : toutes les pages s'il est partout,
    /// sinon sa surface — null si elle n'existe pas.</summary>
    Control? GetMemoHost(WorkspaceWindow memo) => memo.Partout ? pages : GetSurfaceHost(memo.Surface);

    /// <summary>Le rectangle de la fenêtre d'un memo dans la surface demandée.</summary>
    static Rectangle ComputeMemoBounds(WorkspaceWindow memo, Control surface)
    {
        if (!memo.Agrandi) return new(memo.Left, memo.Top, memo.Largeur, memo.Hauteur);
        // A maximized memo is three times its stored size, capped by the host, and centred on the
        // stored rectangle. Example: 200x100 at 50,50 on a 500x400 host gives 500x300, x =
        // 50+100-250 = -100 clamped to 0, y = 50+50-150 = -50 clamped to 0.
        Size taille = new(
            Math.Min(memo.Largeur * 3, surface.ClientSize.Width),
            Math.Min(memo.Hauteur * 3, surface.ClientSize.Height));
        int x = memo.Left + memo.Largeur / 2 - taille.Width / 2;
        int y = memo.Top + memo.Hauteur / 2 - taille.Height / 2;
        return new(
            Math.Clamp(x, 0, Math.Max(0, surface.ClientSize.Width - taille.Width)),
            Math.Clamp(y, 0, Math.Max(0, surface.ClientSize.Height - taille.Height)),
            taille.Width, taille.Height);
    }

    static Rectangle ToScreenBounds(Rectangle rectangle, Control controle)
        => new(controle.PointToScreen(rectangle.Location), rectangle.Size);

    /// <summary>Masque les memos pendant <paramref name="millisecondes"/> ms, celui en cours d'édition compris.</summary>
    void ScheduleMemoReveal(int millisecondes)
    {
        retourMemos?.Stop();
        if (millisecondes <= 0)
        {
            // Zero or a negative delay reveals the memos immediately and cancels any pending
            // reveal.
            memosCachesJusquA = DateTime.MinValue;
            RefreshMemoVisibility();
            return;
        }
        memosCachesJusquA = DateTime.Now.AddMilliseconds(millisecondes);
        foreach (PinnedNote fenetre in memos.Where(f => f.Visible)) fenetre.Hide();
        retourMemos ??= new();
        retourMemos.Interval = millisecondes;
        // Unsubscribing before subscribing keeps the handler attached once, however often the
        // timer is reused.
        retourMemos.Tick -= OnMemoRevealTimer;
        retourMemos.Tick += OnMemoRevealTimer;
        retourMemos.Start();
    }

    private void OnMemoRevealTimer(object? expediteur, EventArgs a)
    {
        retourMemos?.Stop();
        memosCachesJusquA = DateTime.MinValue;
        RefreshMemoVisibility();
    }

    void RefreshMemoVisibility()
    {
        if (!bureauxCharges) return;         // tant que les bureaux ne sont pas en place
        // While the hide period runs, no refresh may show memos again, whatever event triggers it.
        if (DateTime.Now < memosCachesJusquA) return;
        bool visible = Visible && WindowState != FormWindowState.Minimized;
        WindowSlot surfaceAffichee = SurfaceMemos;
        foreach (PinnedNote fenetre in memos)
        {
            var memo = fenetre.Memo;
            WindowSlot? surface = memo.Partout ? null : FindSurface(memo.Surface);
            // Called for every memo on each refresh, so a memo whose desk was removed is moved to
            // the first desk here.
            Workspace? colonne = surface is null ? null : FindDeskForMemo(memo, surface);
            fenetre.SetPageName(surface is null ? null : BureauWindowTitle(surface, colonne!));
            Control? hote = memo.Partout
                            || (surface == surfaceAffichee && colonne == surfaceAffichee.BureauActif)
                ? GetMemoHost(memo) : null;
            bool montrerIci = visible && hote != null;
            if (montrerIci) // la place peut avoir changé de forme depuis le dernier passage
            {
                ClampMemoToSurface(memo, hote!);
                fenetre.SetTargetBounds(ToScreenBounds(ComputeMemoBounds(memo, hote!), hote!), false);
            }
            if (montrerIci && !fenetre.Visible) fenetre.Show(this);
            else if (!montrerIci && fenetre.Visible) fenetre.Hide();
        }
    }

    /// <summary>Memorise la position d'un memo apres un deplacement.</summary>
    void OnMemoMoved(PinnedNote fenetre)
    {
        WorkspaceWindow memo = fenetre.Memo;
        if (GetMemoHost(memo) is { } hote)
        {
            Point client = hote.PointToClient(fenetre.Location);
            if (memo.Agrandi)
            {
                // The stored size is the thumbnail, so a maximized window's geometry is divided by
                // three and re-centred, not copied, mirroring ComputeMemoBounds; the minimum
                // window size is a floor.
                memo.Largeur = Math.Max(fenetre.MinimumSize.Width, fenetre.Width / 3);
                memo.Hauteur = Math.Max(fenetre.MinimumSize.Height, fenetre.Height / 3);
                memo.Left = client.X + fenetre.Width / 2 - memo.Largeur / 2;
                memo.Top = client.Y + fenetre.Height / 2 - memo.Hauteur / 2;
            }
            else
            {
                memo.Largeur = fenetre.Width; memo.Hauteur = fenetre.Height;
                memo.Left = client.X; memo.Top = client.Y;
            }
            ClampMemoToSurface(memo, hote);
        }
        PersistMemos();
        RefreshMemoVisibility();
    }

    /// <summary>Bascule d'un memo entre miniature et grandeur, tenue centrée sur la miniature.</summary>
    void OnMemoMaximizeToggled(PinnedNote fenetre)
    {
        WorkspaceWindow memo = fenetre.Memo;
        memo.Agrandi = !memo.Agrandi;
        fenetre.UpdateTextSize();
        PersistMemos();
        if (GetMemoHost(memo) is { } hote && fenetre.Visible) fenetre.SetTargetBounds(ToScreenBounds(ComputeMemoBounds(memo, hote), hote), true);
        fenetre.Invalidate(true);
    }

    /// <summary>Envoie un memo sur tous les bureaux ou le ramène au bureau affiché, en le recasant près de sa position.</summary>
    void OnMemoSurfaceToggled(PinnedNote fenetre)
    {
        WorkspaceWindow memo = fenetre.Memo;
        WindowSlot surfaceAffichee = SurfaceMemos;
        memo.Partout = !memo.Partout;
        // Un memo qui revient d'un passage partout se place sur le bureau affiché.
        if (!memo.Partout)
        {
            memo.Surface = surfaceAffichee.Cle;
            memo.Bureau = surfaceAffichee.BureauActif.Id;
        }
        Control hote = memo.Partout ? pages : surfaceAffichee.Hote;
        Point client = hote.PointToClient(fenetre.Location);
        memo.Left = memo.Agrandi ? client.X + fenetre.Width / 2 - memo.Largeur / 2 : client.X;
        memo.Top = memo.Agrandi ? client.Y + fenetre.Height / 2 - memo.Hauteur / 2 : client.Y;
        ClampMemoToSurface(memo, hote);
        PersistMemos();
        RefreshMemoVisibility();
        fenetre.ShowAnnouncement();
    }

    /// <summary>Supprime un memo — son texte reste dans le journal.</summary>
    void OnMemoDeleteRequested(PinnedNote fenetre)
    {
        fenetre.SaveNow();
        // SaveNow runs before removal so the text logged below is the latest; a window no longer
        // in the list is left untouched.
        if (!memos.Remove(fenetre)) return;
        if (!fenetre.EstVide) LogEvent(StringResources.aVt() + TextFormatter.Shorten(fenetre.Memo.Texte.ReplaceLineEndings(StringResources.GetString197()).Trim(), 60) + StringResources.GetString294());
        PersistMemos();
        // La fenêtre se ferme en s'effaçant, puis est libérée.
        fenetre.CloseAnimated(() => { fenetre.Close(); fenetre.Dispose(); });
    }

    void ConfirmDeleteAllMemos(IWin32Window a)
    {
        if (memos.Count == 0)
        {
            MessageDialog.Ask(a, StringResources.aVU(), StringResources.aVu()); return;
        }
        if (MessageDialog.Ask(a, StringResources.aVV() + (memos.Count == 1 ? StringResources.aVw() : $"{StringResources.aVv()}{memos.Count}{StringResources.aVW()}")
                      + StringResources.aVX(), StringResources.aVu(),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        int n = memos.Count;
        // ToList : on retire pendant l'itération — la fenêtre se désabonne à la fermeture.
        foreach (PinnedNote fenetre in memos.ToList()) { fenetre.Close(); fenetre.Dispose(); }
        memos.Clear();
        PersistMemos();
        LogEvent(TextFormatter.Pluralize(n, StringResources.aVx()) + StringResources.aVY());
    }

    /// <summary>Enregistre le contenu de toutes les fenêtres des memos.</summary>
    void SaveAllMemos()
    {
        foreach (PinnedNote fenetre in memos) fenetre.SaveNow();
    }

    /// <summary>Nouvelle note a la souris — clic droit sur une zone vide libre.</summary>
    void ShowContextMenu(nint hWnd, Point ecran)
    {
        if (IsDisposed || !Visible || MenuItemFactory.Ajouter == null) return;
        // No menu is offered while another form of the application is in front.
        if (Form.ActiveForm is { } f && f != this) return;   // ce n'est plus notre fenêtre devant
        Control? controle = Control.FromHandle(hWnd);
        if (controle?.FindForm() != this) return;        // ce n'est plus notre fenêtre devant
        if (controle is TextBoxBase or ComboBox or UpDownBase)
            return;                                     // champ de saisie : menu natif
        if (controle.GetType().Namespace?.StartsWith(StringResources.aVy(), StringComparison.Ordinal) == true)
            return;                                     // WebView2 : menu de Chromium
        // Walks up the parents; reaching null before pages or the simple screen means the click
        // was outside the memo surfaces.
        for (Control? c = controle; c != pages && c != ecranSimple; c = c.Parent)
            if (c == null) return;                      // hors des surfaces — barre, boutons
        if (HasOpenPopupWindows()) return;              // un autre menu est déjà ouvert : pas d'empilement
        ContextMenuStrip menu = new();
        menu.Items.Add(MenuItemFactory.CreateMenuItem(() => ecran));
        // Disposal is deferred with BeginInvoke because the menu is still inside its own Closed
        // event.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        Placement.ShowDropDownAt(menu, ecran);
    }

    /// <summary>Vrai si un menu déroulant est ouvert en ce moment même sur le thread d'interface.</summary>
    /// <remarks>Un seul menu à la fois : le suivant refuse aussi longtemps que le premier est là.</remarks>
    static bool HasOpenPopupWindows()
    {
        bool ouvert = false;
        EnumThreadWindows(GetCurrentThreadId(), (fenetre, _) =>
        {
            // Returning true continues the enumeration; hidden or disabled windows are skipped.
            if (!IsWindowVisible(fenetre) || !IsWindowEnabled(fenetre)) return true;
            var nom = new StringBuilder(256);
            GetClassName(fenetre, nom, nom.Capacity);
            // #32768 is the system class name of native popup menus; ToolStripDropDown covers the
            // Windows Forms menus.
            if (nom.ToString() == "#32768" || Control.FromHandle(fenetre) is ToolStripDropDown)
            {
                ouvert = true;
                // Returning false ends the enumeration at the first open menu found.
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return ouvert;
    }

    /// <summary>Connecte les flux aux affichages.</summary>
    void SubscribeEvents()
    {
        MultitaskToggle.RassemblerDemande += ShowReunionResult;
        SettingsWatcher.Relu += LoadConfig;
        MultitaskToggle.Change += ShowProjectAction;
        AiSelector.Change += ShowProjectStatus;
        AiSelector.ReglerDemande += OpenSettingsAndRefresh;
        QuotaTracker.QuotaClaude = GetClaudeQuota;
        QuotaTracker.RechargeClaude = GetClaudeRechargeTime;
        ContextResolver.ProjetAffiche = GetCurrentProject;
        QuotaTracker.Change += QueueRefresh;
    }

    /// <summary>Le pourcentage de quota à afficher pour Claude.</summary>
    string? GetClaudeQuota() => BuildQuotaAlert(Math.Min(config.CreditLimitFor(null), config.SeuilEconomieEffectif), StringResources.GetString138(), null);
    /// <summary>La prochaine recharge de quota Claude.</summary>
    DateTimeOffset? GetClaudeRechargeTime() => UsageWindows.GetWindowRows(etat.Derniere)
        .Select(ligne => ligne.Item2)
        .Where(IsWindowLimitReached)
        .Max(fenetre => fenetre.Reinitialisation);

    /// <summary>Le projet de la réunion : celui du panneau affiché, sinon le premier ouvert.</summary>
    void ShowReunionResult()
    {
        Project? projet;
        Config2? tache;
        if (ecranSimple is { Visible: true } eb) (projet, tache) = eb.Affichee;
        else if (pageVisible is not TaskListPanel p) (projet, tache) = (null, null);
        else (projet, tache) = (p.Projet, p.TacheOuverte);
        // With no project shown, the most recently active open project that has tasks is used.
        if (projet == null) projet = ouverts.Where(o => o.Taches.Count > 0).OrderByDescending(o => o.Taches.Max(t => t.FinLe ?? t.DebutLe ?? t.CreeeLe)).FirstOrDefault();
        // A merge is attempted only when the orchestrator finds a group root; otherwise the event
        // is only logged.
        if (projet == null || TaskOrchestrator.FindGroupRoot(projet, tache) == null)
        {
            LogEvent(projet == null ? StringResources.avA() : StringResources.aVZ() + projet.Nom + StringResources.aVz());
            return;
        }
        var resultat = orchestrateur.MergeAllEligibleTasks(projet, tache);
        foreach (var (ecartee, raison) in resultat.Ecartees)
            LogEvent(StringResources.aVZ() + projet.Nom + StringResources.acc() + ecartee.Titre + StringResources.ava() + raison + StringResources.GetString232());
        // With no root, nothing was merged; the message depends on whether tasks were set aside.
        if (resultat.Racine is not { } racine)
        {
            MessageDialog.Ask(this, resultat.Ecartees.Count > 0 ? StringResources.avb() : StringResources.avB(),
                StringResources.GetString161(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        int nb = resultat.Nombre;
        LogEvent(StringResources.aVZ() + projet.Nom + StringResources.GetString235() + nb + StringResources.GetString197()
          + (nb > 1 ? StringResources.avc() : StringResources.avC()) + StringResources.avD() + racine.Titre + StringResources.GetString294());
        if (resultat.Ecartees.Count > 0)
            MessageDialog.Ask(this, (resultat.Ecartees.Count == 1 ? StringResources.avE() : resultat.Ecartees.Count + StringResources.avd())
                + StringResources.ave(), StringResources.GetString161(),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Le panneau simple n'est pas un bureau : on y montre directement la réunion démarrée ici.
        if (ecranSimple is { Visible: true } eb2) eb2.MontrerReunion(projet, racine);
        else if (pagesProjets.FirstOrDefault(t => t.Projet == projet) is { } cible)
        {
            NavigateToPage(cible);
            cible.ShowTaskDetail(racine, null);
        }
        RefreshStatus();
    }

    /// <summary>Applique les reglages apres fermeture des options.</summary>
    void UpdateBetaVisibility()
    {
        if (basculeAffichage is not null) basculeAffichage.Visible = config.Beta;
        // Turning beta off while the simple screen is shown leaves that mode too, since its toggle
        // becomes hidden.
        if (!config.Beta && ecranSimple is { Visible: true }) ApplyScreenMode(false, false);
    }
}
