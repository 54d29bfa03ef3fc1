/*
 * Draws the animated parts of a team scene: a survey overlay that fades out, messenger bubbles,
 * desk banners and badges, grid slots, cached figure sprites and the visit schedule behind them.
 * GetTeamState compares each task list with what the team's tracker has already seen and queues
 * Session2 visits through AddVisit, which chains them so they play one after another. The drawing
 * methods read visits from suiviScene against the shared Horloge clock and turn each visit's start
 * time into per-item timings. Static dictionaries keyed by team key or item key (releves,
 * bandeaux, arrivees, sprites, suivisEquipes) keep state between frames and drop entries once they
 * expire.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Drawing;

/// <summary>
/// Les scènes de travail : les agents sont représentés par de petits personnages, animés, dans la fenêtre.
/// </summary>
internal static partial class SceneRenderer2
{
    private static void DrawQueue(Graphics g, Rectangle salle, IReadOnlyList<TaskState> taches)
    {
        var position = new ScenePosition();
        position.scene = salle;
        // The scene rectangle is stored before the empty check, but nothing is drawn for an empty
        // list.
        if (taches.Count == 0) return;
        string equipe = GetTeamKey(taches);
        double maintenant = Horloge;
        // A null survey means there is nothing to draw for this team.
        Lane releve = GetOrCreateSurvey(taches);
        if (releve == null) return;
        double ecoule = maintenant - releve.Debut;
        // Atelier surveys are not drawn here; their entry is only removed once the total duration
        // has passed or animations are off.
        if (releve.Style == SceneStyle.Atelier)
        {
            if (ecoule >= GetTotalDuration(taches) || !Animations) releves.Remove(equipe);
            return;
        }
        if (!Animations)
        {
            releves.Remove(equipe);
            return;
        }
        // Column positions are computed once per survey and stored relative to the scene, so the
        // layout stays fixed while the survey plays.
        if (releve.Colonnes == null)
        {
            var (_, largeur, centres) = LayoutColumns(position.scene, taches);
            releve.Colonne = largeur;
            releve.Colonnes = centres.Select(position.RelativeX).ToArray();
        }
        // Until Fins is set and Duree + 1.1 s has elapsed, the station is drawn directly at full
        // opacity.
        if (releve.Fins == null || ecoule < releve.Duree + 1.1)
        {
            DrawStation(g, position.scene, releve, ecoule);
            return;
        }
        double finDessin = releve.Duree + 1.1;
        // After drawing ends there is a 0.7 s fade; for example, with Duree 5 the station is drawn
        // plainly until 6.1 s, fades until 6.8 s, and its entry is removed after that.
        if (ecoule >= finDessin + 0.7)
        {
            releves.Remove(equipe);
            return;
        }
        // Opacity is one minus the eased fade fraction, so at 6.45 s in the example above it is 1
        // − Ease(0.5).
        float opacite = (float)(1d - Ease((ecoule - finDessin) / 0.7));
        // Near-invisible frames and scenes under 4 px in either dimension are skipped, so the
        // offscreen bitmap always has a usable size.
        if (opacite <= 0.02 || position.scene.Width < 4 || position.scene.Height < 4) return;
        // The station is rendered offscreen at the origin so the whole picture can be composited
        // once with a single alpha, instead of fading each shape separately.
        using var image = new Bitmap(position.scene.Width, position.scene.Height);
        using (Graphics gi = Graphics.FromImage(image))
            DrawStation(gi, new Rectangle(0, 0, position.scene.Width, position.scene.Height), releve, ecoule);
        using var attributs = new ImageAttributes();
        // A default ColorMatrix is the identity, so setting Matrix33 scales only the alpha
        // channel.
        attributs.SetColorMatrix(new ColorMatrix { Matrix33 = opacite });
        g.DrawImage(image, position.scene, 0, 0, position.scene.Width, position.scene.Height, GraphicsUnit.Pixel, attributs);
    }

    /// <summary>
    /// Plays the messenger scene for a transition and returns whether a figure was drawn; nothing
    /// is drawn when animations are off, the scale is zero, or DureeEffet has passed.
    /// </summary>
    private static bool DrawVisitBubble(Graphics g, Rectangle salle, float x, float y, double echelle, Emblem embleme, Transition transition)
    {
        if (!Animations || echelle == 0d) return false;
        double t = Horloge - transition.Depart;
        if (t > DureeEffet) return false;
        var arrivee = new PointF(x - 9f, y - 23f);
        // The pending bubble is cleared so that only DrawVisitorAction can set it for this frame,
        // and its text is then replaced.
        bulleVisite = null;
        DrawVisitorAction(g, salle, new Session2 { Genre = MessageKind.Message }, t, x - 24.480001f, y, 27f, arrivee, echelle);
        if (bulleVisite is { } bulle)
        {
            bulle.Item3 = Translator.Translate(StringResources.IL());
            bulleVisite = bulle;
        }
        bool dessine = true;
        // Phases: up to 1.8 s the standing icon is drawn, switching to the pointing pose at 1 s;
        // from 1.8 s until Lecture the messenger is drawn; after Lecture nothing is drawn.
        if (t < 1.8)
            DrawIconWithBrush(g, x, y, 34f, Texte, echelle, t >= 1d ? PoseKind.Montre : PoseKind.Debout, embleme,
                              t >= 1d ? x - 20f : null, -1);
        else if (t < Lecture)
            DrawMessenger(g, x, y, 34f, echelle, embleme, 1);
        else
            dessine = false;
        // During the messenger phase the bubble moves above the figure, with its left edge kept at
        // least 4 px inside the room.
        if (t >= 1.8 && t < Lecture)
            bulleVisite = (Math.Max(salle.X + 4, x - 24f), y - 58f, Translator.Translate(StringResources.Il()), Palette2.Bleu);
        // This overload draws whatever bubble is pending.
        if (dessine) DrawVisitBubble(g);
        return dessine;
    }

    /// <summary>
    /// Turns new visits into arrival times and team banners, then draws the "arrived" badges over
    /// the slots and the current banner.
    /// </summary>
    private static void DrawDeskBanners(Graphics g, Rectangle salle, Rectangle bandeau, IReadOnlyList<TaskState> taches, SceneStyle style)
    {
        if (!Animations || taches.Count == 0) return;
        VisitTracker suivi = suiviScene;
        if (suivi == null) return;
        string equipe = GetTeamKey(taches);
        double maintenant = Horloge;
        // The set of processed visits is cleared once it holds more than 200; visits still listed
        // in the tracker are then handled as new again.
        if (visitesLues.Count > 200) visitesLues.Clear();
        foreach (Session2 visite in suivi.Visites)
        {
            if (!visitesLues.Add(visite)) continue;
            double fin = visite.Debut + Lecture;
            for (int i = 0; i < visite.Ids.Count; i++)
                if (visite.Genre == MessageKind.Tache) arrivees[visite.Ids[i]] = fin + i * 0.4;
            int nombre = visite.Ids.Count;
            (string texte, Color couleur) = visite.Genre switch
            {
                MessageKind.Tache => ($"{StringResources.IM()}{nombre}{StringResources.GetString197()}{Translator.Translate(nombre > 1 ? StringResources.IN() : StringResources.Im())}", Palette2.Vert),
                MessageKind.Demande => (StringResources.IM() + Translator.Translate(StringResources.In()), Palette2.Orange),
                _ => (default(string), Palette2.Bleu),
            };
            // A banner runs from the end of reading for 7 s, and a later visit for the same team
            // overwrites it.
            if (texte != null) bandeaux[equipe] = (texte, couleur, fin, fin + 7d);
        }
        // While sorting, the blue banner keeps its existing start if one is already showing,
        // otherwise it starts 1 s from now; its end is pushed forward every frame.
        if (suivi.Tri)
            bandeaux[equipe] = (StringResources.hU() + Translator.Translate(StringResources.IO()), Palette2.Bleu,
                                bandeaux.TryGetValue(equipe, out var precedent) && precedent.Item2 == Palette2.Bleu ? precedent.Item3 : maintenant + 1d,
                                maintenant + AbymeSortie);
        Rectangle[] cases = ComputeSlots(salle, taches.Count, style);
        Font petite = Fonts.Get(StringResources.GetString164(), 7f, FontStyle.Regular);
        for (int i = 0; i < taches.Count && i < cases.Length; i++)
        {
            string id = taches[i].Id;
            if (id == null || !arrivees.TryGetValue(id, out double arrivee)) continue;
            // A badge appears 2.1 s after arrival and lasts 15 s, fading in over 0.3 s and out
            // over the last 1 s; at 0.15 s or 14.5 s its alpha is 0.5.
            double depuis = maintenant - arrivee - 2.1;
            if (depuis < 0d) continue;
            if (depuis > 15d)
            {
                arrivees.Remove(id);
                continue;
            }
            double alpha = Math.Min(Math.Min(1d, depuis / 0.3), (15d - depuis) / 1d);
            string libelle = Translator.Translate(StringResources.Io());
            Size taille = TextRenderer.MeasureText(libelle, petite);
            // The badge is centred in its slot, 28 px below the banner strip's top, with 6 px of
            // horizontal padding.
            var pastille = new Rectangle(cases[i].X + (cases[i].Width - taille.Width - 6) / 2, bandeau.Y + 28, taille.Width + 6, taille.Height + 1);
            using (GraphicsPath chemin = CreateRoundedPath(pastille, pastille.Height / 2))
            using (var pinceau = new SolidBrush(WithAlpha(Palette2.Vert, 0.9 * alpha)))
                g.FillPath(pinceau, chemin);
            DrawCaption(g, libelle, petite, pastille, WithAlpha(Color.White, alpha));
        }
        if (!bandeaux.TryGetValue(equipe, out var banniere)) return;
        // The banner is kept until 0.5 s past its end so its fade-out can finish, then removed.
        if (maintenant > banniere.Item4 + 0.5)
        {
            bandeaux.Remove(equipe);
            return;
        }
        if (maintenant < banniere.Item3) return;
        // The fade-in lasts 0.3 s from the start and the fade-out lasts the last 0.5 s; with an
        // end of 20 at time 20.25, opacity is 0.5.
        double opacite = Math.Min(Math.Min(1d, (maintenant - banniere.Item3) / 0.3), Math.Min(1d, (banniere.Item4 + 0.5 - maintenant) / 0.5));
        Font police = Fonts.Get(StringResources.GetString164(), 8f, FontStyle.Regular);
        Size mesure = TextRenderer.MeasureText(banniere.Item1, police);
        // The frame is capped at the strip width minus 16 px; longer text gets an ellipsis from
        // DrawCaption.
        int largeur = Math.Min(bandeau.Width - 16, mesure.Width + 18);
        var cadre = new Rectangle(bandeau.X + (bandeau.Width - largeur) / 2, bandeau.Y + 5, largeur, mesure.Height + 4);
        using (GraphicsPath contour = CreateRoundedPath(cadre, cadre.Height / 2))
        {
            using (var fond = new SolidBrush(WithAlpha(Color.FromArgb(26, 27, 32), 0.94 * opacite)))
                g.FillPath(fond, contour);
            using (var trait = new Pen(WithAlpha(banniere.Item2, opacite), 1.2f))
                g.DrawPath(trait, contour);
        }
        DrawCaption(g, banniere.Item1, police, cadre, WithAlpha(banniere.Item2, opacite));
    }

    /// <summary>
    /// Draws one line of centred text, ellipsis-trimmed, then restores the caller's text rendering
    /// hint.
    /// </summary>
    private static void DrawCaption(Graphics g, string texte, Font police, Rectangle cadre, Color couleur)
    {
        using var format = new StringFormat(StringFormatFlags.NoWrap)
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
        };
        using var pinceau = new SolidBrush(couleur);
        TextRenderingHint ancien = g.TextRenderingHint;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.DrawString(texte, police, pinceau, cadre, format);
        g.TextRenderingHint = ancien;
    }

    /// <summary>
    /// The team scene setting is loaded lazily on first use and cached; the property is true only
    /// when animations are on and the setting equals the resource value.
    /// </summary>
    public static bool Tableau => Animations && (scenes ??= LoadTeamScenes()) == StringResources.IP();

    /// <summary>
    /// 28 px of horizontal margin (14 px per side in ComputeSlots) is removed before dividing by
    /// the slot width, and the result is never below 1.
    /// </summary>
    private static int ColumnCount(int largeur) => Math.Max(1, (largeur - 28) / LargeurCase);

    /// <summary>
    /// Rows are the ceiling of items over columns, at least 1 even for zero items; 7 items in 3
    /// columns give 3 rows.
    /// </summary>
    public static int ComputeHeight(int largeur, int nombre) =>
        HautSobre + Math.Max(1, (nombre + ColumnCount(largeur) - 1) / ColumnCount(largeur)) * HauteurCase + 8;

    /// <summary>
    /// Lays slots out row by row; with 3 columns, item 4 lands in column 1 of row 1, each slot 8 px
    /// narrower than the column step and 54 px tall.
    /// </summary>
    private static Rectangle[] ComputeSlots(Rectangle zone, int nombre)
    {
        int colonnes = ColumnCount(zone.Width);
        int pas = (zone.Width - 28) / colonnes;
        var cases = new Rectangle[nombre];
        for (int i = 0; i < nombre; i++)
            cases[i] = new Rectangle(zone.X + 14 + i % colonnes * pas, zone.Y + HautSobre + i / colonnes * HauteurCase, pas - 8, 54);
        return cases;
    }

    /// <summary>
    /// Priority is failure, then finished, then working, then queued; working figures alternate
    /// thinking and typing by index parity and are the only ones with cadence 6.
    /// </summary>
    private static (PoseKind, double) GetFigureFrame(TaskState tache, int indice)
    {
        (PoseKind pose, int cadence) = tache.Echec ? (PoseKind.Souci, 0)
            : tache.Fini ? (PoseKind.Repos, 0)
            : tache.Travaille ? (indice % 2 == 0 ? PoseKind.Reflechit : PoseKind.Tape, 6)
            : tache.Apres ? (PoseKind.Liste, 0)
            : (PoseKind.Assis, 0);
        return (pose, cadence);
    }

    private static Bitmap GetSprite(PoseKind pose, Color couleur, int orientation, int graine, float taille)
    {
        // The size is truncated to an int in the key, so sizes differing only in the fraction
        // share a sprite.
        var cle = (pose, couleur.ToArgb(), orientation, graine, (int)taille);
        // The cache is emptied above 1000 entries or when the date changes; it owns these bitmaps,
        // so callers must not dispose them.
        if (sprites.Count > 1000 || spritesDu != DateTime.Today) ClearSprites();
        if (sprites.TryGetValue(cle, out Bitmap image)) return image;
        image = new Bitmap(40, 40);
        using (Graphics gi = Graphics.FromImage(image))
        {
            gi.SmoothingMode = SmoothingMode.AntiAlias;
            // The figure's foot is placed at (20, 36) in the 40×40 bitmap, the same offset
            // DrawFigureScaled subtracts when blitting.
            DrawFigure(gi, 20f, 36f, pose, couleur, orientation, graine, taille);
        }
        return sprites[cle] = image;
    }

    private static void DrawFigure(Graphics g, float x, float y, PoseKind pose, Color couleur, int orientation, int graine, float taille)
    {
        // k scales every offset against a 26 px reference figure.
        float k = taille / 26f;
        // A desk is drawn only for seated poses at sizes of 20 px and up.
        bool bureau = taille >= 20f && (pose is PoseKind.Assis or PoseKind.Lit or PoseKind.Tape or PoseKind.Ecrit);
        if (bureau)
        {
            using var gris = new SolidBrush(Color.FromArgb(92, 94, 104));
            g.FillRectangle(gris, x - 5f * k, y - 7.5f * k, 8f * k, 1.6f * k);
            g.FillRectangle(gris, x - 4.2f * k, y - 6f * k, 1.3f * k, 6f * k);
            g.FillRectangle(gris, x + 1.2f * k, y - 6f * k, 1.3f * k, 6f * k);
        }
        // Orientation is multiplied by π/4, so each step turns the figure by an eighth of a turn.
        DrawIconWithBrush(g, x, y, taille, couleur, orientation * Math.PI / 4d, pose, new CrossingState(graine).HatFor(4), null, 1);
        // The two keyboard strokes sit just above the desktop and are drawn only while typing.
        if (bureau && pose == PoseKind.Tape)
        {
            using var clavier = new Pen(Color.FromArgb(200, 202, 212), Math.Max(1.2f, 1.4f * k)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            float plateau = y - 7.5f * k;
            g.DrawLine(clavier, x + 3f * k, plateau - 1.4f * k, x + 9.5f * k, plateau - 1.4f * k);
            g.DrawLine(clavier, x + 9.5f * k, plateau - 1.4f * k, x + 11.5f * k, plateau - 7.5f * k);
        }
    }

    private static void ClearSprites()
    {
        foreach (Bitmap image in sprites.Values) image.Dispose();
        sprites.Clear();
        spritesDu = DateTime.Today;
    }

    private static void DrawFigureScaled(Graphics g, float x, float y, PoseKind pose, Color couleur, int orientation, int graine, float taille)
    {
        // In this mode figures are drawn directly at exact float positions; otherwise the cached
        // sprite is blitted at whole-pixel positions.
        if (SurLaMusique)
        {
            DrawFigure(g, x, y, pose, couleur, orientation, graine, taille);
            return;
        }
        g.DrawImageUnscaled(GetSprite(pose, couleur, orientation, graine, taille), (int)x - 20, (int)y - 36);
    }

    private static void DrawItems(Graphics g, Rectangle zone, IReadOnlyList<TaskState> taches, double t)
    {
        // One context is shared by all rows, with its index advanced by the loop; each row is
        // drawn through DrawSafely and slots narrower than 60 px are skipped.
        var contexte = new RowRenderContext();
        contexte.graphics = g;
        contexte.time = t;
        Rectangle[] cases = ComputeSlots(zone, taches.Count);
        contexte.petite = Fonts.Get(StringResources.GetString162(), 8f, FontStyle.Regular);
        contexte.animes = 0;
        for (contexte.index = 0; contexte.index < taches.Count; contexte.index++)
        {
            var ligne = new RowRenderer();
            ligne.context = contexte;
            ligne.item = taches[contexte.index];
            ligne.cell = cases[contexte.index];
            if (ligne.cell.Width >= 60) DrawSafely(contexte.graphics, ligne.DrawRow);
        }
    }

    internal static int CountEchanges(Config2 config)
    {
        // Counts non-automatic exchanges plus every ordinal occurrence of a marker in Consigne;
        // the search resumes one character later, so overlapping occurrences also count.
        int nombre = config.Echanges.Count(SelectorCache.Instance.IsNotAuto);
        for (int i = config.Consigne.IndexOf(StringResources.Ip(), StringComparison.Ordinal); i >= 0;
             i = config.Consigne.IndexOf(StringResources.Ip(), i + 1, StringComparison.Ordinal))
            nombre++;
        return nombre;
    }

    /// <summary>
    /// The Id is the key, with Nom used when the Id is null.
    /// </summary>
    private static string ItemKey(TaskState tache) => tache.Id ?? tache.Nom;

    private static int IndexOfItem(IReadOnlyList<TaskState> taches, string cle)
    {
        for (int i = 0; i < taches.Count; i++)
            if (ItemKey(taches[i]) == cle) return i;
        return -1;
    }

    /// <summary>
    /// Calling GetTeamState also updates the team's tracker, so this check has side effects.
    /// </summary>
    private static bool HasActiveVisits(IReadOnlyList<TaskState> taches)
    {
        VisitTracker suivi = GetTeamState(taches);
        return suivi != null && (suivi.Tri || suivi.Visites.Count > 0);
    }

    private static VisitTracker GetTeamState(IReadOnlyList<TaskState> taches)
    {
        var filtre = new VisitFilter();
        if (taches.Count == 0) return null;
        filtre.maintenant = Horloge;
        // Trackers judged stale are pruned at most once every 30 s.
        if (filtre.maintenant - menageEquipes > 30d)
        {
            menageEquipes = filtre.maintenant;
            foreach (string perime in suivisEquipes.Where(filtre.IsStaleVisit).Select(SelectorCache.Instance.CiuKey).ToList())
                suivisEquipes.Remove(perime);
        }
        // The team key is the first task's Equipe, or its item key when that is null.
        string equipe = taches[0].Equipe ?? ItemKey(taches[0]);
        bool nouvelle = !suivisEquipes.TryGetValue(equipe, out VisitTracker suivi);
        if (suivi == null) suivisEquipes[equipe] = suivi = new VisitTracker();
        suivi.Vu = filtre.maintenant;
        suivi.SansCle = taches[0].Equipe == null;
        // Visits whose end has passed are dropped before the list is compared.
        suivi.Visites.RemoveAll(filtre.IsPastEnd);
        // Each list instance is compared once; later calls with the same list object return the
        // tracker unchanged.
        if (listesVues.TryGetValue(taches, out _)) return suivi;
        listesVues.Add(taches, suivi);
        bool tri = taches.Any(SelectorCache.Instance.HasSort);
        // On a team's first appearance every item is recorded as seen, so the initial items do not
        // trigger visits.
        if (nouvelle)
        {
            foreach (TaskState tache in taches)
            {
                suivi.Vues.Add(ItemKey(tache));
                suivi.Demandes[ItemKey(tache)] = tache.Demandes;
            }
            suivi.Tri = tri;
            return suivi;
        }
        bool anime = Animations;
        // A sort starting queues a message visit, but only if the last sort was seen more than
        // AttenteFeuVert ago.
        if (tri && !suivi.Tri && anime && filtre.maintenant - suivi.TriVuLe > AttenteFeuVert)
            AddVisit(suivi, new Session2 { Genre = MessageKind.Message }, filtre.maintenant);
        if (!tri && suivi.Tri) suivi.TriFiniLe = filtre.maintenant;
        // The messenger lead is skipped while sorting or within 30 s of the last sort.
        bool sansMessager = tri || suivi.Tri || filtre.maintenant - suivi.TriVuLe < 30d;
        if (tri) suivi.TriVuLe = filtre.maintenant;
        suivi.Tri = tri;
        var nouvelles = new List<string>();
        var relancees = new List<string>();
        foreach (TaskState tache in taches)
        {
            string cle = ItemKey(tache);
            int avant = suivi.Demandes.GetValueOrDefault(cle);
            if (suivi.Vues.Add(cle)) nouvelles.Add(cle);
            else if (tache.Demandes > avant) relancees.Add(cle);
            // The highest request count is kept, so a drop followed by a rise back to the old
            // count queues no new visit.
            suivi.Demandes[cle] = Math.Max(tache.Demandes, avant);
        }
        // Items are still recorded as seen when no visit is queued, so they never animate later.
        if (!anime || releves.ContainsKey(equipe)) return suivi;
        if (nouvelles.Count > 0)
            AddVisit(suivi, new Session2 { Genre = MessageKind.Tache, Ids = nouvelles, SansMessager = sansMessager }, filtre.maintenant);
        if (relancees.Count > 0)
            AddVisit(suivi, new Session2 { Genre = MessageKind.Demande, Ids = relancees, SansMessager = sansMessager || nouvelles.Count > 0 }, filtre.maintenant);
        return suivi;
    }

    private static void AddVisit(VisitTracker suivi, Session2 visite, double maintenant)
    {
        // Skipping the messenger moves the start back by 1.8 s, so the visit opens at the point
        // where the messenger would have finished.
        double avance = visite.SansMessager ? 1.8 : 0d;
        visite.Debut = maintenant - avance;
        if (suivi.Visites.Count > 0)
        {
            Session2 derniere = suivi.Visites[suivi.Visites.Count - 1];
            double finDerniere = derniere.Debut + (derniere.Genre == MessageKind.Message ? Lecture : FinPointe);
            // If the last visit ends at E, a visit with a messenger starts no earlier than E +
            // 0.3, and one without starts no earlier than E − 1.8.
            visite.Debut = Math.Max(visite.Debut, finDerniere - avance + (visite.SansMessager ? 0d : 0.3));
        }
        suivi.Visites.Add(visite);
    }

    /// <summary>
    /// Returns seconds since this item's turn in the first task visit that lists it, negative
    /// before its turn and null once past DureeEffet.
    /// </summary>
    private static double? GetWaitTime(TaskState tache)
    {
        VisitTracker suivi = suiviScene;
        if (suivi == null || !Animations) return null;
        string cle = ItemKey(tache);
        double maintenant = Horloge;
        foreach (Session2 visite in suivi.Visites)
        {
            if (visite.Genre != MessageKind.Tache) continue;
            int rang = visite.Ids.IndexOf(cle);
            if (rang < 0) continue;
            double t = maintenant - visite.Debut - Lecture - rang * 0.4;
            return t < DureeEffet ? t : null;
        }
        return null;
    }

    private static double GetWeight(TaskState tache)
    {
        double? attente = GetWaitTime(tache);
        if (!attente.HasValue) return 1d;
        // Items without a running effect weigh 1, and a new item grows from 0 to 1 over AlCourse
        // seconds, eased.
        return Ease(Math.Clamp(attente.Value / AlCourse, 0d, 1d));
    }

    private static (float, float, float[]) LayoutColumns(Rectangle zone, IReadOnlyList<TaskState> taches)
    {
        // The columns start 96 px from the left edge and leave MargeGrue at the right.
        int gauche = zone.X + 96;
        int largeur = zone.Width - 96 - MargeGrue;
        int nombre = taches.Count;
        var poids = new float[nombre];
        float total = 0f;
        for (int i = 0; i < nombre; i++) total += poids[i] = (float)GetWeight(taches[i]);
        // The step is at most 130 px, and the total weight is treated as at least 1 to avoid
        // dividing by zero.
        float pas = Math.Min(130f, largeur / Math.Max(1f, total));
        float debut = gauche + (largeur - pas * total) / 2f;
        var centres = new float[nombre];
        float cumul = 0f;
        for (int i = 0; i < nombre; i++)
        {
            // For weight-1 items this gives the slot's left edge; with weights 1, 1, step 100 and
            // start 200, the results are 200 and 300.
            centres[i] = debut + pas * (cumul + poids[i] / 2f) - pas / 2f;
            cumul += poids[i];
        }
        return (debut, pas, centres);
    }

    /// <summary>
    /// Returns the column's height fraction: 1 with no running effect, 0 before the rise begins,
    /// then the eased rise.
    /// </summary>
    private static float DrawQueueItem(Graphics g, TaskState tache, float x, float largeur, float sol, float hauteur)
    {
        double? attente = GetWaitTime(tache);
        if (!attente.HasValue) return 1f;
        double t = attente.Value;
        if (t < 0.5) return 0f;
        double visible = 1d - Math.Clamp((t - 1.8) / 0.4, 0d, 1d);
        if (visible > 0.02)
        {
            PointF[] piquets =
            {
                new(x + 1f, sol + 5f), new(x + largeur - 1f, sol + 5f),
                new(x + largeur + 3f, sol - 1f), new(x + 5f, sol - 1f),
            };
            int plantes = 0;
            for (int i = 0; i < 4; i++)
            {
                // Four stakes are planted 0.16 s apart, each taking 0.16 s, starting 0.5 s into
                // the effect; each drops 14 px into place, then shortens from 12 px to 7 px.
                double p = (t - 0.5 - i * 0.16) / 0.16;
                if (p <= 0d) break;
                if (p >= 1d) plantes++;
                float chute = p < AlCourse ? (float)(1d - p / AlCourse) * 14f : 0f;
                float haut = p < AlCourse ? 12f : 12f - 5f * (float)Math.Min(1d, (p - AlCourse) / 0.4);
                PointF pied = piquets[i];
                using (var bois = new Pen(Color.FromArgb((int)(230d * visible), 210, 180, 140), 1.8f))
                    g.DrawLine(bois, pied.X, pied.Y - chute, pied.X, pied.Y - chute - haut);
                using (var tete = new SolidBrush(Color.FromArgb((int)(255d * visible), Palette2.Orange)))
                    g.FillRectangle(tete, pied.X - 1.5f, pied.Y - chute - haut - 2f, 3f, 2.5f);
            }
            using var cordeau = new Pen(Color.FromArgb((int)(200d * visible), 235, 235, 240), 1f) { DashStyle = DashStyle.Dash };
            // Cords join consecutive planted stakes; with 2 planted only the first segment is
            // drawn, and with all 4 the loop closes.
            for (int i = 0; i < (plantes == 4 ? 4 : plantes - 1); i++)
                g.DrawLine(cordeau, piquets[i], piquets[(i + 1) % 4]);
        }
        if (t < AbymeSortie) return 0f;
        // The rise lasts 0.9 s with a cubic ease-out; at the halfway point the height fraction is
        // 1 − 0.125 = 0.875.
        double montee = Math.Clamp((t - AbymeSortie) / 0.9, 0d, 1d);
        if (montee >= 1d) return 1f;
        float part = (float)(1d - Math.Pow(1d - montee, 3d));
        float niveau = hauteur * part;
        if (niveau >= 1.5f)
        {
            using (var voile = new SolidBrush(Color.FromArgb(34, 200, 204, 214)))
                g.FillRectangle(voile, x, sol - niveau, largeur, niveau);
            using (var bord = new Pen(Color.FromArgb(200, 170, 174, 186), 1.2f) { DashStyle = DashStyle.Dash })
                g.DrawRectangle(bord, x, sol - niveau, largeur, niveau);
            using var dessus = new Pen(Color.FromArgb(220, Texte), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLine(dessus, x - 2f, sol - niveau, x + largeur + 2f, sol - niveau);
        }
        // The returned fraction is at least 0.001 once the rise has started.
        return Math.Max(0.001f, part);
    }

    private static void DrawVisitMarks(Graphics g, Rectangle zone, IReadOnlyList<TaskState> taches, float[] colonnes, float largeur, float sol, float marge, float grue)
    {
        VisitTracker suivi = suiviScene;
        if (suivi != null && Animations)
        {
            double maintenant = Horloge;
            float haut = sol - marge;
            foreach (Session2 visite in suivi.Visites)
            {
                for (int i = 0; i < visite.Ids.Count; i++)
                {
                    int indice = IndexOfItem(taches, visite.Ids[i]);
                    if (indice < 0) continue;
                    // Each item's clock starts after reading and is staggered 0.4 s by its rank
                    // within the visit, matching GetWaitTime.
                    double t = maintenant - visite.Debut - Lecture - i * 0.4;
                    if (t < 0d || t > DureeEffet) continue;
                    float gauche = colonnes[indice] + 6f;
                    float large = largeur - 12f;
                    // Task visits sparkle between 2.1 s and 2.7 s, while request visits draw a
                    // queue bar toward a point beside the crane.
                    if (visite.Genre == MessageKind.Tache && t >= 2.1 && t < 2.7)
                        DrawSparkle(g, new PointF(gauche + large / 2f, haut - 6f), (t - 2.1) / AlCourse, Palette2.Vert);
                    else if (visite.Genre == MessageKind.Demande)
                        DrawQueueBar(g, zone, gauche, large, haut, t, new PointF(grue + LBloc, sol - LargeurDossierProjet));
                }
            }
        }
        // The pending bubble is drawn even when there is no tracker or animations are off.
        DrawVisitBubble(g);
    }
}
