/*
 * Builds a fixed dialog that edits a project's automatic-improvement settings and, on launch,
 * stores the mode on the Project and closes with OK. The constructor lays out a scrolling page of
 * cards. The first card's toggle and radio buttons write straight into the project and call the
 * enregistrer callback at once. The hidden advanced section holds the Auto/Main choice, the
 * threshold, turn and budget spinners, and the reference text. MettreAJour recomputes the estimate
 * line and the enabled states whenever the mode or a spinner changes, and RafraichirResume
 * rewrites the summary after each immediate setting change. AnalyserAsync fetches an analysis that
 * sets the threshold and turn count, and LancerAsync runs it first in Auto mode when none exists.
 */
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Dashboard;

/// <summary>
/// La config d'amélioration de l'Ia-fabrique, vérifiée en amont par l'analyse d'IA : l'effort,
/// l'étendue de l'amélioration réclamée, et le budget en € qui en découle. Le nombre de tours
/// se choisit soit en Auto, d'après l'analyse et le budget, soit à la main, avec ses paliers fins.
/// </summary>
internal sealed class ImprovementForm : Form
{
    /// <summary>
    /// Accent colour for card titles, the summary, checked-button borders, and the darker
    /// backgrounds derived from it for the launch button and checked buttons.
    /// </summary>
    private static readonly Color Teinte = Color.FromArgb(0xBA, 0x8C, 0xFF);
    private static readonly Color Vert = Color.FromArgb(0x5F, 0xD0, 0x68);

    /// <summary>Largeur de lecture de la carte, confortable à l'écran.</summary>
    private const int LargeurCarte = 680;
    /// <summary>
    /// The project being edited; several handlers write to it directly, long before any launch or
    /// cancel.
    /// </summary>
    private readonly Project projet;
    private readonly AppSettings config;
    /// <summary>
    /// Called after every immediate change and on launch, so persisting the project is left to the
    /// caller.
    /// </summary>
    private readonly Action enregistrer;
    /// <summary>
    /// Prefilled from the proposition; Reference trims it, and LancerAsync refuses an empty result.
    /// </summary>
    private readonly TextBox reference;
    /// <summary>
    /// Range 50–100; AnalyserAsync overwrites it with the analysis score.
    /// </summary>
    private readonly NumericUpDown seuil;
    /// <summary>
    /// Turn cap, range 1–100; in Auto mode, once an analysis exists, MettreAJour recomputes it from
    /// the budget.
    /// </summary>
    private readonly NumericUpDown tours;
    private readonly NumericUpDown budget;
    private readonly SettingsForm.PriorityToggle autorisee = new SettingsForm.PriorityToggle();
    /// <summary>
    /// When checked in Main mode, it disables the turns spinner and makes ToursMax return 0.
    /// </summary>
    private readonly SettingsForm.PriorityToggle sansLimite = new SettingsForm.PriorityToggle();
    /// <summary>
    /// Exactly one of these two panels is visible at a time; MettreAJour swaps them according to
    /// modeAuto.
    /// </summary>
    private readonly Panel panneauAuto = new Panel { AutoSize = true, Margin = Padding.Empty };
    private readonly FlowLayoutPanel panneauManuel = new FlowLayoutPanel
    {
        AutoSize = true,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        Margin = Padding.Empty,
    };

    /// <summary>
    /// Filled by RangerResultat with the announced score, the proposed turns and the analysis
    /// reason.
    /// </summary>
    private readonly Label resultat = new Label
    {
        AutoSize = true,
        MaximumSize = new Size(620, 0),
        Margin = new Padding(0, 4, 0, 4),
        Font = new Font(StringResources.GetString162(), 10F),
    };
    /// <summary>
    /// Cost line rewritten by MettreAJour on every mode or spinner change.
    /// </summary>
    private readonly Label estimation = new Label
    {
        AutoSize = true,
        MaximumSize = new Size(620, 0),
        ForeColor = Palette2.TexteDiscret,
        Margin = new Padding(0, 2, 0, 6),
    };
    private readonly Button analyser;
    private readonly Button lancer;
    /// <summary>
    /// The advanced Auto/Main pair; the intensity buttons in the first card also set these so both
    /// choices stay in step.
    /// </summary>
    private readonly RadioButton modeAuto = new RadioButton();
    private readonly RadioButton modeMain = new RadioButton();
    /// <summary>
    /// Per-turn cost, computed once in the constructor; MettreAJour floors it at 1 before showing
    /// it or dividing by it.
    /// </summary>
    private readonly double parTour;
    /// <summary>
    /// Null until AnalyserAsync completes; while it is null, MettreAJour leaves the turn count
    /// alone and LancerAsync analyses first in Auto mode.
    /// </summary>
    private AnalyseAmelioration? analyse;
    /// <summary>
    /// True while an analysis is awaited; it blocks a second analysis and disables the launch
    /// button.
    /// </summary>
    private bool occupee;

    /// <summary>Hauteur de la fenêtre sans les réglages avancés, pour les replier.</summary>
    private int hauteurSimple;

    /// <summary>
    /// Summary line at the bottom of the first card, accent-coloured when automation is on and
    /// discreet when off.
    /// </summary>
    private readonly Label resume = new Label
    {
        AutoSize = true,
        MaximumSize = new Size(620, 0),
        ForeColor = Teinte,
        Margin = new Padding(0, 0, 0, 6),
    };

    public double Budget => (double)budget.Value;
    public string Reference => reference.Text.Trim();
    public int Seuil => (int)seuil.Value;
    /// <summary>
    /// Returns the spinner value in Auto mode or in Main mode with a limit; Main mode with "no
    /// limit" checked gives 0, which MettreAJour treats as no cap and leaves out of the estimate.
    /// </summary>
    public int ToursMax => modeAuto.Checked || !sansLimite.Checked ? (int)tours.Value : 0;

    public ImprovementForm(Project projet, string proposition, AppSettings config, Action enregistrer)
    {
        this.projet = projet;
        this.config = config;
        this.enregistrer = enregistrer;
        Text = Translator.Translate("Auto-déclenchement — " + projet.Nom);
        Icon = Palette2.Icone;
        Font = new Font(StringResources.GetString162(), 10F);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(780, 610);

        // Doubles the first element returned by SessionUsagePercent; for example, 1.5 becomes a
        // per-turn cost of 3.
        parTour = 2 * Autonomy.SessionUsagePercent(projet, config, null, null).Item1;

        // Controle clamps saved values into range, so an out-of-range stored threshold just shows
        // as 50 or 100.
        seuil = Controle(50, 100, projet.AmeliorationSeuil);
        // Uses the saved turn count only if some task already has an improvement record, otherwise
        // 3; Math.Max lifts a saved 0 or a negative count to 1.
        tours = Controle(1, 100, Math.Max(1, projet.Taches.Any(t => t.Amelioration != null) ? projet.AmeliorationTours : 3));
        // The stored budget is a double, rounded to a whole value for the spinner; for example,
        // 12.6 shows as 13.
        budget = Controle(0, 500, (int)Math.Round(projet.AmeliorationBudget));
        budget.Increment = 10;
        // ReplaceLineEndings turns bare or mixed line breaks into the platform newline, so the
        // multiline box shows them as real lines.
        reference = new TextBox
        {
            Text = proposition.ReplaceLineEndings(Environment.NewLine),
            Width = 620,
            Height = 130,
            Multiline = true,
            AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(0x1C, 0x1C, 0x1F),
            ForeColor = Palette2.Texte,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(0, 2, 0, 6),
        };

        // Tout tient dans une seule page défilante, avec les réglages avancés repliés en dessous.
        var page = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            // Espace généreux réservé en haut (le bandeau « IA fabrique ») pour que le titre
            // ne chevauche pas l'insigne.
            Padding = new Padding(30, 22, 20, 10),
            BackColor = Palette2.Fond,
        };

        page.Controls.Add(new NewProjectForm.PillLabel("IA fabrique", Teinte) { Margin = new Padding(0, 0, 0, 10) });
        page.Controls.Add(new Label
        {
            Text = projet.Nom,
            AutoSize = true,
            Font = new Font(StringResources.GetString164(), 20F),
            ForeColor = Color.White,
            Margin = new Padding(0, 0, 0, 2),
        });
        page.Controls.Add(new Label
        {
            Text = Translator.Translate("Lance l'Ia-fabrique seule, sur les tâches terminées avec succès et non "
                + "corrigées, en recyclant les tokens Claude inutilisés. Vérifié d'abord par l'IA."),
            AutoSize = true,
            MaximumSize = new Size(LargeurCarte, 0),
            ForeColor = Palette2.TexteDiscret,
            Font = new Font(StringResources.GetString162(), 10.5F),
            Margin = new Padding(1, 0, 0, 14),
        });

        // MettreAJour reads this to decide whether the launch button and the inputs are enabled.
        autorisee.Checked = true;
        var regle = Carte("Dès qu'un projet a terminé toutes ses tâches");
        // Starts from the project's current automatic-improvement state; its handler is attached
        // only after this value is set, so opening the dialog saves nothing.
        var active = new SettingsForm.PriorityToggle
        {
            Text = Translator.Translate("Automatique"),
            Checked = AutomationHelper.IsAutoImprovementOn(projet),
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
        };
        // Turning the toggle on goes through EnableAutoImprovement, while turning it off only
        // clears AmeliorationAutomatique; either way the change is saved at once, whatever the
        // dialog later returns.
        void Appliquer(object? _, EventArgs __)
        {
            if (active.Checked)
            {
                AutomationHelper.EnableAutoImprovement(projet);
            }
            else
            {
                projet.AmeliorationAutomatique = false;
            }
            enregistrer();
            RafraichirResume();
        }
        active.CheckedChanged += Appliquer;
        Ajouter(regle, active);
        // Intensité : Auto, ou un palier de tours et de budget.
        var choix = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 8) };
        // Turns 0 marks the Auto tier; the three fixed tiers pair 1, 2 and 3 turns with budgets of
        // 10, 20 and 30.
        foreach (var (texte, t, b) in new (string, int, double)[]
        {
            ("✨ Auto", 0, 0),
            ("Compact", 1, 10), ("Léger", 2, 20), ("Riche", 3, 30),
        })
        {
            var bouton = new RadioButton();
            // A fixed tier starts checked only when the project is not in Auto mode and both turns
            // and budget match; turns 2 with budget 20.004 selects the second tier, while turns 2
            // with budget 25 leaves no tier checked.
            Variante(bouton, texte, t == 0
                ? projet.AmeliorationAuto
                : !projet.AmeliorationAuto && projet.AmeliorationTours == t && Math.Abs(projet.AmeliorationBudget - b) < 0.01);
            // CheckedChanged also fires on the button being unchecked, so the guard keeps only the
            // newly selected one.
            bouton.CheckedChanged += (_, __) =>
            {
                if (!bouton.Checked)
                {
                    return;
                }
                projet.AmeliorationAuto = t == 0;
                // Mirroring the choice into the advanced pair fires the modeAuto handler, which
                // runs MettreAJour.
                modeAuto.Checked = t == 0;
                modeMain.Checked = t != 0;
                // The Auto tier leaves turns and budget as they were; a fixed tier copies its pair
                // to the project and to the spinners, whose ValueChanged handlers refresh the
                // estimate.
                if (t != 0)
                {
                    projet.AmeliorationTours = t;
                    projet.AmeliorationBudget = b;
                    tours.Value = t;
                    budget.Value = (decimal)b;
                }
                enregistrer();
                RafraichirResume();
            };
            choix.Controls.Add(bouton);
        }
        Ajouter(regle, choix);
        var portees = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
        // A null scope means the unit alone; the second scope value comes from a resource string.
        foreach (var (libelle, valeur) in new (string, string?)[]
        {
            ("Cette Unité seule", null),
            ("Autour (intégrations)", StringResources.GetString276()),
        })
        {
            var bouton = new RadioButton();
            // With a null stored scope the first button starts checked.
            Variante(bouton, libelle, projet.AmeliorationPortee == valeur);
            bouton.CheckedChanged += (_, __) =>
            {
                if (!bouton.Checked)
                {
                    return;
                }
                projet.AmeliorationPortee = valeur;
                enregistrer();
                RafraichirResume();
            };
            portees.Controls.Add(bouton);
        }
        Ajouter(regle, portees);
        Ajouter(regle, resume);
        page.Controls.Add(regle);
        // The advanced section starts hidden; the link below toggles it.
        var avance = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Margin = Padding.Empty, Visible = false };
        var lienAvance = new Label
        {
            Text = Translator.Translate("Personnaliser en détail ▾"),
            AutoSize = true,
            Cursor = Cursors.Hand,
            Font = new Font(StringResources.GetString164(), 10F),
            ForeColor = Teinte,
            Margin = new Padding(2, 4, 0, 10),
        };
        lienAvance.Click += (_, __) =>
        {
            avance.Visible = !avance.Visible;
            lienAvance.Text = Translator.Translate(avance.Visible ? "Masquer les réglages avancés ▴" : "Personnaliser en détail ▾");
            // Replier : revient à la version courte ; déplier, ajuste la hauteur à l'écran
            // (contenu ajouté → la feuille défilante fait le reste).
            var plage = Screen.FromControl(this).WorkingArea;
            // When expanded, the window targets 860 logical pixels scaled by DPI (1290 at 144
            // DPI), capped at the working-area height minus 20; when collapsed, it returns to the
            // height recorded at Shown.
            Height = Math.Min(plage.Height - 20,
                avance.Visible ? (int)(860 * this.ScreenDpi / 96F) : hauteurSimple);
            // Keeps the window inside the working area: first pulled up so its bottom fits, then
            // pushed down so its top is never above the area.
            Top = Math.Max(plage.Top, Math.Min(Top, plage.Bottom - Height));
        };
        page.Controls.Add(lienAvance);
        page.Controls.Add(avance);

        // Tous les réglages fins, ici : auto ou main, budget, seuil, référentiel.
        var section = Carte("Réglages avancés");

        // These two buttons share the choixMode panel, so checking one unchecks the other; the
        // intensity buttons live in a separate panel and form their own group.
        Variante(modeAuto, "Auto — combien la cohérence le justifie", projet.AmeliorationAuto);
        Variante(modeMain, "Main — le nombre voulu à la main", !projet.AmeliorationAuto);
        var choixMode = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 8),
        };
        choixMode.Controls.AddRange([modeAuto, modeMain]);
        Ajouter(section, choixMode);

        // The handler awaits AnalyserAsync, which ignores clicks while an analysis is already
        // running.
        analyser = Palette2.Action("Analyser ce référentiel", 0, async (_, __) => await AnalyserAsync());
        analyser.AutoSize = true;
        analyser.MinimumSize = new Size(0, 34);
        analyser.Padding = new Padding(10, 0, 10, 0);
        analyser.Margin = new Padding(0, 4, 0, 2);
        Ajouter(section, analyser);
        var texteAuto = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        texteAuto.Controls.Add(Note(
            "L'Ia-fabrique évalue l'amélioration sur les tâches terminées avec succès et non "
            + "corrigées : elle remonte les divergences et problèmes de spécifications pour une "
            + "cohérence parfaite entre code et documentation. Rien n'est fabriqué à votre place : "
            + "l'effort se mesure au score atteint le tour précédent, jusqu'au plafond des tâches "
            + "choisi, sans aucune limite supplémentaire."));
        panneauAuto.Controls.Add(texteAuto);
        Ajouter(section, panneauAuto);

        // …soit à la main, avec ses paliers fins.
        var ligneSeuil = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 6),
        };
        ligneSeuil.Controls.AddRange([Texte("Paliers de contrôle de l'analyse :"), seuil]);
        panneauManuel.Controls.Add(ligneSeuil);
        var ligneTours = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 6),
        };
        ligneTours.Controls.AddRange([Texte("Maximum de tours de 2 tâches :"), tours]);
        panneauManuel.Controls.Add(ligneTours);
        sansLimite.Text = Translator.Translate("Sans limite supplémentaire (l'analyse écrite peut pourtant"
            + " ordonner, pour des raisons valables, une fin de l'amélioration, qui"
            + " reprend au tour suivant en recoordonnant le plan)");
        sansLimite.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        sansLimite.Width = 610;
        // Only enables or disables the spinner; ToursMax reads sansLimite directly.
        sansLimite.CheckedChanged += (_, __) => tours.Enabled = !sansLimite.Checked;
        panneauManuel.Controls.Add(sansLimite);
        Ajouter(section, panneauManuel);
        avance.Controls.Add(section);

        var modeManuel = Carte("Budget (en €) :");
        var choixBudget = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 2),
        };
        choixBudget.Controls.AddRange([Texte("Pour un budget de"), budget, Texte("€")]);
        Ajouter(modeManuel, choixBudget);
        Ajouter(modeManuel, estimation);
        Ajouter(modeManuel, Note(
            "Chaque tour coche un contrôle automatique de ton budget : il relit ce référentiel "
            + "sous contrôle du log-probe — code réel au contact —, généralement deux tâches"
            + " testant la reproductibilité simple des tests automatiques "
            + "qui vérifient ce qui est enregistré dans le référentiel (cohérence standard uniquement, "
            + "pas d'absolu : l'amélioration ne ressemble pas nécessairement à un \"précédent\"), "
            + "aborde les corrections nécessaires, avant de décider ou non la poursuite de l'amélioration. "
            + "Arrêt sous ce seuil d'effort potentiel hypothétique restant, ou plafond "
            + "(bon marché ou doublement insuffisant), ou missions de cohérence seules (0€)."));
        avance.Controls.Add(modeManuel);

        var modeRef = Carte("Référentiel à améliorer :");
        Ajouter(modeRef, Note(
            "L'Ia-fabrique exécute les corrections au besoin, vérifie que projet reste 100 % et "
            + "conserve le journal « amélioration » : du log-probe au contact de l'audit humain. "
            + "Prérequis : le dossier du référentiel lu par l'Ia-fabrique est partagé."));
        Ajouter(modeRef, reference);
        avance.Controls.Add(modeRef);

        lancer = Palette2.Action("▶ Lancer l'amélioration", 0, async (_, __) => await LancerAsync());
        lancer.AutoSize = true;
        lancer.MinimumSize = new Size(220, 36);
        lancer.Padding = new Padding(12, 0, 12, 0);
        // Each accent channel is divided by 5 and raised by 14: 186, 140 and 255 give a dark
        // background of 51, 42 and 65.
        lancer.BackColor = Color.FromArgb(Teinte.R / 5 + 14, Teinte.G / 5 + 14, Teinte.B / 5 + 14);
        lancer.FlatAppearance.BorderColor = Teinte;
        lancer.ForeColor = Color.White;
        // Setting DialogResult closes the modal dialog; it is also the CancelButton, so Escape
        // does the same.
        var annuler = Palette2.Action("Annuler", 110, (_, __) => DialogResult = DialogResult.Cancel);
        // RightToLeft flow puts the first button added at the far right of the bottom bar.
        var bas = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 58,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(16, 11, 16, 0),
            BackColor = Palette2.Barre,
        };
        bas.Controls.Add(annuler);
        // Bouton d'un bloc, à sa taille (comme les autres boutons) avec l'aide juste à côté.
        var modeLancement = Carte("Options de lancement :");
        Ajouter(modeLancement, Note(
            "Les réglages sont enregistrés avec le projet ; en Auto, l'analyse est d'abord lancée "
            + "si elle n'a pas encore été faite."));
        var groupeLancement = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 4, 0, 4),
        };
        var aide = new Label
        {
            Text = "?",
            AutoSize = true,
            Cursor = Cursors.Hand,
            ForeColor = Teinte,
            Font = new Font(StringResources.GetString164(), 11F),
            Margin = new Padding(10, 8, 0, 0),
        };
        new ToolTip().SetToolTip(aide, Translator.Translate("L'Ia-fabrique travaille d'elle-même : Auto choisit le tour selon "
            + "le contrôle de tolérance 0 % (certification du référentiel), Main vous laisse les "
            + "paliers fins. Public reste Public (sinon Métier) ; la fin de soirée est sauvegardée "
            + "et levée dans Claude Workbench."));
        aide.Click += (_, __) => ReportForm.ShowThirdReport();
        lancer.Margin = Padding.Empty;
        groupeLancement.Controls.AddRange([lancer, aide]);
        Ajouter(modeLancement, groupeLancement);

        page.Controls.Add(modeLancement);
        // Juste après la carte d'auto-déclenchement.
        page.Controls.SetChildIndex(modeLancement, page.Controls.GetChildIndex(regle) + 1);
        // Marge en bas de page, sous la dernière carte.
        page.Controls.Add(new Panel { Height = 24, Width = 10, Margin = Padding.Empty });

        // The filled page is added before the bottom-docked bar, so the bar is docked first and
        // the page takes the remaining space.
        Controls.Add(page);
        Controls.Add(bas);
        CancelButton = annuler;
        // Défilement tout en HAUT à l'ouverture (les contrôles de ligne en Default prenaient le
        // focus et faisaient défiler sur le premier champ, ou en bas selon la machine).
        Shown += (_, __) => page.AutoScrollPosition = Point.Empty;
        // These handlers are attached only after every initial value is set, so construction
        // triggers one explicit refresh instead of one per assignment.
        modeAuto.CheckedChanged += (_, __) => MettreAJour();
        budget.ValueChanged += (_, __) => MettreAJour();
        seuil.ValueChanged += (_, __) => MettreAJour();
        tours.ValueChanged += (_, __) => MettreAJour();
        MettreAJour();
        RafraichirResume();
        // Hauteur témoin, lue une fois la fenêtre affichée, réglages avancés repliés.
        Shown += (_, __) => hauteurSimple = Height;
    }

    /// <summary>Le résumé : tours et budget par tour retenus, et la raison du mode Auto.</summary>
    private void RafraichirResume()
    {
        // With automation off, the summary only states that, without computing turns or budget.
        if (!AutomationHelper.IsAutoImprovementOn(projet))
        {
            resume.ForeColor = Palette2.TexteDiscret;
            resume.Text = Translator.Translate("• Automatique désactivé : l'Ia-fabrique ne se déclenche pas toute seule.");
            return;
        }
        // Turns and per-turn budget come from the orchestrator, using ledger mode and the current
        // scope; the Auto reason is shown only in Auto mode.
        var (toursAuto, budgetTour, raison) = TaskOrchestrator.ComputeTurnsBudget(
            projet, Autonomy.IsLedgerMode(projet, config), projet.AmeliorationPortee, null, null, null);
        resume.ForeColor = Teinte;
        resume.Text = Translator.Translate($"• Automatique actif : {TextFormatter.Pluralize(toursAuto, "tour")} · environ {budgetTour:N2}€ par tour")
            + (projet.AmeliorationAuto
                ? " · Auto : " + raison + "."
                : " · cohérence estimée par l'IA au moment de l'ouverture.");
    }

    /// <summary>
    /// NumericUpDown throws when Value falls outside Minimum–Maximum, so the value is clamped; the
    /// initializer sets the bounds before the value.
    /// </summary>
    private static NumericUpDown Controle(int min, int max, int valeur)
    {
        return new NumericUpDown
        {
            Minimum = min,
            Maximum = max,
            Value = Math.Clamp(valeur, min, max),
            Width = 80,
            BackColor = Color.FromArgb(0x1C, 0x1C, 0x1F),
            ForeColor = Palette2.Texte,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(8, 0, 8, 0),
        };
    }

    private static Label Texte(string texte)
    {
        return new Label
        {
            Text = Translator.Translate(texte),
            AutoSize = true,
            Margin = new Padding(0, 4, 4, 0),
        };
    }

    /// <summary>
    /// Smaller, discreet text that wraps at 620 pixels.
    /// </summary>
    private static Label Note(string texte)
    {
        return new Label
        {
            Text = Translator.Translate(texte),
            AutoSize = true,
            MaximumSize = new Size(620, 0),
            ForeColor = Palette2.TexteDiscret,
            Font = new Font(StringResources.GetString162(), 9F),
            Margin = new Padding(0, 0, 0, 8),
        };
    }

    private static SettingsForm.CardDescriptor Carte(string titre)
    {
        return new SettingsForm.CardDescriptor(titre, Teinte);
    }

    /// <summary>
    /// Each control spans both columns of the card grid, and the card width is reapplied after
    /// every addition.
    /// </summary>
    private static void Ajouter(SettingsForm.CardDescriptor carte, Control controle)
    {
        carte.Grille.Controls.Add(controle);
        carte.Grille.SetColumnSpan(controle, 2);
        carte.SetWidth(LargeurCarte);
    }

    /// <summary>
    /// Turns a radio button into a flat toggle button; Checked is set before any caller handler is
    /// attached, so the initial state triggers no save.
    /// </summary>
    private void Variante(RadioButton bouton, string texte, bool coche)
    {
        bouton.Text = Translator.Translate(texte);
        bouton.Appearance = Appearance.Button;
        bouton.FlatStyle = FlatStyle.Flat;
        bouton.AutoSize = true;
        bouton.MinimumSize = new Size(0, 34);
        bouton.Padding = new Padding(12, 0, 12, 0);
        bouton.Margin = new Padding(0, 0, 8, 0);
        bouton.TextAlign = ContentAlignment.MiddleCenter;
        bouton.BackColor = Color.FromArgb(44, 46, 52);
        bouton.ForeColor = Palette2.Texte;
        bouton.Cursor = Cursors.Hand;
        bouton.FlatAppearance.MouseOverBackColor = Palette2.Selection;
        // Checked background uses a sixth of each accent channel plus 20, giving 51, 43 and 62.
        bouton.FlatAppearance.CheckedBackColor = Color.FromArgb(Teinte.R / 6 + 20, Teinte.G / 6 + 20, Teinte.B / 6 + 20);
        bouton.Checked = coche;
        // The border follows the checked state, shown once now and refreshed on every later
        // change.
        void Bordure() => bouton.FlatAppearance.BorderColor = bouton.Checked ? Teinte : Color.FromArgb(70, 70, 76);
        Bordure();
        bouton.CheckedChanged += (_, __) => Bordure();
    }

    /// <summary>
    /// Bascule entre Auto et Main ; en Auto, une fois l'analyse faite, le plafond de tours
    /// suit le budget. Met à jour l'estimation et l'état du bouton de lancement.
    /// </summary>
    private void MettreAJour()
    {
        var auto = modeAuto.Checked;
        panneauAuto.Visible = auto;
        panneauManuel.Visible = !auto;
        if (auto && analyse != null)
        {
            // Setting tours fires ValueChanged, which calls this method again; the second pass
            // computes the same value and raises no further event, so the recursion stops.
            tours.Value = Math.Clamp(ProjectAnalyzer.ComputeIterations(Budget, parTour), 1, 100);
        }
        var limite = ToursMax;
        // Both figures use the per-turn cost floored at 1: a budget of 50 at 3 per turn reads
        // "3.00€" and floor(16.67) = 16 turns, while a cost of 0.4 reads "1.00€" and 50 turns; at
        // least one turn is always shown.
        estimation.Text = Translator.Translate($"environ {Math.Max(1, parTour):N2}€ par tour")
            + (Budget > 0
                ? "  ·  " + Translator.Translate($"environ {Math.Max(1, Math.Floor(Budget / Math.Max(1, parTour))):N0} tour(s) avec ce budget")
                : "  ·  " + Translator.Translate("aucun budget par tour"))
            + (limite <= 0 || auto && analyse == null ? "" : "  ·  " + Translator.Translate($"{limite} tour(s) au maximum"));

        var marche = autorisee.Checked;
        // Launching also stays off while an analysis is awaited.
        lancer.Enabled = marche && !occupee;
        foreach (var controle in new Control[] { panneauAuto, panneauManuel, budget, reference,
            modeAuto, modeMain })
        {
            controle.Enabled = marche;
        }

        lancer.Text = Translator.Translate(!marche ? "Contrôle d'Automatique désactivé"
            : occupee ? "Analyse de cohérence en cours…"
            : "▶ Lancer l'amélioration");
    }

    /// <summary>
    /// L'analyse d'IA du référentiel : le seuil prend le score annoncé, et le plafond de tours
    /// est recalculé d'après le budget.
    /// </summary>
    private async Task AnalyserAsync()
    {
        if (occupee)
        {
            return;
        }
        // The refresh runs before the await so the launch button is already disabled during the
        // analysis.
        occupee = true;
        analyser.Enabled = false;
        analyser.Text = Translator.Translate("Analyse en cours…");
        MettreAJour();
        try
        {
            analyse = await ProjectAnalyzer.AnalyseAsync(config, projet, Reference);
            // The dialog may close during the await; touching its controls after disposal would
            // throw.
            if (IsDisposed)
            {
                return;
            }
            // The score is clamped to the spinner's range, so a score of 42 sets the threshold to
            // 50.
            seuil.Value = Math.Clamp(analyse.Score, 50, 100);
            RangerResultat(analyse);
        }
        finally
        {
            occupee = false;
            if (!IsDisposed)
            {
                analyser.Enabled = true;
                analyser.Text = Translator.Translate("Analyser ce référentiel");
                MettreAJour();
            }
        }
    }

    private void RangerResultat(AnalyseAmelioration analyse)
    {
        // Same calculation as MettreAJour's Auto branch; the text reports the unclamped count
        // while the spinner holds the clamped one.
        var toursEffort = ProjectAnalyzer.ComputeIterations(Budget, parTour);
        tours.Value = Math.Clamp(toursEffort, 1, 100);
        resultat.ForeColor = Palette2.Texte;
        // The reason is cut to 200 characters, and a caution is appended when the analysis did not
        // come from the AI.
        resultat.Text = Translator.Translate($"Cohérence annoncée {analyse.Score} % — soit {toursEffort} tour(s) proposé(s).")
            + " — " + TextFormatter.Truncate(analyse.Raison, 200)
            + (analyse.ParIA ? "" : " — " + Translator.Translate("Analyse locale sans balise <score> : prudence appliquée."));
    }

    private async Task LancerAsync()
    {
        // An empty trimmed reference stops the launch before anything is saved.
        if (Reference == "")
        {
            MessageDialog.Ask(this, "Indiquez d'abord le référentiel à améliorer.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // En Auto, l'analyse précède l'activation.
        if (modeAuto.Checked && analyse == null)
        {
            await AnalyserAsync();
        }
        // AnalyserAsync may have awaited long enough for the dialog to be closed.
        if (IsDisposed)
        {
            return;
        }
        projet.AmeliorationAuto = modeAuto.Checked;
        // Without an analysis, the stored visibility keeps its previous value.
        if (analyse != null)
        {
            projet.AmeliorationVisibilite = analyse.Public ? "Public" : "Métier";
        }
        // Turn cap, budget, threshold and reference are not written to the project here; the
        // public properties expose them to the caller after OK.
        projet.AmeliorationCoupee = false;
        enregistrer();
        DialogResult = DialogResult.OK;
    }
}
