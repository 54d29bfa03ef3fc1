using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using App.Planning;
using Resources;

namespace App.Drawing;

/// <summary>
/// Les pièces de la scène d'équipe appelées par les autres parties : les postes (siège, plateau,
/// écran), le bureau du chef, les étiquettes, les feuilles qui volent, la fin d'équipe, le dézoom,
/// le départ en solo, et les petits contextes des tris et des parcours.
/// </summary>
internal static partial class SceneRenderer2
{
    // ----- Postes -----

    /// <summary>
    /// Les postes d'une salle, de gauche à droite après le bureau du chef (100 px) : une rangée tant
    /// que chaque poste garde 48 px, sinon deux. Chaque poste a son siège, son plateau à droite du
    /// siège et son écran posé dessus.
    /// </summary>
    private static Layout[] LayoutSeats(Rectangle zone, int nombre)
    {
        if (nombre <= 0) return [];
        float debut = zone.X + 100f, place = Math.Max(1f, zone.Right - 14f - debut);
        int rangees = place / nombre >= 48f ? 1 : 2;
        int parRangee = (nombre + rangees - 1) / rangees;
        float largeur = Math.Min(96f, place / parRangee);
        float sol = zone.Bottom - 28f;
        float hauteurRangee = Math.Max(40f, (sol - zone.Y) / rangees);
        var postes = new Layout[nombre];
        for (int i = 0; i < nombre; i++)
        {
            // The first posts go to the back row, so the front row holds the last ones.
            int rangee = rangees - 1 - i / parRangee, colonne = i % parRangee;
            float solPoste = sol - rangee * hauteurRangee;
            float x = debut + colonne * largeur;
            float siege = x + largeur * 0.3f;
            var plateau = new RectangleF(siege + 4f, solPoste - 16f, Math.Max(12f, largeur * 0.55f), 3f);
            var ecran = new RectangleF(plateau.X + 2f, plateau.Y - 15f, plateau.Width - 4f, 13f);
            var cadre = RectangleF.FromLTRB(x, solPoste - Math.Min(hauteurRangee, 46f), x + largeur, solPoste + 14f);
            postes[i] = new Layout(siege, solPoste - 8f, plateau, ecran, cadre);
        }
        return postes;
    }

    /// <summary>Le plateau d'un bureau et ses deux pieds jusqu'au sol.</summary>
    private static void DrawDeskStand(Graphics g, RectangleF plateau)
    {
        float pied = plateau.Height + 13f;
        using (var bois = new SolidBrush(Bois)) g.FillRectangle(bois, plateau);
        using var trait = new Pen(Support, 1.6f);
        g.DrawLine(trait, plateau.X + 2f, plateau.Bottom, plateau.X + 2f, plateau.Bottom + pied);
        g.DrawLine(trait, plateau.Right - 2f, plateau.Bottom, plateau.Right - 2f, plateau.Bottom + pied);
    }

    /// <summary>Le bureau du chef : une horloge au mur et une plante au bout du plateau.</summary>
    private static void DrawDesk(Graphics g, Rectangle zone, int sol, RectangleF plateau, double temps)
    {
        DrawClock(g, plateau.X + 12f, Math.Max(zone.Y + 12f, plateau.Y - 52f), 7f, temps);
        DrawPlant(g, plateau.X + 6f, plateau.Y, temps);
    }

    /// <summary>Le mur du fond de la salle : une plinthe et une étagère au-dessus des postes.</summary>
    private static void DrawBench(Graphics g, Rectangle zone, int sol, IReadOnlyList<TaskState> equipe, double temps, double avance)
    {
        using (var plinthe = new Pen(Joint, 2f)) g.DrawLine(plinthe, zone.X, sol - 22, zone.Right, sol - 22);
        if (equipe.Count == 0) return;
        float haut = Math.Max(zone.Y + 8f, sol - 90f);
        using (var etagere = new SolidBrush(Palette)) g.FillRectangle(etagere, zone.X + 100f, haut, Math.Max(0, zone.Width - 114f), 3f);
        // One binder per member on the shelf, filled in as the team progresses.
        int ranges = (int)Math.Round(Math.Clamp(avance, 0d, 1d) * equipe.Count);
        for (int i = 0; i < equipe.Count && zone.X + 104f + i * 8f < zone.Right - 20f; i++)
        {
            using var classeur = new SolidBrush(i < ranges ? new CrossingState(i).Matiere : Trait);
            g.FillRectangle(classeur, zone.X + 104f + i * 8f, haut - 10f, 6f, 10f);
        }
    }

    /// <summary>L'écran d'un poste sur son pied : sombre au repos, sa jauge pendant le travail, vert ou rouge à la fin.</summary>
    private static void DrawWorkerCard(Graphics g, RectangleF ecran, RectangleF plateau, TaskState tache, int rang)
    {
        using (var pied = new Pen(Support, 2f)) g.DrawLine(pied, ecran.X + ecran.Width / 2f, ecran.Bottom, ecran.X + ecran.Width / 2f, plateau.Y);
        using (var coque = new SolidBrush(Coque)) g.FillRectangle(coque, ecran);
        var dalle = RectangleF.Inflate(ecran, -1.5f, -1.5f);
        if (dalle.Width < 2f || dalle.Height < 2f) return;
        Color fond = tache.Fini ? Color.FromArgb(40, 90, 50) : tache.Echec ? Color.FromArgb(110, 40, 40) : tache.Travaille ? FondEcran : Interieur;
        using (var brosse = new SolidBrush(fond)) g.FillRectangle(brosse, dalle);
        if (tache.Travaille)
            DrawGauge(g, new RectangleF(dalle.X + 2f, dalle.Bottom - 4f, dalle.Width - 4f, 3f), GetProgress(tache), ItemColor(tache), true, tache.Pause, Animations ? Temps + rang : 0d, 1f);
    }

    // ----- Étiquettes et feuilles -----

    /// <summary>Une petite bulle de texte dont le coin haut gauche est en (x, y).</summary>
    private static void DrawLabel(Graphics g, float x, float y, string texte, Color couleur)
    {
        if (string.IsNullOrEmpty(texte)) return;
        var police = Fonts.Get(StringResources.GetString162(), 7.5f, FontStyle.Regular);
        var taille = TextRenderer.MeasureText(texte, police, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        var bulle = new Rectangle((int)x, (int)y, taille.Width + 8, taille.Height + 2);
        using (var chemin = CreateRoundedPath(bulle, bulle.Height / 2))
        {
            using (var fond = new SolidBrush(Color.FromArgb(220, Fond))) g.FillPath(fond, chemin);
            using (var bord = new Pen(WithAlpha(couleur, 0.6))) g.DrawPath(bord, chemin);
        }
        TextRenderer.DrawText(g, texte, police, bulle, couleur, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>Une feuille (10 × 7 à l'échelle 1) centrée en <paramref name="centre"/>, tournée de <paramref name="angle"/> radians.</summary>
    private static void DrawTiltedCard(Graphics g, PointF centre, float angle, float echelle, float opacite)
    {
        if (opacite <= 0.02f || echelle <= 0f) return;
        GraphicsState etat = g.Save();
        g.TranslateTransform(centre.X, centre.Y);
        g.RotateTransform(angle * 180f / (float)Math.PI);
        float l = 10f * echelle, h = 7f * echelle;
        var feuille = new RectangleF(-l / 2f, -h / 2f, l, h);
        using (var papier = new SolidBrush(WithAlpha(Papier, Math.Min(1f, opacite)))) g.FillRectangle(papier, feuille);
        using (var bord = new Pen(WithAlpha(Trait, Math.Min(1f, opacite)), 0.8f))
        {
            g.DrawRectangle(bord, feuille.X, feuille.Y, feuille.Width, feuille.Height);
            if (h >= 5f)
                for (float ligne = feuille.Y + 2f; ligne < feuille.Bottom - 1f; ligne += 2f)
                    g.DrawLine(bord, feuille.X + 1.5f, ligne, feuille.Right - 1.5f, ligne);
        }
        g.Restore(etat);
    }

    /// <summary>La couleur de la i-ème équipe au travail sous la grue, ou la matière en cours.</summary>
    private static Color GetTeamColor(int rang) => teintesActives.Count > 0 ? teintesActives[rang % teintesActives.Count] : matiere;

    /// <summary>Un pot de fleurs au pied du tableau.</summary>
    private static void DrawGroundDecor(Graphics g, float x, float sol) => DrawPlant(g, x, sol, Animations ? Temps : 0d);

    // ----- Fin d'équipe -----

    /// <summary>
    /// Le temps écoulé depuis que l'équipe, vue au travail, a tout fini ; null tant qu'elle
    /// travaille, ou si elle était déjà finie la première fois qu'on l'a vue.
    /// </summary>
    private static double? GetRemainingWait(IReadOnlyList<TaskState> equipe)
    {
        if (equipe.Count == 0) return null;
        string cle = GetTeamKey(equipe);
        if (!equipe.All(tache => tache.Fini))
        {
            equipesAuTravail.Add(cle);
            finsDEquipe.Remove(cle);
            return null;
        }
        if (!equipesAuTravail.Contains(cle)) return null;
        if (!finsDEquipe.TryGetValue(cle, out double fin))
        {
            if (finsDEquipe.Count > 100) finsDEquipe.Clear();
            finsDEquipe[cle] = fin = Horloge;
        }
        return Horloge - fin;
    }

    /// <summary>La fin de la sortie du i-ème ouvrier : sa marche (1,1 s), sa fête, puis sa course, décalées de son rang.</summary>
    private static double ComputeWaitDuration(int rang) => 1.1 + rang * EcartDeDepart + FeteDeFin + CourseDeFin;

    /// <summary>
    /// L'ouvrier qui a fini fête sur place pendant FeteDeFin, puis court jusqu'à
    /// <paramref name="sortie"/> pendant CourseDeFin ; chacun part EcartDeDepart après le précédent.
    /// </summary>
    private static void DrawWalker(Graphics g, float x, float y, float taille, Color couleur, int rang, Emblem embleme, float sortie, double temps)
    {
        double t = temps - rang * EcartDeDepart;
        if (t < FeteDeFin)
        {
            DrawIconWithBrush(g, x, y, taille, couleur, Math.Max(0d, t) * 9d + rang, PoseKind.Bravo, embleme, null, 1);
            return;
        }
        double course = (t - FeteDeFin) / CourseDeFin;
        if (course >= 1d) return;
        DrawIconWithBrush(g, Lerp(x, sortie, (float)Ease(course)), y, taille, couleur, t * 14d + rang, PoseKind.Course, embleme, null, sortie < x ? -1 : 1);
    }

    /// <summary>Une transition d'équipe reste à jouer : fusion, dézoom, départ en solo ou sortie de fin.</summary>
    private static bool HasPendingTransitions(IReadOnlyList<TaskState> equipe) =>
        fusions.Count > 0
        || equipe.Count > 0 && dezooms.ContainsKey(GetTeamKey(equipe))
        || departsSeuls.Values.Any(depart => depart.Debut != null)
        || GetRemainingWait(equipe) is double fin && fin < ComputeWaitDuration(equipe.Count);

    // ----- Grue -----

    /// <summary>Le chariot de la grue va d'un chantier actif à l'autre (5 s chacun) et descend une feuille à sa couleur.</summary>
    private static void DrawWireAnimation(Graphics g, double temps, float mat, float fleche, List<(float X, float Bas, float Largeur)> actifs, float hauteurFeuille)
    {
        int rang = (int)(temps / 5d) % actifs.Count;
        double cycle = temps / 5d % 1d;
        var (x, bas, _) = actifs[rang];
        // The hook goes down during the first half of the cycle and back up during the second.
        float descente = (float)Ease(cycle < 0.5 ? cycle * 2d : (1d - cycle) * 2d);
        float crochet = fleche + 10f + (Math.Max(fleche + 10f, bas - hauteurFeuille - 4f) - fleche - 10f) * descente;
        using (var cable = new Pen(Acier, 1f)) g.DrawLine(cable, x, fleche + 2f, x, crochet);
        using (var chariot = new SolidBrush(Casque)) g.FillRectangle(chariot, x - 4f, fleche - 1f, 8f, 4f);
        var feuille = new RectangleF(x - 7f, crochet + 1f, 14f, Math.Max(5f, hauteurFeuille - 2f));
        using (var teinte = new SolidBrush(Color.FromArgb(215, GetTeamColor(rang)))) g.FillRectangle(teinte, feuille);
    }

    /// <summary>Une baie de chantier : toutes les colonnes d'un rang posées sur le sol, le toit tenu sous le haut de la scène.</summary>
    private static Bay CreateSlot(Rectangle scene, float gauche, float colonne, int nombre, float sol, float hauteur)
    {
        float haut = sol - hauteur;
        return new Bay(gauche, colonne, Math.Max(1, nombre), sol, haut, ClampSize(colonne * Math.Max(1, nombre), colonne, haut, scene.Y + 3));
    }

    /// <summary>Le toit : un quart de la largeur de la rangée, au moins la moitié d'une colonne, sans dépasser <paramref name="plafond"/>.</summary>
    private static float ClampSize(float largeur, float colonne, float haut, float plafond) =>
        Math.Max(0f, Math.Min(Math.Max(largeur * 0.25f, colonne * 0.5f), haut - plafond));

    /// <summary>La hauteur d'une rangée de blocs dans une maison de la baie (voir DrawBuilding).</summary>
    private static float ComputeRowHeight(Bay baie)
    {
        float hauteurMaison = Math.Max(12f, baie.Floor - 3f - baie.Haut - 2f);
        int parEtage = Math.Max(3, (int)Math.Round(hauteurMaison / 2f / 6.5f));
        return hauteurMaison / (2 * parEtage);
    }

    /// <summary>L'étape d'une maison d'après l'état de sa tâche.</summary>
    private static BuildPhase GetWorkerState(TaskState tache) =>
        tache.Fini ? BuildPhase.Fini : tache.Echec ? BuildPhase.Echec : tache.Travaille ? BuildPhase.Travaille : BuildPhase.Attente;

    // ----- Dézoom et départ en solo -----

    /// <summary>Le début de la tâche pour l'écran de poste, maintenant s'il n'est pas connu.</summary>
    private static DateTimeOffset GetStartTime(TaskState tache) => tache.Debut ?? DateTimeOffset.Now;

    /// <summary>
    /// Une tâche vue seule depuis moins d'une minute qui arrive dans une équipe : la vue part de son
    /// poste et recule jusqu'à toute l'équipe (DzTenue puis DzRecul), une fois par tâche.
    /// </summary>
    private static (int index, double temps)? PickDezoomTarget(IReadOnlyList<TaskState> equipe)
    {
        if (!Animations || equipe.Count < 2) return null;
        string cle = GetTeamKey(equipe);
        double maintenant = Horloge;
        if (dezooms.TryGetValue(cle, out var enCours))
        {
            int i = IndexOfItem(equipe, enCours.Item1);
            if (i >= 0 && maintenant - enCours.Item2 < DzTotal) return (i, maintenant - enCours.Item2);
            dezooms.Remove(cle);
            return null;
        }
        for (int i = 0; i < equipe.Count; i++)
        {
            string membre = ItemKey(equipe[i]);
            if (!seules.TryGetValue(membre, out double vue) || maintenant - vue > 60d || dezoomsJoues.Contains(membre)) continue;
            if (dezoomsJoues.Count > 400) dezoomsJoues.Clear();
            dezoomsJoues.Add(membre);
            seules.Remove(membre);
            dezooms[cle] = (membre, maintenant);
            return (i, 0d);
        }
        return null;
    }

    /// <summary>La scène d'équipe dessinée hors écran, vue d'abord depuis l'écran du poste <paramref name="index"/>, puis en reculant.</summary>
    private static void DrawDezoomView(Graphics g, Rectangle zone, IReadOnlyList<TaskState> equipe, double temps, double avance, int index, double ecoule)
    {
        var plein = new Rectangle(0, 0, zone.Width, zone.Height);
        EnsureBitmap(ref imageDezoom, plein);
        using (var image = Graphics.FromImage(imageDezoom))
        {
            image.SmoothingMode = SmoothingMode.AntiAlias;
            using (var ciel = new LinearGradientBrush(plein, Ciel, Fond, LinearGradientMode.Vertical)) image.FillRectangle(ciel, plein);
            DrawScene(image, plein, equipe, temps, avance);
        }
        var postes = ComputeLayouts(plein, equipe);
        var poste = index < postes.Length ? RectangleF.Inflate(postes[index].Ecran, -3f, -3f) : new RectangleF(0, 0, plein.Width, plein.Height);
        float recul = ecoule < DzTenue ? 0f : (float)Ease((ecoule - DzTenue) / DzRecul);
        var vue = LerpRectangle(poste, new RectangleF(0, 0, plein.Width, plein.Height), recul);
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        g.DrawImage(imageDezoom!, zone, vue.X, vue.Y, vue.Width, vue.Height, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Le départ en solo : l'ouvrier s'annonce (DsAnnonce), marche jusqu'au bureau (DsMarche), puis
    /// le dossier du projet s'ouvre (DsAllume) ; le zoom qui suit part de ce dossier.
    /// </summary>
    private static void DrawRunnerScene(Graphics g, Rectangle zone, double temps, bool complet)
    {
        var (milieu, largeur, plateau, dossier) = ComputeProgressBarLayout(zone);
        float sol = zone.Bottom - 14f;
        using (var ciel = new LinearGradientBrush(zone, Ciel, Fond, LinearGradientMode.Vertical)) g.FillRectangle(ciel, zone);
        using (var terre = new SolidBrush(Color.FromArgb(40, 38, 36))) g.FillRectangle(terre, zone.X, sol, zone.Width, zone.Bottom - sol);
        DrawDeskStand(g, plateau);
        float ouverture = (float)Ease((temps - DsDebutAllume) / DsAllume);
        DrawFolder(g, dossier.X + dossier.Width / 2f - 15f, plateau.Y, ouverture);
        float depart = zone.X + 24f, arrivee = plateau.X - 8f;
        if (temps < DsAnnonce)
            DrawIconWithBrush(g, depart, sol, 34f, Texte, temps * 14d, PoseKind.Annonce, ToIconBrush(Casque), null, 1);
        else if (temps < DsDebutAllume)
            DrawIconWithBrush(g, Lerp(depart, arrivee, (float)Ease((temps - DsAnnonce) / DsMarche)), sol, 34f, Texte, temps * 14d, PoseKind.Court, ToIconBrush(Casque), null, 1);
        else
            DrawIconWithBrush(g, arrivee, sol, 34f, Texte, temps * 9d, PoseKind.Tape, ToIconBrush(Casque), null, 1);
        if (complet && temps >= DsDebutAllume)
            DrawSparkle(g, new PointF(dossier.X + dossier.Width / 2f, dossier.Y), (temps - DsDebutAllume) / DsAllume, Palette2.Bleu);
    }

    // ----- Contextes des tris, des parcours et des dessins différés -----

    private sealed class TeamPosts
    {
        public IReadOnlyList<TaskState> equipe;
        public Layout[] postes;

        internal bool IsWorkingAt(int i) => equipe[i].Travaille;

        internal float CenterX(int i) => postes[i].Ecran.X + postes[i].Ecran.Width / 2f;
    }

    private sealed class LaneZone
    {
        public Rectangle zone;
        public Lane lane;
        public float largeur;

        /// <summary>Les colonnes du relevé sont gardées relatives à la scène.</summary>
        internal float ToLaneX(float x) => zone.X + x;

        internal bool IsFreeAt(int i) => i >= lane.Attendent.Length || !lane.Attendent[i];
    }

    private sealed class ColumnCenters
    {
        public LaneZone laneZone;
        public float debut;

        internal float CenterOfColumn(int i) => debut + laneZone.largeur * (i + 0.5f);
    }

    private sealed class ColumnGrid
    {
        public IReadOnlyList<bool> attendent;
        public float debut, largeur;

        internal bool IsFree(int i) => attendent == null || i >= attendent.Count || !attendent[i];

        internal float SlotCenter(int i) => debut + largeur * (i + 0.5f);
    }

    private sealed class ColumnPlacer
    {
        public float colonne;
        public float[] places;

        internal float ColumnCenter(int i) => places[i] + colonne / 2f;
    }

    private sealed class ScenePosition
    {
        public Rectangle scene;

        internal float RelativeX(float x) => x - scene.X;
    }

    private sealed class RecencyFilter
    {
        public double maintenant;

        /// <summary>Un suivi de préparatifs non dessiné depuis une minute.</summary>
        internal bool IsStale(KeyValuePair<string, Transition> entree) => maintenant - entree.Value.Vu > 60d;
    }

    private sealed class VisitFilter
    {
        public double maintenant;

        internal bool IsStaleVisit(KeyValuePair<string, VisitTracker> entree) => maintenant - entree.Value.Vu > 120d;

        internal bool IsPastEnd(Session2 visite) => maintenant > visite.Fin;
    }

    private sealed class ProgressGate
    {
        public int total;
        public double tau;
        public double[] fins;

        internal bool IsBeforeTotal(int i) => i < total;

        internal bool ReachedTau(int i) => i < fins.Length && fins[i] <= tau;
    }

    private sealed class TourFilter
    {
        public List<int> tournee;

        internal bool NotInTour(int i) => !tournee.Contains(i);
    }

    private sealed class PostCheck
    {
        public Layout[] postes;

        internal bool SameLine(Layout poste) => Math.Abs(poste.Zone.Y - postes[0].Zone.Y) < 0.5f;
    }

    private sealed class TeamCheck
    {
        public IReadOnlyList<TaskState> equipe;

        /// <summary>Le relevé passe aux postes encore occupés, pas à ceux déjà rendus.</summary>
        internal bool IsIdle(int i) => !IsDone2(equipe[i]);
    }

    private sealed class DrawState
    {
        public float opacite = 1f, bottom, rang;
        public int parEtage, posees;

        internal float RowY(int rangees) => bottom - rangees * rang;

        internal Color WithOpacity(Color couleur) => Color.FromArgb((int)(couleur.A * Math.Clamp(opacite, 0f, 1f)), couleur);

        /// <summary>Une rangée dont tous les blocs (compte cumulé) sont posés.</summary>
        internal bool IsPlaced(int cumul) => cumul <= posees;
    }

    private sealed class CanvasContext
    {
        public Graphics graphics;
    }

    private sealed class BarRow
    {
        public CanvasContext canvas;
        public TaskState item;
        public RectangleF barre;

        internal void Draw() => DrawGauge(canvas.graphics, barre, GetProgress(item), ItemColor(item), item.Travaille, item.Pause, Animations ? Temps : 0d, 1f);
    }

    private sealed class RowRenderContext
    {
        public Graphics graphics;
        public double time;
        public Font petite;
        public int animes, index;
    }

    private sealed class RowRenderer
    {
        public RowRenderContext context;
        public TaskState item;
        public Rectangle cell;

        /// <summary>Une case du tableau : l'ouvrier (animé tant qu'il en reste moins de MaxAnimes), le nom et la jauge.</summary>
        internal void DrawRow()
        {
            var g = context.graphics;
            using (var chemin = CreateRoundedPath(cell, 6))
            using (var fond = new SolidBrush(FondCase))
                g.FillPath(fond, chemin);
            bool anime = item.Travaille && context.animes < MaxAnimes;
            if (anime) context.animes++;
            var pose = item.Travaille ? PoseKind.Tape : item.Fini ? PoseKind.Bravo : item.Echec ? PoseKind.Souci : PoseKind.Repos;
            DrawIconWithBrush(g, cell.X + 16f, cell.Bottom - 6f, 24f, ItemColor(item), anime ? context.time * 9d + context.index : 0d, pose, new CrossingState(context.index).HatFor(5), null, 1);
            TextRenderer.DrawText(g, item.Nom, context.petite, new Rectangle(cell.X + 32, cell.Y + 6, cell.Width - 38, 16), ItemColor(item),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            DrawGauge(g, new RectangleF(cell.X + 32, cell.Bottom - 16, cell.Width - 40, 6), GetProgress(item), ItemColor(item), item.Travaille, item.Pause, anime ? context.time : 0d, 1f);
        }
    }

    private sealed class BarDrawer
    {
        public Graphics graphics;
        public Rectangle zone;
        public double time;
        public double barre;

        /// <summary>La barre du départ en solo, en bas de la carte.</summary>
        internal void DrawBar() => DrawProgressBar(graphics, new RectangleF(zone.X + 14, zone.Bottom - 18, Math.Max(0, zone.Width - 28), 6), barre, time);
    }

    private sealed class Marker
    {
        public Graphics graphics;
        public Rectangle zone;
        public double time;

        private RectangleF Barre => new(zone.X + 14, zone.Bottom - 18, Math.Max(0, zone.Width - 28), 6);

        /// <summary>Sans animation : la piste seule.</summary>
        internal void DrawTrack() => DrawProgressBar(graphics, Barre, 0d, time);

        /// <summary>Un segment qui parcourt la piste : on attend sans savoir combien de temps.</summary>
        internal void DrawProgress()
        {
            DrawTrack();
            var barre = Barre;
            float largeur = barre.Width * 0.25f, x = barre.X + (float)(time * 0.4 % 1d) * (barre.Width - largeur);
            if (largeur < barre.Height) return;
            using var chemin = CreateRoundedPath(new RectangleF(x, barre.Y, largeur, barre.Height), barre.Height / 2f);
            using var brosse = new SolidBrush(Palette2.Bleu);
            graphics.FillPath(brosse, chemin);
        }
    }
}
