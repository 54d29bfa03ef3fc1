/*
 * A dialog lists one status row per AI provider and lets the user install each tool, sign in, pick
 * a subscription or a model, switch between subscription and token mode, make a row the active
 * provider, and test a connection. All settings are read fresh through AppSettings.LoadSettings
 * and written through TrySave, which sets Change so the caller can tell whether anything was
 * saved. Reload fills every row from the settings, RefreshLineStateAsync probes one provider off
 * the UI thread, and RenderLine turns a row's state into its text and button. A four-second timer
 * polls only rows that wait for a browser sign-in. RelayoutControls places every control by hand,
 * scaled to the screen DPI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;
using SuiviClaude;
using Button = System.Windows.Forms.Button;

namespace Dashboard;

/// <summary>
/// Owns the rows and the optional project. Callers read Change and ProjetModifie after the dialog
/// closes.
/// </summary>
internal sealed class AiProvidersForm : Form
{
    /// <summary>
    /// Optional callback run by the Claude row's button when that row is active, connected and not
    /// in token mode; when null, that row runs a usage test instead.
    /// </summary>
    private readonly Action? compteClaude;
    private readonly Project? projet;
    private readonly Action? projetChange;
    /// <summary>
    /// Created only when a project is passed to the constructor, so every use checks it for null.
    /// </summary>
    private readonly Button? boutonProjet;
    private readonly Panel entete;
    private readonly Panel zone;
    private readonly Panel barre;
    /// <summary>
    /// One row per provider in Ias, in that order; Reload, RenderLine and RelayoutControls all walk
    /// this array.
    /// </summary>
    private readonly AiStatusBar[] lignes;
    private readonly ChoiceBar forces;
    private readonly Label notePuissance;
    private readonly Label titreJetons;
    private readonly Label aideAvance;
    private readonly Label etatCle;
    private readonly Label texteLimite;
    private readonly Label aideJetons;
    private readonly SegmentedControl limite;
    private readonly Button boutonCle;
    private readonly Button avance;
    private readonly Button fermer;
    /// <summary>
    /// Runs every 4000 ms while at least one row waits for a sign-in; RefreshAllAsync stops it once
    /// no row has Attente set.
    /// </summary>
    private readonly System.Windows.Forms.Timer sondage;
    /// <summary>
    /// Re-entrancy guard for RelayoutControls, because setting bounds can raise Resize, which calls
    /// RelayoutControls again.
    /// </summary>
    private bool disposition;
    /// <summary>
    /// True only while Reload sets limite.Index, so that OnLimitChosen ignores that change and does
    /// not save it back.
    /// </summary>
    private bool remplissage;
    private bool montreAvance;
    /// <summary>
    /// Key read from a shared file by ReadSharedOpenRouterKey; non-null only when the OpenRouterCle
    /// setting holds the resource-138 value, and cleared once a key is saved.
    /// </summary>
    private string? cleUnX;
    /// <summary>
    /// Last Claude measurement, loaded in Reload; GetQuotaText shows no Claude quota while it is
    /// null.
    /// </summary>
    private Mesure? mesureClaude;

    public bool Change { get; private set; }

    public bool ProjetModifie { get; private set; }

    public AiProvidersForm(Action? accountAction) : this(accountAction, null, null)
    {
    }

    /// <summary>
    /// Creates all controls first and wires their events; Reload runs last so the rows already
    /// exist when it fills them. The one-argument overload passes no project, so no project button
    /// is made.
    /// </summary>
    public AiProvidersForm(Action? accountAction, Project? project, Action? projectChanged)
    {
        entete = new BufferedPanel { Dock = DockStyle.Top, BackColor = Palette2.Fond };
        zone = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Palette2.Fond };
        barre = new BufferedPanel { Dock = DockStyle.Bottom, BackColor = Palette2.Barre };
        forces = new ChoiceBar();
        notePuissance = new Label { AutoSize = false, Font = new Font(StringResources.GetString162(), 9.0f), ForeColor = Palette2.TexteDiscret, BackColor = Palette2.Fond, Visible = false };
        titreJetons = new Label { AutoSize = false, Text = Translator.Translate(StringResources.GetString3906()), Font = new Font(StringResources.GetString164(), 10.0f), ForeColor = Palette2.Texte, BackColor = Palette2.Fond, AutoEllipsis = true };
        aideAvance = new Label { AutoSize = false, Font = new Font(StringResources.GetString162(), 9.0f), ForeColor = Palette2.TexteDiscret, BackColor = Palette2.Fond };
        etatCle = new Label { AutoSize = false, Font = new Font(StringResources.GetString162(), 9.5f), ForeColor = Palette2.TexteDiscret, BackColor = Palette2.Fond, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        texteLimite = new Label { AutoSize = false, Text = Translator.Translate(StringResources.GetString3907()), Font = new Font(StringResources.GetString162(), 9.5f), ForeColor = Palette2.Texte, BackColor = Palette2.Fond, TextAlign = ContentAlignment.MiddleLeft };
        aideJetons = new Label { AutoSize = false, Font = new Font(StringResources.GetString162(), 9.0f), ForeColor = Palette2.TexteDiscret, BackColor = Palette2.Fond, AutoEllipsis = true };
        limite = new SegmentedControl();
        sondage = new System.Windows.Forms.Timer { Interval = 4000 };
        compteClaude = accountAction;
        projet = project;
        projetChange = projectChanged;
        this.Text = Translator.Translate(StringResources.GetString3908());
        this.Icon = Palette2.Icone;
        this.Font = new Font(StringResources.GetString162(), 10.0f);
        this.BackColor = Palette2.Fond;
        this.ForeColor = Palette2.Texte;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = this.MinimizeBox = false;
        this.AutoScaleDimensions = new SizeF(96f, 96f);
        this.AutoScaleMode = AutoScaleMode.Dpi;
        this.ClientSize = new Size(720, 700);
        this.StartPosition = FormStartPosition.CenterParent;
        this.ShowInTaskbar = false;
        this.DoubleBuffered = true;
        entete.Paint += OnHeaderPaint;
        barre.Paint += OnBarPaint;
        // Builds a row for each provider in ModelRouter.Toutes. Each lambda below captures its own
        // row, so one handler serves every row.
        lignes = Ias.Select(fournisseur => new AiStatusBar(fournisseur)).ToArray();
        foreach (AiStatusBar ligne in lignes)
        {
            ligne.ModeChoisi += mode => SetLineMode(ligne, mode);
            ligne.Bouton.Click += async (_, _) => await InstallAndConnectAsync(ligne);
            ligne.Modeles.Choisi += index => ApplyModelChoice(ligne, index);
            ligne.Modeles.Ouvrir += () => ShowModelMenu(ligne);
            ligne.DeplieChange += () => OnLineExpanded(ligne);
            ligne.PreciserDemande += point => ShowSubscriptionMenu(ligne, point);
            // Only the custom provider row gets a settings gear, and it opens the same dialog as
            // that row's connect button.
            if (ligne.Fournisseur == AiProvider.Perso)
            {
                ligne.AvecReglages = true;
                ligne.ReglagesDemandes += async () => await ConfigureCustomLineAsync(ligne);
            }
            // Hovering a benchmarked row previews that provider in the comparison bar;
            // OnLineMouseLeave puts back the pinned or active one.
            if (BenchmarkData.Toutes.Contains(ligne.Fournisseur))
            {
                ligne.MouseEnter += (_, _) => forces.SelectedItem = ligne.Fournisseur;
                ligne.Bouton.MouseEnter += (_, _) => forces.SelectedItem = ligne.Fournisseur;
                ligne.MouseLeave += OnLineMouseLeave;
            }
        }
        forces.Bascule += OnChoiceBarToggled;
        boutonCle = Palette2.CreateBarButton(StringResources.GetString138(), 170, OnKeyButtonClick);
        // One segment per entry in Limites, in the same order, so a segment index is also an index
        // into Limites.
        limite.Elements = Limites.Select(FormatLimit).ToArray();
        limite.Choisi += OnLimitChosen;
        aideAvance.Text = Translator.Translate(StringResources.GetString3909());
        zone.Controls.AddRange([.. lignes, notePuissance, forces, titreJetons, aideAvance, etatCle, boutonCle, texteLimite, limite, aideJetons]);
        if (project is not null)
        {
            boutonProjet = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString3910()), 170, OnProjectButtonClick);
            barre.Controls.Add(boutonProjet);
        }
        avance = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString3911()), 130, OnAdvancedClick);
        fermer = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString246()), 130, OnCloseClick);
        fermer.BackColor = VertFonce;
        fermer.ForeColor = Color.White;
        fermer.Font = new Font(StringResources.GetString162(), 10.5f, FontStyle.Bold);
        fermer.FlatAppearance.BorderColor = Vert;
        // Setting CancelButton lets Escape close the dialog like the close button does.
        this.CancelButton = fermer;
        barre.Controls.AddRange([avance, fermer]);
        this.Controls.AddRange([zone, entete, barre]);
        zone.Resize += OnZoneResize;
        barre.Resize += OnBarResize;
        this.Shown += OnShown;
        sondage.Tick += OnPollTick;
        QuotaService.Change += OnQuotaChanged;
        this.FormClosed += OnFormClosed;
        Placement.AttachFormHandlers(this);
        // The form has no handle yet, so RelayoutControls returns early here; OnShown lays out for
        // real, and this call only sets visibility and the button text.
        SetAdvanced(false);
        Reload();
    }

    /// <summary>
    /// The timer and the static QuotaService subscription are released here as well as in
    /// OnFormClosed. Removing a handler that is already gone does nothing, so the double removal is
    /// harmless.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            sondage.Dispose();
            QuotaService.Change -= OnQuotaChanged;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The quota event may arrive on any thread. BeginInvoke queues the reload on the UI thread,
    /// and ReloadIfAlive checks disposal again because the form can close before the queued call
    /// runs.
    /// </summary>
    private void OnQuotaChanged()
    {
        if (this.IsDisposed || !this.IsHandleCreated)
        {
            return;
        }
        this.BeginInvoke(new Action(ReloadIfAlive));
    }

    /// <summary>
    /// Rebuilds every row from the saved settings without probing any provider; probing is left to
    /// RefreshLineStateAsync. The rows are filled first and rendered afterward, so RenderLine sees
    /// the final cleUnX.
    /// </summary>
    private void Reload()
    {
        AppSettings config = AppSettings.LoadSettings();
        AiProvider actif = ModelRouter.ProviderOf(config);
        mesureClaude = MonitorState.Load().Derniere;
        AiAuthReader.LoadChatGptPlan();
        foreach (AiStatusBar ligne in lignes)
        {
            // When the stored provider setting equals the resource-138 value, Claude is treated as
            // active; otherwise the row matching ModelRouter.ProviderOf is active. At most one row
            // ends up active.
            ligne.Active = config.FournisseurIa != StringResources.GetString138() && ligne.Fournisseur == actif || config.FournisseurIa == StringResources.GetString138() && ligne.Fournisseur == AiProvider.Claude;
            ligne.Jetons = ModelRouter.HasAccess(config, ligne.Fournisseur);
            string palier = PlanResolver.GetTier(ligne.Fournisseur);
            ligne.Palier = PlanResolver.ResolvePlanLabel(ligne.Fournisseur, palier);
            Abonnement? abonnement = PlanResolver.FindSubscription(ligne.Fournisseur, palier);
            ligne.Abonnement = ModelRouter.SubscriptionFor(config, ligne.Fournisseur).Nom;
            // For the active row in subscription mode, a subscription found from the detected plan
            // tier is saved when it differs from the configured one. The settings are then
            // reloaded so that later rows in this loop see the saved value.
            if (ligne.Active && !ligne.Jetons && abonnement is not null && abonnement.Cle != config.Abonnement && TrySave(new Dictionary<string, string>
            {
                [StringResources.GetString1366()] = abonnement.Cle,
            }))
            {
                Change = true;
                config = AppSettings.LoadSettings();
            }
            ligne.Modele = ModelRouter.ModelTokensId(config, ligne.Fournisseur);
            UpdateLinePlan(config, ligne);
            UpdateLineModels(config, ligne);
        }
        remplissage = true;
        // Picks the segment whose value lies within 0.001 of the saved limit. For example, 0.5
        // selects index 2, and a value not in Limites gives -1.
        limite.Index = Array.FindIndex(Limites, valeur => Math.Abs(valeur - config.LimiteEssaiUsd) < 0.001);
        remplissage = false;
        cleUnX = config.OpenRouterCle == StringResources.GetString138() ? ReadSharedOpenRouterKey() : null;
        foreach (AiStatusBar ligne in lignes)
        {
            RenderLine(ligne);
        }
        UpdateKeyStatus();
        MarkProjectLines(config);
        UpdatePowerNote(config);
    }

    /// <summary>
    /// Fills a row's plan, price and quota fields. The custom provider row never shows a plan type
    /// or price. The price falls back to DefaultPrice when the resolved subscription has none.
    /// </summary>
    private void UpdateLinePlan(AppSettings config, AiStatusBar ligne)
    {
        AiProvider fournisseur = ligne.Fournisseur;
        (Abonnement? abonnement, PlanResolver.SubscriptionSource origine) = PlanResolver.ResolveSubscription(config, fournisseur);
        ligne.Type = fournisseur == AiProvider.Perso ? null : PlanResolver.ResolvePlan(config, fournisseur);
        ligne.Origine = origine;
        ligne.APreciser = PlanResolver.IsPlanAmbiguous(config, fournisseur);
        ligne.Prix = fournisseur == AiProvider.Perso ? null : abonnement?.Prix ?? DefaultPrice(config, fournisseur);
        (string? quota, Color couleur) = GetQuotaText(config, fournisseur);
        ligne.Quota = quota;
        ligne.CouleurQuota = couleur;
    }

    /// <summary>
    /// Returns the quota text and its colour. Nothing is shown for the custom row or in token mode.
    /// Claude needs a saved measurement. For the other providers, the quota is summarised only when
    /// it has percentages. A reached quota without percentages gets a fixed red message.
    /// </summary>
    private (string? Texte, Color Couleur) GetQuotaText(AppSettings config, AiProvider fournisseur)
    {
        if (fournisseur == AiProvider.Perso || ModelRouter.HasAccess(config, fournisseur))
        {
            return (null, Palette2.TexteDiscret);
        }
        if (fournisseur == AiProvider.Claude)
        {
            if (mesureClaude is null)
            {
                return (null, Palette2.TexteDiscret);
            }
            return QuotaService.GetProviderSummary(config, fournisseur, mesureClaude, config.CreditLimitFor(null));
        }
        QuotaIa quota = QuotaService.GetQuotaMerged(config, fournisseur);
        if (quota.EstAtteint && !quota.AvecPourcentages)
        {
            return (Translator.Translate(StringResources.GetString3912()), Palette2.Rouge);
        }
        if (!quota.AvecPourcentages)
        {
            return (null, Palette2.TexteDiscret);
        }
        return QuotaService.GetProviderSummary(config, fournisseur, null, config.CreditLimitFor(null));
    }

    /// <summary>
    /// Returns the resolved subscription's price, or a fixed price string per known provider. Any
    /// other provider, such as the custom one, gets null.
    /// </summary>
    private static string? DefaultPrice(AppSettings config, AiProvider fournisseur)
    {
        Abonnement? abonnement = PlanResolver.ResolveSubscription(config, fournisseur).Item1;
        if (abonnement is not null)
        {
            return abonnement.Prix;
        }
        return fournisseur switch
        {
            AiProvider.Claude => StringResources.GetString3913(),
            AiProvider.ChatGpt => StringResources.GetString3914(),
            AiProvider.Gemini => StringResources.GetString3915(),
            AiProvider.Glm => StringResources.GetString3916(),
            AiProvider.Kimi => StringResources.GetString3917(),
            _ => null,
        };
    }

    /// <summary>
    /// A pinned provider wins. Otherwise the bar follows the project's provider or, without a
    /// project, the first active row. Anything not in BenchmarkData.Toutes is replaced by Claude,
    /// because the bar can only show benchmarked providers.
    /// </summary>
    private void SyncChoiceBar()
    {
        AiProvider? epinglee = forces.Epinglee;
        if (epinglee.HasValue)
        {
            forces.SelectedItem = epinglee.GetValueOrDefault();
            return;
        }
        AiProvider fournisseur = projet is null
            ? lignes.FirstOrDefault(ligne => ligne.Active)?.Fournisseur ?? AiProvider.Claude
            : ModelRouter.ActiveProviderFor(AppSettings.LoadSettings(), projet);
        forces.SelectedItem = BenchmarkData.Toutes.Contains(fournisseur) ? fournisseur : AiProvider.Claude;
    }

    /// <summary>
    /// Flags the row of the project's provider when a project is set, then always re-syncs the
    /// comparison bar because the active row may have changed.
    /// </summary>
    private void MarkProjectLines(AppSettings config)
    {
        if (projet is not null)
        {
            AiProvider fournisseurProjet = ModelRouter.ActiveProviderFor(config, projet);
            foreach (AiStatusBar ligne in lignes)
            {
                ligne.DuProjet = ligne.Fournisseur == fournisseurProjet;
            }
        }
        SyncChoiceBar();
    }

    private void UpdatePowerNote(AppSettings config)
    {
        // An extra translated sentence is added only when some row with a model picker shows a
        // replacement model.
        bool remplace = lignes.Any(ligne => ligne.AvecModeles && ligne.Modeles.Remplace is not null);
        notePuissance.Text = Translator.Translate(StringResources.GetString3918()) + (remplace ? StringResources.GetString197() + Translator.Translate(StringResources.GetString3919()) : StringResources.GetString138());
    }

    /// <summary>
    /// Fills a row's model picker. The current model comes from the settings; in subscription mode
    /// a ranked default is used when none is set. Index is -1 when no model is chosen or the chosen
    /// one is not in the list. Autre still carries the chosen model's name.
    /// </summary>
    private void UpdateLineModels(AppSettings config, AiStatusBar ligne)
    {
        IReadOnlyList<ModeleIa> modeles = PlanResolver.GetAvailableModels(config, ligne.Fournisseur);
        ligne.Modeles.Elements = modeles.Select(modele => modele.Nom).ToArray();
        ModeleIa? choisi = ModelRouter.CurrentModel(config, ligne.Fournisseur) ?? (ligne.Jetons ? null : RankingEngine.PickDefault(config, ligne.Fournisseur));
        ligne.Modeles.Index = choisi is null ? -1 : modeles.ToList().FindIndex(modele => modele.Id == choisi.Id);
        ligne.Modeles.Autre = choisi?.Nom;
        (ModeleIa? actuel, ModeleIa? remplacant, string? raison) = PlanResolver.ResolveModelChoice(config, ligne.Fournisseur, projet);
        // The replacement note appears only when a reason is given and the replacing model really
        // differs from the current one.
        ligne.Modeles.Remplace = raison is not null && remplacant is not null && remplacant.Id != actuel?.Id ? remplacant.Nom + StringResources.GetString314() + Translator.Translate(raison) : null;
        (bool avecModeles, bool sansRegle) = (ligne.AvecModeles, ligne.Regle is null);
        // The picker is offered only with two or more models, since a single one leaves nothing to
        // choose.
        ligne.AvecModeles = modeles.Count > 1;
        ligne.Regle = RankingEngine.BuildSummary(config, ligne.Fournisseur);
        // Layout is redone only when the picker or rule summary appeared or disappeared, so
        // routine refreshes do not relayout.
        if (avecModeles != ligne.AvecModeles || sansRegle != (ligne.Regle is null))
        {
            RelayoutControls();
        }
    }

    /// <summary>
    /// Saves the setting that ModelRouter maps the chosen model to, then rebuilds the row from the
    /// reloaded settings. It also refreshes the project marks and the power note, because the
    /// effective model may have changed.
    /// </summary>
    private void ApplyModelChoice(AiStatusBar ligne, int index)
    {
        AppSettings config = AppSettings.LoadSettings();
        IReadOnlyList<ModeleIa> modeles = PlanResolver.GetAvailableModels(config, ligne.Fournisseur);
        // The list is re-read from fresh settings, so an index from an older list that is now out
        // of range is ignored.
        if (index < 0 || index >= modeles.Count)
        {
            return;
        }
        // When ModelCredentials yields no key and value pair, or the save fails, nothing changes
        // on screen.
        if (ModelRouter.ModelCredentials(config, ligne.Fournisseur, modeles[index]) is not (var cle, var valeur) ||
            !TrySave(new Dictionary<string, string> { [cle] = valeur }))
        {
            return;
        }
        Change = true;
        config = AppSettings.LoadSettings();
        ligne.Modele = ModelRouter.ModelTokensId(config, ligne.Fournisseur);
        ligne.Resultat = null;
        UpdateLineModels(config, ligne);
        RenderLine(ligne);
        MarkProjectLines(config);
        UpdatePowerNote(config);
    }

    private void ShowModelMenu(AiStatusBar ligne)
    {
        AppSettings config = AppSettings.LoadSettings();
        AiProvider ia = ligne.Fournisseur;
        IReadOnlyList<ModeleIa> permis = PlanResolver.GetAvailableModels(config, ia);
        if (permis.Count == 0)
        {
            return;
        }
        string chat = ModelRouter.ProviderDisplayName(ia);
        string resume;
        // The summary text depends on the mode: in subscription mode it names the plan tier and
        // the model count when the tier is known; in token mode it uses a separate text.
        if (!ligne.Jetons)
        {
            string? palier = ligne.Palier;
            resume = palier is null ?
                Translator.Translate(StringResources.GetString3920() + chat + StringResources.GetString3921()) :
                Translator.Translate($"{StringResources.GetString3922()}{palier}{StringResources.GetString3923()}{permis.Count}{StringResources.GetString3924()}");
        }
        else
        {
            resume = Translator.Translate(StringResources.GetString3925() + chat + StringResources.GetString3926());
        }
        ModeleIa? actuel = ModelRouter.CurrentModel(config, ia) ?? RankingEngine.PickDefault(config, ia);
        // Only subscription mode looks up a lighter model for the current one, and the detail line
        // mentions it when one exists.
        ModeleIa? leger = ligne.Jetons ? null : PlanResolver.ResolveModel(config, ia, actuel?.Id);
        string detail = Translator.Translate(StringResources.GetString3927() + chat + StringResources.GetString3928()) + StringResources.GetString197() + (leger is null ? Translator.Translate(StringResources.GetString3929()) : Translator.Translate(StringResources.GetString3930() + leger.Nom + StringResources.GetString3931()));
        // The menu reports a pick through ligne.Modeles.SelectIndex, which in turn raises Choisi
        // and so reaches ApplyModelChoice.
        App.Drawing.ModelMenuForm menu = new App.Drawing.ModelMenuForm(Translator.Translate(StringResources.GetString3932() + chat), resume, detail, permis.Select(modele => PlanResolver.BuildModelCard(ia, modele, permis)).ToList(), ligne.Modeles.Index, AiSelector.ColorOf(ia), ligne.Modeles.SelectIndex);
        // The menu is shown modelessly, so it disposes itself when it closes.
        menu.FormClosed += (_, _) => menu.Dispose();
        menu.ShowUnder(ligne.Modeles);
    }

    private void OnLineExpanded(AiStatusBar ligne)
    {
        RelayoutControls();
        if (ligne.Deplie && this.IsHandleCreated)
        {
            zone.ScrollControlIntoView(ligne);
        }
    }

    /// <summary>
    /// Lists every subscription of this provider, with the current one checked. Picking one saves
    /// it under a per-provider key and reloads the whole dialog.
    /// </summary>
    private void ShowSubscriptionMenu(AiStatusBar ligne, Point position)
    {
        AppSettings config = AppSettings.LoadSettings();
        AiProvider fournisseur = ligne.Fournisseur;
        Abonnement? actuel = PlanResolver.ResolveSubscription(config, fournisseur).Item1;
        ContextMenuStrip menu = new();
        foreach (Abonnement abonnement in ModelRouter.Abonnements.Where(candidat => candidat.Fournisseur == fournisseur))
        {
            menu.Items.Add(new ToolStripMenuItem(abonnement.Nom + StringResources.GetString1945() + abonnement.Prix, null, (_, _) =>
            {
                if (!TrySave(new Dictionary<string, string>
                {
                    [StringResources.GetString1534() + ModelRouter.ProviderKey(fournisseur)] = abonnement.Cle,
                }))
                {
                    return;
                }
                Change = true;
                Reload();
            })
            {
                Checked = abonnement == actuel,
            });
        }
        // Disposal is deferred with BeginInvoke so the menu is not disposed while its own Closed
        // event is still running.
        menu.Closed += (_, _) => this.BeginInvoke(new Action(menu.Dispose));
        // Falls back to a plain Show at the given point when the helper cannot place the menu.
        if (!PopupHelpers.TryShowContextMenu(menu, position, true))
        {
            menu.Show(position);
        }
    }

    /// <summary>
    /// Opens the project's settings as a modal dialog and remembers whether they changed. Afterward
    /// it reloads, because the project may now route to another provider.
    /// </summary>
    private void OpenProjectSettings()
    {
        if (projet is null)
        {
            return;
        }
        using (ProjectSettingsForm reglages = new ProjectSettingsForm(projet, projetChange, null, null))
        {
            reglages.ShowDialog(this);
            if (reglages.Modifie)
            {
                ProjetModifie = true;
            }
        }
        if (!this.IsDisposed)
        {
            Reload();
        }
    }

    /// <summary>
    /// Looks for a key=value line whose key matches the resource-1357 setting name, in a settings
    /// file under LocalApplicationData. Only values longer than ten characters are accepted. The
    /// file is skipped when it resolves to this program's own config. Read or permission errors are
    /// reported silently and give null.
    /// </summary>
    private static string? ReadSharedOpenRouterKey()
    {
        try
        {
            string chemin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringResources.GetString161(), StringResources.GetString2435());
            if (!File.Exists(chemin) || Path.GetFullPath(chemin).Equals(Path.GetFullPath(AppPaths.Config), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            foreach (string ligne in File.ReadAllLines(chemin))
            {
                int egal = ligne.IndexOf('=');
                if (egal > 0 && ligne[..egal].Trim().Equals(StringResources.GetString1357(), StringComparison.OrdinalIgnoreCase))
                {
                    string value = ligne[(egal + 1)..].Trim();
                    if (value?.Length > 10)
                    {
                        return value;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, false);
        }
        return null;
    }

    private async Task RefreshAllAsync(bool seulementAttente = false)
    {
        // Refreshes every row not already probing, or, when seulementAttente is set, only the rows
        // waiting for a sign-in, all in parallel. The timer stops once no row is still waiting.
        await Task.WhenAll(lignes.Where(ligne => !ligne.Lecture && (!seulementAttente || ligne.Attente)).ToList().Select(RefreshLineStateAsync));
        if (!this.IsDisposed && !lignes.Any(ligne => ligne.Attente))
        {
            sondage.Stop();
        }
    }

    /// <summary>
    /// Probes one provider and redraws its row. Lecture stops a second probe from starting on the
    /// same row while one is running. The form may close during the await, so disposal is checked
    /// again before the row is touched.
    /// </summary>
    private async Task RefreshLineStateAsync(AiStatusBar ligne)
    {
        if (ligne.Lecture || this.IsDisposed)
        {
            return;
        }
        ligne.Lecture = true;
        if (ligne.Etat is null)
        {
            RenderLine(ligne);
        }
        EtatIa etat;
        try
        {
            // The PATH cleanup runs only while the row is not yet known to be installed.
            if (ligne.Etat?.Installe != true)
            {
                ToolInstaller.CleanPath();
            }
            // The status call runs on a thread-pool thread so a slow probe does not block the UI;
            // the continuation returns to the UI thread.
            etat = await Task.Run(() => ModelRouter.GetProviderStatusAsync(AppSettings.LoadSettings(), ligne.Fournisseur));
            if (ModelRouter.IsConfigured(AppSettings.LoadSettings(), ligne.Fournisseur))
            {
                // WriteGate is updated only for providers the settings say are configured.
                WriteGate.SetAbsent(ligne.Fournisseur, MainForm.NeedsIaAttention(ligne.Fournisseur, etat));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            ErrorReporter.Report(ex, false);
            // Any listed failure becomes a fallback state built from false, false, no account and
            // a fixed detail text, so the row still renders instead of staying in the checking
            // state.
            etat = new EtatIa(false, false, null, StringResources.GetString9665());
        }
        finally
        {
            ligne.Lecture = false;
        }
        if (this.IsDisposed)
        {
            return;
        }
        // On the transition from disconnected to connected, cached auth data is dropped, and the
        // ChatGPT plan is reloaded so the plan label below reflects the new sign-in.
        if (etat.Connecte && ligne.Etat?.Connecte != true)
        {
            AiAuthReader.ClearAuthCache();
            if (ligne.Fournisseur == AiProvider.ChatGpt)
            {
                AiAuthReader.LoadChatGptPlan();
            }
        }
        ligne.Etat = etat;
        if (etat.Connecte)
        {
            ligne.Attente = false;
        }
        // Quota is only fetched for connected rows in subscription mode, matching GetQuotaText,
        // which shows no quota in token mode.
        if (etat.Connecte && !ligne.Jetons)
        {
            QuotaService.RefreshQuota(AppSettings.LoadSettings(), ligne.Fournisseur, false);
        }
        AppSettings config = AppSettings.LoadSettings();
        ligne.Palier = PlanResolver.ResolvePlanLabel(ligne.Fournisseur, PlanResolver.GetTier(ligne.Fournisseur));
        UpdateLinePlan(config, ligne);
        UpdateLineModels(config, ligne);
        RenderLine(ligne);
        UpdatePowerNote(config);
        // Token mode rows share one key, so their probe result also updates the key status label.
        if (ligne.Jetons)
        {
            UpdateKeyStatus(etat);
        }
    }

    /// <summary>
    /// Chooses the row text and button label from its state. The order of checks matters: a running
    /// action comes first, then an unprobed row, then not installed, then the various disconnected
    /// cases, then connected. Only the action and unprobed cases disable the button.
    /// </summary>
    private void RenderLine(AiStatusBar ligne)
    {
        if (this.IsDisposed)
        {
            return;
        }
        AiProvider fournisseur = ligne.Fournisseur;
        AiProvider outil = ModelRouter.FallbackProvider(AppSettings.LoadSettings(), fournisseur);
        EtatIa? etat = ligne.Etat;
        string texte;
        string bouton;
        bool actif = true;
        bool alerte = false;
        if (ligne.Action is string action)
        {
            texte = action;
            bouton = StringResources.GetString627();
            actif = false;
        }
        else if (etat is null)
        {
            texte = Translator.Translate(StringResources.GetString3933());
            bouton = StringResources.GetString627();
            actif = false;
        }
        else if (!etat.Installe)
        {
            texte = Translator.Translate(ModelRouter.ProviderTagline(outil) + StringResources.GetString3934());
            bouton = Translator.Translate(StringResources.GetString3305());
        }
        else if (!etat.Connecte && fournisseur == AiProvider.Perso)
        {
            texte = Translator.Translate(etat.Detail ?? StringResources.GetString3935());
            bouton = Translator.Translate(StringResources.GetString3936());
        }
        else if (!etat.Connecte && !ligne.Jetons && ModelRouter.IsApiKeyProvider(fournisseur))
        {
            // For API-key providers, the button switches to its alert label when the probe gave a
            // detail that does not start with the resource-3937 prefix.
            alerte = etat.Detail is not null && !etat.Detail.StartsWith(StringResources.GetString3937(), StringComparison.Ordinal);
            texte = Translator.Translate(etat.Detail ?? StringResources.GetString3938() + ModelRouter.ProviderDisplayName(fournisseur) + StringResources.GetString232());
            bouton = Translator.Translate(alerte ? StringResources.GetString3940() : StringResources.GetString3939());
        }
        else if (!etat.Connecte)
        {
            alerte = ligne.Jetons && etat.Detail is not null && !etat.Detail.StartsWith(StringResources.GetString3937(), StringComparison.Ordinal);
            texte = ligne.Jetons
                ? Translator.Translate(etat.Detail ?? StringResources.GetString3943())
                : Translator.Translate(ligne.Attente ? StringResources.GetString3309() + ModelRouter.ProviderDisplayName(fournisseur) : fournisseur == AiProvider.Gemini ? StringResources.GetString3942() : StringResources.GetString3941());
            bouton = ligne.Jetons
                ? Translator.Translate(cleUnX is null ? StringResources.GetString3939() : StringResources.GetString3944())
                : Translator.Translate(StringResources.GetString1286());
        }
        else
        {
            // Takes the first part of the account text, split on resource 314, that contains '@',
            // and shows only the part before '@'.
            string? courriel = etat.Compte?.Split(StringResources.GetString314(), StringSplitOptions.None).FirstOrDefault(partie => partie.Contains('@'));
            string? utilisateur = courriel?[..courriel.IndexOf('@')];
            texte = ligne.Jetons
                ? Translator.Translate(StringResources.GetString3946() + FormatModelName(ligne.Modele)) + (fournisseur == AiProvider.Gemini ? Translator.Translate(StringResources.GetString3947()) : StringResources.GetString138())
                : Translator.Translate(StringResources.GetString3945()) + (!string.IsNullOrEmpty(utilisateur) ? StringResources.GetString314() + utilisateur : StringResources.GetString138());
            if (fournisseur == AiProvider.Perso && !ligne.Jetons)
            {
                texte = Translator.Translate(StringResources.GetString3948()) + StringResources.GetString314() + etat.Compte;
            }
            // A connected row that is not active offers activation. The active Claude subscription
            // row with an account callback gets its own label; every other active row gets the
            // test label.
            bouton = !ligne.Active
                ? Translator.Translate(StringResources.GetString3950())
                : fournisseur == AiProvider.Claude && !ligne.Jetons && compteClaude is not null
                    ? Translator.Translate(StringResources.GetString3949())
                    : Translator.Translate(StringResources.GetString3317());
        }
        // A test result replaces the status text only while no action runs and the row is
        // connected.
        if (ligne.Resultat is string resultat && ligne.Action is null && etat is { Connecte: true })
        {
            texte = resultat;
        }
        ligne.SetButtonState(texte, bouton, actif, alerte);
    }

    /// <summary>
    /// Drops any prefix up to the first '/', splits on '-', capitalises each piece with
    /// CapitalizeWord, joins them with resource 197, and applies a resource regex replacement. For
    /// example, "openai/gpt-4o" gives the pieces "GPT" and "4o".
    /// </summary>
    internal static string FormatModelName(string nom)
    {
        List<string> parties = (nom.Contains('/') ? nom[(nom.IndexOf('/') + 1)..] : nom)
            .Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Select(CapitalizeWord)
            .ToList();
        return Regex.Replace(string.Join(StringResources.GetString197(), parties), StringResources.GetString3951(), StringResources.GetString3952());
    }

    /// <summary>
    /// Pieces of at most three letters with no digit are fully upper-cased ("gpt" becomes "GPT");
    /// any other piece only gets its first character upper-cased. Split drops empty entries, so
    /// mot[0] always exists.
    /// </summary>
    private static string CapitalizeWord(string mot)
    {
        if (mot.Length > 3 || !mot.Any(char.IsLetter) || mot.Any(char.IsDigit))
        {
            return char.ToUpperInvariant(mot[0]) + mot[1..];
        }

        return mot.ToUpperInvariant();
    }

    /// <summary>
    /// Values below 1 and values from 1 upward use different number formats from the resources, in
    /// the translator's culture. Zero gets its own translated label instead of a number.
    /// </summary>
    private static string FormatLimit(double valeur)
    {
        if (valeur != 0)
        {
            return valeur.ToString(valeur < 1 ? StringResources.GetString1207() : StringResources.GetString236(), Translator.Culture) + StringResources.GetString1208();
        }
        return Translator.Translate(StringResources.GetString9657());
    }

    /// <summary>
    /// Updates the shared key label and button. In the first branch, the text depends only on
    /// whether a shared key was found. Otherwise a probe result, when given and installed, sets the
    /// text. Without one, the text is replaced only when the label still shows the resource-138
    /// value or begins with either of two translated prefixes, so a real status from an earlier
    /// probe is kept.
    /// </summary>
    private void UpdateKeyStatus(EtatIa? etat = null)
    {
        if (this.IsDisposed)
        {
            return;
        }
        AppSettings config = AppSettings.LoadSettings();
        if (config.OpenRouterCle == StringResources.GetString138())
        {
            etatCle.Text = Translator.Translate(cleUnX is null ? StringResources.GetString3954() : StringResources.GetString3953());
            etatCle.ForeColor = Palette2.TexteDiscret;
            boutonCle.Text = Translator.Translate(cleUnX is null ? StringResources.GetString3939() : StringResources.GetString3944());
        }
        else
        {
            if (etat is { Installe: true })
            {
                etatCle.Text = etat.Connecte
                    ? Translator.Translate(StringResources.GetString3955()) + StringResources.GetString314() + Translator.Translate(etat.Compte ?? StringResources.GetString3956())
                    : Translator.Translate(etat.Detail ?? StringResources.GetString138());
            }
            else if (etatCle.Text == StringResources.GetString138()
                || etatCle.Text.StartsWith(Translator.Translate(StringResources.GetString3957()), StringComparison.Ordinal)
                || etatCle.Text.StartsWith(Translator.Translate(StringResources.GetString3958()), StringComparison.Ordinal))
            {
                etatCle.Text = Translator.Translate(StringResources.GetString3959());
            }
            // Orange marks an installed but disconnected probe; every other case uses the muted
            // colour.
            etatCle.ForeColor = etat is { Installe: true, Connecte: false } ? Palette2.Orange : Palette2.TexteDiscret;
            boutonCle.Text = Translator.Translate(StringResources.GetString3940());
        }
        double limiteEssai = config.LimiteEssaiUsd;
        // The help line names the limit when it is above zero and shows a different text at zero.
        aideJetons.Text = Translator.Translate(limiteEssai > 0
            ? StringResources.GetString3961() + ProviderGateway.FormatCost(limiteEssai) + StringResources.GetString3962()
            : StringResources.GetString3960());
    }

    /// <summary>
    /// Shows or hides the token section and tells each row whether advanced details apply. When the
    /// section opens, it scrolls to the section's last control so the whole section is visible.
    /// </summary>
    private void SetAdvanced(bool afficher)
    {
        montreAvance = afficher;
        avance.Text = Translator.Translate(afficher ? StringResources.GetString3963() : StringResources.GetString3911());
        foreach (Control controle in new Control[] { titreJetons, aideAvance, etatCle, boutonCle, texteLimite, limite, aideJetons })
        {
            controle.Visible = afficher;
        }
        foreach (AiStatusBar ligne in lignes)
        {
            ligne.Avance = afficher;
        }
        RelayoutControls();
        if (afficher && this.IsHandleCreated)
        {
            zone.ScrollControlIntoView(aideJetons);
        }
    }

    /// <summary>
    /// Saves the mode change first and does nothing if it fails. It then clears the row's probe
    /// state so the old status is not shown under the new mode. The fresh probe at the end is
    /// started without awaiting it.
    /// </summary>
    private void SetLineMode(AiStatusBar ligne, bool jetons)
    {
        if (ligne.Jetons == jetons)
        {
            return;
        }
        Dictionary<string, string> valeurs = new Dictionary<string, string>();
        string cle = StringResources.GetString3964() + ModelRouter.ProviderKey(ligne.Fournisseur);
        valeurs[cle] = jetons ? StringResources.GetString1535() : StringResources.GetString1366();
        if (!TrySave(valeurs))
        {
            return;
        }
        Change = true;
        ligne.Jetons = jetons;
        ligne.Etat = null;
        ligne.Resultat = null;
        ligne.Attente = false;
        AppSettings config = AppSettings.LoadSettings();
        UpdateLinePlan(config, ligne);
        UpdateLineModels(config, ligne);
        RenderLine(ligne);
        MarkProjectLines(config);
        UpdatePowerNote(config);
        _ = RefreshLineStateAsync(ligne);
    }

    /// <summary>
    /// Handles a row's button press by state: install when missing; when disconnected, the custom
    /// settings, the shared key, an API key prompt or a browser sign-in; activation when inactive;
    /// the Claude account action; otherwise a usage test. A row with a running action or no probe
    /// result yet ignores the press.
    /// </summary>
    private async Task InstallAndConnectAsync(AiStatusBar ligne)
    {
        if (ligne.Action is not null || ligne.Etat is not { } etat)
        {
            return;
        }
        AppSettings config = AppSettings.LoadSettings();
        AiProvider fournisseur = ligne.Fournisseur;
        AiProvider outil = ModelRouter.FallbackProvider(config, fournisseur);
        if (!etat.Installe)
        {
            ligne.Action = Translator.Translate(StringResources.GetString3301());
            RenderLine(ligne);
            try
            {
                await ToolInstaller.RunInstallScriptAsync(new DescendantSource<Outil>(new Outil(ModelRouter.ProviderTagline(outil), StringResources.GetString7315(), false, ModelRouter.ProviderUrl(outil), ModelRouter.ProviderSignupUrl(outil), true, true)));
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
            {
                ErrorReporter.Report(ex, true);
            }
            // After an install attempt, whether or not it failed, all rows are re-probed, since
            // the installed tool may serve several providers.
            ToolInstaller.CleanPath();
            ligne.Etat = null;
            ClearLineAction(ligne);
            await RefreshAllAsync();
        }
        else if (!etat.Connecte)
        {
            if (fournisseur == AiProvider.Perso)
            {
                await ConfigureCustomLineAsync(ligne);
            }
            else if (ligne.Jetons)
            {
                await ConfigureOpenRouterKeyAsync();
            }
            else if (ModelRouter.IsApiKeyProvider(fournisseur))
            {
                await EnterApiKeyAsync(ligne);
            }
            else
            {
                // Browser sign-in: the row is marked waiting and the timer starts before the
                // session opens, so the polling picks up a sign-in that finishes later.
                ligne.Attente = true;
                RenderLine(ligne);
                sondage.Start();
                try
                {
                    await ModelRouter.OpenProviderSession(config, fournisseur);
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
                {
                    ErrorReporter.Report(ex, true);
                    ligne.Resultat = null;
                }
                if (!this.IsDisposed)
                {
                    await RefreshLineStateAsync(ligne);
                }
            }
        }
        else if (!ligne.Active)
        {
            ActivateLine(ligne);
        }
        else if (fournisseur == AiProvider.Claude && !ligne.Jetons && compteClaude is not null)
        {
            compteClaude();
            if (!this.IsDisposed)
            {
                await RefreshLineStateAsync(ligne);
            }
        }
        else
        {
            await CheckUsageAsync(ligne);
        }
    }

    /// <summary>
    /// Saves the provider and its subscription together, then marks exactly this row active and
    /// clears the old test results on every row.
    /// </summary>
    private void ActivateLine(AiStatusBar ligne)
    {
        Abonnement abonnement = ModelRouter.SubscriptionFor(AppSettings.LoadSettings(), ligne.Fournisseur);
        if (!TrySave(new Dictionary<string, string>
        {
            [StringResources.GetString1359()] = ModelRouter.ProviderKey(ligne.Fournisseur),
            [StringResources.GetString1366()] = abonnement.Cle,
        }))
        {
            return;
        }
        Change = true;
        foreach (AiStatusBar autre in lignes)
        {
            autre.Active = autre == ligne;
            autre.Resultat = null;
            RenderLine(autre);
        }
        MarkProjectLines(AppSettings.LoadSettings());
        entete.Invalidate();
    }

    /// <summary>
    /// Runs a connection test and shows its time. In token mode it reads the credits before the
    /// test and again 2.5 seconds after a successful test; the cost is the difference, floored at
    /// zero. For example, 1.000 before and 1.003 after gives 0.003. The cost is omitted when either
    /// read gives nothing.
    /// </summary>
    private async Task CheckUsageAsync(AiStatusBar ligne)
    {
        string nom = ModelRouter.ProviderDisplayName(ligne.Fournisseur);
        ligne.Action = Translator.Translate(StringResources.GetString3313() + nom + StringResources.GetString627());
        ligne.Resultat = null;
        RenderLine(ligne);
        AppSettings config = AppSettings.LoadSettings();
        double? creditsAvant = ligne.Jetons ? await ProviderGateway.FetchCreditsAsync(config, CancellationToken.None) : null;
        (bool Reussi, string Message, TimeSpan Duree) test;
        try
        {
            test = await ModelRouter.TestConnectionAsync(config, (AiProvider?)ligne.Fournisseur);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErrorReporter.Report(ex, true);
            test = (false, StringResources.GetString1050(), TimeSpan.Zero);
        }
        string? cout = null;
        if (test.Reussi && creditsAvant is double avant)
        {
            await Task.Delay(2500);
            if (await ProviderGateway.FetchCreditsAsync(config, CancellationToken.None) is double apres)
            {
                cout = ProviderGateway.FormatCost(Math.Max(0, apres - avant));
            }
        }
        if (this.IsDisposed)
        {
            return;
        }
        ligne.Resultat = test.Reussi
            ? Translator.Translate($"{StringResources.GetString716()}{nom}{StringResources.GetString9481()}{test.Duree.TotalSeconds.ToString(StringResources.GetString1635(), Translator.Culture)}{StringResources.GetString2189()}")
                + (cout is null ? StringResources.GetString138() : Translator.Translate(StringResources.GetString9664() + cout))
            : Translator.Translate(nom + StringResources.GetString9485());
        ClearLineAction(ligne);
    }

    private void ClearLineAction(AiStatusBar ligne)
    {
        if (this.IsDisposed)
        {
            return;
        }
        ligne.Action = null;
        RenderLine(ligne);
    }

    /// <summary>
    /// When a shared key was found and no key is configured yet, it is saved without asking.
    /// Otherwise a page is opened in the shell and the user is prompted; an empty answer cancels.
    /// After saving, every token mode row is re-probed in parallel.
    /// </summary>
    private async Task ConfigureOpenRouterKeyAsync()
    {
        string? cle;
        if (cleUnX is not null && AppSettings.LoadSettings().OpenRouterCle == StringResources.GetString138())
        {
            cle = cleUnX;
        }
        else
        {
            try
            {
                Process.Start(new ProcessStartInfo(StringResources.GetString5472()) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                ErrorReporter.Report(ex, false);
            }
            cle = InputDialog.ShowInputDialog(this, Translator.Translate(StringResources.GetString9658()), Translator.Translate(StringResources.GetString9659()), StringResources.GetString138(), false, false)?.Trim();
            if (string.IsNullOrEmpty(cle))
            {
                return;
            }
        }
        if (!TrySave(new Dictionary<string, string> { [StringResources.GetString1357()] = cle }))
        {
            return;
        }
        Change = true;
        // Clearing cleUnX makes UpdateKeyStatus and RenderLine stop offering the shared key.
        cleUnX = null;
        UpdateKeyStatus();
        foreach (AiStatusBar ligne in lignes.Where(ligne => ligne.Jetons))
        {
            ligne.Etat = null;
            RenderLine(ligne);
        }
        await Task.WhenAll(lignes.Where(ligne => ligne.Jetons).Select(RefreshLineStateAsync));
    }

    /// <summary>
    /// Opens the provider's key hint in the shell, then prompts for a key. GLM gets its own prompt
    /// text. An empty answer or a failed save leaves the row unchanged.
    /// </summary>
    private async Task EnterApiKeyAsync(AiStatusBar ligne)
    {
        AiProvider fournisseur = ligne.Fournisseur;
        try
        {
            Process.Start(new ProcessStartInfo(ModelRouter.ProviderKeyHint(fournisseur)) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            ErrorReporter.Report(ex, false);
        }
        string? cle = InputDialog.ShowInputDialog(this, Translator.Translate(StringResources.GetString9660() + ModelRouter.ProviderDisplayName(fournisseur)), Translator.Translate(fournisseur == AiProvider.Glm ? StringResources.GetString9662() : StringResources.GetString9661()), StringResources.GetString138(), false, false)?.Trim();
        if (string.IsNullOrEmpty(cle) || !TrySave(new Dictionary<string, string> { [StringResources.GetString9663() + ModelRouter.ProviderKey(fournisseur)] = cle }))
        {
            return;
        }
        Change = true;
        ligne.Etat = null;
        ligne.Resultat = null;
        RenderLine(ligne);
        await RefreshLineStateAsync(ligne);
    }

    /// <summary>
    /// After the settings dialog closes with OK, the mode and model are re-read from saved
    /// settings, because that dialog may have changed either. The whole dialog is reloaded before
    /// the row is probed again.
    /// </summary>
    private async Task ConfigureCustomLineAsync(AiStatusBar ligne)
    {
        if (ligne.Action is not null)
        {
            return;
        }
        using (SettingsForm reglages = new SettingsForm())
        {
            if (reglages.ShowDialog(this) != DialogResult.OK || this.IsDisposed)
            {
                return;
            }
        }
        Change = true;
        ligne.Jetons = ModelRouter.HasAccess(AppSettings.LoadSettings(), ligne.Fournisseur);
        ligne.Modele = ModelRouter.ModelTokensId(AppSettings.LoadSettings(), ligne.Fournisseur);
        ligne.Etat = null;
        ligne.Resultat = null;
        RenderLine(ligne);
        Reload();
        await RefreshLineStateAsync(ligne);
    }

    /// <summary>
    /// The single write path for settings. IO and permission errors are reported, and a message is
    /// shown while the form is alive. Callers must stop on false and leave Change unset.
    /// </summary>
    private bool TrySave(Dictionary<string, string> valeurs)
    {
        try
        {
            AppSettings.SaveOverrides(valeurs);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, true);
            if (!this.IsDisposed)
            {
                MessageDialog.Ask(this, StringResources.GetString3318(), StringResources.GetString161());
            }
            return false;
        }
    }

    /// <summary>
    /// Places all controls from the top, scaled by the screen DPI over 96. For example, at 144 DPI
    /// k is 1.5, so the 24-pixel margin becomes 36 and the minimum width 720.
    /// </summary>
    private void RelayoutControls()
    {
        if (!this.IsHandleCreated || disposition)
        {
            return;
        }
        disposition = true;
        try
        {
            float k = this.ScreenDpi / 96.0f;
            int ecart = 0;
            int Px(float valeur) => (int)Math.Round(valeur * k);
            // Reads ecart when it is called, and ecart is set before the sum below uses it, so
            // each row counts its height plus the 8-pixel gap.
            int HauteurLigne(AiStatusBar ligne) => Px(ligne.HauteurVoulue) + ecart;
            entete.Height = Px(80.0f);
            barre.Height = Px(62.0f);
            int marge = Px(24.0f);
            notePuissance.Visible = lignes.Any(ligne => ligne.Deplie && ligne.AvecModeles);
            int hauteurNote = notePuissance.Visible ? Px(54.0f) : 0;
            int hauteurForces = forces.HauteurVoulue;
            int hauteurAvance = montreAvance ? Px(192.0f) : 0;
            ecart = Px(8.0f);
            // Must add the same heights as the placement below; it decides both the scroll extent
            // and whether a vertical scrollbar narrows the width.
            int hauteurTotale = Px(4.0f) + lignes.Sum(HauteurLigne) + (hauteurNote > 0 ? hauteurNote + Px(6.0f) : 0) + Px(8.0f) + hauteurForces + Px(14.0f) + hauteurAvance + Px(12.0f);
            int largeur = zone.Width - (hauteurTotale > zone.Height ? SystemInformation.VerticalScrollBarWidth : 0) - 2 * marge;
            largeur = Math.Max(Px(480.0f), largeur);
            // Starting from AutoScrollPosition.Y, which is zero or negative, keeps the controls in
            // place while the panel is scrolled.
            int y = zone.AutoScrollPosition.Y + Px(4.0f);
            foreach (AiStatusBar ligne in lignes)
            {
                ligne.Width = largeur;
                ligne.Bounds = new Rectangle(marge, y, largeur, Px(ligne.HauteurVoulue));
                y += Px(ligne.HauteurVoulue) + ecart;
            }
            if (hauteurNote > 0)
            {
                notePuissance.Bounds = new Rectangle(marge + Px(4.0f), y, largeur - Px(8.0f), hauteurNote);
                y += hauteurNote + Px(6.0f);
            }
            y += Px(8.0f);
            forces.Bounds = new Rectangle(marge, y, largeur, hauteurForces);
            y += hauteurForces + Px(14.0f);
            if (montreAvance)
            {
                y += Px(8.0f);
                titreJetons.Bounds = new Rectangle(marge, y, largeur, Px(26.0f));
                y += Px(26.0f);
                aideAvance.Bounds = new Rectangle(marge, y, largeur, Px(36.0f));
                y += Px(40.0f);
                boutonCle.Bounds = new Rectangle(marge + largeur - Px(170.0f), y, Px(170.0f), Px(32.0f));
                etatCle.Bounds = new Rectangle(marge, y, Math.Max(0, boutonCle.Left - marge - Px(12.0f)), Px(32.0f));
                y += Px(40.0f);
                texteLimite.Bounds = new Rectangle(marge, y, Px(130.0f), Px(30.0f));
                limite.Bounds = new Rectangle(texteLimite.Right + Px(4.0f), y, Math.Min(Px(470.0f), largeur - Px(134.0f)), Px(30.0f));
                y += Px(38.0f);
                aideJetons.Bounds = new Rectangle(marge, y, largeur, Px(36.0f));
            }
            zone.AutoScrollMinSize = new Size(0, hauteurTotale);
            // The bottom buttons are centred vertically in the bar. The project button sits 12
            // pixels to the left of the close button.
            int haut = (barre.Height - Px(34.0f)) / 2;
            avance.Bounds = new Rectangle(marge, haut, Px(130.0f), Px(34.0f));
            fermer.Bounds = new Rectangle(barre.Width - marge - Px(130.0f), haut, Px(130.0f), Px(34.0f));
            if (boutonProjet is not null)
            {
                boutonProjet.Bounds = new Rectangle(fermer.Left - Px(12.0f) - Px(170.0f), haut, Px(170.0f), Px(34.0f));
            }
        }
        finally
        {
            disposition = false;
        }
    }

    /// <summary>
    /// Draws the title and a subtitle that differs when a project is set, with the same DPI scaling
    /// as RelayoutControls.
    /// </summary>
    private void PaintHeader(Graphics graphics)
    {
        float k = this.ScreenDpi / 96.0f;
        int Px(float valeur) => (int)Math.Round(valeur * k);
        int marge = Px(24.0f);
        TextRenderer.DrawText(graphics, Translator.Translate(StringResources.GetString2335()), PoliceTitre, new Rectangle(marge, Px(14.0f), entete.Width - 2 * marge, Px(34.0f)), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(graphics, Translator.Translate(projet is null ? StringResources.GetString3966() : StringResources.GetString3965()), PoliceSousTitre, new Rectangle(marge, Px(50.0f), entete.Width - 2 * marge, Px(24.0f)), Palette2.TexteDiscret, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    private static readonly Color Vert = Color.FromArgb(95, 208, 104);

    private static readonly Color VertFonce = Color.FromArgb(56, 142, 60);

    private static readonly Font PoliceTitre = new Font(StringResources.GetString164(), 16.0f);

    private static readonly Font PoliceSousTitre = new Font(StringResources.GetString162(), 9.75f);

    /// <summary>
    /// Trial spending limits offered in the segmented control, in display order; 0 is shown with
    /// its own label by FormatLimit.
    /// </summary>
    private static readonly double[] Limites = { 0.10, 0.25, 0.50, 1, 2, 5, 0 };

    private static readonly AiProvider[] Ias = ModelRouter.Toutes;

    private void OnHeaderPaint(object? sender, PaintEventArgs e)
    {
        this.PaintHeader(e.Graphics);
    }

    /// <summary>
    /// Draws a one-pixel separator along the top edge of the bottom bar.
    /// </summary>
    private void OnBarPaint(object? sender, PaintEventArgs e)
    {
        using Pen trait = new Pen(Color.FromArgb(44, 44, 44));
        e.Graphics.DrawLine(trait, 0, 0, barre.Width, 0);
    }

    private void OnLineMouseLeave(object? sender, EventArgs e)
    {
        this.SyncChoiceBar();
    }

    /// <summary>
    /// Folding or unfolding the comparison bar changes its height, so the layout is redone, and an
    /// unfolded bar is scrolled into view.
    /// </summary>
    private void OnChoiceBarToggled()
    {
        this.RelayoutControls();
        if (!forces.Replie && this.IsHandleCreated)
        {
            zone.ScrollControlIntoView(forces);
        }
    }

    private async void OnKeyButtonClick(object? sender, EventArgs e)
    {
        await ConfigureOpenRouterKeyAsync();
    }

    /// <summary>
    /// Ignores changes made by Reload and any index outside Limites. The limit is saved in
    /// invariant culture so it parses the same in every locale. The help text updates even when
    /// saving fails.
    /// </summary>
    private void OnLimitChosen(int index)
    {
        if (remplissage || index < 0 || index >= Limites.Length)
        {
            return;
        }
        if (TrySave(new Dictionary<string, string>
        {
            [StringResources.GetString1490()] = Limites[index].ToString(CultureInfo.InvariantCulture),
        }))
        {
            Change = true;
        }
        UpdateKeyStatus();
    }

    private void OnProjectButtonClick(object? sender, EventArgs e)
    {
        OpenProjectSettings();
    }

    private void OnAdvancedClick(object? sender, EventArgs e)
    {
        SetAdvanced(!montreAvance);
    }

    private void OnCloseClick(object? sender, EventArgs e)
    {
        this.Close();
    }

    private void OnZoneResize(object? sender, EventArgs e)
    {
        RelayoutControls();
    }

    private void OnBarResize(object? sender, EventArgs e)
    {
        RelayoutControls();
    }

    /// <summary>
    /// Lays out once the handle exists, then probes every row.
    /// </summary>
    private async void OnShown(object? sender, EventArgs e)
    {
        RelayoutControls();
        await RefreshAllAsync(false);
    }

    /// <summary>
    /// Called only while the timer runs; it probes just the rows waiting for a sign-in.
    /// </summary>
    private async void OnPollTick(object? sender, EventArgs e)
    {
        await RefreshAllAsync(true);
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        sondage.Stop();
        QuotaService.Change -= OnQuotaChanged;
    }

    private void ReloadIfAlive()
    {
        if (!this.IsDisposed)
        {
            Reload();
        }
    }

    /// <summary>
    /// DoubleBuffered is protected on Panel, so this subclass sets it. ResizeRedraw repaints on
    /// resize because the header and bar drawing depends on the panel's width.
    /// </summary>
    private sealed class BufferedPanel : Panel
    {
        public BufferedPanel()
        {
            this.DoubleBuffered = true;
            this.ResizeRedraw = true;
        }
    }
}
