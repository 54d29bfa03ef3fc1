/*
 * A window that shows a project's skills across four tabs. The first tab lists the skills loaded
 * for the project, each with a pin switch. The second lists skill archives found in the user's
 * downloads folder or dropped onto the window, the third is a catalogue whose entries can be
 * copied into the personal folder, and the fourth offers shortcuts that pass a prepared request to
 * a callback. The constructor builds the header, the tab bar and the fixed parts of the pages
 * once; Rebuild re-reads the skills and regenerates the changing tiles after every import, copy or
 * refresh. Every switch writes straight into the Project and then calls the save callback, and two
 * owner-drawn controls, SkillTile and ImportDropZone, draw the rows and the drop area with
 * timer-driven animation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;

namespace Dashboard;

/// <summary>
/// Les skills du projet, un onglet par usage : automatiques, à importer,
/// catalogue, et à créer avec Claude.ai.
/// </summary>
sealed class SkillsForm : Form
{
    /// <summary>
    /// Accent used by the enable switch, the auto-skills tile, pinned and personal groups, the drop
    /// zone's active state and filled action buttons.
    /// </summary>
    static readonly Color Vert = Color.FromArgb(95, 208, 104);
    /// <summary>
    /// Accent for the group of skills whose source is SkillSource.ClaudeAi.
    /// </summary>
    static readonly Color Claude = Color.FromArgb(217, 119, 87);

    /// <summary>
    /// The project being edited; its SkillsCoupes, SkillsAuto and SkillsToujours fields are changed
    /// in place by the tile handlers, and the save callback persists them.
    /// </summary>
    readonly Project projet;
    /// <summary>
    /// Called after every change to the project so the caller can persist it; this form never saves
    /// the project itself.
    /// </summary>
    readonly Action enregistrer;
    /// <summary>
    /// Receives a request string and is followed by Close() in each handler on the create page, so
    /// the form is gone once it has run.
    /// </summary>
    readonly Action<string> ouvrirClaudeAi;

    readonly FlowLayoutPanel barreOnglets = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(18, 4, 18, 6), BackColor = Palette2.Fond };
    readonly Panel contenu = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// One entry per tab, in the order AddTab was called; the name is both the untranslated label
    /// and the key ShowTab and Rebuild match against.
    /// </summary>
    readonly List<(string Nom, PillButton Bouton, FlowLayoutPanel Page)> onglets = new();
    /// <summary>
    /// Static, so the last tab shown survives across instances of the form for the life of the
    /// process and is restored by the constructor.
    /// </summary>
    static string dernierOnglet;

    /// <summary>
    /// Each page is created by AddTab. pageImport and pageCreer keep their fixed controls, while
    /// pageMiens and pageCatalogue are cleared and refilled by each Rebuild.
    /// </summary>
    readonly FlowLayoutPanel pageMiens, pageImport, pageCatalogue, pageCreer;
    /// <summary>
    /// When checked, ImportFiles installs into a folder under the project instead of the personal
    /// skills folder.
    /// </summary>
    readonly CheckBox seulementCeProjet = new()
    {
        AutoSize = true,
        Text = Translator.Translate(StringResources.GetString5244()),
        ForeColor = Palette2.TexteDiscret,
        Margin = new Padding(2, 4, 0, 4),
    };
    /// <summary>
    /// Result line of the last import; it lives on pageImport for the form's lifetime and is
    /// rewritten by ImportFiles.
    /// </summary>
    readonly Label etatImport = new()
    {
        AutoSize = true,
        MaximumSize = new Size(680, 0),
        Font = new Font(StringResources.GetString164(), 10),
        Margin = new Padding(2, 6, 0, 4),
    };
    /// <summary>
    /// Assigned in BuildImportPage, which runs before Shown wires the drag handlers that set its
    /// Survolee flag.
    /// </summary>
    ImportDropZone zone;
    /// <summary>
    /// Result line of the last catalogue copy. ClearPage never disposes it, so it is re-added by
    /// each Rebuild and keeps its text across rebuilds.
    /// </summary>
    readonly Label etatCatalogue = new()
    {
        AutoSize = true,
        MaximumSize = new Size(680, 0),
        Font = new Font(StringResources.GetString164(), 10),
        ForeColor = Vert,
        Margin = new Padding(2, 0, 0, 4),
    };

    public SkillsForm(Project aa, Action ab, Action<string> ac)
    {
        // The three arguments are stored in order: the project, the save callback and the request
        // callback.
        projet = aa;
        enregistrer = ab;
        ouvrirClaudeAi = ac;

        // The resource text and the project name are concatenated before translation, so the whole
        // title goes through Translator as one string.
        Text = Translator.Translate(StringResources.GetString5245() + projet.Nom);
        Icon = Palette2.Icone;
        Font = new Font(StringResources.GetString162(), 10f);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(780, 700);
        MinimumSize = new Size(620, 520);
        ShowInTaskbar = false;

        FlowLayoutPanel entete = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(20, 14, 20, 4),
            BackColor = Palette2.Fond,
        };
        entete.Controls.Add(new Label { Text = Translator.Translate(StringResources.GetString5246()), AutoSize = true, Font = new Font(StringResources.GetString164(), 15f), ForeColor = Color.White });
        entete.Controls.Add(Hint(StringResources.GetString5247(), 720));

        // The master switch: when it is off, the project's skills are cut and everything below the
        // header is disabled.
        SkillTile autorises = new()
        {
            Titre = Translator.Translate(StringResources.GetString5248()),
            Icone = StringResources.GetString5249(),
            Accent = Vert,
            Genre = SkillTile.TileKind.Interrupteur,
            TexteInterrupteur = Translator.Translate(StringResources.GetString5250()),
            Allume = !projet.SkillsCoupes,
            Width = 720,
            Margin = new Padding(0, 4, 0, 4),
        };

        // Skills coupés : tout le reste du panneau est grisé.
        void RefreshAutorises()
        {
            // Disabling the content panel and the tab bar greys out all four pages at once, while
            // the header stays usable so the switch can be turned back on.
            autorises.Description = Translator.Translate(projet.SkillsCoupes ? StringResources.GetString9899() : StringResources.GetString9898());
            contenu.Enabled = !projet.SkillsCoupes;
            barreOnglets.Enabled = !projet.SkillsCoupes;
        }

        // SkillTile flips Allume before raising Clic, so the handler reads the new state; a switch
        // turned on therefore sets SkillsCoupes to false.
        autorises.Clic += () =>
        {
            projet.SkillsCoupes = !autorises.Allume;
            enregistrer();
            RefreshAutorises();
            // After the save, SkillManager is told the auto setting changed; the save comes first,
            // so the project is already persisted when it reacts.
            SkillManager.OnAutoChange();
        };
        entete.Controls.Add(autorises);

        // The measure for one specific skill, used for the cost note below; FirstOrDefault gives
        // null when no such measure was recorded.
        SkillManager.Mesure accumule = SkillManager.Mesures.FirstOrDefault(mesure => mesure.Skill == StringResources.GetString8193());
        // The middle part of the note appears only when a measure exists with UsdSans above zero,
        // which also avoids a division by zero. The figure is the relative extra cost: with
        // UsdAvec 1.2 and UsdSans 1.0 it is (1.2 / 1.0 − 1) × 100 = 20, formatted with a resource
        // format string.
        entete.Controls.Add(new Label
        {
            Text = Translator.Translate(StringResources.GetString5251()) + (accumule is { UsdSans: > 0 }
                ? StringResources.GetString197() + Translator.Translate(StringResources.GetString5252() + ((accumule.UsdAvec / accumule.UsdSans - 1) * 100).ToString(StringResources.GetString236()) + StringResources.GetString5253())
                : StringResources.GetString138()) + StringResources.GetString197() + Translator.Translate(StringResources.GetString5254()),
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            ForeColor = Color.FromArgb(240, 200, 60),
            BackColor = Color.FromArgb(46, 42, 28),
            Font = new Font(StringResources.GetString162(), 9.5f),
            Padding = new Padding(10, 7, 10, 7),
            Margin = new Padding(0, 4, 0, 6),
        });

        // The names given here are the tab keys; Rebuild and the create-page tiles call ShowTab
        // with the same resource strings, so they must stay identical.
        pageMiens = AddTab(StringResources.GetString5255());
        pageImport = AddTab(StringResources.GetString5256());
        pageCatalogue = AddTab(StringResources.GetString5257());
        pageCreer = AddTab(StringResources.GetString5258());

        // The import page is built once here, not in Rebuild, so the drop zone, checkbox, status
        // label and buttons survive every rebuild.
        BuildImportPage();
        BuildCreatePage();

        // Un .skill lâché n'importe où sur la fenêtre passe par le dépôt.
        void WireDropTargets(Control control)
        {
            // Marks the control as a drop target. Rebuild later disposes its tiles and adds new
            // ones, and the ControlAdded hook below wires those too.
            control.AllowDrop = true;
            control.DragEnter += (_, e) =>
            {
                // ?? binds tighter than ?:, so missing drag data counts as no file list; only a
                // file drop is accepted, as a copy, and lights the zone.
                e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false ? DragDropEffects.Copy : DragDropEffects.None;
                if (e.Effect == DragDropEffects.Copy)
                {
                    zone.Survolee = true;
                }
            };
            // DragLeave also fires when the pointer moves from one child to another; the next
            // child's DragEnter lights the zone again.
            control.DragLeave += (_, _) => zone.Survolee = false;
            control.DragDrop += (_, e) =>
            {
                zone.Survolee = false;
                // Any dropped files go to ImportFiles, whatever their extension; the install call
                // decides what is accepted and its failures become error lines.
                if (e.Data?.GetData(DataFormats.FileDrop) is string[] fichiers)
                {
                    ImportFiles(fichiers);
                }
            };
            // Recurses through the existing tree so every nested panel, label and tile accepts
            // drops, not only the form surface.
            foreach (Control enfant in control.Controls)
            {
                WireDropTargets(enfant);
            }
            control.ControlAdded += (_, e) =>
            {
                // The AllowDrop check keeps a control from being wired twice, since a control that
                // is already wired has AllowDrop set; the pattern also rejects null.
                if (e.Control is { AllowDrop: false } ajout)
                {
                    WireDropTargets(ajout);
                }
            };
        }

        // Wiring waits for Shown so the whole tree, including the drop zone, exists before the
        // recursion walks it.
        Shown += (_, _) => WireDropTargets(this);

        FlowLayoutPanel pied = new()
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(20, 8, 20, 12),
            BackColor = Palette2.Barre,
        };
        pied.Controls.Add(ActionButton(StringResources.GetString246(), false, Close));
        // The close button is the only child of the footer, so index 0 is that button; as
        // CancelButton, Escape closes the form.
        CancelButton = (Button)pied.Controls[0];

        // The fill panel is added first and the docked bars after it. Later-added controls dock
        // first, so the header takes the top edge, the tab bar sits under it, the footer takes the
        // bottom, and contenu fills what is left.
        Controls.Add(contenu);
        Controls.Add(barreOnglets);
        Controls.Add(entete);
        Controls.Add(pied);

        // Called once the controls exist, so the description and the disabled state match the
        // saved SkillsCoupes value from the start.
        RefreshAutorises();

        Rebuild();
        // Falls back to the first tab when no tab of that name exists, which includes the first
        // opening, when dernierOnglet is still null.
        ShowTab(onglets.Any(onglet => onglet.Nom == dernierOnglet) ? dernierOnglet : onglets[0].Nom);
    }

    // ——————————————— Onglets ———————————————

    FlowLayoutPanel AddTab(string name)
    {
        // Pages start hidden and share the same Fill slot inside contenu; ShowTab makes exactly
        // one visible.
        FlowLayoutPanel page = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Visible = false,
            Padding = new Padding(20, 6, 20, 12),
            BackColor = Palette2.Fond,
        };
        // Resizing the page or adding a child re-fits the widths, so tiles added by Rebuild take
        // the current width at once.
        page.Resize += (_, _) => FitPage(page);
        page.ControlAdded += (_, _) => FitPage(page);
        contenu.Controls.Add(page);

        PillButton onglet = new()
        {
            Text = Translator.Translate(name),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(0, 34),
            Padding = new Padding(12, 0, 12, 0),
            Margin = new Padding(0, 0, 6, 0),
            ForeColor = Palette2.Texte,
            Tag = name,
        };
        // The closure captures the untranslated name, which is the key ShowTab compares, not the
        // translated button text.
        onglet.Click += (_, _) => ShowTab(name);
        barreOnglets.Controls.Add(onglet);
        onglets.Add((name, onglet, page));
        return page;
    }

    void ShowTab(string name)
    {
        // Shows only the matching page and highlights only its button; an unknown name hides every
        // page, yet it is still remembered as the last tab.
        foreach ((string Nom, PillButton Bouton, FlowLayoutPanel Page) onglet in onglets)
        {
            onglet.Page.Visible = onglet.Nom == name;
            onglet.Bouton.Actif = onglet.Nom == name;
        }
        dernierOnglet = name;
    }

    static void FitPage(FlowLayoutPanel page)
    {
        // Width available to a child: the client width minus the page padding, a vertical scroll
        // bar and 4 px, but never below 300. For example, with a 740 px client, 20 + 20 padding
        // and a 17 px scroll bar, that gives 740 − 40 − 17 − 4 = 679.
        int largeur = Math.Max(300, page.ClientSize.Width - page.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);
        foreach (Control control in page.Controls)
        {
            // Owner-drawn rows and the drop zone are stretched to that width. Auto-sized labels
            // are capped at it so they wrap instead of widening the page; other controls keep
            // their own size.
            if (control is SkillTile or ImportDropZone)
            {
                control.Width = largeur;
            }
            else if (control is Label label && label.AutoSize)
            {
                label.MaximumSize = new Size(largeur, 0);
            }
        }
    }

    /// <summary>
    /// A muted, wrapping explanation line; the text is translated here, so callers pass the
    /// untranslated resource.
    /// </summary>
    static Label Hint(string text, int size = 720) => new()
    {
        Text = Translator.Translate(text),
        AutoSize = true,
        MaximumSize = new Size(size, 0),
        ForeColor = Palette2.TexteDiscret,
        Font = new Font(StringResources.GetString162(), 9.5f),
        Margin = new Padding(0, 2, 0, 6),
    };

    /// <summary>
    /// Small bold heading in the group's colour, with a larger top margin to separate one group
    /// from the next.
    /// </summary>
    static Label SectionTitle(string text, Color color) => new()
    {
        Text = Translator.Translate(text),
        AutoSize = true,
        Font = new Font(StringResources.GetString162(), 8.5f, FontStyle.Bold),
        ForeColor = color,
        Margin = new Padding(2, 14, 0, 4),
    };

    Button ActionButton(string name, bool filled, Action clic)
    {
        // The bar button's own handler discards its arguments and calls the given action.
        Button button = Palette2.CreateBarButton(Translator.Translate(name), 0, (_, _) => clic());
        button.AutoSize = true;
        button.MinimumSize = new Size(0, 34);
        button.Padding = new Padding(10, 0, 10, 0);
        button.Margin = new Padding(0, 0, 8, 0);
        // A filled button gets a solid green background and white text, marking the page's main
        // action; unfilled buttons keep the bar style.
        if (filled)
        {
            button.BackColor = Color.FromArgb(56, 142, 60);
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = Vert;
        }
        return button;
    }

    // ——————————————— Contenu ———————————————

    void Rebuild()
    {
        // Skills are split by source. Every non-catalogue skill is shown on the first tab, and the
        // catalogue ones are the entries that can still be copied.
        List<SkillManager.Skill> tous = SkillManager.GetAllSkills(projet, true);
        List<SkillManager.Skill> startup = tous
            .Where(skill => skill.Source != SkillManager.SkillSource.Catalogue)
            .ToList();
        List<SkillManager.Skill> restants = tous
            .Where(skill => skill.Source == SkillManager.SkillSource.Catalogue)
            .ToList();
        // The names of loaded skills are passed so downloaded archives that are already installed
        // are left out of the import list.
        List<(string Fichier, string Nom)> imports = FindDownloadedSkills(startup.Select(skill => skill.Nom).ToList());
        foreach ((string Nom, PillButton Bouton, FlowLayoutPanel Page) onglet in onglets)
        {
            string nom = Translator.Translate(onglet.Nom);
            // Tab buttons get a count suffix when their key contains a given resource substring
            // and the matching list is not empty; for example, 3 loaded skills add a separator and
            // "3" to the first tab, and an empty list adds the plain resource instead.
            string compte = onglet.Nom.Contains(StringResources.GetString5259()) && startup.Count > 0 ? StringResources.GetString933() + startup.Count
                : onglet.Nom.Contains(StringResources.GetString5260()) && imports.Count > 0 ? StringResources.GetString933() + imports.Count
                : onglet.Nom.Contains(StringResources.GetString5261()) && restants.Count > 0 ? StringResources.GetString933() + restants.Count
                : StringResources.GetString138();
            onglet.Bouton.Text = nom + compte;
        }

        // The first page holds no control that must survive, so it is rebuilt from scratch each
        // time.
        ClearPage(pageMiens);

        // The saved settings are reloaded on each rebuild because the auto switch's state depends
        // on both the project and these settings.
        AppSettings reglages = AppSettings.LoadSettings();
        SkillTile auto = new()
        {
            Titre = Translator.Translate(StringResources.GetString5262()),
            Icone = StringResources.GetString514(),
            Accent = Vert,
            Genre = SkillTile.TileKind.Interrupteur,
            Allume = SkillManager.IsAutoSkillsEnabled(projet, reglages),
            TexteInterrupteur = Translator.Translate(StringResources.GetString460()),
            Description = Translator.Translate(StringResources.GetString5263()),
        };
        // Only the project flag is written; the tile was already toggled, and the page is not
        // rebuilt because nothing else on it depends on this flag.
        auto.Clic += () =>
        {
            projet.SkillsAuto = auto.Allume;
            enregistrer();
            SkillManager.OnAutoChange();
        };
        pageMiens.Controls.Add(auto);
        pageMiens.Controls.Add(new Label
        {
            Text = Translator.Translate(StringResources.GetString5264()),
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            ForeColor = Vert,
            Font = new Font(StringResources.GetString162(), 9.5f),
            Margin = new Padding(2, 4, 0, 2),
        });

        // With no loaded skills, two shortcut tiles jump to the create tab and the catalogue tab,
        // using the same keys AddTab registered.
        if (startup.Count == 0)
        {
            pageMiens.Controls.Add(Hint(StringResources.GetString5265(), 720));
            pageMiens.Controls.Add(BlueTile(StringResources.GetString5266(), StringResources.GetString5267(), StringResources.GetString5268(), StringResources.GetString5269(), () => ShowTab(StringResources.GetString5258())));
            pageMiens.Controls.Add(BlueTile(StringResources.GetString5270(), StringResources.GetString5271(), StringResources.GetString5272(), StringResources.GetString5273(), () => ShowTab(StringResources.GetString5257())));
        }
        else
        {
            pageMiens.Controls.Add(Hint(StringResources.GetString5274(), 720));
        }

        // Les skills épinglés forment leur propre groupe, en tête.
        tuilesSkills.Clear();
        // The list was just cleared, so it collects only the tiles created by this rebuild on this
        // page and the catalogue. Pinned skills get a null key and sort as −1, ahead of every
        // source; the other groups follow the numeric order of SkillSource. A skill pinned in the
        // project appears only in the pinned group, never in its source group as well.
        foreach (IGrouping<SkillManager.SkillSource?, SkillManager.Skill> groupe in startup
                     .GroupBy(skill => projet.SkillsToujours.Contains(skill.Nom, StringComparer.OrdinalIgnoreCase) ? null : (SkillManager.SkillSource?)skill.Source)
                     .OrderBy(paquet => paquet.Key is { } source ? (int)source : -1))
        {
            (string nom, Color couleur, string icone) = groupe.Key switch
            {
                null => (StringResources.GetString5275(), Vert, StringResources.GetString2199()),
                SkillManager.SkillSource.ClaudeAi => (StringResources.GetString5276(), Claude, StringResources.GetString5277()),
                SkillManager.SkillSource.Perso => (StringResources.GetString5278(), Vert, StringResources.GetString5279()),
                _ => (StringResources.GetString5280(), Palette2.Bleu, StringResources.GetString4315()),
            };
            pageMiens.Controls.Add(SectionTitle(nom, couleur));

            foreach (SkillManager.Skill skill in groupe)
            {
                SkillTile tuile = new()
                {
                    Titre = skill.Nom,
                    Icone = Initial(skill.Nom),
                    Accent = couleur,
                    Genre = SkillTile.TileKind.Interrupteur,
                    TexteInterrupteur = Translator.Translate(StringResources.GetString5281()),
                    Allume = projet.SkillsToujours.Contains(skill.Nom, StringComparer.OrdinalIgnoreCase),
                };
                DescribeTile(tuile, skill, icone);

                // Removing every case-insensitive match before adding again keeps the pin list
                // free of duplicates even if it already held the name in another case. The tile
                // stays in its current group until the next rebuild.
                tuile.Clic += () =>
                {
                    projet.SkillsToujours.RemoveAll(ar => ar.Equals(skill.Nom, StringComparison.OrdinalIgnoreCase));
                    if (tuile.Allume)
                    {
                        projet.SkillsToujours.Add(skill.Nom);
                    }
                    enregistrer();
                };
                pageMiens.Controls.Add(tuile);
            }
        }

        // — Skills à importer, trouvés dans Téléchargements —
        foreach (Control control in pageImport.Controls.OfType<Control>().Where(control => Equals(control.Tag, StringResources.GetString5283())).ToList())
        {
            // Only the controls tagged as download tiles are disposed; the zone, checkbox, status
            // label and buttons from BuildImportPage carry no such tag and stay.
            control.Dispose();
        }

        // The heading is tagged as well, so it is removed along with the tiles on the next
        // rebuild.
        if (imports.Count > 0)
        {
            pageImport.Controls.Add(new Label
            {
                Text = Translator.Translate(StringResources.GetString5282()),
                AutoSize = true,
                Font = new Font(StringResources.GetString162(), 8.5f, FontStyle.Bold),
                ForeColor = Palette2.Orange,
                Margin = new Padding(2, 14, 0, 4),
                Tag = StringResources.GetString5283(),
            });
            foreach ((string fichier, string nom) in imports)
            {
                SkillTile tuile = new()
                {
                    Titre = nom,
                    Description = Path.GetFileName(fichier) + StringResources.GetString314() + File.GetLastWriteTime(fichier).ToString(StringResources.GetString980()),
                    Icone = Initial(nom),
                    Accent = Palette2.Orange,
                    Genre = SkillTile.TileKind.Bouton,
                    TexteBouton = Translator.Translate(StringResources.GetString5256()),
                    Tag = StringResources.GetString5283(),
                };
                // The tile's path is wrapped in an enumerable so it follows the same install path
                // as a drop or a file dialog selection.
                tuile.Clic += () => ImportFiles(new DescendantSource<string>(fichier));
                pageImport.Controls.Add(tuile);
            }
        }

        // — Le catalogue : un clic et le skill revient parmi les tiens —
        ClearPage(pageCatalogue);
        // The status label is re-added right after the hint; it keeps its text, and it is shown
        // only when that text differs from the resource used as the blank value.
        pageCatalogue.Controls.Add(Hint(StringResources.GetString5284(), 720));
        etatCatalogue.Visible = etatCatalogue.Text != StringResources.GetString138();
        pageCatalogue.Controls.Add(etatCatalogue);
        foreach (SkillManager.Skill skill in restants)
        {
            SkillTile tuile = new()
            {
                Titre = skill.Nom,
                Icone = Initial(skill.Nom),
                Accent = Palette2.Bleu,
                Genre = SkillTile.TileKind.Bouton,
                TexteBouton = Translator.Translate(StringResources.GetString4390()),
            };
            DescribeTile(tuile, skill, null);
            // Copying can fail on disk or access rights; those errors are shown in a warning box,
            // and others propagate.
            tuile.Clic += () =>
            {
                try
                {
                    SkillManager.CopySkillToPersonal(skill);
                    // The status is set before Rebuild re-reads the skills, so the message appears
                    // on the refreshed page.
                    etatCatalogue.Text = Translator.Translate(StringResources.GetString975() + skill.Nom + StringResources.GetString9900());
                    Rebuild();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    MessageDialog.Ask(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            pageCatalogue.Controls.Add(tuile);
        }
        // The hint for an empty catalogue appears after the (absent) tiles, and the external-link
        // section follows in every case.
        if (restants.Count == 0)
        {
            pageCatalogue.Controls.Add(Hint(StringResources.GetString5285(), 720));
        }

        pageCatalogue.Controls.Add(SectionTitle(StringResources.GetString5286(), Palette2.Bleu));
        // The tile opens a resource address through the shell, which hands it to the system's
        // default handler.
        pageCatalogue.Controls.Add(BlueTile(StringResources.GetString2308(), StringResources.GetString5287(), StringResources.GetString5288(), StringResources.GetString5289(),
            () => Process.Start(new ProcessStartInfo(StringResources.GetString9896()) { UseShellExecute = true })));

        // The import page is refitted here so its fixed and new tiles share one width after the
        // tagged tiles change.
        FitPage(pageImport);
        // Started without waiting; translated descriptions are put back on the tiles later, when
        // the async call returns.
        TranslateTiles();
    }

    /// <summary>
    /// Les tuiles de skills affichées, pour y reposer les descriptions une fois traduites.
    /// </summary>
    readonly List<(SkillTile Tuile, SkillManager.Skill Skill, string Icone)> tuilesSkills = new();
    /// <summary>
    /// Guard against overlapping runs of TranslateTiles, since a rebuild can start another one
    /// while the first is still awaiting.
    /// </summary>
    bool traduction;

    void DescribeTile(SkillTile tuile, SkillManager.Skill skill, string icone)
    {
        // The description comes from SkillManager in the current language, which after a
        // translation run returns the translated text.
        string description = SkillManager.GetLocalizedDescription(skill);
        tuile.Description = description;
        tuile.Pastille = SkillManager.FormatMeasureSummary(skill.Nom);
        // The tooltip joins up to three lines, with blank ones dropped: the icon prefix and
        // description, the measure details, and a translated hint. Catalogue tiles pass a null
        // icon and get no prefix.
        tuile.Bulle = string.Join(StringResources.GetString274(), new[]
        {
            (icone is null ? StringResources.GetString138() : icone + StringResources.GetString933()) + description,
            SkillManager.FormatMeasureDetails(skill.Nom),
            Translator.Translate(StringResources.GetString5290()),
        }.Where(ligne => !string.IsNullOrWhiteSpace(ligne)));
        // Because TranslateTiles calls this again on the same tiles, the guard registers each tile
        // and its right-click handler only once.
        if (!tuilesSkills.Any(t => ReferenceEquals(t.Tuile, tuile)))
        {
            tuilesSkills.Add((tuile, skill, icone));
            AttachFolderOpener(tuile, skill);
        }
    }

    /// <summary>
    /// Traduit les descriptions des skills affichés, puis les repose sur leurs tuiles.
    /// </summary>
    async void TranslateTiles()
    {
        // Returns at once when a run is already in progress or when every displayed skill already
        // has a translation, so an up-to-date rebuild sends no request.
        if (traduction || tuilesSkills.All(t => SkillManager.HasTranslation(t.Skill)))
        {
            return;
        }
        traduction = true;
        try
        {
            bool traduit = await SkillManager.TranslateSkillsAsync(tuilesSkills.Select(t => t.Skill).ToList(), AppSettings.LoadSettings());
            // A failed run leaves the tiles alone, and so does a form closed during the await.
            if (!traduit || IsDisposed)
            {
                return;
            }
            // Tuiles retirées entre-temps : seules celles encore là.
            foreach ((SkillTile tuile, SkillManager.Skill skill, string icone) in tuilesSkills.ToList())
            {
                // The loop goes over a copy of the list and skips tiles a rebuild disposed while
                // the translation was running.
                if (!tuile.IsDisposed)
                {
                    DescribeTile(tuile, skill, icone);
                }
            }
        }
        finally
        {
            // The flag is reset in finally, so an exception thrown by the translation call does
            // not block every later run.
            traduction = false;
        }
    }

    void ClearPage(FlowLayoutPanel page)
    {
        // The copy lets controls be disposed while walking the collection. The catalogue status
        // label is kept so Rebuild can re-add it, and Clear then detaches it along with the rest.
        foreach (Control control in page.Controls.Cast<Control>().ToList())
        {
            if (!ReferenceEquals(control, etatCatalogue))
            {
                control.Dispose();
            }
        }
        page.Controls.Clear();
    }

    static void AttachFolderOpener(SkillTile tuile, SkillManager.Skill skill)
    {
        // Right-click opens the skill's folder or related location, while left clicks are handled
        // by the tile's Clic event. Because SkillTile runs base.OnMouseUp before its click logic,
        // this handler runs first.
        tuile.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }
            string dossier = skill.Dossier.Replace('/', '\\');
            // Three cases, chosen by resource substrings in the normalised path. The first builds
            // a resource-prefixed target from the folder's last segment. The second takes the part
            // of the path that starts a fixed offset after a marker and turns its backslashes into
            // forward slashes. Any other path points to a resource file name inside the folder
            // itself, the same entry name FindDownloadedSkills looks for.
            string conteneur = dossier.Contains(StringResources.GetString9901(), StringComparison.OrdinalIgnoreCase) ? StringResources.GetString9905() + Path.GetFileName(dossier)
                : dossier.Contains(StringResources.GetString9902(), StringComparison.OrdinalIgnoreCase) ? StringResources.GetString9903() + dossier[(dossier.IndexOf(StringResources.GetString9904(), StringComparison.OrdinalIgnoreCase) + 25)..].Replace('\\', '/')
                : Path.Combine(dossier, StringResources.GetString8168());
            try
            {
                // Opened through the shell; a launch failure is reported without ending the app
                // and leaves the form as it was.
                Process.Start(new ProcessStartInfo(conteneur) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                ErrorReporter.Report(ex, false);
            }
        };
    }

    static string Initial(string nom)
    {
        // Takes the first letter or digit and upper-cases it, so "my-skill" gives "M". A name with
        // none, such as "--", gets the zero char and the resource fallback.
        char initiale = nom.FirstOrDefault(char.IsLetterOrDigit);
        return initiale == 0 ? StringResources.GetString5291() : char.ToUpperInvariant(initiale).ToString();
    }

    static SkillTile BlueTile(string icone, string titre, string description, string bouton, Action clic)
    {
        SkillTile tuile = new()
        {
            Titre = Translator.Translate(titre),
            Description = Translator.Translate(description),
            Icone = icone,
            Accent = Palette2.Bleu,
            Genre = SkillTile.TileKind.Bouton,
            TexteBouton = Translator.Translate(bouton),
        };
        // The caller's action is wired directly to Clic, and the texts are translated here from
        // the untranslated resources passed in.
        tuile.Clic += clic;
        return tuile;
    }

    // ——————————————— Importer ———————————————

    void BuildImportPage()
    {
        // Clicking the zone opens the same file dialog as the main button.
        zone = new ImportDropZone { Margin = new Padding(0, 6, 0, 6) };
        zone.Click += OnZoneClick;
        pageImport.Controls.Add(zone);
        pageImport.Controls.Add(seulementCeProjet);
        pageImport.Controls.Add(etatImport);

        FlowLayoutPanel actions = new() { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        actions.Controls.Add(ActionButton(StringResources.GetString5292(), true, ChooseFiles));
        actions.Controls.Add(ActionButton(StringResources.GetString5293(), false, () =>
        {
            // The personal folder is created first so the shell has an existing path to open.
            Directory.CreateDirectory(SkillManager.DossierPerso);
            Process.Start(new ProcessStartInfo(SkillManager.DossierPerso) { UseShellExecute = true });
        }));
        actions.Controls.Add(ActionButton(StringResources.GetString546(), false, Rebuild));
        pageImport.Controls.Add(actions);
    }

    void ImportFiles(IEnumerable<string> fichiers)
    {
        List<string> copies = new();
        List<string> erreurs = new();
        // The project-scoped target is two resource segments under the project folder; otherwise
        // it is the shared personal folder from SkillManager.
        string cible = seulementCeProjet.Checked ? Path.Combine(projet.Dossier, StringResources.GetString5307(), StringResources.GetString5308()) : SkillManager.DossierPerso;
        // Each file is installed on its own, so one bad archive does not stop the rest. The three
        // listed exception types become error lines with the file name, and any other exception
        // propagates.
        foreach (string fichier in fichiers)
        {
            try
            {
                copies.Add(SkillManager.InstallSkillFromSource(fichier, cible));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                erreurs.Add(Path.GetFileName(fichier) + StringResources.GetString235() + ex.Message);
            }
        }

        // Rebuild runs before the status is written, so the new skill shows in the counts and
        // leaves the download list; the import tab is then brought forward.
        Rebuild();
        ShowTab(StringResources.GetString5256());
        // The message lists the installed names, joined by a resource separator, and is blank when
        // nothing was copied.
        etatImport.Text = copies.Count > 0 ? Translator.Translate(StringResources.GetString5309() + string.Join(StringResources.GetString366(), copies) + StringResources.GetString5310()) : StringResources.GetString138();
        // Green only when there were no errors; a partial success is orange, even though some
        // files were installed.
        etatImport.ForeColor = erreurs.Count == 0 ? Vert : Palette2.Orange;
        if (erreurs.Count > 0)
        {
            // Errors are appended after the success text when there was one, otherwise they stand
            // alone.
            etatImport.Text = (copies.Count > 0 ? etatImport.Text + StringResources.GetString242() : StringResources.GetString138()) + Translator.Translate(StringResources.GetString5311()) + string.Join(StringResources.GetString305(), erreurs);
        }
        // The zone flashes only when at least one file was installed.
        if (copies.Count > 0)
        {
            zone.ShowSuccess();
        }
    }

    void ChooseFiles()
    {
        using OpenFileDialog dialogue = new()
        {
            Title = Translator.Translate(StringResources.GetString5312()),
            Filter = Translator.Translate(StringResources.GetString5313()) + StringResources.GetString5314() + Translator.Translate(StringResources.GetString5315()) + StringResources.GetString5316(),
            InitialDirectory = Telechargements,
            Multiselect = true,
        };
        // ImportFiles runs only when the dialog is confirmed, using all selected file names.
        if (dialogue.ShowDialog(this) == DialogResult.OK)
        {
            ImportFiles(dialogue.FileNames);
        }
    }

    /// <summary>
    /// Recomputed on each access from the user profile and a resource folder name.
    /// </summary>
    static string Telechargements => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringResources.GetString3618());

    /// <summary>
    /// Les .skill récents de Téléchargements, nommés par leur front matter,
    /// sans ceux déjà présents.
    /// </summary>
    static List<(string Fichier, string Nom)> FindDownloadedSkills(IReadOnlyCollection<string> connus)
    {
        List<(string, string)> skills = new();
        try
        {
            // No downloads folder means an empty list, not an error.
            if (!Directory.Exists(Telechargements))
            {
                return skills;
            }
            // Candidates are files with either resource extension, written in the last 30 days and
            // under 52428800 bytes (50 × 1024 × 1024), newest first, and at most 40 of them, so
            // the scan stays bounded.
            foreach (string fichier in Directory.EnumerateFiles(Telechargements)
                         .Where(chemin => chemin.EndsWith(StringResources.GetString9897(), StringComparison.OrdinalIgnoreCase) || chemin.EndsWith(StringResources.GetString1907(), StringComparison.OrdinalIgnoreCase))
                         .Where(chemin => File.GetLastWriteTime(chemin) > DateTime.Now.AddDays(-30) && new FileInfo(chemin).Length < 52428800L)
                         .OrderByDescending(File.GetLastWriteTime)
                         .Take(40))
            {
                try
                {
                    using ZipArchive archive = ZipFile.OpenRead(fichier);
                    // An archive without the expected entry, matched by name in any folder and in
                    // any case, is skipped.
                    ZipArchiveEntry entree = archive.Entries.FirstOrDefault(e => e.Name.Equals(StringResources.GetString8168(), StringComparison.OrdinalIgnoreCase));
                    if (entree is null)
                    {
                        continue;
                    }
                    using StreamReader reader = new(entree.Open());
                    // Reads the whole entry and takes the regex's first group, in multiline mode,
                    // trimmed of spaces and then of quotes; when the pattern does not match, the
                    // value is the empty string.
                    string nom = Regex.Match(reader.ReadToEnd(), StringResources.GetString5317(), RegexOptions.Multiline).Groups[1].Value.Trim().Trim('"', '\'');
                    // Names matching the fixed resource value are dropped, and so are names
                    // already loaded, compared without case.
                    if (nom != StringResources.GetString138() && !connus.Contains(nom, StringComparer.OrdinalIgnoreCase))
                    {
                        skills.Add((fichier, nom));
                    }
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // A file that cannot be read is skipped; if listing the folder fails, the files gathered
        // so far are returned.
        return skills;
    }

    void OnZoneClick(object sender, EventArgs e)
    {
        // The same dialog as the "choose" button, so clicking and dropping on the zone feed the
        // same import path.
        ChooseFiles();
    }

    // ——————————————— Créer avec Claude.ai ———————————————

    void BuildCreatePage()
    {
        pageCreer.Controls.Add(new Label
        {
            Text = Translator.Translate(StringResources.GetString5294()),
            AutoSize = true,
            Font = new Font(StringResources.GetString164(), 12f),
            ForeColor = Color.White,
            Margin = new Padding(2, 4, 0, 2),
        });
        pageCreer.Controls.Add(Hint(StringResources.GetString5295(), 720));

        // The request starts with a resource prefix followed by percent-encoded text that joins
        // the project name and, when present, a trimmed description cut to 300 characters by
        // TextFormatter.Truncate.
        string demande = StringResources.GetString4800() + Uri.EscapeDataString(StringResources.GetString5296()
            + projet.Nom
            + StringResources.GetString614()
            + (string.IsNullOrWhiteSpace(projet.Description) ? StringResources.GetString138() : StringResources.GetString262() + TextFormatter.Truncate(projet.Description.Trim(), 300) + StringResources.GetString381())
            + StringResources.GetString5297());

        // The request is built once, when the page is built, so it keeps the project name and
        // description as they were when the form opened.
        pageCreer.Controls.Add(GreenTile(StringResources.GetString2328(), StringResources.GetString5298(), StringResources.GetString5299(), StringResources.GetString5300(), () =>
        {
            ouvrirClaudeAi(demande);
            Close();
        }));
        // A tile with no action becomes the Rien kind: plain cursor, no button, and no response to
        // clicks.
        pageCreer.Controls.Add(GreenTile(StringResources.GetString2325(), StringResources.GetString5301(), StringResources.GetString5302(), null, null));
        pageCreer.Controls.Add(GreenTile(StringResources.GetString2326(), StringResources.GetString5303(), StringResources.GetString5304(), StringResources.GetString5300(), () =>
        {
            ouvrirClaudeAi(StringResources.GetString9906());
            Close();
        }));
        // Rebuilds before switching so a skill added outside the form shows in the first tab.
        pageCreer.Controls.Add(GreenTile(StringResources.GetString4537(), StringResources.GetString5305(), StringResources.GetString5306(), StringResources.GetString5273(), () =>
        {
            Rebuild();
            ShowTab(StringResources.GetString5255());
        }));
    }

    static SkillTile GreenTile(string icone, string titre, string description, string bouton, Action clic)
    {
        SkillTile tuile = new()
        {
            Titre = Translator.Translate(titre),
            Description = Translator.Translate(description),
            Icone = icone,
            Accent = Vert,
            Genre = clic is null ? SkillTile.TileKind.Rien : SkillTile.TileKind.Bouton,
            TexteBouton = bouton is null ? StringResources.GetString138() : Translator.Translate(bouton),
        };
        if (clic is not null)
        {
            tuile.Clic += clic;
        }
        return tuile;
    }

    /// <summary>
    /// Une ligne cliquable : pastille, titre, description, et un interrupteur
    /// ou un bouton à droite.
    /// </summary>
    private sealed class SkillTile : Control
    {
        /// <summary>
        /// A 15 ms timer runs both the switch slide and the click flash, and it stops itself once
        /// both are finished.
        /// </summary>
        readonly System.Windows.Forms.Timer minuterie = new() { Interval = 15 };
        /// <summary>
        /// When the last click happened; MinValue means no flash is running.
        /// </summary>
        DateTime eclatLe = DateTime.MinValue;
        bool survol, appuye;
        /// <summary>
        /// Where the switch knob sits, from 0 (off) to 1 (on); OnTick moves it toward Allume.
        /// </summary>
        float position;
        static readonly Font PoliceTitre = new(StringResources.GetString164(), 10.5f);
        static readonly Font PoliceTexte = new(StringResources.GetString162(), 9f);
        static readonly Font PolicePastille = new(StringResources.GetString164(), 13f);
        static readonly Font PoliceBouton = new(StringResources.GetString164(), 9.5f);
        /// <summary>
        /// One tooltip instance shared by every tile; each tile removes its own entry in Dispose so
        /// the shared instance does not keep a reference to it.
        /// </summary>
        static readonly ToolTip bulles = new() { AutoPopDelay = 20000 };

        /// <summary>
        /// The title is set only at construction; Description and Pastille have setters that
        /// repaint because they change after translation.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] public string Titre { get; init; } = StringResources.GetString138();
        string description = StringResources.GetString138();
        string pastille;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Description
        {
            get => description;
            set
            {
                description = value;
                Invalidate();
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Pastille
        {
            get => pastille;
            set
            {
                pastille = value;
                Invalidate();
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] public Color Accent { get; init; } = Vert;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] public string Icone { get; init; } = StringResources.GetString138();
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] public string TexteBouton { get; init; } = StringResources.GetString138();
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] public string TexteInterrupteur { get; init; } = StringResources.GetString138();
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] public TileKind Genre { get; init; }

        /// <summary>La bulle propre à cette ligne, retirée avec elle (Dispose).</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Bulle
        {
            // Write-only: the text goes straight into the shared tooltip and is not kept on the
            // tile.
            set => bulles.SetToolTip(this, value);
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool Allume
        {
            get => allume;
            set
            {
                allume = value;
                // Before the handle exists, the knob jumps to its end position, so a tile that
                // first appears switched on does not slide in. After that, the timer animates the
                // change.
                if (!IsHandleCreated)
                {
                    position = value ? 1 : 0;
                }
                // Started even when the knob has already reached its end; since no flash is
                // running, OnTick stops it on the next tick.
                minuterie.Start();
            }
        }
        bool allume;

        public SkillTile()
        {
            // Full owner painting with double buffering; ResizeRedraw repaints the whole tile
            // whenever its width is changed by FitPage.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Height = 68;
            Width = 600;
            Margin = new Padding(0, 3, 0, 3);
            minuterie.Tick += OnTick;
        }

        // Curseur et hauteur une fois la fenêtre créée : this.ScreenDpi n'est juste qu'alors.
        protected override void OnHandleCreated(EventArgs e)
        {
            // Display-only tiles keep the default cursor. The knob is placed again in case Allume
            // changed before the handle existed, and the 68 px height is scaled: at 144 DPI it
            // becomes 102.
            base.OnHandleCreated(e);
            Cursor = Genre == TileKind.Rien ? Cursors.Default : Cursors.Hand;
            position = Allume ? 1 : 0;
            Height = (int)(68 * this.ScreenDpi / 96f);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            survol = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving the tile also cancels a press, so releasing the button outside does not
            // count as a click.
            survol = appuye = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only a left press arms a click, so a right-click, used to open the folder, never
            // toggles the tile.
            appuye = e.Button == MouseButtons.Left;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A click needs a left press and a release inside the tile, and is never counted for
            // the Rien kind.
            bool clic = appuye && ClientRectangle.Contains(e.Location) && Genre != TileKind.Rien;
            appuye = false;
            Invalidate();
            base.OnMouseUp(e);
            if (!clic)
            {
                return;
            }

            // The switch is flipped before Clic is raised, which is why the handlers read Allume
            // as the new state.
            if (Genre == TileKind.Interrupteur)
            {
                Allume = !Allume;
            }
            // The flash timestamp also keeps the timer running for 400 ms, even on button tiles
            // that have no knob to move.
            eclatLe = DateTime.Now;
            minuterie.Start();
            Clic?.Invoke();
        }

        public event Action Clic;

        protected override void Dispose(bool disposing)
        {
            // Removing the tooltip entry unlinks this tile from the static ToolTip, which outlives
            // every tile.
            if (disposing)
            {
                minuterie.Dispose();
                bulles.SetToolTip(this, null);
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float hdpi = this.ScreenDpi / 96f;
            // The parent's colour is painted first so the areas outside the rounded corners blend
            // into the page.
            g.Clear(Parent?.BackColor ?? Palette2.Fond);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Offset by half a pixel so the 1 px outline is drawn sharp.
            RectangleF rect = new(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // The background is brightest while pressed and a little lighter on hover;
            // display-only tiles never react to hover.
            Color fond = appuye ? Color.FromArgb(52, 54, 60)
                : survol && Genre != TileKind.Rien ? Color.FromArgb(44, 46, 52)
                : CollapsiblePanel.FondCarte;
            using (GraphicsPath chemin = EffortDialog.RoundedPath(rect, 10 * hdpi))
            using (SolidBrush brosse = new(fond))
            using (Pen trait = new(Genre == TileKind.Interrupteur && Allume ? Color.FromArgb(110, Accent)
                       : survol && Genre != TileKind.Rien ? Color.FromArgb(70, Accent) : Color.FromArgb(40, 255, 255, 255), 1))
            {
                g.FillPath(brosse, chemin);
                g.DrawPath(trait, chemin);
            }

            // Un éclat bref à la validation.
            float eclat = (float)Math.Max(0, 1 - (DateTime.Now - eclatLe).TotalMilliseconds / 400);

            // The icon circle is 40 px at 96 DPI, centred vertically, with a 14 px left margin.
            float diametre = 40 * hdpi;
            RectangleF icone = new(14 * hdpi, (Height - diametre) / 2, diametre, diametre);
            // The flash fades out linearly over 400 ms. At 100 ms it is 0.75, so the circle alpha
            // is 45 + 120 × 0.75 = 135; with no flash it stays at 45.
            using (SolidBrush rond = new(Color.FromArgb((int)(45 + 120 * eclat), Accent)))
            {
                g.FillEllipse(rond, icone);
            }
            // The icon letter turns white while the flash is above 0.3, which is its first 280 ms.
            TextCapture.DrawText(g, Icone, PolicePastille, Rectangle.Round(icone), eclat > 0.3f ? Color.White : Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

            // The right-hand controls are laid out from the right edge toward the left, and each
            // moves this limit, which later bounds the text width.
            float droiteTexte = Width - 14 * hdpi;
            if (Genre == TileKind.Interrupteur)
            {
                // — L'interrupteur : une pastille blanche qui glisse entre les deux états —
                RectangleF rail = new(droiteTexte - 46 * hdpi, (Height - 24 * hdpi) / 2, 46 * hdpi, 24 * hdpi);
                // The rail colour is blended by the knob position, so it fades from grey to the
                // accent as it slides.
                Color couleur = Blend(Color.FromArgb(70, 72, 80), Accent, position);
                using (GraphicsPath chemin = EffortDialog.RoundedPath(rail, rail.Height / 2))
                using (SolidBrush brosse = new(couleur))
                {
                    g.FillPath(brosse, chemin);
                }
                // The knob travels rail width minus rail height: with a 46 × 24 rail at 96 DPI it
                // moves 22 px between off and on.
                RectangleF pastille = new(rail.X + 3 * hdpi + position * (rail.Width - rail.Height), rail.Y + 3 * hdpi,
                    rail.Height - 6 * hdpi, rail.Height - 6 * hdpi);
                g.FillEllipse(Brushes.White, pastille);

                // When the switch is on, its label is prefixed with a resource string and drawn in
                // the accent colour; when off it is plain and muted.
                string texte = Allume ? StringResources.GetString716() + TexteInterrupteur : TexteInterrupteur;
                Size etiquette = TextRenderer.MeasureText(texte, PoliceBouton);
                droiteTexte = rail.X - 8 * hdpi - etiquette.Width;
                TextCapture.DrawText(g, texte, PoliceBouton, new Point((int)droiteTexte, (Height - etiquette.Height) / 2), Allume ? Accent : Palette2.TexteDiscret);
                droiteTexte -= 10 * hdpi;
            }
            else if (Genre == TileKind.Bouton && TexteBouton != StringResources.GetString138())
            {
                Size etiquette = TextRenderer.MeasureText(TexteBouton, PoliceBouton);
                // The pill is the label width plus 24 px of padding and 30 px high, right-aligned
                // at the current limit.
                RectangleF bouton = new(droiteTexte - etiquette.Width - 24 * hdpi, (Height - 30 * hdpi) / 2,
                    etiquette.Width + 24 * hdpi, 30 * hdpi);
                using (GraphicsPath chemin = EffortDialog.RoundedPath(bouton, bouton.Height / 2))
                using (SolidBrush brosse = new(survol ? Accent : Color.FromArgb(35, Accent)))
                using (Pen trait = new(Color.FromArgb(160, Accent), 1))
                {
                    g.FillPath(brosse, chemin);
                    g.DrawPath(trait, chemin);
                }
                TextCapture.DrawText(g, TexteBouton, PoliceBouton, Rectangle.Round(bouton), survol ? Color.White : Accent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                droiteTexte = bouton.X - 10 * hdpi;
            }

            float gauche = icone.Right + 12 * hdpi;
            // Text always gets at least 40 px, even if the right-hand controls leave less room.
            int largeur = (int)Math.Max(40, droiteTexte - gauche);
            int largeurTitre = largeur;

            // — La pastille des chiffres, à droite du nom —
            if (!string.IsNullOrEmpty(Pastille))
            {
                Size etiquette = TextRenderer.MeasureText(Pastille, PoliceTexte);
                // The title keeps its natural width when it fits; otherwise it is cut to leave
                // room for the badge and 26 px of spacing, with a minimum of 40. The badge is
                // drawn just after it.
                float largeurPastille = Math.Min(TextRenderer.MeasureText(Titre, PoliceTitre).Width, Math.Max(40, largeur - etiquette.Width - 26 * hdpi));
                largeurTitre = (int)largeurPastille;
                RectangleF cadre = new(gauche + largeurPastille + 6 * hdpi, 11 * hdpi, etiquette.Width + 12 * hdpi, 19 * hdpi);
                using (GraphicsPath chemin = EffortDialog.RoundedPath(cadre, cadre.Height / 2))
                using (SolidBrush brosse = new(Color.FromArgb(40, Palette2.Orange)))
                {
                    g.FillPath(brosse, chemin);
                }
                TextCapture.DrawText(g, Pastille, PoliceTexte, Rectangle.Round(cadre), Palette2.Orange,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            }

            TextCapture.DrawText(g, Titre, PoliceTitre, new Rectangle((int)gauche, (int)(10 * hdpi), largeurTitre, (int)(22 * hdpi)),
                Color.White, TextFormatFlags.Top | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // Line breaks in the description are replaced by a resource string, then the text
            // wraps within the remaining height and ends with an ellipsis.
            TextCapture.DrawText(g, Description.ReplaceLineEndings(StringResources.GetString197()), PoliceTexte,
                new Rectangle((int)gauche, (int)(31 * hdpi), largeur, Height - (int)(35 * hdpi)), Palette2.TexteDiscret,
                TextFormatFlags.Top | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        }

        /// <summary>
        /// Linear blend of each channel, fully opaque. At 0.5 between (70, 72, 80) and (95, 208,
        /// 104) the result is (82, 140, 92).
        /// </summary>
        static Color Blend(Color debut, Color fin, float taux) => Color.FromArgb(
            (int)(debut.R + (fin.R - debut.R) * taux), (int)(debut.G + (fin.G - debut.G) * taux),
            (int)(debut.B + (fin.B - debut.B) * taux));

        void OnTick(object sender, EventArgs e)
        {
            // Steps of 0.12 per 15 ms tick. Going from 0 to 1, the knob reaches 0.96 on the eighth
            // tick, is within 0.12 of the target and snaps to 1, so the slide takes about 120 ms.
            float cible = Allume ? 1 : 0;
            position += Math.Sign(cible - position) * 0.12f;
            if (Math.Abs(cible - position) < 0.12f)
            {
                position = cible;
            }
            // The timer stops only when the knob has arrived and the 400 ms flash is over, so one
            // timer serves both animations.
            if (position == cible && DateTime.Now - eclatLe > TimeSpan.FromMilliseconds(400))
            {
                minuterie.Stop();
            }
            Invalidate();
        }

        public enum TileKind
        {
            /// <summary>
            /// A tile with a sliding on/off switch, whose state is Allume.
            /// </summary>
            Interrupteur,
            /// <summary>
            /// A tile with a pill-shaped button on the right; it does nothing when its label is
            /// empty.
            /// </summary>
            Bouton,
            /// <summary>
            /// A tile for information only: no cursor change, no hover and no click.
            /// </summary>
            Rien,
        }
    }

    /// <summary>
    /// Le dépôt : on y lâche un .skill, ou on clique pour en choisir un.
    /// Au repos en pointillé, en vert quand un fichier le survole,
    /// et un éclat après un import réussi.
    /// </summary>
    private sealed class ImportDropZone : Control
    {
        /// <summary>
        /// Fonts are static and shared by every zone; they are never disposed.
        /// </summary>
        static readonly Font PoliceIcone = new(StringResources.GetString577(), 26f);
        static readonly Font PoliceTitre = new(StringResources.GetString164(), 12f);
        static readonly Font PoliceTexte = new(StringResources.GetString162(), 9.5f);
        /// <summary>
        /// Mouse hover, kept apart from Survolee, which the form sets while a file is being dragged
        /// over any part of the window.
        /// </summary>
        bool survol;
        readonly System.Windows.Forms.Timer minuterie = new() { Interval = 15 };
        /// <summary>
        /// When the last successful import happened; MinValue means no flash.
        /// </summary>
        DateTime reussiLe = DateTime.MinValue;

        /// <summary>Un fichier est glissé au-dessus de la fenêtre.</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool Survolee
        {
            get => survolee;
            set
            {
                // Drag events fire repeatedly across child controls; ignoring a value that has not
                // changed avoids needless repaints.
                if (survolee == value)
                {
                    return;
                }
                survolee = value;
                Invalidate();
            }
        }
        bool survolee;

        public ImportDropZone()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                     | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Height = 170;
            Width = 600;
            Cursor = Cursors.Hand;               // le clic choisit un fichier : la main le dit
            minuterie.Tick += OnTick;
        }

        // Hauteur une fois la fenêtre créée : this.ScreenDpi n'est juste qu'alors.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The 170 px design height is scaled by the DPI once the handle exists, the same
            // approach SkillTile uses.
            Height = (int)(170 * this.ScreenDpi / 96f);
        }

        /// <summary>À l'arrivée d'un skill : le rectangle s'illumine puis revient.</summary>
        public void ShowSuccess()
        {
            // Calling this again during a flash restarts the 1.6 s fade from full brightness.
            reussiLe = DateTime.Now;
            minuterie.Start();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            survol = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            survol = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stops the flash timer so it no longer ticks on a disposed control.
                minuterie.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float hdpi = this.ScreenDpi / 96f;
            g.Clear(Parent?.BackColor ?? Palette2.Fond);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // L'éclat s'éteint en 1,6 s après le dernier import.
            float eclat = (float)Math.Max(0, 1 - (DateTime.Now - reussiLe).TotalSeconds / 1.6);
            // The zone counts as active when a file is dragged over the window or the mouse is
            // over the zone.
            bool porte = Survolee || survol;
            // The border is solid green while flashing or during a drag, half-strength green on
            // plain hover, and faint white at rest. The flash is linear: 0.4 s after an import it
            // is 1 − 0.4 / 1.6 = 0.75.
            Color cadre = eclat > 0 || Survolee ? Vert : survol ? Color.FromArgb(160, Vert) : Color.FromArgb(90, 255, 255, 255);
            // The background tint goes from drag, to flash (alpha 20 + 30 × flash), to hover, to
            // the default card colour, in that order; the outline is dashed except during the
            // flash.
            using (GraphicsPath chemin = EffortDialog.RoundedPath(new RectangleF(1.5f, 1.5f, Width - 3.5f, Height - 3.5f), 14 * hdpi))
            using (SolidBrush brosse = new(Survolee ? Color.FromArgb(30, 56, 34)
                       : eclat > 0 ? Color.FromArgb((int)(20 + 30 * eclat), 56, 142, 60)
                       : porte ? Color.FromArgb(36, 40, 38) : CollapsiblePanel.FondCarte))
            using (Pen trait = new(cadre, 2 * hdpi) { DashStyle = eclat > 0 ? DashStyle.Solid : DashStyle.Dash })
            {
                g.FillPath(brosse, chemin);
                g.DrawPath(trait, chemin);
            }

            // Survolé, le logo descend un peu.
            float arc = Survolee ? 6 * hdpi : 0;
            // During the flash, the logo and title switch to their success forms; otherwise the
            // title reads differently during a drag than at rest.
            string logo = eclat > 0 ? StringResources.GetString2199() : StringResources.GetString9891();
            TextCapture.DrawText(g, logo, PoliceIcone,
                new Rectangle(0, (int)(22 * hdpi + arc), Width, (int)(52 * hdpi)), eclat > 0 | porte ? Vert : Palette2.TexteDiscret,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            string titre = eclat > 0 ? Translator.Translate(StringResources.GetString9894()) : Survolee ? Translator.Translate(StringResources.GetString9893()) : Translator.Translate(StringResources.GetString9892());
            TextCapture.DrawText(g, titre, PoliceTitre, new Rectangle(0, (int)(84 * hdpi), Width, (int)(26 * hdpi)), Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            TextCapture.DrawText(g, Translator.Translate(StringResources.GetString9895()), PoliceTexte, new Rectangle(0, (int)(114 * hdpi), Width, (int)(22 * hdpi)), Palette2.TexteDiscret,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }

        void OnTick(object sender, EventArgs e)
        {
            // Once the 1.6 s fade is over the timer stops, and the Invalidate that follows draws
            // the zone at rest.
            if (DateTime.Now - reussiLe > TimeSpan.FromSeconds(1.6))
            {
                minuterie.Stop();
            }
            Invalidate();
        }
    }
}
