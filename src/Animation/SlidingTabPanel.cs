/*
 * Draws a one-row strip of animated pill buttons: on the left, workspace desks with paging arrows
 * and other pills; on the right, project tabs framed by a tinted drawer that points at a tracked
 * header rectangle. SetDesks and SetTabs rebuild the item lists, reusing items whose button Tag
 * matches so their spring state carries over, and put removed project tabs in an exiting list.
 * Disposer computes every target position, width, opacity and drawer edge, then calls Animer to
 * start a 10 ms timer. AvancerRessorts steps every spring in small substeps, moves the buttons,
 * and stops the timer once everything rests. Wheel, gutter clicks, EnsureVisible and
 * DragTab/ReleaseTab change the scroll offset, desk page or order, then call Disposer again.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using App.Planning;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace Animation;

internal sealed class SlidingTabPanel : Panel
{
    /// <summary>
    /// Layout distances below are in client pixels. HauteurEntree and HauteurSortie are vertical
    /// positions above the capsule's top edge. The exit height of -36 lies past the -30 removal
    /// threshold in AvancerRessorts, so a leaving tab is disposed before its spring settles.
    /// </summary>
    private const int Marge = 12;
    private const int Ecart = 6;
    private const int EcartBureaux = 4;
    private const int EcartGroupes = 28;
    private const int HauteurBouton = 30;
    private const int OngletMinimum = 96;
    private const int BureauxVisibles = 6;
    private const int Bout = 18;
    private const int HauteurCapsule = 40;
    private const int Montee = 60;
    private const int Decalage = 48;
    private const int Retablissement = 22;
    private const double HauteurEntree = -34;
    private const double HauteurSortie = -36;
    /// <summary>
    /// Physics substep in seconds, so at most 12 substeps run for one timer tick, because the
    /// elapsed time is capped at 0.05 s.
    /// </summary>
    private const double Pas = 1d / 240;
    private const float AssiseTrame = 2.5f;

    /// <summary>La minuterie tourne 100 fois par seconde : éteinte dès que tout est au repos.</summary>
    private readonly System.Windows.Forms.Timer minuterie = new() { Interval = 10 };
    /// <summary>
    /// Provides both the tick count used for spring integration and the millisecond count compared
    /// with each item's Depart.
    /// </summary>
    private readonly Stopwatch horloge = Stopwatch.StartNew();
    private readonly List<TabItem> bureaux = [];
    private readonly List<TabItem> projets = [];
    /// <summary>
    /// Project tabs that are leaving. They keep animating and drawing until they fade out or rise
    /// past -30, and are then disposed.
    /// </summary>
    private readonly List<TabItem> sortants = [];

    /// <summary>
    /// The initial value is a resource string that Disposer and OnPaint compare against. While the
    /// label still equals it, the label takes no width and is not painted.
    /// </summary>
    private string etiquette = StringResources.GetString138();
    private Color teinteEtiquette = Palette2.Vert;
    /// <summary>
    /// The label slides from 12 to -14 and fades while a project category is shown, and comes back
    /// when there is none.
    /// </summary>
    private readonly Spring etiquetteX = new(12, 300, 0.9);
    private readonly Spring etiquetteOpacite = new(1, 600, 1, 0.01);

    private Color couleur = Palette2.Bleu;
    private Color couleurAvant = Palette2.Bleu;
    /// <summary>
    /// Weight of couleur over couleurAvant. Going from 0 to 1 cross-fades the drawer's accent from
    /// the previous category colour to the new one.
    /// </summary>
    private readonly Spring melange = new(1, 260, 1, 0.01);
    /// <summary>
    /// Drawer edges in client x. tiroirOpacite fades the drawer in and out.
    /// </summary>
    private readonly Spring tiroirGauche = new(0, 360, 0.86);
    private readonly Spring tiroirDroite = new(0, 360, 0.86);
    private readonly Spring tiroirOpacite = new(0, 260, 1, 0.01);
    private double debutProjets = Marge;
    /// <summary>
    /// The x just after the last placed desk, arrow or pill. Project layout, the wall fade in
    /// PlacerEffectif and OnMouseWheel all measure from it.
    /// </summary>
    private double limiteBureaux = Marge;

    private long dernierTic;
    private string? categorie;
    private Func<Rectangle?>? entete;
    /// <summary>
    /// Horizontal scroll of the project group in pixels. Disposer clamps it to the range that
    /// overflows.
    /// </summary>
    private double defilement;
    private double finProjets;
    private bool plusAGauche;
    private bool plusADroite;
    /// <summary>
    /// Index, within the Workspace desks, of the first of the six shown.
    /// </summary>
    private int premierBureau;
    /// <summary>
    /// Wheel delta not yet turned into a whole notch of 120.
    /// </summary>
    private double moletteBureaux;
    /// <summary>
    /// Tag of the last active Workspace seen by SetDesks. It stops every call from re-revealing the
    /// same desk after the user has paged away.
    /// </summary>
    private object? dernierActif;
    private readonly TabItem flecheGauche;
    private readonly TabItem flecheDroite;
    private TabItem? tenu;
    /// <summary>
    /// Horizontal offset between the cursor and the left edge of the dragged tab, taken on the
    /// first DragTab call for that tab.
    /// </summary>
    private int prise;
    /// <summary>
    /// Left x of the tracked header from the last check. It starts as NaN, so the first comparison
    /// always counts as a move.
    /// </summary>
    private double derniereCibleNom = double.NaN;

    /// <summary>
    /// Docked to the right, so its width comes out of ZoneDroite. Its size changes trigger a
    /// relayout.
    /// </summary>
    public FlowLayoutPanel Droite { get; } = new()
    {
        Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = false, Padding = new Padding(0, 5, Marge, 0), Margin = Padding.Empty, BackColor = Palette2.Fond
    };

    public SlidingTabPanel()
    {
        // With UserPaint and double buffering, OnPaint draws the whole background, drawer and
        // separator itself, and every resize repaints.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Palette2.Fond;
        Height = HauteurCapsule;
        Margin = Padding.Empty;
        Controls.Add(Droite);

        flecheGauche = CreerFleche(StringResources.FG(), -1);
        flecheDroite = CreerFleche(StringResources.Fg(), 1);
        minuterie.Tick += (_, _) => AvancerRessorts();
        // Width is read in Disposer, so any resize must recompute all targets.
        Resize += (_, _) => Disposer();
        Droite.SizeChanged += (_, _) => Disposer();
    }

    /// <summary>Aucun scintillement : la minuterie redessine à 100 images par seconde.</summary>
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // Asks Windows to composite the window and its children double-buffered, so the pill
            // buttons moving every tick do not flicker over the painted drawer.
            cp.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
            return cp;
        }
    }

    /// <summary>
    /// The accent colour actually displayed: couleur weighted by melange over couleurAvant.
    /// </summary>
    private Color CouleurActuelle => Melanger(couleur, couleurAvant, melange.Valeur);

    public string? Categorie => categorie;

    public IEnumerable<PillButton> Onglets => projets.Select(element => element.Bouton);

    /// <summary>
    /// Desk buttons without the two paging arrows, in display order.
    /// </summary>
    public IEnumerable<PillButton> BoutonsBureaux => bureaux.Where(EstUnVrai).Select(element => element.Bouton);

    /// <summary>Ordre des projets après une réorganisation.</summary>
    public IReadOnlyList<object> Ordre => [.. projets.Select(element => element.Bouton.Tag!)];

    /// <summary>
    /// Rebuilds the desk row from the given buttons. The arrows always stay first and last in
    /// bureaux.
    /// </summary>
    public void SetDesks(string texte, Color categorieCouleur, IReadOnlyList<PillButton> onglets)
    {
        etiquette = Translator.Translate(texte);
        teinteEtiquette = categorieCouleur;

        // Old desks keyed by Tag. An item matched by a new button passes on its spring state.
        // Unmatched old desks are disposed at once, with no exit animation.
        List<TabItem> anciens = [.. bureaux.Where(EstUnVrai)];
        bureaux.Clear();
        bureaux.Add(flecheGauche);
        foreach (PillButton bouton in onglets)
        {
            TabItem? reste = anciens.FirstOrDefault(item => Equals(item.Bouton.Tag, bouton.Tag));
            // A fresh desk starts with no x (NaN, snapped to its slot in PlacerBureau), 8 px below
            // its rest height and transparent, so it rises and fades in.
            TabItem element = new(bouton, double.NaN, Haut + 8, 0);
            if (reste is not null)
            {
                anciens.Remove(reste);
                ReprendreEtat(element, reste);
            }
            PlacerBouton(element);
            bureaux.Add(element);
        }
        bureaux.Add(flecheDroite);

        foreach (TabItem element in anciens)
            element.Bouton.Dispose();

        // Only a Workspace-tagged active button counts. The desk page is moved to show it only
        // when the active desk changes.
        object? actif = onglets.FirstOrDefault(item => item.Actif && item.Tag is Workspace)?.Tag;
        if (actif is not null && !Equals(actif, dernierActif))
            RevelerBureau(actif);
        dernierActif = actif;

        Disposer();
    }

    /// <summary>
    /// Les onglets de projet arrivent depuis l'en-tête désigné ; ceux d'une autre catégorie repartent
    /// vers ce qui les a envoyés.
    /// </summary>
    public void SetTabs(string? texte, Color categorieCouleur, Func<Rectangle?>? nouvelEntete, IReadOnlyList<PillButton> onglets)
    {
        // Both names must be non-null for the category to count as the same. Clearing the category
        // to null is always treated as a change.
        bool meme = texte is not null && categorie is not null && ModListStore.NamesEqual(texte, categorie);
        Func<Rectangle?>? nomPrecedent = nouvelEntete;

        List<TabItem> precedents = [.. projets];
        projets.Clear();
        if (!meme)
        {
            Func<Rectangle?>? vieux = entete;
            // An old tab goes back to the target it was sent to, or else to the header that was
            // tracked before this call.
            foreach (TabItem element in precedents)
                RetournerVers(element, element.Vers ?? vieux);
            precedents.Clear();

            // When the drawer is nearly invisible, its edges jump to the new header rectangle so
            // it appears to grow out of the header instead of sliding in from an old place.
            if (texte is not null && tiroirOpacite.Valeur < 0.05 && LireEntete(nomPrecedent) is { } depart)
            {
                tiroirGauche.Snap(depart.Left);
                tiroirDroite.Snap(depart.Right);
            }
        }

        if (texte is not null && categorieCouleur != couleur)
        {
            // On part de ce qui est affiché avec sa couleur actuelle
            couleurAvant = tiroirOpacite.Valeur > 0.05 ? CouleurActuelle : categorieCouleur;
            couleur = categorieCouleur;
            melange.Snap(couleurAvant == categorieCouleur ? 1 : 0);
            melange.Cible = 1;
        }

        categorie = texte;
        // When both the name and the header are null, the old header is kept, so the drawer and
        // leaving tabs can still collapse toward it.
        if (texte is not null || nouvelEntete is not null)
            entete = nouvelEntete;

        long instant = horloge.ElapsedMilliseconds;
        int rang = 0;
        foreach (PillButton onglet in onglets)
        {
            TabItem? reste = precedents.FirstOrDefault(item => Equals(item.Bouton.Tag, onglet.Tag));
            TabItem element;
            if (reste is not null)
            {
                precedents.Remove(reste);
                // The spring values passed to the constructor are overwritten at once by
                // ReprendreEtat.
                element = new(onglet, 0, 0, 1);
                ReprendreEtat(element, reste);
            }
            else
            {
                // A new tab starts 34 px above the row, transparent, with no x, and waits until
                // its Depart. For example, the third new tab (rang 2) after a category change
                // starts 60 + 2 × 48 = 156 ms from now. Within the same category only the 48 ms
                // stagger applies.
                element = new(onglet, double.NaN, HauteurEntree, 0) { Depart = instant + (meme ? 0 : Montee) + rang * Decalage, Entrant = true };
                rang++;
            }
            PlacerBouton(element);
            projets.Add(element);
        }

        // Left over only in the same-category case: tabs with no matching new button leave toward
        // their own target or the current header.
        foreach (TabItem element in precedents)
            RetournerVers(element, element.Vers ?? entete);

        // A dragged tab that no longer exists is dropped, so layout stops treating it as lifted.
        if (tenu is not null && !projets.Contains(tenu))
            tenu = null;

        Disposer();
    }

    /// <summary>Un onglet part vers l'image qui l'a accepté.</summary>
    public void SetTabTarget(object onglet, Func<Rectangle?> vers)
    {
        TabItem? element = projets.FirstOrDefault(item => Equals(item.Bouton.Tag, onglet));
        if (element is null)
            return;

        element.Vers = vers;
        element.Envoye = true;

        element.Vertical.Raideur = 240;
        element.Horizontal.Raideur = 520;
        element.Horizontal.Amorti = 0.9;
        element.Opacite.Raideur = 160;
    }

    /// <summary>On reprend l'état des ressorts de l'ancien onglet, dont le bouton est libéré.</summary>
    private static void ReprendreEtat(TabItem aa, TabItem ac)
    {
        (Spring depuis, Spring vers)[] paires = [(aa.Horizontal, ac.Horizontal), (aa.Vertical, ac.Vertical), (aa.Opacite, ac.Opacite)];
        foreach ((Spring depuis, Spring vers) in paires)
        {
            depuis.Valeur = vers.Valeur;
            depuis.Vitesse = vers.Vitesse;
            depuis.Cible = vers.Cible;
        }
        aa.Depart = ac.Depart;
        aa.Vers = ac.Vers;
        aa.Envoye = ac.Envoye;
        aa.Entrant = ac.Entrant;
        ac.Bouton.Dispose();
    }

    /// <summary>
    /// Fixes the button to its measured width and the standard height, copies the current opacity,
    /// and adds it to this panel if needed. PlacerEffectif then positions it at once.
    /// </summary>
    private void PlacerBouton(TabItem element)
    {
        PillButton bouton = element.Bouton;
        bouton.AutoSize = false;
        bouton.Size = new Size(LargeurBouton(bouton), HauteurBouton);
        bouton.Opacite = (float)element.Opacite.Valeur;
        bouton.TextChanged += (_, _) => Disposer();
        // Decides at event time: a button that is in bureaux then pages desks, and any other
        // button scrolls projects.
        bouton.MouseWheel += (_, e) =>
        {
            if (bureaux.Contains(element))
                FaireDefilerBureaux(e.Delta);
            else
                Defiler(e.Delta);
        };
        if (bouton.Parent != this)
            Controls.Add(bouton);
        PlacerEffectif(element);
    }

    /// <summary>
    /// Turns an item into a leaving item. It loses its stagger delay so it moves immediately,
    /// becomes critically damped vertically so it does not bounce back down, is disabled, and its
    /// exit x target is chosen on the next Disposer.
    /// </summary>
    private void RetournerVers(TabItem aa, Func<Rectangle?>? vers)
    {
        aa.Sortant = true;
        aa.SortieChoisie = false;
        aa.Vers = vers;
        aa.Depart = 0;
        aa.Vertical.Amorti = 1;
        if (!aa.Envoye)
        {
            aa.Vertical.Raideur = 700;
            aa.Horizontal.Raideur = 420;
            aa.Opacite.Raideur = 520;
        }
        aa.Bouton.Enabled = false;
        if (ReferenceEquals(tenu, aa))
            tenu = null;
        sortants.Add(aa);
    }

    /// <summary>La largeur préférée d'un bouton, dans ses bornes.</summary>
    private static int LargeurBouton(PillButton bouton)
    {
        int largeur = bouton.GetPreferredSize(Size.Empty).Width;
        if (bouton.MaximumSize.Width > 0)
            largeur = Math.Min(largeur, bouton.MaximumSize.Width);
        return Math.Max(largeur, bouton.MinimumSize.Width);
    }

    /// <summary>
    /// Top y that centres a button above the 1 px bottom separator. With the default height of 40,
    /// (40 - 1 - 30) / 2 gives 4 by integer division.
    /// </summary>
    private int Haut => Math.Max(0, (Height - 1 - HauteurBouton) / 2);

    /// <summary>
    /// The provider returns a screen rectangle, which is converted to client coordinates. The
    /// result is null when there is no provider, when it returns null, or before the window handle
    /// exists.
    /// </summary>
    private Rectangle? LireEntete(Func<Rectangle?>? source)
    {
        Rectangle? heberge = source?.Invoke();
        return heberge is { } ecran && IsHandleCreated ? RectangleToClient(ecran) : null;
    }

    /// <summary>
    /// Right limit for project tabs: the width minus the right flow panel when it is visible, minus
    /// the margin.
    /// </summary>
    private double ZoneDroite => Width - (Droite.Visible ? Droite.Width : 0) - Marge;

    /// <summary>Place les bureaux à gauche puis les projets à droite, et cible les tiroirs.</summary>
    private void Disposer()
    {
        if (Width <= 0)
            return;

        bool onglets = categorie is not null;

        int largeurEtiquette = etiquette != StringResources.GetString138() ? TextRenderer.MeasureText(etiquette, PoliceEtiquette).Width + 8 : 0;
        etiquetteX.Cible = onglets ? -14 : Marge;
        etiquetteOpacite.Cible = onglets ? 0 : 1;

        // Without a category, the label's measured width is reserved before the desks. With a
        // category the label fades away and takes no room.
        double x = Marge + (onglets ? 0 : largeurEtiquette);
        List<TabItem> visibles = Defilables;
        bool pagine = visibles.Count > BureauxVisibles;
        // When there are more than six Workspace desks, the first index is clamped to 0..count-6.
        // For example, with 9 desks it stays within 0..3. Otherwise it resets to 0.
        premierBureau = pagine ? Math.Clamp(premierBureau, 0, visibles.Count - BureauxVisibles) : 0;
        int finVisible = Math.Min(visibles.Count, premierBureau + BureauxVisibles);

        x = PlacerFleche(flecheGauche, x, pagine, premierBureau > 0);
        double gauche = x;
        // Desks before the page are laid out leftward from the left arrow and made transparent, so
        // paging slides them out of and back into view.
        for (int rang = premierBureau - 1; rang >= 0; rang--)
        {
            gauche -= LargeurBouton(visibles[rang].Bouton) + EcartBureaux;
            PlacerBureau(visibles[rang], gauche, false);
        }
        for (int rang = premierBureau; rang < finVisible; rang++)
            x = PlacerBureau(visibles[rang], x, true);
        x = PlacerFleche(flecheDroite, x, pagine, finVisible < visibles.Count);

        // Non-Workspace pills come after the right arrow and always stay visible.
        foreach (TabItem element in bureaux.Where(EstUnePastille))
            x = PlacerBureau(element, x, true);  // les pastilles gardent leur place contre les flèches

        double suite = x;
        // Desks after the page continue to the right, transparent. They do not move limiteBureaux.
        for (int rang = finVisible; rang < visibles.Count; rang++)
            suite = PlacerBureau(visibles[rang], suite, false);
        limiteBureaux = x;

        List<int> largeurs = [.. projets.Select(item => LargeurBouton(item.Bouton))];

        double debut = limiteBureaux + EcartGroupes;
        // Total gap between n project tabs: 6 × (n - 1), and never negative for 0 tabs.
        int espaces = Ecart * Math.Max(0, largeurs.Count - 1);

        AlignerProjets(largeurs, ZoneDroite - debut - espaces);

        int espace = largeurs.Sum() + espaces;
        // Overflow reserves an 18 px gutter on each side for the scroll chevrons and the click
        // zones.
        bool surplus = onglets && espace > ZoneDroite - debut;
        debutProjets = debut + (surplus ? Bout : 0);
        finProjets = ZoneDroite - (surplus ? Bout : 0);
        Rectangle? cible = LireEntete(entete);
        // The project group starts under the header's left edge when it can, but never before
        // debutProjets. It is pulled left if it would pass finProjets.
        double position = Math.Max(cible?.Left ?? debutProjets, debutProjets);
        if (position + espace > finProjets)
            position = Math.Max(debutProjets, finProjets - espace);

        // Le défilement s'arrête aux bouts
        double limite = Math.Max(0, position + espace - finProjets);
        defilement = Math.Clamp(defilement, 0, limite);
        // The 0.5 px tolerance keeps rounding at either end from showing a chevron there.
        plusAGauche = surplus && defilement > 0.5;
        plusADroite = surplus && defilement < limite - 0.5;
        position -= defilement;

        x = position;
        for (int rang = 0; rang < projets.Count; rang++)
        {
            TabItem element = projets[rang];
            if (element.Bouton.Width != largeurs[rang])
                element.Bouton.Width = largeurs[rang];

            if (double.IsNaN(element.Horizontal.Valeur))
            {
                // A tab placed for the first time starts 22 px away from its slot, on the side of
                // the header centre, then slides into place. The offset applies only to entering
                // tabs while the header can be read.
                element.Horizontal.Snap(x + (cible is { } zone && element.Entrant ? Math.Sign(zone.Left + zone.Width / 2d - (x + largeurs[rang] / 2d)) : 0) * Retablissement);
                element.Horizontal.Cible = x;
            }
            if (!ReferenceEquals(element, tenu))
                element.Horizontal.Cible = x; // le projet pris suit la souris
            element.Vertical.Cible = ReferenceEquals(element, tenu) ? Haut - 2 : Haut; // et soulevé
            element.Opacite.Cible = 1;
            x += largeurs[rang] + Ecart;
        }

        // With visible tabs, the drawer covers the group plus 8 px, or reaches into a gutter whose
        // chevron is showing. Otherwise it shrinks onto the header rectangle, or onto its own
        // midpoint if there is no header, while it fades.
        if (onglets && projets.Count > 0)
        {
            tiroirGauche.Cible = plusAGauche ? debutProjets - Bout - 4 : position - 8;
            tiroirDroite.Cible = plusADroite ? finProjets + Bout + 4 : position + espace + 8;
            tiroirOpacite.Cible = 1;
        }
        else
        {
            if (cible is { } dispo)
            {
                tiroirGauche.Cible = dispo.Left;
                tiroirDroite.Cible = dispo.Right;
            }
            else
                tiroirGauche.Cible = tiroirDroite.Cible = (tiroirGauche.Valeur + tiroirDroite.Valeur) / 2;
            tiroirOpacite.Cible = 0;
        }

        // Les projets retirés partent vers ce qui les a envoyés
        foreach (TabItem element in sortants)
            if (!element.SortieChoisie)
            {
                element.SortieChoisie = true;
                double origine = element.Horizontal.Valeur + element.Bouton.Width / 2d;
                element.Horizontal.Cible = LireEntete(element.Vers) is { } cache
                    ? element.Envoye
                        ? cache.Left + cache.Width / 2d - element.Bouton.Width / 2d
                        : element.Horizontal.Valeur + Math.Sign(cache.Left + cache.Width / 2d - origine) * Retablissement
                    : element.Horizontal.Valeur;
            }

        foreach (TabItem element in sortants)
        {
            element.Vertical.Cible = HauteurSortie; // hors de la capsule
            element.Opacite.Cible = 0;
        }

        Animer();
    }

    /// <summary>
    /// Quand les projets ne tiennent pas, les plus larges des listes de tâches sont rétrécis à une part égale
    /// de la place restante, sans descendre sous la largeur minimale.
    /// </summary>
    private void AlignerProjets(List<int> largeurs, double place)
    {
        List<int> souples = [.. Enumerable.Range(0, largeurs.Count).Where(rang => projets[rang].Bouton.Tag is TaskListPanel && largeurs[rang] > OngletMinimum)];
        int fixes = Enumerable.Range(0, largeurs.Count).Where(rang => !souples.Contains(rang)).Sum(rang => largeurs[rang]);
        // The place passed in already excludes the gaps between tabs.
        if (souples.Count == 0 || fixes + souples.Sum(rang => largeurs[rang]) <= place)
            return;

        double disponible = place - fixes;
        double partApercu = OngletMinimum;
        List<int> tries = [.. souples.Select(rang => largeurs[rang]).OrderBy(taille => taille)];
        for (int rang = 0; rang < tries.Count; rang++)
        {
            double part = disponible / (tries.Count - rang);
            if (part <= tries[rang])
            {
                partApercu = Math.Max(OngletMinimum, part);
                break;
            }
            disponible -= tries[rang];
        }

        foreach (int rang in souples)
            largeurs[rang] = (int)Math.Min(largeurs[rang], Math.Floor(partApercu));
    }

    private static readonly Font PoliceEtiquette = new(StringResources.GetString164(), 8.5f);

    private void Defiler(int aa)
    {
        // Half the wheel delta in pixels. One upward notch of +120 scrolls the projects 60 px back
        // toward their start.
        defilement -= aa / 2d;
        Disposer();
    }

    /// <summary>Fait défiler les projets pour que l'onglet soit entièrement visible.</summary>
    public void EnsureVisible(PillButton onglet)
    {
        TabItem? element = projets.FirstOrDefault(item => item.Bouton == onglet);
        if (element is null || double.IsNaN(element.Horizontal.Cible))
            return;

        double debut = element.Horizontal.Cible;
        double fin = debut + onglet.Width;
        if (debut < debutProjets)
            defilement -= debutProjets - debut;
        else if (fin > finProjets)
            defilement += fin - finProjets;
        else
            return;
        Disposer();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Left of the end of the desk area the wheel pages desks. From there rightward it scrolls
        // projects.
        if (e.X < limiteBureaux)
            FaireDefilerBureaux(e.Delta);
        else
            Defiler(e.Delta);
        base.OnMouseWheel(e);
    }

    private List<TabItem> Defilables => [.. bureaux.Where(item => item.Bouton.Tag is Workspace)];

    /// <summary>
    /// The arrow starts hidden and transparent. A click pages the desks one step in the direction
    /// given by sens.
    /// </summary>
    private TabItem CreerFleche(string texte, int sens)
    {
        PillButton bouton = new()
        {
            Text = texte,
            AutoSize = false,
            Font = new Font(StringResources.GetString164(), 14f),
            ForeColor = Palette2.Texte,
            Padding = Padding.Empty,
            Size = new Size(24, HauteurBouton),
            TabStop = false,
            Visible = false
        };
        bouton.Opacite = 0;
        bouton.Click += (_, _) => ScrollDesks(sens);
        bouton.MouseWheel += (_, e) => FaireDefilerBureaux(e.Delta);
        Controls.Add(bouton);
        return new TabItem(bouton, Marge, Haut, 0);
    }

    private double PlacerFleche(TabItem element, double x, bool montree, bool active)
    {
        element.Horizontal.Cible = x;
        element.Vertical.Cible = Haut;
        // A hidden arrow fades out and takes no width. An arrow at the end of the range stays at
        // 30 % opacity and is disabled.
        element.Opacite.Cible = !montree ? 0 : active ? 1 : 0.3;
        element.Bouton.Enabled = montree && active;
        return !montree ? x : x + element.Bouton.Width + EcartBureaux;
    }

    private double PlacerBureau(TabItem element, double x, bool visible)
    {
        int largeur = LargeurBouton(element.Bouton);
        if (element.Bouton.Width != largeur)
            element.Bouton.Width = largeur;
        // A desk with no x yet is snapped to its slot so it appears in place rather than sliding
        // in from NaN.
        if (double.IsNaN(element.Horizontal.Valeur))
            element.Horizontal.Snap(x);
        element.Horizontal.Cible = x;
        element.Vertical.Cible = Haut;
        element.Opacite.Cible = visible ? 1 : 0;
        return x + largeur + EcartBureaux;
    }

    /// <summary>Fait défiler les bureaux pour que celui qui porte cette étiquette soit visible.</summary>
    private void RevelerBureau(object tag)
    {
        int index = Defilables.FindIndex(item => Equals(item.Bouton.Tag, tag));
        if (index < 0)
            return;
        if (index < premierBureau)
            premierBureau = index;
        else if (index >= premierBureau + BureauxVisibles)
            premierBureau = index - BureauxVisibles + 1;
    }

    public void ScrollDesks(int pas)
    {
        // Not clamped here. Disposer clamps the page start before using it.
        premierBureau += pas;
        Disposer();
    }

    private void FaireDefilerBureaux(int delta)
    {
        // Each full 120 of accumulated delta pages one desk, and a positive delta goes toward
        // earlier desks. Three events of +40 page once. The remainder is kept for the next event.
        moletteBureaux += delta;
        while (Math.Abs(moletteBureaux) >= 120)
        {
            int sens = moletteBureaux > 0 ? -1 : 1;
            moletteBureaux += sens * 120;
            ScrollDesks(sens);
        }
    }

    /// <summary>
    /// The cursor is in screen coordinates. The first call for a tab takes the grab offset and
    /// brings the tab above its neighbours. Every call makes the tab follow the cursor tightly and
    /// reorders the list.
    /// </summary>
    public void DragTab(PillButton onglet, Point curseur)
    {
        TabItem? element = projets.FirstOrDefault(item => item.Bouton == onglet);
        if (element is null || !IsHandleCreated)
            return;
        Point point = PointToClient(curseur);
        if (!ReferenceEquals(tenu, element))
        {
            tenu = element;
            prise = point.X - (int)element.Horizontal.Valeur;
            onglet.BringToFront(); // au-dessus des voisins qu'on enjambe
            // Keeps the right flow panel above a tab dragged under it.
            Droite.BringToFront();
        }

        // Le projet est soulevé et suit la souris à l'instant même
        element.Horizontal.Cible = point.X - prise;
        element.Horizontal.Raideur = 1800;
        element.Horizontal.Amorti = 1;
        double centre = point.X - prise + onglet.Width / 2d;
        // The tab is inserted among the TaskListPanel tabs, before the first whose target centre
        // is not left of the dragged centre. All other tabs stay after that group. For example,
        // with centres at 50, 150 and 250 and a dragged centre at 170, it goes at index 2.
        List<TabItem> gauche = projets.Where(operation => !ReferenceEquals(operation, element) && operation.Bouton.Tag is TaskListPanel).ToList();
        List<TabItem> droite = projets.Where(operation => !ReferenceEquals(operation, element) && operation.Bouton.Tag is not TaskListPanel).ToList();
        List<TabItem> ordre = [.. gauche];
        ordre.Insert(gauche.Count(operation => operation.Horizontal.Cible + operation.Bouton.Width / 2d < centre), element);
        ordre.AddRange(droite);
        if (!ordre.SequenceEqual(projets))
        {
            projets.Clear();
            projets.AddRange(ordre);
        }
        Disposer();
    }

    public void ReleaseTab()
    {
        if (tenu is { } element)
        {
            // Restores the default horizontal spring settings from TabItem, so the tab settles
            // into its slot.
            element.Horizontal.Raideur = 330;
            element.Horizontal.Amorti = 0.8;
        }
        tenu = null;
        Disposer();
    }

    private void Animer()
    {
        // Resets the tick mark so the first step after a pause does not count the idle time.
        dernierTic = horloge.ElapsedTicks;
        if (!minuterie.Enabled)
            minuterie.Start();
        AvancerRessorts();
    }

    private IEnumerable<Spring> Ressorts => bureaux.Concat(projets).Concat(sortants).SelectMany(item => new[] { item.Horizontal, item.Vertical, item.Opacite }).Concat([etiquetteX, etiquetteOpacite, tiroirGauche, tiroirDroite, tiroirOpacite, melange]);

    private void AvancerRessorts()
    {
        long reperes = horloge.ElapsedTicks;
        // The step is capped at 0.05 s, so a stalled UI thread causes a small jump rather than a
        // large one.
        double ecoule = Math.Min(0.05, (reperes - dernierTic) / (double)Stopwatch.Frequency);
        dernierTic = reperes;
        long instant = horloge.ElapsedMilliseconds;
        // While the drawer follows a header, a header that moved triggers a full relayout before
        // this step.
        if (categorie is not null && entete is not null)
            ConsignerEntete();

        // Substeps of 1/240 s, with a shorter last one. For example, 0.012 s gives steps of
        // 0.00417, 0.00417 and 0.00367. Items whose Depart is still in the future are not
        // advanced.
        for (double reste = 0; reste < ecoule; reste += Pas)
        {
            double pas = Math.Min(Pas, ecoule - reste);
            foreach (TabItem element in bureaux.Concat(projets).Concat(sortants))
                if (element.Depart <= instant)
                {
                    element.Horizontal.Step(pas);
                    element.Vertical.Step(pas);
                    element.Opacite.Step(pas);
                }
            etiquetteX.Step(pas);
            etiquetteOpacite.Step(pas);
            tiroirGauche.Step(pas);
            tiroirDroite.Step(pas);
            tiroirOpacite.Step(pas);
            melange.Step(pas);
        }

        // Collected into a list first because the loop removes items from sortants.
        foreach (TabItem element in sortants.Where(item => item.Opacite.Valeur < 0.03 || item.Vertical.Valeur < -30).ToList())
        {
            sortants.Remove(element);
            element.Bouton.Dispose();
        }

        // All buttons are moved inside one suspended layout, without running layout afterwards.
        SuspendLayout();
        foreach (TabItem element in bureaux.Concat(projets).Concat(sortants))
            PlacerEffectif(element);
        ResumeLayout(performLayout: false);
        Invalidate();

        // Waits for every spring, including label, drawer and colour blend, to rest, and for every
        // staggered entry to have started, so that tabs still waiting are not frozen.
        if (Ressorts.All(item => item.AuRepos) && bureaux.Concat(projets).All(item => item.Depart <= instant))
        {
            minuterie.Stop();
        }
    }

    /// <summary>Relance la disposition quand l'en-tête suivi a bougé.</summary>
    private void ConsignerEntete()
    {
        // The stored value is updated before calling Disposer. Disposer reaches this method again
        // through Animer and AvancerRessorts, and the equal left value then stops the recursion.
        if (LireEntete(entete) is not { } hote || hote.Left == derniereCibleNom)
            return;

        derniereCibleNom = hote.Left;
        Disposer();
    }

    /// <summary>
    /// Applies an item's animated position, opacity, clipping and background tint to its button. It
    /// is skipped for disposed buttons and for items with no x yet.
    /// </summary>
    private void PlacerEffectif(TabItem element)
    {
        PillButton bouton = element.Bouton;
        if (bouton.IsDisposed || double.IsNaN(element.Horizontal.Valeur))
            return;

        int x = (int)Math.Round(element.Horizontal.Valeur);
        int y = (int)Math.Round(element.Vertical.Valeur);

        double visible = 1;
        if (projets.Contains(element))
        {
            // A wall halfway into the gap between desks and projects: tabs sliding past it fade
            // out.
            double mur = limiteBureaux - EcartBureaux + EcartGroupes / 2d;
            if (plusAGauche || plusADroite)
            {
                // During scrolling, tabs are clipped hard to the project range, and a tab entirely
                // outside it is hidden.
                visible = Couper(element, x, debutProjets, finProjets);
            }
            else
            {
                Couper(element, x, double.NegativeInfinity, double.PositiveInfinity);
                // N'apparaît jamais sous les bureaux et ne dépasse pas la droite du panneau
                double passe = Math.Max(mur - x, x + bouton.Width - ZoneDroite);
                // Fades over one group gap. For example, a tab 10 px past the wall gets 1 - 10/28
                // ≈ 0.64. A negative overlap clamps to 1.
                visible = Math.Clamp(1 - passe / EcartGroupes, 0, 1);
            }
        }
        else if (!element.Coupe.IsEmpty)
            Couper(element, x, double.NegativeInfinity, double.PositiveInfinity);

        float opacite = (float)Math.Clamp(element.Opacite.Valeur * visible, 0, 1);
        if (element.Depart > horloge.ElapsedMilliseconds)
            opacite = 0; // pas encore à son tour
        bouton.Opacite = opacite;

        // Buttons with almost no opacity, or raised entirely above the top edge, are hidden so
        // they do not take mouse input.
        bool montre = opacite > 0.02 && y + bouton.Height > 0;
        if (bouton.Visible != montre)
            bouton.Visible = montre;
        if (bouton.Left != x || bouton.Top != y)
            bouton.Location = new Point(x, y);

        // Project and leaving tabs whose centre is inside the drawer get the drawer tint as their
        // backdrop.
        bouton.Derriere = projets.Contains(element) || sortants.Contains(element) ? TeinteEntreTiroirs(bouton) : null;
    }

    /// <summary>
    /// Rogne l'onglet à la zone [debut, fin] ; renvoie 0 si aucune partie du bouton n'y tient, sinon 1.
    /// </summary>
    private static double Couper(TabItem element, int x, double debut, double fin)
    {
        PillButton bouton = element.Bouton;
        int debutRel = (int)Math.Ceiling(Math.Clamp(debut - x, 0, bouton.Width));
        int finRel = (int)Math.Floor(Math.Clamp(fin - x, 0, bouton.Width));

        if (finRel <= debutRel)
            return 0; // aucune partie du bouton n'est dans la zone : on la cache

        // Empty means "not clipped". Comparing with the stored rectangle avoids creating a new
        // Region on every tick.
        Rectangle coupe = debutRel > 0 || finRel < bouton.Width ? new Rectangle(debutRel, 0, finRel - debutRel, bouton.Height) : Rectangle.Empty;
        if (coupe != element.Coupe)
        {
            element.Coupe = coupe;
            Region? ancienne = bouton.Region;
            bouton.Region = coupe.IsEmpty ? null : new Region(coupe);
            // The old region is disposed only after the button has its replacement.
            ancienne?.Dispose();
        }
        return 1;
    }

    /// <summary>
    /// 15 % of the accent over the background, scaled down further as the drawer fades.
    /// </summary>
    private Color CouleurTiroir => Melanger(CouleurActuelle, Palette2.Fond, 0.15 * tiroirOpacite.Valeur);

    /// <summary>Teinte du fond derrière un onglet dont le milieu est entre les tiroirs.</summary>
    private Color? TeinteEntreTiroirs(Control bouton)
    {
        if (tiroirOpacite.Valeur < 0.02)
            return null;

        double centre = bouton.Left + bouton.Width / 2d;
        return centre >= tiroirGauche.Valeur && centre <= tiroirDroite.Valeur ? CouleurTiroir : null;
    }

    /// <summary>
    /// Linear RGB interpolation where ac is the weight of aa. The result is always opaque, because
    /// the input alpha values are not used.
    /// </summary>
    private static Color Melanger(Color aa, Color ab, double ac)
    {
        ac = Math.Clamp(ac, 0, 1);
        return Color.FromArgb((int)(aa.R * ac + ab.R * (1 - ac)), (int)(aa.G * ac + ab.G * (1 - ac)), (int)(aa.B * ac + ab.B * (1 - ac)));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        if (etiquette != StringResources.GetString138() && etiquetteOpacite.Valeur > 0.01)
        {
            // The label fades toward its tint over the background, reaching 200/255 of the tint at
            // full opacity.
            int niveau = (int)(200 * Math.Clamp(etiquetteOpacite.Valeur, 0, 1));
            TextCapture.DrawText(g, etiquette, PoliceEtiquette, new Point((int)etiquetteX.Valeur, (Height - 1 - PoliceEtiquette.Height) / 2), Melanger(teinteEtiquette, BackColor, niveau / 255d), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }

        double apparition = Math.Clamp(tiroirOpacite.Valeur, 0, 1);
        // The drawer is painted only when visible and wider than 2 px.
        if (apparition > 0.01 && tiroirDroite.Valeur - tiroirGauche.Valeur > 2)
        {
            RectangleF tiroir = new((float)tiroirGauche.Valeur, 0, (float)(tiroirDroite.Valeur - tiroirGauche.Valeur), Height - 2);
            using (GraphicsPath contour = Stencil(tiroir, 10))
            using (SolidBrush fond = new(CouleurTiroir))
            {
                g.FillPath(fond, contour);
                using Pen bord = new(Color.FromArgb((int)(85 * apparition), CouleurActuelle), 1);
                g.DrawPath(bord, contour);
            }

            using SolidBrush bande = new(Color.FromArgb((int)(235 * apparition), CouleurActuelle));
            // A solid top bar in the accent colour, 2.5 px high. The pointer below sits on it.
            g.FillRectangle(bande, tiroir.X, 0, tiroir.Width, AssiseTrame);

            // Une pointe désigne l'en-tête suivi.
            if (LireEntete(entete) is { } cible && categorie is not null)
            {
                // The pointer tip is kept at least 10 px inside the drawer, so it never leaves the
                // rounded body.
                float tete = Math.Clamp(cible.Left + cible.Width / 2f, tiroir.X + 10, tiroir.Right - 10);
                g.FillPolygon(bande, [new PointF(tete - 6, AssiseTrame), new PointF(tete, AssiseTrame - 6), new PointF(tete + 6, AssiseTrame)]);
            }

            // Marqueur de défilement : un chevron vers le côté où des onglets sont cachés
            if (categorie is not null && (plusAGauche || plusADroite))
            {
                using Pen encre = new(Color.FromArgb((int)(220 * apparition), CouleurActuelle), 1.8f)
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round,
                    LineJoin = LineJoin.Round
                };
                float millieu = (Height - 1) / 2f;
                if (plusAGauche)
                    Chevron(g, encre, (float)(debutProjets - 9), millieu, -1);
                if (plusADroite)
                    Chevron(g, encre, (float)(finProjets + 9), millieu, 1);
            }
        }

        using Pen separation = new(Color.FromArgb(52, 52, 58));
        g.DrawLine(separation, 0, Height - 1, Width, Height - 1);
    }

    /// <summary>
    /// The tip points in the direction of sens. With sens -1, the middle point is 2.5 px left of x.
    /// </summary>
    private static void Chevron(Graphics g, Pen encre, float x, float y, int sens)
    {
        g.DrawLines(encre, [new PointF(x - 2.5f * sens, y - 5), new PointF(x + 2.5f * sens, y), new PointF(x - 2.5f * sens, y + 5)]);
    }

    /// <summary>
    /// Quel côté du défilement désigne un clic : la marge gauche ou droite des projets, quand des onglets y sont cachés.
    /// </summary>
    private int ZonePousse(int x)
    {
        if (categorie is not null)
        {
            if (plusAGauche && x >= debutProjets - Bout - 4 && x < debutProjets)
                return -1;
            if (plusADroite && x > finProjets && x <= finProjets + Bout + 4)
                return 1;
        }
        return 0;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && ZonePousse(e.X) != 0)
        {
            // One click scrolls by 60 % of the visible project range, at least 80 px. For example,
            // a 400 px range moves 240 px.
            defilement += ZonePousse(e.X) * Math.Max(80, (finProjets - debutProjets) * 0.6);
            Disposer();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool sensible = ZonePousse(e.X) != 0;
        // The comparison is read as (Cursor == Hand) != sensible, so the cursor is assigned only
        // when it does not match the zone.
        if (Cursor == Cursors.Hand != sensible)
            Cursor = sensible ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        Cursor = Cursors.Default;
        base.OnMouseLeave(e);
    }

    /// <summary>Rectangle au haut droit et aux coins bas arrondis.</summary>
    private static GraphicsPath Stencil(RectangleF aa, float ab)
    {
        GraphicsPath bd = new();
        float ac = Math.Min(ab * 2, Math.Min(aa.Width, aa.Height));
        bd.AddLine(aa.X, aa.Y, aa.Right, aa.Y);
        bd.AddArc(aa.Right - ac, aa.Bottom - ac, ac, ac, 0, 90);
        bd.AddArc(aa.X, aa.Bottom - ac, ac, ac, 90, 90);
        bd.CloseFigure();
        return bd;
    }

    private bool EstUnVrai(TabItem aa)
    {
        // Every item in bureaux except the two paging arrows.
        return !ReferenceEquals(aa, flecheGauche) && !ReferenceEquals(aa, flecheDroite);
    }

    private bool EstUnePastille(TabItem aa)
    {
        // Desk-row items that are not Workspace desks. They are laid out after the right arrow.
        return EstUnVrai(aa) && aa.Bouton.Tag is not Workspace;
    }

    protected override void Dispose(bool v)
    {
        if (v)
            minuterie.Dispose();
        base.Dispose(v);
    }

    /// <summary>Un ressort amorti : valeur, vitesse, cible, raideur et amortissement.</summary>
    private sealed class Spring
    {
        private readonly double seuil;

        public double Valeur, Vitesse, Cible;
        public double Raideur, Amorti;

        /// <summary>
        /// The target starts equal to the value, so a new spring is at rest unless its value is
        /// NaN.
        /// </summary>
        public Spring(double valeur, double raideur, double amorti, double seuilRepos = 0.3)
        {
            seuil = seuilRepos;
            Valeur = valeur;
            Cible = valeur;
            Raideur = raideur;
            Amorti = amorti;
        }

        /// <summary>
        /// Rest needs distance under the threshold and speed under twice the threshold. For
        /// example, 0.3 px and 0.6 px/s for positions.
        /// </summary>
        public bool AuRepos => Math.Abs(Valeur - Cible) < seuil && Math.Abs(Vitesse) < seuil * 2;

        /// <summary>Avance le mouvement de <paramref name="aa"/> secondes.</summary>
        public void Step(double aa)
        {
            double ab = 2 * Amorti * Math.Sqrt(Raideur);
            Vitesse += (-Raideur * (Valeur - Cible) - ab * Vitesse) * aa;
            Valeur += Vitesse * aa;
            // Snapping at rest removes the last tiny motion so the timer can stop.
            if (AuRepos)
                Snap(Cible);
        }

        /// <summary>Fixe instantanément valeur et cible.</summary>
        public void Snap(double aa)
        {
            // Also zeroes the velocity and sets the target. Callers that want motion assign Cible
            // afterwards.
            Valeur = Cible = aa;
            Vitesse = 0;
        }
    }

    /// <summary>
    /// One animated button with three springs: x, y and opacity. The default stiffness and damping
    /// given here are what ReleaseTab returns to.
    /// </summary>
    private sealed class TabItem
    {
        public PillButton Bouton;
        public readonly Spring Horizontal;         // Position le long de la capsule
        public readonly Spring Vertical;           // Position levée pendant l'animation
        public readonly Spring Opacite;            // Disparition lors du changement de catégorie
        /// <summary>
        /// Millisecond time on horloge before which the item neither moves nor shows.
        /// </summary>
        public long Depart;                        // Passage différé
        public bool Sortant;                       // Projet en cours de retrait
        public bool Entrant;                       // Glisse vers sa place depuis l'en-tête
        public bool Envoye;                        // Part vers l'image qui vient de l'accepter
        /// <summary>
        /// Set once the exit x target has been picked in Disposer.
        /// </summary>
        public bool SortieChoisie;
        public Func<Rectangle?>? Vers;             // Zone vers laquelle il repart en fermant
        /// <summary>
        /// Empty when no Region is applied to the button.
        /// </summary>
        public Rectangle Coupe;                    // Rognage actuellement appliqué

        public TabItem(PillButton onglet, double position, double hauteur, double transparence)
        {
            Bouton = onglet;
            Horizontal = new Spring(position, 330, 0.8);
            Vertical = new Spring(hauteur, 520, 0.6);
            Opacite = new Spring(transparence, 240, 1, 0.01);
        }
    }
}
