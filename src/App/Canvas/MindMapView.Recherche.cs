using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Canvas;

/// <summary>
/// Vue « carte » des arbres de projets : défilable, zoomable, avec un carré de recherche qui
/// surligne les nœuds trouvés et recentre la vue sur le résultat choisi.
/// </summary>
internal sealed partial class MindMapView : Control, IPaintable
{
    /// <summary>La forme d'affichage proposée par défaut, tirée des réglages.</summary>
    private static string formeParDefaut = MapShape(AppSettings.LoadSettings().ArbreForme);
    private static bool formeDecouverte = true;

    /// <summary>Les projets déjà nettoyés à l'affichage.</summary>
    private static readonly HashSet<Project> nettoyes = new();

    /// <summary>Les polices de l'affichage, créées une seule fois par (nom, taille) et jamais libérées.</summary>
    private static readonly Dictionary<(string nom, float em), Font> polices = new();

    private static readonly Color BleuActif = Color.FromArgb(40, 110, 255);
    private static readonly Color VertFait = Color.FromArgb(150, 210, 60);
    private static readonly Color[] Teintes = {
        Color.FromArgb(180, 150, 120),
        Color.FromArgb(200, 110, 150),
        Color.FromArgb(160, 120, 200),
        Color.FromArgb(200, 160, 90),
        Color.FromArgb(150, 150, 170),
        Color.FromArgb(200, 120, 100),
        Color.FromArgb(190, 175, 110),
    };
    private static readonly StringFormat AuCentre = new() {
        Alignment = StringAlignment.Center,
        LineAlignment = StringAlignment.Center,
        FormatFlags = StringFormatFlags.NoWrap,
    };
    private static readonly Color FondChamp = Color.FromArgb(46, 46, 52);
    private static readonly Color FondListe = Color.FromArgb(44, 44, 44);
    private static readonly Color Surligne = Color.FromArgb(255, 213, 79);

    // ============================================= affichage =============================================

    /// <summary>Les nœuds racines d'un projet dans la carte : en lié, rangés par niveau puis dans leur
    /// ordre d'origine ; en libre, tels quels.</summary>
    private List<TaskNode> OrderedNodes(Project projet) {
        // Each node is paired with its original position so that ThenBy keeps the source order
        // among nodes of the same level.
        if (!this.Libre) { return projet.Arbre.Select((noeud, rang) => (noeud, rang)).OrderBy(this.ComputeLevel).ThenBy(paire => paire.rang).Select(paire => paire.noeud).ToList(); }

        return projet.Arbre.ToList();
    }

    /// <summary>Les enfants d'un nœud dans la carte. En lié et sur demande, ceux retenus d'abord (rangés
    /// par état), puis ceux dont toute la descendance est faite ; sinon tous, dans l'ordre.</summary>
    private List<TaskNode> ChildNodes(TaskNode noeud, bool trier) {
        if (!this.Libre) {
            if (!trier) { return noeud.Enfants.ToList (); }

            // Nodes that pass neither filter are left out, and a node passing both appears twice;
            // the done ones always come after the retained ones.
            return noeud.Enfants.Where(this.IsNotBlocked).OrderBy(this.GetNodeStatus).Concat(noeud.Enfants.Where(this.AllDescendantsDone)).ToList();
        }

        return noeud.Enfants.ToList();
    }

    // ======================================== recherche dans l'arbre ========================================

    /// <summary>Relance la recherche dans l'arbre affiché : repart à zéro, parcourt les nœuds de chaque projet
    /// et ouvre la liste des résultats s'il y en a ; sinon arrête la pulsation et redessine.</summary>
    private void RunSearch()
    {
        SearchQuery requete;
        requete.owner = this;
        attenteRecherche?.Stop();
        // The text is normalised and split on spaces, dropping empty entries, so a blank or
        // spaces-only field gives zero words and no search is run.
        requete.mots = NormalizeText2(saisieRecherche?.Text ?? StringResources.GetString138()).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        motsCherches = requete.mots;
        // Results, current index and pending goto are reset before searching, so an empty query
        // leaves no stale markers or jump.
        trouvees.Clear();
        trouveeCourante = 0;
        allerVers = null;

        if (rechercheOuverte && requete.mots.Length > 0) {
            // A null project source is treated as no projects.
            foreach (var projet in this.projets() ?? Array.Empty<Project>()) {
                ProjectHolder porteur;
                porteur.Projet = projet;
                foreach (var noeud in this.OrderedNodes(porteur.Projet)) {
                    this.SearchTree(noeud, Array.Empty<TaskNode>(), ref requete, ref porteur);
                }
            }
        }

        // The list only opens when there is at least one result; with none, the pulse is stopped
        // so no highlight keeps animating.
        listeOuverte = rechercheOuverte && trouvees.Count > 0;
        listeRecherche?.ResetScroll();
        if (trouvees.Count > 0) {
            this.ShowResult(0);
        } else {
            pulsation?.Stop();
            this.RepaintView();
        }
    }

    /// <summary>Montre le résultat `trouveeCourante + pas`, en bouclant après le dernier. S'il y a une frappe en cours,
    /// la lance d'abord et n'avance rien (pour ne pas sauter le premier résultat).</summary>
    private void StepResult(int pas)
    {
        // A search still waiting on its typing delay is run first and the step is dropped, because
        // RunSearch already shows result 0; stepping too would skip it.
        if (attenteRecherche?.Enabled == true) { this.RunSearch(); return; }

        this.ShowResult(trouveeCourante + pas);
    }

    /// <summary>Déplace la sélection dans la liste des résultats (flèches, pages). S'il y avait une frappe en cours,
    /// la lance d'abord ; si la liste était fermée, l'ouvre sans bouger la sélection.</summary>
    private void JumpResult(int pas)
    {
        if (attenteRecherche?.Enabled == true) { this.RunSearch(); }
        if (trouvees.Count == 0) { return; }
        if (!listeOuverte) {
            this.OpenResultList();
        }
        else {
            // A single-step arrow wraps through ShowResult's modulo, while a page jump of 7 is
            // clamped to the first or last result: with 10 results at index 8, Page down lands on
            // 9, not on 5.
            this.ShowResult(Math.Abs(pas) == 1 ? trouveeCourante + pas : Math.Clamp(trouveeCourante + pas, 0, trouvees.Count - 1));
        }
    }

    private void ShowResult(int index)
    {
        if (trouvees.Count == 0) { return; }

        // Double modulo keeps the index in range for negative steps as well: with 5 results, index
        // -1 gives (-1 % 5 + 5) % 5 = 4, so Shift+F3 on the first result wraps to the last.
        trouveeCourante = (index % trouvees.Count + trouvees.Count) % trouvees.Count;
        var resultat = trouvees[trouveeCourante];
        var change = false;
        if (foret && replies.Remove(resultat.Item1)) {
            change = true;
        }
        foreach (var noeud in resultat.Item3) {
            change |= fermees.Remove(noeud);
            if (ouvertes.Add(noeud)) {
                ouvertesLe[noeud] = DateTime.Now;
                change = true;
            }
        }

        // The node checked is the lineage entry just below the root, or the result itself when the
        // lineage holds only the root. If its whole descendance is done, the root is added to
        // faitesMontrees so the finished branch is drawn and the result can be reached.
        if (!Libre && resultat.Item3.Length > 0 && this.AllDescendantsDone(resultat.Item3.Length > 1 ? resultat.Item3[1] : resultat.Item2) && faitesMontrees.Add(resultat.Item3[0])) {
            change = true;
        }

        // En libre, une vue trop dézoomée rend le résultat illisible : on revient à l'échelle 1.
        if (Libre && zoom * echelle < 0.85f) {
            zoom = 1f;
            echelle = echelleCible = 1f;
            change = true;
        }

        allerVers = resultat;
        listeRecherche?.EnsureSelectedVisible();
        repereLe = pulsationDepuis = DateTime.Now;
        if (EffectCatalog.IsAnimationAllowed(StringResources.PulseEffectName())) { pulsation?.Start(); }

        // When folding state changed, the layout is stale; the pending goto is left in allerVers
        // for the next paint, since the targets it needs only exist after a new layout. Otherwise
        // the targets are current and the view can recentre at once.
        if (change) {
            this.Invalidate();
        }
        else {
            this.ApplyPendingGoTo();
            this.RecenterOnAnchor();
            this.RepaintView();
        }
    }

    /// <summary>Tic de la pulsation qui signale le résultat montré. Tant que la vue bouge encore, le repère est
    /// repoussé ; la pulsation s'arrête `DureePulsation` ms après le dernier mouvement, ou au bout de 4 secondes.</summary>
    private void AnimatePulse()
    {
        // The marker time is pushed forward while the view still moves or a goto is pending, so
        // the pulse only starts counting down once the view has settled on the result.
        if (fluide.Enabled || perime || allerVers != null) { repereLe = DateTime.Now; }
        // Two stop rules: DureePulsation ms of stillness, or a hard cap of 4 seconds from the
        // ShowResult that started it, so a view that keeps moving cannot pulse forever.
        if ((DateTime.Now - repereLe).TotalMilliseconds > DureePulsation ||
            (DateTime.Now - pulsationDepuis).TotalSeconds > 4) { pulsation?.Stop(); }
        this.RepaintView();
    }

    // ==================================================== camera ====================================================

    /// <summary>Les nœuds actuellement dessinés comme cibles.</summary>
    private HashSet<TaskNode> CollectTargetNodes()
        => new(cibles.Where(cible => cible.Item4 == null && cible.Item3 != null).Select(cible => cible.Item3));

    /// <summary>Le nœud visible qui représente un résultat : le résultat lui-même s'il est dessiné, sinon
    /// son ancêtre dessiné le plus bas.</summary>
    private static TaskNode FirstVisibleNode((Project projet, TaskNode resultat, TaskNode[] lignee) r, HashSet<TaskNode> visibles)
    {
        if (visibles.Contains(r.resultat)) { return r.resultat; }

        // Walks the lineage from the deepest ancestor up to the root, so the lowest drawn ancestor
        // wins when the result itself is folded away.
        for (var rang = r.lignee.Length - 1; rang >= 0; rang--) {
            if (visibles.Contains(r.lignee[rang])) { return r.lignee[rang]; }
        }

        // Null means neither the result nor any ancestor is drawn; both callers test for it.
        return null!;
    }

    /// <summary>Pose l'ancre sur le résultat demandé, pour que la vue se recentre dessus.</summary>
    private void ApplyPendingGoTo()
    {
        if (allerVers is not { } cible) { return; }

        allerVers = null;
        // Falls back to the result node itself when nothing on its lineage is drawn yet.
        ideeAncre = FirstVisibleNode(cible, this.CollectTargetNodes()) ?? cible.Item2;
        ancreAuMilieu = true;
        recentrer = true;
        placeAncre = null;
    }

    // ============================================= interactions =============================================

    /// <summary>Touches sur le carré de recherche : Ctrl+F l'ouvre/le ferme ; Échap ferme d'abord la liste des résultats
    /// s'il y en a une, sinon le carré de recherche. F3 / Shift+F3 naviguent entre les résultats. Quand le champ de saisie
    /// a le focus : Enter affiche le premier résultat (ou avance), Shift+Enter recule, les flèches et Page up/down
    /// se déplacent dans la liste.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.F | Keys.Control)) { this.ShowSearch(null); return true; }
        if (rechercheOuverte) {
            var saisieActive = saisieRecherche?.Focused == true;
            switch (keyData) {
                // Escape is only taken when the field has focus or nothing is chosen; otherwise it
                // goes to the base handling.
                case Keys.Escape when saisieActive || choisie == null:
                    if (listeOuverte) { CloseResultList(); } else { CloseSearch(); }
                    return true;
                case Keys.F3:
                    this.StepResult(1);
                    return true;
                case Keys.F3 | Keys.Shift:
                    this.StepResult(-1);
                    return true;
                case Keys.Enter when saisieActive:
                    // Enter while a search is pending runs it, which already shows the first
                    // result, rather than stepping past it.
                    if (attenteRecherche?.Enabled == true) { this.RunSearch(); }
                    else if (listeOuverte) { this.ShowResult(trouveeCourante); CloseResultList(); }
                    else { this.StepResult(1); }
                    return true;
                case Keys.Enter | Keys.Shift when saisieActive:
                    this.StepResult(-1);
                    return true;
                case Keys.Down when saisieActive:
                    this.JumpResult(1);
                    return true;
                case Keys.Up when saisieActive:
                    this.JumpResult(-1);
                    return true;
                case Keys.Next when saisieActive:
                    this.JumpResult(7);
                    return true;
                case Keys.Prior when saisieActive:
                    this.JumpResult(-7);
                    return true;
            }
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    private string? TooltipAt(Point point)
    {
        if (zoneLoupe.Contains(point)) {
            return StringResources.MagnifierKey();
        }
        if (zoneRechFermer.Contains(point)) {
            return StringResources.CloseSearchKey();
        }
        return zoneChamp.Contains(point) ? StringResources.SearchFieldKey() : null;
    }

    /// <summary>Les clics sur la loupe, la croix et le champ du carré de recherche.</summary>
    private bool HandleClick(Point point)
    {
        if (zoneLoupe.Contains(point)) {
            if (rechercheOuverte) { CloseSearch(); } else { this.ShowSearch(null); }
            return true;
        }
        if (zoneRechFermer.Contains(point)) {
            CloseSearch();
            return true;
        }
        if (!zoneChamp.Contains(point)) { return false; }

        saisieRecherche?.Focus();
        OpenResultList();
        return true;
    }

    /// <summary>Ferme la liste des résultats s'il y en a une et qu'un clic tombe hors du champ.</summary>
    private void CloseListOutside(Point point)
    {
        if (listeOuverte && !zoneChamp.Contains(point)) { CloseResultList(); }
    }

    // ============================================= carré de recherche =============================================

    /// <summary>Dessine une loupe dans le rectangle donné.</summary>
    private static void DrawMagnifier(Graphics g, RectangleF zone, Color couleur)
    {
        // Under 4 pixels the lens and handle would collapse or get a negative size.
        if (zone.Width < 4f || zone.Height < 4f) { return; }

        var etat = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var epaisseur = Math.Max(1.4f, zone.Width / 7f);
        var diametre = zone.Width * 0.7f;
        using (var stylo = new Pen(couleur, epaisseur) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
            g.DrawEllipse(stylo, zone.X + epaisseur / 2f, zone.Y + epaisseur / 2f, diametre - epaisseur, diametre - epaisseur);
            var rayon = (diametre - epaisseur) / 2f;
            var centreX = zone.X + diametre / 2f;
            var centreY = zone.Y + diametre / 2f;
            // The handle starts at about 0.72 of the radius along the diagonal, near the rim at
            // 45°, since cos 45° is roughly 0.707.
            g.DrawLine(stylo, centreX + rayon * 0.72f, centreY + rayon * 0.72f, zone.Right - epaisseur / 2f, zone.Bottom - epaisseur / 2f);
            g.Restore(etat);
        }
    }

    /// <summary>Place la loupe (ou le champ de recherche ouvert) au bout de la barre du haut et renvoie
    /// l'abscisse où s'arrête la place laissée au reste de la barre.</summary>
    private int LayoutSearchBar(Graphics g, int droite, int gauche, int haut, int hauteur)
    {
        zoneChamp = zoneRechFermer = Rectangle.Empty;
        var loupe = ZoomState.ScaleValue(22);
        zoneLoupe = new Rectangle(droite - loupe, haut + 1, loupe, loupe);
        var limite = zoneLoupe.X - ZoomState.ScaleValue(8);
        try {
            champSurArbre = false;
            // The field sits inline in the top bar only if at least 230 scaled pixels are free;
            // otherwise the magnifier button stays and the field floats over the tree below the
            // bar.
            if (rechercheOuverte && droite - gauche >= ZoomState.ScaleValue(230)) {
                var largeur = Math.Min(ZoomState.ScaleValue(380), droite - gauche);
                zoneChamp = new Rectangle(droite - largeur, haut, largeur, hauteur);
                zoneLoupe = Rectangle.Empty;
                limite = zoneChamp.X - ZoomState.ScaleValue(10);
            }
            else {
                using (var fond = new SolidBrush(rechercheOuverte
                           ? Color.FromArgb(46, 96, 56)
                           : BlendColors(Color.FromArgb(52, 52, 58), Color.FromArgb(78, 78, 88), this.GetSparkle(StringResources.MagnifierKey())))) {
                    g.FillEllipse(fond, zoneLoupe);
                }
                DrawMagnifier(g, RectangleF.Inflate(zoneLoupe, -ZoomState.ScaleValue(6), -ZoomState.ScaleValue(6)), rechercheOuverte ? Color.White : Palette2.Texte);
                aides[StringResources.MagnifierKey()] = Translator.Translate(rechercheOuverte ? StringResources.CloseSearchHint() : StringResources.OpenSearchHint());
                if (rechercheOuverte) {
                    champSurArbre = true;
                    zoneChamp = new Rectangle(gauche, Haut + ZoomState.ScaleValue(6), Math.Min(Width - 2 * gauche, ZoomState.ScaleValue(420)), hauteur + ZoomState.ScaleValue(4));
                }
            }

            if (rechercheOuverte) {
                this.DrawSearchField(g);
            }
            else {
                if (saisieRecherche is { Visible: true } saisie) { saisie.Visible = false; }
                if (listeRecherche is { Visible: true } liste) { liste.Visible = false; }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or ExternalException or OverflowException) {
            ErrorReporter.Report(ex, false);
        }

        return limite;
    }

    /// <summary>Dessine le champ de recherche : son fond, la loupe, la croix de fermeture, le compte des résultats,
    /// et place la zone de saisie entre les deux.</summary>
    private void DrawSearchField(Graphics g)
    {
        var zone = zoneChamp;
        var saisie = saisieRecherche;
        if (saisie == null || zone.Width < ZoomState.ScaleValue(60) || zone.Height < 4) { return; }

        // A field that is empty after trimming or still waiting on its typing delay is not shown
        // as having no result.
        var sansResultat = trouvees.Count == 0 && saisie.Text.Trim() != StringResources.GetString138() && attenteRecherche?.Enabled != true;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (champSurArbre) {
            using var ombre = CreateRoundedPath(new Rectangle(zone.X + 2, zone.Y + 3, zone.Width, zone.Height), Math.Min(zone.Height, ZoomState.ScaleValue(18)) / 2);
            using var pinceauOmbre = new SolidBrush(Color.FromArgb(90, 0, 0, 0));
            g.FillPath(pinceauOmbre, ombre);
        }

        DrawRoundedRect(g, zone, FondChamp, sansResultat ? Color.FromArgb(170, Palette2.Orange) : Color.FromArgb(150, Palette2.Vert));
        var icone = ZoomState.ScaleValue(13);
        DrawMagnifier(g, new RectangleF(zone.X + ZoomState.ScaleValue(9), zone.Y + (zone.Height - icone) / 2f, icone, icone), Palette2.TexteDiscret);

        var croix = Math.Min(ZoomState.ScaleValue(20), zone.Height - 2);
        var xCroix = zone.Right - ZoomState.ScaleValue(3) - croix;
        zoneRechFermer = new Rectangle(xCroix, zone.Y + (zone.Height - croix) / 2, croix, croix);
        var survol = this.GetSparkle(StringResources.CloseSearchKey());
        if (survol > 0.01f) {
            using var fondCroix = new SolidBrush(Color.FromArgb((int)(55f * survol), Color.White));
            g.FillEllipse(fondCroix, zoneRechFermer);
        }
        using (var stylo = new Pen(BlendColors(Palette2.TexteDiscret, Color.White, survol), Math.Max(1.3f, ZoomState.ScaleValue(15) / 10f)) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
            var traits = RectangleF.Inflate(zoneRechFermer, -croix * 0.3f, -croix * 0.3f);
            g.DrawLine(stylo, traits.X, traits.Y, traits.Right, traits.Bottom);
            g.DrawLine(stylo, traits.Right, traits.Y, traits.X, traits.Bottom);
        }
        aides[StringResources.CloseSearchKey()] = Translator.Translate(StringResources.CloseSearchHint());

        var xTexte = zone.X + ZoomState.ScaleValue(28);
        var compte = trouvees.Count > 0
            ? $"{trouveeCourante + 1}{StringResources.ResultSeparator()}{trouvees.Count}"
            : sansResultat ? Translator.Translate(StringResources.NoResultHint()) : StringResources.GetString138();
        var largeurCompte = compte == StringResources.GetString138()
            ? 0
            : Math.Min(TextRenderer.MeasureText(compte, Fonts.Petite).Width + ZoomState.ScaleValue(4), Math.Max((xCroix - xTexte) / 2, xCroix - xTexte - ZoomState.ScaleValue(70)));
        var zoneCompte = new Rectangle(xCroix - ZoomState.ScaleValue(4) - largeurCompte, zone.Y, largeurCompte, zone.Height);
        if (largeurCompte > 0) {
            TextCapture.DrawText(g, compte, Fonts.Petite, zoneCompte, sansResultat ? Palette2.Orange : Palette2.TexteDiscret,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }

        // The input keeps at least 40 scaled pixels even if that overlaps the count.
        var largeurSaisie = Math.Max(ZoomState.ScaleValue(40), (largeurCompte > 0 ? zoneCompte.X : xCroix) - ZoomState.ScaleValue(6) - xTexte);
        var place = new Point(xTexte, zone.Y + (zone.Height - saisie.Height) / 2);
        if (saisie.Location != place || saisie.Width != largeurSaisie) {
            saisie.SetBounds(place.X, place.Y, largeurSaisie, saisie.Height);
        }
        if (!saisie.Visible) { saisie.Visible = true; }

        this.DrawResultList(g);
    }

    /// <summary>Place la liste déroulante des résultats sous le champ (avec son ombre) et la montre ou la cache.</summary>
    private void DrawResultList(Graphics g)
    {
        var liste = listeRecherche;
        if (liste == null) { return; }

        var visible = listeOuverte && rechercheOuverte && trouvees.Count > 0;
        if (visible) {
            var marge = ZoomState.ScaleValue(12);
            var largeur = Math.Min(Math.Max(zoneChamp.Width, ZoomState.ScaleValue(340)), Width - 2 * marge);
            // The upper bound is kept at or above the margin so Clamp never gets min greater than
            // max on a narrow control.
            var x = Math.Clamp(zoneChamp.Right - largeur, marge, Math.Max(marge, Width - marge - largeur));
            var y = zoneChamp.Bottom + ZoomState.ScaleValue(4);
            var hauteur = Math.Min(ResultList.ComputeListHeight(trouvees.Count), Height - y - ZoomState.ScaleValue(8));
            // The list is hidden rather than drawn when even one row plus its borders does not
            // fit, or it would be narrower than 120 scaled pixels.
            if (hauteur < ResultList.HauteurLigne + 2 * ResultList.Bord || largeur < ZoomState.ScaleValue(120)) {
                visible = false;
            }
            else {
                var bornes = new Rectangle(x, y, largeur, hauteur);
                if (liste.Bounds != bornes) { liste.Bounds = bornes; }
                using var ombre = CreateRoundedPath(new Rectangle(x + 2, y + 4, largeur, hauteur), ZoomState.ScaleValue(8));
                using var pinceauOmbre = new SolidBrush(Color.FromArgb(100, 0, 0, 0));
                g.FillPath(pinceauOmbre, ombre);
            }
        }

        if (liste.Visible != visible) { liste.Visible = visible; }
    }

    /// <summary>Surligne sur la carte les nœuds des résultats ; le résultat courant reçoit en plus un contour
    /// et une pastille verte qui pulse.</summary>
    private void DrawMatchMarkers(Graphics g)
    {
        if (!rechercheOuverte || trouvees.Count == 0 || rendu == null) { return; }

        try {
            var visibles = this.CollectTargetNodes();
            var marques = new HashSet<TaskNode>();
            TaskNode? courante = null;
            for (var i = 0; i < trouvees.Count; i++) {
                var noeud = FirstVisibleNode(trouvees[i], visibles);
                if (noeud != null) {
                    marques.Add(noeud);
                    if (i == trouveeCourante) { courante = noeud; }
                }
            }

            var zone = new Rectangle(0, Haut, Width, Height - Haut);
            if (zone.Width < 1 || zone.Height < 1) { return; }

            var cadres = new List<(Rectangle cadre, bool actuel)>();
            foreach (var cible in cibles) {
                if (cible.Item4 == null && cible.Item3 is { } noeud && marques.Contains(noeud)) {
                    var cadre = Rectangle.Round(new RectangleF(ViewX + cible.Item1.X * echelle, Haut + ViewY + cible.Item1.Y * echelle, cible.Item1.Width * echelle, cible.Item1.Height * echelle));
                    cadre.Inflate(ZoomState.ScaleValue(3), ZoomState.ScaleValue(1));
                    if (cadre.Width >= 2 && cadre.Height >= 2 && cadre.IntersectsWith(zone)) {
                        cadres.Add((cadre, ReferenceEquals(noeud, courante)));
                    }
                }
            }

            var etat = g.Save();
            g.SetClip(zone);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Without a running pulse the progress is 1, so no wave ring is drawn.
            var avance = pulsation?.Enabled == true
                ? (float)Math.Clamp((DateTime.Now - repereLe).TotalMilliseconds / DureePulsation, 0d, 1d)
                : 1f;
            // Ordering by the current flag draws the current result last, so its outline sits
            // above the other highlights.
            foreach (var (cadre, actuel) in cadres.OrderBy(c => c.actuel)) {
                if (!actuel) {
                    DrawRoundedRect(g, cadre, Color.FromArgb(10, Surligne), Color.FromArgb(95, Surligne));
                    continue;
                }

                DrawRoundedRect(g, Rectangle.Inflate(cadre, ZoomState.ScaleValue(3), ZoomState.ScaleValue(3)), Color.FromArgb(24, Surligne), null);
                DrawRoundedRect(g, cadre, Color.FromArgb(22, Surligne), Surligne);
                using (var contour = CreateRoundedPath(cadre, Math.Min(cadre.Height, ZoomState.ScaleValue(18)) / 2))
                using (var stylo = new Pen(Surligne, Math.Max(1.6f, ZoomState.ScaleValue(20) / 10f))) {
                    g.DrawPath(stylo, contour);
                }

                var rayon = Math.Max(3f, ZoomState.ScaleValue(10) / 2f);
                var centre = new PointF(cadre.X - ZoomState.ScaleValue(9), cadre.Y + cadre.Height / 2f);
                using (var halo = new SolidBrush(Color.FromArgb(40, Palette2.Vert))) {
                    g.FillEllipse(halo, centre.X - rayon * 2.4f, centre.Y - rayon * 2.4f, rayon * 4.8f, rayon * 4.8f);
                }
                using (var halo = new SolidBrush(Color.FromArgb(80, Palette2.Vert))) {
                    g.FillEllipse(halo, centre.X - rayon * 1.6f, centre.Y - rayon * 1.6f, rayon * 3.2f, rayon * 3.2f);
                }
                using (var pastille = new SolidBrush(Palette2.Vert)) {
                    g.FillEllipse(pastille, centre.X - rayon, centre.Y - rayon, rayon * 2f, rayon * 2f);
                }
                if (avance < 1f) {
                    // The ring grows from 1.6 to 4.8 radii while fading from alpha 220 to 0:
                    // halfway it is at 3.2 radii with alpha 110.
                    var onde = rayon * (1.6f + 3.2f * avance);
                    using var styloOnde = new Pen(Color.FromArgb((int)(220f * (1f - avance)), Palette2.Vert), 2f);
                    g.DrawEllipse(styloOnde, centre.X - onde, centre.Y - onde, onde * 2f, onde * 2f);
                }
            }
            g.Restore(etat);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or ExternalException or OverflowException) {
            ErrorReporter.Report(ex, false);
        }
    }

    // ============================================= divers =============================================

    /// <summary>Le texte d'état d'un projet : ses tâches en cours, puis l'estimation d'avancement (-1 s'il n'y en a pas).</summary>
    private string BuildStatusText(Project projet)
    {
        var enCoursTexte = string.Join(StringResources.TaskSeparator(), projet.Taches.Where(enCours).Select(DelegateCache.Instance.BuildExchangeSummary));
        var estimation = IdeaTreeBuilder.GetProgressEstimate(projet);
        // The estimate is scaled by 50 and truncated; -1 marks a project with no estimate.
        return enCoursTexte + StringResources.GetString313() + (estimation.HasValue ? (int)(estimation.Value.Item1 * 50d) : -1);
    }

    private void RaiseModified()
    {
        ModifieParToi?.Invoke();
    }

    /// <summary>Remet à jour le survol sous la souris, sauf pendant un glisser.</summary>
    private void RefreshHover()
    {
        // Skipped while dragging and after disposal; it needs a known mouse position.
        if (!IsDisposed && souris is { } point && !glisse) {
            this.UpdateHover(point);
        }
    }

    private int MeasureLabel(string texte, ref CardPaintContext carte) => TextRenderer.MeasureText(texte, carte.police).Width + ZoomState.ScaleValue(18);
}
