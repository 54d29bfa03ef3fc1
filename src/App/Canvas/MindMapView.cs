/*
 * Draws the idea trees of the projects supplied by `projets` and keeps per-idea UI state in sets
 * keyed by `TaskNode`: opened, closed, expanded and selected. `SelectIdea` stores the selected
 * pair `choisie`/`projetChoisi`, and the context menu built in the constructor works on that pair.
 * Some menu items only raise events such as `BrancheDemandee`, `RefaireDemande` or
 * `IdeeSansTache`; others change the tree and then call `NotifyModified`. The view settings
 * (shape, zoom, scale and offset) are read once from the single project's `ArbreVue` by
 * `LoadView`. The `garde` timer writes them back 900 ms after the last `RestartGuardTimer` call.
 * `DrawIdeaCard` lays out the selected idea's card in two passes: it measures with a null
 * `Graphics`, then draws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;

namespace App.Canvas;

/// <summary>Vue graphique d'une idée : un bloc par idée, avec son arbre de sous-idées et les tâches qu'elle génère.</summary>
internal sealed partial class MindMapView : Control, IPaintable
{
    /// <summary>
    /// Called again at each use, so the project list may differ between calls.
    /// </summary>
    private readonly Func<IReadOnlyList<Project>> projets;
    private readonly Func<IReadOnlyList<Project>> tous;
    private readonly Func<Config2, bool> enCours;
    /// <summary>
    /// When true, `ProjetSeul` is always null, so view settings are neither loaded nor saved.
    /// </summary>
    private readonly bool foret;
    private readonly HashSet<TaskNode> ouvertes = new();
    private readonly HashSet<Project> replies = new();
    // L'instant où chaque idée a été dépliée.
    private readonly Dictionary<TaskNode, DateTime> ouvertesLe = new();
    private readonly Dictionary<object, float> eclats = new();
    // Zones sous chaque élément, pour reconnaître un clic.
    private readonly List<(Rectangle, Project, TaskNode, Action)> cibles = new();
    /// <summary>
    /// The tip appears after 400 ms, waits 200 ms between tips and stays for 12 s.
    /// </summary>
    private readonly ToolTip bulle = new()
    {
        InitialDelay = 400,
        ReshowDelay = 200,
        AutoPopDelay = 12000
    };
    /// <summary>
    /// Ticks about 30 times a second; it is started in the constructor and each tick only
    /// invalidates the control.
    /// </summary>
    private readonly System.Windows.Forms.Timer animation = new() { Interval = 33 };

    private readonly HashSet<TaskNode> actuelles = new();
    private object? survolee;
    private object? bulleDe;

    /// <summary>
    /// Set by `SelectIdea` to the idea just selected and the moment of selection.
    /// </summary>
    private (TaskNode, DateTime)? cliquee;
    /// <summary>
    /// `LoadView` clamps this to 0.6–2, and `ApplyShape` resets it to 1.
    /// </summary>
    private float zoom = 1f;

    /// <summary>Étendue totale de l'arbre.</summary>
    private int hauteurTotale;
    private Rectangle zoneMoins;
    private Rectangle zonePlus;

    private (Project, TaskNode)? menuDe;

    /// <summary>
    /// Written through the `Agrandi` property, which also repaints.
    /// </summary>
    private bool agrandi;
    private Rectangle zoneAgrandir;

    /// <summary>
    /// Starts from the static `formeParDefaut`; `ApplyShape` updates both, so views created later
    /// begin with the last shape chosen.
    /// </summary>
    private string forme = formeParDefaut;
    /// <summary>
    /// Set on the first `LoadView` call so the saved view is applied at most once.
    /// </summary>
    private bool vueChargee;
    /// <summary>
    /// Debounce timer: its handler stops it, so each restart gives at most one save.
    /// </summary>
    private readonly System.Windows.Forms.Timer garde = new() { Interval = 900 };
    private readonly HashSet<TaskNode> faitesMontrees = new();
    private readonly ContextMenuStrip menuForme = new();

    private Rectangle zoneForme;
    private Rectangle zoneRanger;
    private Rectangle zoneListe;
    /// <summary>Idée dont la fiche est ouverte à côté de l'arbre.</summary>
    private TaskNode? choisie;
    private Project? projetChoisi;
    private Rectangle zoneFiche;
    private int hauteurFiche;
    private readonly ContextMenuStrip menuRanger = new();
    private Rectangle zoneCarte;
    private readonly List<(Rectangle, Action)> zonesFiche = new();

    /// <summary>Idées dont on a refermé la ramification à la main.</summary>
    private readonly HashSet<TaskNode> fermees = new();

    /// <summary>
    /// `BuildIdeaCard` adds every idea whose badge it builds in the expanded state.
    /// </summary>
    private readonly HashSet<TaskNode> depliees = new();

    private int niveau = 1;
    private bool gesteRapide;
    private readonly List<DateTime> cransArriere = new();

    private static Dictionary<Project, Dictionary<string, Config2>>? index;

    public event Action<Project, Config2, int?>? TacheChoisie;
    public event Action<Project, Config2, Config2, int?>? ReunieChoisie;

    /// <summary>
    /// Three cases. A task with no group owner goes to `TacheChoisie` as is. An owned task goes to
    /// `ReunieChoisie` with its owner, when that event has handlers. Otherwise the owner replaces
    /// the task in `TacheChoisie` and the number is dropped.
    /// </summary>
    private void NotifyTaskChosen(Project projet, Config2 tache, int? numero)
    {
        Config2? proprietaire = TaskOrchestrator.FindGroupOwner(projet, tache);
        if (proprietaire == null)
        {
            this.TacheChoisie?.Invoke(projet, tache, numero);
            return;
        }
        // Copied to a local so the null check and the call see the same handler list.
        var reunie = this.ReunieChoisie;
        if (reunie != null)
        {
            reunie(projet, proprietaire, tache, numero);
            return;
        }
        this.TacheChoisie?.Invoke(projet, proprietaire, null);
    }

    private readonly List<(PointF, float, Color)> halos = new();
    private readonly List<(Project, TaskNode, Rectangle, string)> indices = new();
    private bool enRendu;
    private DateTime renduLe;
    private string signatureVivante = StringResources.GetString138();
    private readonly Dictionary<TaskNode, (string, Project)> externes = new();
    private DateTime externesLe;
    private Bitmap? rendu;
    private bool perime = true;
    private bool vueSeule;
    private bool cadrer = true;
    private bool glisse;
    private bool glisseFini;
    /// <summary>
    /// Screen offset of the tree. `DrawSelectionHalo` translates by (`ViewX`, `Haut` + `ViewY`)
    /// before scaling, so the offset is not multiplied by `echelle`.
    /// </summary>
    private float ViewX;
    private float ViewY;
    private float vueYCible;
    /// <summary>
    /// `LoadView` clamps the saved value to 0.2–2; `ApplyShape` resets this and `echelleCible` to
    /// 1.
    /// </summary>
    private float echelle = 1f;
    private float echelleCible = 1f;
    private PointF ancre;
    private PointF vueAppui;
    private Point? appui;
    private DateTime dernierZoom;
    private int hauteurRendu;
    private int largeurAvant;
    private float totalRendu = -1f;
    private readonly System.Windows.Forms.Timer fluide = new() { Interval = 25 };
    private bool redimension;
    private bool refaireApresGeste;
    private TaskNode? ideeAncre;
    private bool recentrer;
    private bool ancreAuMilieu;
    private PointF? vueVisee;
    private PointF? placeAncre;
    private Bitmap? fondu;
    private DateTime fonduLe;
    private const double DureeFondu = 220d;
    private Point? souris;
    private string? texteBulle;
    private readonly Dictionary<string, string> aides = new();
    internal double TempsPeinture;
    internal double TempsRendu;
    internal double TempsCopie;
    internal int NombreRendus;
    internal double TempsAvancer;
    internal double TempsAnimation;
    private bool resteTout;
    private bool semaineMontree;
    private TextBox? saisieRecherche;
    private ResultList? listeRecherche;
    private System.Windows.Forms.Timer? attenteRecherche;
    private System.Windows.Forms.Timer? pulsation;
    private bool rechercheOuverte;
    private bool listeOuverte;
    private bool champSurArbre;
    private readonly List<(Project, TaskNode, TaskNode[])> trouvees = new();
    private int trouveeCourante;
    private string[] motsCherches = Array.Empty<string>();
    private (Project, TaskNode, TaskNode[])? allerVers;
    private DateTime repereLe;
    private DateTime pulsationDepuis;
    private const double DureePulsation = 550d;
    private Rectangle zoneLoupe;
    private Rectangle zoneChamp;
    private Rectangle zoneRechFermer;

    /// <summary>
    /// Builds the label from the title, a separator and the end date, or the creation date when
    /// there is none, shown in local time. When the task has a group owner, the owner's title is
    /// cut to 40 characters and appended inside translated text.
    /// </summary>
    private static string DescribeTask(Project projet, Config2 tache)
    {
        string result = tache.Titre + StringResources.GetString314() + (tache.FinLe ?? tache.CreeeLe).ToLocalTime().ToString(StringResources.GetString315());
        Config2? proprietaire = TaskOrchestrator.FindGroupOwner(projet, tache);
        if (proprietaire != null)
        {
            result += StringResources.GetString314() + Translator.Translate(StringResources.bdq() + TextFormatter.Truncate(proprietaire.Titre, 40) + StringResources.fV());
        }
        return result;
    }

    public event Action<Project, Config2>? BrancheDemandee;

    public event Action<Project>? RefaireDemande;

    public event Action<Project>? NouvelleTacheDemandee;

    public event Action<Project, TaskNode>? IdeeSansTache;

    /// <summary>
    /// Takes the idea first, then the nodes `FlattenNodes` yields from its `DescendantSource`, and
    /// joins their task ids with duplicates removed. Ids whose lookup gives null are dropped by
    /// `OfType`. The result is ordered newest first by `FinLe`, or `CreeeLe` when `FinLe` is
    /// absent. Example: idea A lists t1 and child B lists t1 and t2; each task appears once.
    /// </summary>
    private static List<Config2> TasksForIdea(Project projet, TaskNode idee)
    {
        return FlattenNodes(new DescendantSource<TaskNode>(idee)).Prepend(idee).SelectMany((TaskNode noeud) => noeud.Taches)
            .Distinct()
            .Select((string id) => FindTaskById(projet, id))
            .OfType<Config2>()
            .OrderByDescending((Config2 tache) => tache.FinLe ?? tache.CreeeLe)
            .ToList();
    }

    private void DrawIdeaNode(Graphics g, Project projet, TaskNode idee, int x, int y, int largeur, int hauteur)
    {
    }

    public event Action<Project, Config2>? ProjetDemande;

    public event Action? AgrandirDemande;

    public event Action? ModifieParToi;

    /// <summary>
    /// Hidden from designer serialization; the setter repaints even when the value does not change.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Agrandi
    {
        get => agrandi;
        set
        {
            agrandi = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Collapses a shape to one of two values: `oo()` only for an exact match, and `oP()` for any
    /// other input, `oO()` included.
    /// </summary>
    private static string MapShape(string par)
    {
        if (!(par == StringResources.oo()))
        {
            return StringResources.oP();
        }
        return StringResources.oo();
    }

    /// <summary>
    /// Non-null only outside forest mode and when exactly one project is supplied.
    /// </summary>
    private Project? ProjetSeul
    {
        get
        {
            if (!foret && projets() is { Count: 1 } liste)
            {
                return liste[0];
            }
            return null;
        }
    }

    private void LoadView()
    {
        if (vueChargee)
        {
            return;
        }
        // The flag is set before the project check, so a call with no single project still uses up
        // the one load.
        vueChargee = true;
        NodeView? aperçu = ProjetSeul?.ArbreVue;
        if (aperçu == null)
        {
            return;
        }
        string formes = aperçu.Forme;
        // Only the three recognised shapes are taken; any other stored value leaves `forme`
        // unchanged.
        if (formes == StringResources.oP() || formes == StringResources.oO() || formes == StringResources.oo())
        {
            forme = MapShape(aperçu.Forme);
        }
        // Zoom, scale and offset are restored only when the resulting shape differs from `oo()`.
        // `cadrer` is then cleared so the saved position is kept.
        if (!(forme == StringResources.oo()))
        {
            zoom = Math.Clamp(aperçu.Zoom, 0.6f, 2f);
            echelle = (echelleCible = Math.Clamp(aperçu.Echelle, 0.2f, 2f));
            ViewX = aperçu.X;
            ViewY = (vueYCible = aperçu.Y);
            cadrer = false;
        }
    }

    /// <summary>
    /// Stop followed by Start restarts the 900 ms countdown, so a burst of changes produces one
    /// save after the last one. It does nothing without a single project.
    /// </summary>
    private void RestartGuardTimer()
    {
        if (ProjetSeul == null)
        {
            return;
        }
        garde.Stop();
        garde.Start();
    }

    /// <summary>
    /// Maps `oo()`, `oO()` and every other value to three different display strings.
    /// </summary>
    private static string ShapeLabel(string mode)
    {
        string result;
        if (!(mode == StringResources.oo()))
        {
            if (mode == StringResources.oO())
            {
                result = StringResources.bdr();
            }
            else
            {
                result = StringResources.BIL();
            }
        }
        else
        {
            result = StringResources.bdR();
        }
        return result;
    }

    private void ApplyShape(string mode)
    {
        forme = MapShape(mode);
        formeParDefaut = forme;
        // Persists the mode as received, not the value after `MapShape`.
        AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.Oe()] = mode });
        RestartGuardTimer();
        // A shape change drops the user's framing: `cadrer` is set and zoom and scale go back to
        // 1.
        cadrer = true;
        zoom = 1f;
        echelle = (echelleCible = 1f);
        Invalidate();
    }

    private void ShowArrangeMenu()
    {
        // The list is captured by both menu delegates, so they act on the projects present when
        // the menu was opened.
        IReadOnlyList<Project> liste = projets() ?? Array.Empty<Project>();
        if (liste.Count == 0)
        {
            return;
        }
        menuRanger.Items.Clear();
        // The first item asks for a redo of every listed project; the second asks only for the
        // first one.
        menuRanger.Items.Add(new ToolStripMenuItem(Translator.Translate(StringResources.bdS()), null, delegate
        {
            foreach (Project projet in liste)
            {
                RefaireDemande?.Invoke(projet);
            }
        }));
        var libelle = ContextResolver.GetLabel(AppSettings.LoadSettings(), liste[0]);
        menuRanger.Items.Add(new ToolStripMenuItem(string.Format(Translator.Translate(StringResources.bds()), libelle), null, delegate
        {
            RefaireDemande?.Invoke(liste[0]);
        }));
        // Placed 2 px under the arrange button; `Show` is the fallback when `TryShowContextMenu`
        // returns false.
        if (!PopupHelpers.TryShowContextMenu(menuRanger, PointToScreen(new Point(zoneRanger.Left, zoneRanger.Bottom + 2)), false))
        {
            Point location = new(zoneRanger.Left, zoneRanger.Bottom + 2);
            menuRanger.Show(this, location);
        }
    }

    public int HauteurContenu => hauteurTotale;

    public event Action? HauteurChangee;

    public MindMapView(Func<IReadOnlyList<Project>> projets, Func<IReadOnlyList<Project>> tous, Func<Config2, bool> enCours, bool foret = false)
    {
        this.projets = projets;
        this.tous = tous;
        this.enCours = enCours;
        this.foret = foret;
        DoubleBuffered = true;
        ResizeRedraw = true;
        base.BackColor = Palette2.FondBloc;
        // Makes the control focusable, which `SelectIdea` relies on before calling `Focus`.
        base.SetStyle(ControlStyles.Selectable, true);
        base.TabStop = true;
        animation.Tick += delegate
        {
            Invalidate();
        };
        animation.Start();
        fluide.Tick += delegate
        {
            Invalidate();
        };
        // Copies the current view settings into the single project's `ArbreVue` and reports a
        // change. Being the `garde` handler, it runs once after each restart.
        garde.Tick += delegate
        {
            garde.Stop();
            NodeView? vue = ProjetSeul?.ArbreVue;
            if (vue == null)
            {
                return;
            }
            vue.Forme = forme;
            vue.Zoom = zoom;
            vue.Echelle = echelle;
            vue.X = ViewX;
            vue.Y = ViewY;
            NotifyModified();
        };
        ContextMenuStrip contextMenu = new();
        ToolStripMenuItem branche = new(StringResources.bdT(), null, delegate
        {
            if (choisie == null || projetChoisi == null)
            {
                return;
            }
            // Branches from the newest task of the idea or its descendants; if the idea has none,
            // it is reported through `IdeeSansTache` instead.
            Config2? tache = TasksForIdea(projetChoisi, choisie).FirstOrDefault();
            if (tache != null)
            {
                BrancheDemandee?.Invoke(projetChoisi, tache);
            }
            else
            {
                IdeeSansTache?.Invoke(projetChoisi, choisie);
            }
        });
        ToolStripMenuItem refaire = new(StringResources.bdt(), null, delegate
        {
            if (projetChoisi != null)
            {
                RefaireDemande?.Invoke(projetChoisi);
            }
        });
        ToolStripMenuItem renommer = new(StringResources.bdU(), null, delegate
        {
            if (choisie != null && projetChoisi != null)
            {
                SelectIdea(projetChoisi, choisie);
            }
        });
        ToolStripMenuItem etat = new(StringResources.bdu());
        // Each pair yields a state code and its label; each item's closure keeps its own code.
        foreach (var (code, libelle) in new[]
        {
                (StringResources.GetString295(), StringResources.bdV()),
                (StringResources.GetString301(), StringResources.bdv()),
                (StringResources.GetString300(), StringResources.bdW()),
                (StringResources.Dv(), StringResources.bdw()),
                (StringResources.GetString299(), StringResources.bdX())
            })
        {
            etat.DropDownItems.Add(new ToolStripMenuItem(Translator.Translate(libelle), null, delegate
            {
                if (choisie != null)
                {
                    choisie.Etat = code;
                    NotifyModified();
                }
            }));
        }
        ToolStripMenuItem sousIdee = new(StringResources.bdx(), null, delegate
        {
            if (choisie != null)
            {
                // Passes `fermer` = false, so the selected idea is marked open.
                SetIdeaOpen(choisie, false);
            }
        });
        ToolStripMenuItem deplacer = new(StringResources.bdY());
        ToolStripMenuItem supprimer = new(StringResources.bdy(), null, delegate
        {
            if (choisie == null || projetChoisi == null)
            {
                return;
            }
            // Kept in a local because `SelectIdea(projet, null)` clears `projetChoisi` before
            // `NotifyModified` runs.
            Project projet = projetChoisi;
            projet.Arbre.Remove(choisie);
            SelectIdea(projet, null);
            NotifyModified();
        });
        ToolStripMenuItem discussions = new(StringResources.bdZ());
        ToolStripMenuItem enTache = new(StringResources.bdz(), null, delegate
        {
            if (choisie != null && projetChoisi != null)
            {
                IdeeSansTache?.Invoke(projetChoisi, choisie);
            }
        });
        contextMenu.Items.AddRange(new ToolStripItem[] { discussions, enTache, branche, sousIdee, new ToolStripSeparator(), renommer, etat, deplacer, supprimer, new ToolStripSeparator(), refaire });
        // Cancels the menu when nothing is selected. Otherwise it rebuilds the submenus on each
        // opening so they match the current tree.
        contextMenu.Opening += delegate (object? _, CancelEventArgs e)
        {
            TaskNode? idee = choisie;
            Project? projet = projetChoisi;
            if (idee == null || projet == null)
            {
                e.Cancel = true;
                return;
            }
            List<Config2> taches = TasksForIdea(projet, idee);
            discussions.Enabled = taches.Count > 0;
            discussions.DropDownItems.Clear();
            foreach (Config2 tache in taches)
            {
                discussions.DropDownItems.Add(new ToolStripMenuItem(DescribeTask(projet, tache), null, delegate
                {
                    NotifyTaskChosen(projet, tache, null);
                }));
            }
            // State, delete and move are enabled only for ideas found directly in `projet.Arbre`;
            // moving also needs at least two entries there.
            bool dansArbre = projet.Arbre.Contains(idee);
            etat.Enabled = dansArbre;
            supprimer.Enabled = dansArbre;
            deplacer.Enabled = dansArbre && projet.Arbre.Count > 1;
            deplacer.DropDownItems.Clear();
            HashSet<TaskNode> descendants = FlattenNodes(new DescendantSource<TaskNode>(idee)).ToHashSet();
            // Move targets exclude the idea and its descendants, so a node can never be placed
            // under itself.
            foreach (TaskNode cible in projet.Arbre.Where((TaskNode noeud) => noeud != idee && !descendants.Contains(noeud)))
            {
                deplacer.DropDownItems.Add(new ToolStripMenuItem(Translator.Translate(cible.Titre), null, delegate
                {
                    MoveNode(projet, idee, cible);
                    NotifyModified();
                }));
            }
        };
        PopupHelpers.AttachOpeningHandler(contextMenu);
        ContextMenuStrip = contextMenu;
    }

    private void NotifyModified()
    {
        ModifieParToi?.Invoke();
        Invalidate();
    }

    public Rectangle Devant => zoneFiche;

    /// <summary>
    /// The card sits beside the tree only when the control is at least 700 scaled pixels wide.
    /// </summary>
    private bool FicheACote => base.Width >= ZoomState.ScaleValue(700);

    /// <summary>
    /// Example at scale 1: a width of 600 gives min(340, 300) = 300.
    /// </summary>
    private int LargeurFiche => Math.Min(ZoomState.ScaleValue(340), base.Width / 2);

    /// <summary>
    /// Width kept free on the right for the card. At scale 1 with width 1000 and a selection, it is
    /// 340 + 16 = 356; otherwise it is 0.
    /// </summary>
    private int PlaceFiche
    {
        get
        {
            if (choisie == null || Libre || !FicheACote)
            {
                return 0;
            }
            return LargeurFiche + ZoomState.ScaleValue(16);
        }
    }

    private void SelectIdea(Project projet, TaskNode? idee)
    {
        // This local holds the previous selection.
        TaskNode? choisie = this.choisie;
        this.choisie = idee;
        projetChoisi = idee == null ? null : projet;
        if (idee != null)
        {
            cliquee = (idee, DateTime.Now);
            if (base.CanFocus)
            {
                base.Focus();
            }
        }
        // When a selection appears or disappears and the card sits beside the tree, `PlaceFiche`
        // changes, so the whole control is invalidated; other cases go through `RepaintView`.
        if (choisie == null != (idee == null) && !Libre && FicheACote)
        {
            base.Invalidate();
        }
        else
        {
            RepaintView();
        }
    }

    /// <summary>
    /// Keeps `ouvertes` and `fermees` disjoint; opening also records the time in `ouvertesLe`.
    /// </summary>
    private void SetIdeaOpen(TaskNode idee, bool fermer)
    {
        if (fermer)
        {
            ouvertes.Remove(idee);
            fermees.Add(idee);
        }
        else
        {
            fermees.Remove(idee);
            ouvertes.Add(idee);
            ouvertesLe[idee] = DateTime.Now;
        }
        base.Invalidate();
    }

    private (Rectangle, Action) BuildIdeaCard(Graphics g, Project projet, TaskNode idee, bool montrees, int x, int y, int hauteur, bool droite = false)
    {
        // A collapsed badge shows a prefix and the child count; an expanded one shows a fixed
        // string.
        string texte = (!montrees) ? $"{StringResources.bEA()}{idee.Enfants.Count}" : StringResources.GI();
        if (montrees)
        {
            depliees.Add(idee);
        }
        int largeurPastille = TextRenderer.MeasureText(texte, Fonts.Petite).Width + ZoomState.ScaleValue(10);
        int hauteurPastille = Fonts.Petite.Height + ZoomState.ScaleValue(2);
        // Centred vertically in the row, and when `droite` is set, x is the right edge. Example: y
        // = 100, hauteur = 30 and a 16 px badge put its top at 107.
        Rectangle zone = new(droite ? (x - largeurPastille) : x, y + (hauteur - hauteurPastille) / 2, largeurPastille, hauteurPastille);
        // The click toggles the idea: on an expanded badge it passes true and closes it, on a
        // collapsed one it opens it.
        cibles.Add((zone, projet, idee, () => SetIdeaOpen(idee, montrees)));
        // Drawing is returned as an action so the caller decides when the badge is painted.
        return (zone, () => TextRenderer.DrawText(g, texte, Fonts.Petite, zone, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter));
    }

    /// <summary>
    /// Must compute the same width as `BuildIdeaCard`, but without registering a click target.
    /// </summary>
    private int MeasureIdeaLabel(TaskNode idee, bool montrees)
    {
        string texte = (!montrees) ? $"{StringResources.bEA()}{idee.Enfants.Count}" : StringResources.GI();
        return TextRenderer.MeasureText(texte, Fonts.Petite).Width + ZoomState.ScaleValue(10);
    }

    private void DrawSelectionHalo(Graphics g)
    {
        TaskNode? idee = choisie;
        if (idee == null)
        {
            return;
        }
        // Uses the first target registered for the selected idea, so it depends on `cibles` being
        // filled by the current layout. An empty rectangle means none was found.
        Rectangle zone = cibles.FirstOrDefault((cible) => cible.Item3 == idee).Item1;
        if (zone.IsEmpty)
        {
            return;
        }
        GraphicsState etat = g.Save();
        // Clipped below `Haut`; the target is in tree coordinates, so it goes through the same
        // translate and scale as the tree.
        g.SetClip(new Rectangle(0, Haut, base.Width, base.Height - Haut));
        g.TranslateTransform(ViewX, Haut + ViewY);
        g.ScaleTransform(echelle, echelle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        DrawRoundedRect(g, Rectangle.Inflate(zone, 2, 1), Color.FromArgb(34, Palette2.Vert), Color.FromArgb(210, Palette2.Vert));
        g.Restore(etat);
    }

    private void DrawIdeaCard(Graphics g)
    {
        zonesFiche.Clear();
        zoneFiche = Rectangle.Empty;
        TaskNode? idee = choisie;
        if (idee == null || projetChoisi is not Project projet)
        {
            return;
        }
        // Clears a selection that is no longer in `projet.Arbre` and that `GetVisibleNodes` cannot
        // find, so no card is drawn for it.
        if (!projet.Arbre.Contains(idee) && GetVisibleNodes(projet, idee) == null)
        {
            choisie = null;
            projetChoisi = null;
            return;
        }
        int marge = ZoomState.ScaleValue(12);
        int largeur = (FicheACote ? LargeurFiche : (base.Width - 2 * marge));
        // The first pass calls `DrawCard` with null graphics to measure the height, which is kept
        // in `hauteurFiche`.
        int height = (hauteurFiche = DrawCard(null, projet, idee, 0, 0, largeur));
        int x = (FicheACote ? (base.Width - marge - largeur) : marge);
        // Beside the tree, the card is pinned under `Haut`. Otherwise it is docked at the bottom
        // but never above `Haut` + 6. Example: height 800, `Haut` 40, card 300 and margin 12 give
        // y = max(46, 488) = 488.
        int y = (FicheACote ? (Haut + ZoomState.ScaleValue(6)) : Math.Max(Haut + ZoomState.ScaleValue(6), base.Height - marge - height));
        // Keeps the card 4 px above the bottom edge; in the example, min(300, 308) leaves 300.
        height = Math.Min(height, base.Height - y - ZoomState.ScaleValue(4));
        zoneFiche = new Rectangle(x, y, largeur, height);
        GraphicsState etat = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The shadow is the same rounded shape offset by 2, 4 and drawn in translucent black
        // first.
        using (GraphicsPath ombre = CreateRoundedPath(new Rectangle(x + 2, y + 4, largeur, height), ZoomState.ScaleValue(12)))
        {
            using SolidBrush pinceau = new(Color.FromArgb(90, 0, 0, 0));
            g.FillPath(pinceau, ombre);
        }
        using (GraphicsPath contour = CreateRoundedPath(zoneFiche, ZoomState.ScaleValue(12)))
        {
            using (SolidBrush pinceau = new(Color.FromArgb(38, 38, 44)))
            {
                g.FillPath(pinceau, contour);
            }
            using Pen trait = new(Color.FromArgb(150, GetStateColor(GetNodeState(idee))), 1.4f);
            g.DrawPath(trait, contour);
            g.SetClip(contour);
        }
        // Cleared again after the measuring call so any zones it added do not remain; only zones
        // from the drawing pass are kept.
        zonesFiche.Clear();
        DrawCard(g, projet, idee, x, y, largeur);
        g.Restore(etat);
    }
}
