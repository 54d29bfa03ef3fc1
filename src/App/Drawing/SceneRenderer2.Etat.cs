/*
 * Draws two animated transitions with GDI+ and holds the static colours, fonts, caches and small
 * geometry helpers that the renderer's drawing code shares. DrawBlurredPanel shrinks a bitmap into
 * a reusable buffer and stretches it back into a strip centred vertically over a black frame.
 * DrawCard grows a rectangle from a small tray to the full frame and then draws either a scaled
 * interior callback, a transfer band or three placeholder lines inside it. Both methods save the
 * Graphics state, intersect the clip with their target rectangle and restore it at the end, so
 * they can be called one after another on the same Graphics. The small helpers take their inputs
 * by ref to compact structs and turn a time, tick or index into a position, offset or count. The
 * static dictionaries and sets are keyed by strings or objects and keep their contents from one
 * call to the next.
 */
using App.Planning;
using Resources;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace App.Drawing
{
    internal static partial class SceneRenderer2
    {
        /// <summary>Une image qui s'ouvre sur fond noir : floutée au début, elle se redresse
        /// en s'ouvrant depuis une ligne au milieu du cadre.</summary>
        private static void DrawBlurredPanel(Graphics aj, Rectangle ak, Bitmap al, double am)
        {
            // The saved state is restored at the very end, which undoes the clip and the
            // interpolation mode set below so they do not leak into the caller's later drawing.
            System.Drawing.Drawing2D.GraphicsState an = aj.Save();

            // Intersect keeps any clip the caller already set, so nothing is drawn outside both
            // that clip and the frame.
            aj.SetClip(ak, System.Drawing.Drawing2D.CombineMode.Intersect);

            // L'image est rapetissée avant d'être agrandie : c'est ce qui la floute.
            aj.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;

            // The shrink factor is 1 plus 9 times Ease of am/0.5 clamped to [0, 1], so it reaches
            // its final value at am = 0.5 and stays there for the rest of the animation.
            double ao = 1d + Ease(System.Math.Clamp(am / 0.5, 0d, 1d)) * 9d;
            // The buffer size is the frame size divided by the factor, with a floor of 2 pixels
            // per side; for example a 400×300 frame at factor 10 gives 40×30, and a 15-pixel-wide
            // frame gives 1, which is raised to 2.
            int ap = System.Math.Max(2, (int)(ak.Width / ao)), aq = System.Math.Max(2, (int)(ak.Height / ao));

            // The buffer is reallocated only when the computed size changes, so frames after am =
            // 0.5, where the factor is constant, reuse the same bitmap.
            if (imageFloue is null || imageFloue.Width != ap || imageFloue.Height != aq)
            {
                // The old buffer is disposed before it is replaced, so only one buffer is held at
                // a time.
                imageFloue?.Dispose(); imageFloue = new Bitmap(ap, aq);
            }
            // The Graphics over the buffer is disposed right after use; the buffer itself stays
            // alive in the static field for later calls.
            using (Graphics ar = Graphics.FromImage(imageFloue))
            {
                ar.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                // The whole source bitmap is squeezed into the small buffer here; stretching it
                // back over the strip below is what loses the detail.
                ar.DrawImage(al, new Rectangle(0, 0, ap, aq));
            }

            // Le fond noir, en plein.
            using (var noir = new SolidBrush(Color.Black)) aj.FillRectangle(noir, ak);

            // L'image s'ouvre depuis une ligne au milieu du cadre.
            double ar2 = System.Math.Clamp((am - 0.55) / 0.45, 0d, 1d);
            // The opening phase ar2 runs from 0 at am = 0.55 to 1 at am = 1. The strip height is
            // the frame height times 1 minus Ease of ar2/0.8, so it stops changing once ar2
            // reaches 0.8. For example, at am = 0.73, ar2 is 0.4 and the argument passed to Ease
            // is 0.5.
            float @as = (float)(ak.Height * (1d - Ease(System.Math.Clamp(ar2 / 0.8, 0d, 1d))));
            // The strip is centred on the frame's middle line, and its height is floored at 2
            // pixels so it never collapses to nothing.
            var at = new RectangleF(ak.X, ak.Y + ((ak.Height - @as) / 2f), ak.Width, System.Math.Max(2f, @as));

            // The small buffer is stretched to the strip size with bilinear interpolation, which
            // gives the blurred look.
            aj.DrawImage(imageFloue, at);

            // Un voile noir qui bat pendant l'ouverture.
            float au = am > 0.35 ? (float)(System.Math.Abs(System.Math.Sin(am * 55d)) * 0.55 * (1d - ar2)) : 0f;
            // The veil alpha is |sin(am × 55)| × 0.55 × (1 − ar2), and it is zero until am passes
            // 0.35, so it flickers quickly and fades as the opening phase completes. Alphas at or
            // below 0.02 are skipped to avoid a brush for an invisible fill.
            if (au > 0.02)
                using (var veil = new SolidBrush(WithAlpha(Color.Black, au)))
                    aj.FillRectangle(veil, at);

            // Un mince éclat horizontal au milieu qui s'élargit avant de disparaître.
            if (ar2 > 0.5)
            {
                // av stays at 1 while ar2 is between 0.5 and 0.8, then falls linearly to 0 at ar2
                // = 1. For example, ar2 = 0.9 gives av = 0.5.
                float av = (float)(1d - System.Math.Clamp((ar2 - 0.8) / 0.2, 0d, 1d));
                // The streak width follows av but keeps at least 2% of the frame width, so at av =
                // 0.5 on a 400-pixel frame it is 200 pixels wide.
                float aw = ak.Width * System.Math.Max(0.02f, av);
                // The same av drives the streak's alpha, so the streak narrows and fades together.
                using var brume = new SolidBrush(WithAlpha(Color.FromArgb(210, 225, 255), av));
                // The streak is 2 pixels tall and straddles the frame's vertical centre,
                // horizontally centred.
                aj.FillRectangle(brume, ak.X + ((ak.Width - aw) / 2f), ak.Y + (ak.Height / 2f) - 1f, aw, 2f);
            }

            // Restoring here also removes the clip, so the streak and the veil cannot spill
            // outside the frame.
            aj.Restore(an);
        }

        /// <summary>
        /// Une carte qui part d'un petit plateau posé sur une table et grandit jusqu'à remplir
        /// le cadre, avec un halo qui bat pendant l'attente, puis l'intérieur dessiné à l'échelle.
        /// </summary>
        private static void DrawCard(Graphics aj, Rectangle ak, double al, double am, DateTimeOffset an, Action<Graphics, Rectangle> interieur)
        {
            // The smoothing mode is set before the Save call, so anti-aliasing stays on for the
            // caller's Graphics after the method returns.
            aj.SmoothingMode = SmoothingMode.AntiAlias;

            // This saved state covers the frame clip below and is restored at the very end.
            System.Drawing.Drawing2D.GraphicsState ap = aj.Save();
            aj.SetClip(ak, System.Drawing.Drawing2D.CombineMode.Intersect);

            // ProgressState is filled once here and passed by ref to each EaseValue call, so all
            // four edges of the card move with the same progress.
            ProgressState ao = default;
            // The growth starts at al = 0.5 and completes at al = 2.0. Before 0.5 the card sits at
            // its tray size, and after 2.0 it fills the frame.
            ao.Progress = (float)Ease(System.Math.Clamp((al - 0.5) / 1.5, 0d, 1d));

            // The tray is half the frame height tall and 1.6 times that wide, centred horizontally
            // with its top at 14% of the frame height.
            float aq = ak.Height * 0.5f;
            var ar = new RectangleF(ak.X + (ak.Width / 2f) - (aq * 0.8f), ak.Y + (ak.Height * 0.14f), aq * 1.6f, aq);
            // Each edge of the current card is interpolated from the tray rectangle to the full
            // frame by the eased progress.
            var @as = new RectangleF(EaseValue(ar.X, ak.X, ref ao), EaseValue(ar.Y, ak.Y, ref ao), EaseValue(ar.Width, ak.Width, ref ao), EaseValue(ar.Height, ak.Height, ref ao));
            // `at` is the card's current width relative to the tray, so the table, stop and icon
            // offsets below grow with the card; it is 1 at the start.
            float at = @as.Width / ar.Width;
            // au is the inverse of the progress and fades the table decoration out as the card
            // grows.
            float au = 1f - ao.Progress;

            // La table sous le plateau, qui s'efface à mesure que la carte s'ouvre.
            if (au > 0.02)
            {
                // The table is a thin bar 3·at tall, 5·at below the card, and it extends 46·at
                // past each side.
                using (var table = new SolidBrush(WithAlpha(Trait, au)))
                    aj.FillRectangle(table, @as.X - (46f * at), @as.Bottom + (5f * at), @as.Width + (92f * at), 3f * at);
                // The stop is a small block under the card's bottom edge, starting 5·at left of
                // centre.
                using (var butee = new SolidBrush(WithAlpha(Bord, au)))
                    aj.FillRectangle(butee, @as.X + (@as.Width / 2f) - (5f * at), @as.Bottom, LBloc * at, 5f * at);

                // The shell is the card inflated by 3·at on each side, with a corner radius of at
                // least 2 pixels, and is filled in the edge colour as a frame around the tray.
                using (var coque = CreateRoundedPath(System.Drawing.Rectangle.Round(RectangleF.Inflate(@as, 3f * at, 3f * at)), (int)System.Math.Max(2f, 3f * at)))
                using (var brise = new SolidBrush(WithAlpha(Bord, au)))
                    aj.FillPath(brise, coque);

                // The icon is drawn to the left of the table with the card-scaled size and a phase
                // driven by Temps.
                DrawIconWithBrush(aj, @as.X - (16f * at), @as.Bottom + (5f * at), 26f * at, Texte, Temps * 4d, PoseKind.Tape, MelonDuChef, null, 1);
            }

            // Le halo qui bat autour du plateau pendant l'attente.
            float av = (float)(0.5 + (0.5 * System.Math.Sin(al * 5d))) * System.Math.Max(0f, 1f - (ao.Progress * 1.5f));
            // The halo pulses with 0.5 + 0.5·sin(al × 5) and is multiplied by 1 − 1.5 × progress
            // (floored at 0), so it is gone once progress reaches two-thirds. Values at or below
            // 0.02 are skipped.
            if (av > 0.02f)
            {
                // The halo is drawn before the card fill, so only the 5·at by 4·at margin around
                // the card stays visible.
                using var halo = new SolidBrush(WithAlpha(Palette2.Bleu, 0.22 * av));
                aj.FillRectangle(halo, RectangleF.Inflate(@as, 5f * at, 4f * at));
            }

            // The solid background covers the halo and the shell inside the card, giving the
            // interior or placeholders a clean surface.
            using (var fond = new SolidBrush(Fond))
                aj.FillRectangle(fond, @as);

            // When an interior callback is given, it takes precedence and the transfer band is not
            // attempted.
            if (interieur != null)
            {
                // The interior is scaled uniformly by the smaller of the two ratios, so it keeps
                // the frame's aspect ratio. For example, an 800×600 frame in a 400×240 card gives
                // min(0.5, 0.4) = 0.4, drawing at 320×240 and centred with a 40-pixel horizontal
                // margin.
                float bd = System.Math.Min(@as.Width / ak.Width, @as.Height / ak.Height);
                System.Drawing.Drawing2D.GraphicsState be = aj.Save();
                aj.SetClip(@as, System.Drawing.Drawing2D.CombineMode.Intersect);
                // The translation centres the scaled frame inside the card; it must come before
                // ScaleTransform so that the offset is in unscaled pixels.
                aj.TranslateTransform(@as.X + ((@as.Width - (ak.Width * bd)) / 2f), @as.Y + ((@as.Height - (ak.Height * bd)) / 2f));
                aj.ScaleTransform(bd, bd);
                // The callback receives a rectangle at the origin with the full frame size, so it
                // can draw as if it owned the whole frame while the transform shrinks it into the
                // card.
                interieur(aj, new Rectangle(0, 0, ak.Width, ak.Height));
                aj.Restore(be);
            }
            else if (!PanelBase.DrawTransferBand(aj, @as, am, an, Fond, null))
            {
                // Trois lignes qui se remplissent en attendant le contenu.
                float gauche = @as.Height / 5f;
                // These three placeholder lines are drawn only when there is no interior callback
                // and PanelBase.DrawTransferBand returns false.
                for (int au2 = 0; au2 < 3; au2++)
                {
                    // Each line's fill fraction cycles with (Temps × 0.9 + i × 0.35) mod 1.4,
                    // clamped to [0.15, 1], so it stays full for part of each cycle. The three
                    // lines are offset in phase, sit at 1/5, 2/5 and 3/5 of the card height, start
                    // at 14% of its width and fill up to 72% of it.
                    float bh = (float)System.Math.Clamp(((Temps * 0.9) + (au2 * 0.35)) % 1.4, 0.15, 1d);
                    using var ligne = new SolidBrush(WithAlpha(Palette2.Bleu, 0.8));
                    aj.FillRectangle(ligne, @as.X + (@as.Width * 0.14f), @as.Y + (gauche * (au2 + 1)), @as.Width * 0.72f * bh, System.Math.Max(1.5f, gauche * 0.45f));
                }
            }

            // This restore removes the frame clip, but it leaves the anti-aliasing set above still
            // active.
            aj.Restore(ap);
        }

        /// <summary>
        /// The following static collections are keyed by string or object and keep their contents
        /// across calls, so an entry stays until it is explicitly removed.
        /// </summary>
        private static readonly Dictionary<string, TeamTracker> suivisAbyme = new();

        private static readonly Dictionary<string, StartTimer> departsSeuls = new();

        private static readonly HashSet<string> departsJoues = new();

        private static readonly Dictionary<string, double> finsDepart = new();

        private static readonly Dictionary<string, ValueTuple<string, double>> dezooms = new();

        private static readonly HashSet<string> dezoomsJoues = new();

        /// <summary>Le gris des blocs vides.</summary>
        private static readonly Color FondJauge = Color.FromArgb(0x2C, 0x2E, 0x36);

        /// <summary>Le fond de la grille.</summary>
        private static readonly Color Rainure = Color.FromArgb(0x18, 0x19, 0x1E);

        /// <summary>
        /// The emblem is built once when the type is initialised, from a resource name and a fixed
        /// colour.
        /// </summary>
        private static readonly Emblem MelonDuChef = Emblems.FromName(StringResources.Is(), Color.FromArgb(0x3E, 0x63, 0xDD));

        /// <summary>Le joint entre deux blocs.</summary>
        private static readonly Color Joint = Color.FromArgb(0x1C, 0x1E, 0x24);

        private static readonly Color Palette = Color.FromArgb(0x78, 0x5C, 0x3E);

        private static readonly Color TeinteBetonniere = Color.FromArgb(0xE8, 0x8C, 0x28);

        private static readonly Color Acier = Color.FromArgb(0x96, 0x96, 0x9E);

        private static readonly Color Beton = Color.FromArgb(0x96, 0x96, 0x9C);

        private static readonly Color BoisCharpente = Color.FromArgb(0xB0, 0x82, 0x50);

        private static readonly Color Tuiles = Color.FromArgb(0xAA, 0x48, 0x36);

        private static readonly Color Interieur = Color.FromArgb(0x16, 0x17, 0x1C);

        private static readonly Color EncreTableau = Color.FromArgb(0x40, 0x44, 0x50);

        private static readonly Color MarqueurBleu = Color.FromArgb(0x26, 0x5C, 0xCD);

        /// <summary>La craie d'une lettre tracée.</summary>
        private static readonly Color Craie = Color.FromArgb(0xE8, 0xF0, 0xFA);

        /// <summary>
        /// Holds a tuple of a name, a total and a flag, initialised from a resource string with a
        /// zero total and the flag off.
        /// </summary>
        private static (string projet, long total, bool silencieux) resumeVu = (StringResources.GetString138(), 0, false);

        private static readonly Color Fond = Color.FromArgb(0x1E, 0x1F, 0x24);

        private static readonly Color Bord = Color.FromArgb(0x3A, 0x3C, 0x44);

        private static readonly Color Trait = Color.FromArgb(0x54, 0x56, 0x5E);

        private static readonly Color Texte = Color.FromArgb(0xE8, 0xE8, 0xEC);

        private static readonly Color Discret = Color.FromArgb(0x96, 0x96, 0x9E);

        /// <summary>Le casque du maçon, jaune.</summary>
        private static readonly Color Casque = Color.FromArgb(0xF5, 0xC5, 0x18);

        private static readonly Color Ciel = Color.FromArgb(0x22, 0x26, 0x30);

        private static readonly HashSet<string> equipesAuTravail = new();

        private static readonly Dictionary<string, double> finsDEquipe = new();

        private static readonly Color FondEcran = Color.FromArgb(0x16, 0x1A, 0x24);

        private static readonly Color Coque = Color.FromArgb(0x10, 0x10, 0x14);

        private static readonly Color Support = Color.FromArgb(0x48, 0x4A, 0x52);

        private static readonly Dictionary<string, DateTimeOffset> lastSeenAt = new();

        private static readonly List<Color> teintesActives = new();

        private static Color matiere = Color.FromArgb(0x42, 0x85, 0xF4);

        // Une nuance par poste.
        private static readonly Color[] Matieres =
        {

            Color.FromArgb(0x42, 0x85, 0xF4),

            Color.FromArgb(0x43, 0xA0, 0x47),
            Color.FromArgb(0x78, 0xAA, 0xF0),

            Color.FromArgb(0x48, 0xAA, 0x8C),

            Color.FromArgb(0x34, 0x5A, 0xAA),

            Color.FromArgb(0x96, 0xA2, 0xB8)
        };

        /// <summary>
        /// This array has six entries, the same count as Matieres, so an index valid in one is
        /// valid in the other.
        /// </summary>
        private static readonly Color[] EncresEquipe =
        {

            Color.FromArgb(0xDC, 0xE6, 0xFA),

            Color.FromArgb(0x3B, 0x82, 0xF6),

            Color.FromArgb(0x3F, 0xB9, 0x50),

            Color.FromArgb(0x7D, 0xAF, 0xFF),

            Color.FromArgb(0x5F, 0xD0, 0x68),

            Color.FromArgb(0xB4, 0xC8, 0xEB)
        };

        /// <summary>Les couleurs des chapeaux, dans l'ordre de la palette.</summary>
        private static readonly Color[] TeintesChapeaux =
        {

            ColorTranslator.FromHtml(StringResources.IT()), ColorTranslator.FromHtml(StringResources.It()), ColorTranslator.FromHtml(StringResources.IU()), ColorTranslator.FromHtml(StringResources.Iu()), ColorTranslator.FromHtml(StringResources.IV()), ColorTranslator.FromHtml(StringResources.Iv()), ColorTranslator.FromHtml(StringResources.IW()), ColorTranslator.FromHtml(StringResources.Iw()), ColorTranslator.FromHtml(StringResources.IX()), ColorTranslator.FromHtml(StringResources.Ix()), ColorTranslator.FromHtml(StringResources.IY()), ColorTranslator.FromHtml(StringResources.Iy())
        };

        /// <summary>Les chapeaux du chef d'équipe.</summary>
        private static readonly string[] ChapeauxPorteur = { StringResources.IZ(), StringResources.Iz(), StringResources.iA(), StringResources.ia(), StringResources.iB(), StringResources.ib(), StringResources.iC(), StringResources.ic() };

        /// <summary>Les chapeaux des ouvriers au travail.</summary>
        private static readonly string[] ChapeauxMacon =
        {

            StringResources.IC(), StringResources.iD(), StringResources.id(), StringResources.iE(), StringResources.ie(), StringResources.iF(), StringResources.ia()
        };

        /// <summary>Les chapeaux de l'ouvrier de bureau.</summary>
        private static readonly string[] ChapeauxBureau =
        {

            StringResources.Iz(), StringResources.iA(), StringResources.@if(), StringResources.iC(), StringResources.iD(), StringResources.iF(), StringResources.iG(), StringResources.id(), StringResources.ia(), StringResources.iE(), StringResources.ig(), StringResources.iH()
        };

        private static readonly Dictionary<string, TaskState[]> equipesVues = new();

        public static Equipment FichiersChoisis { get; set; } = Equipment.Taches;

        private static readonly Color DossierFond = Color.FromArgb(0x22, 0x3E, 0x6E);

        private static readonly Color DossierFace = Color.FromArgb(0x34, 0x6E, 0xD6);

        private static readonly Color DossierBord = Color.FromArgb(0x60, 0x9C, 0xFF);

        private static readonly Color Bois = Color.FromArgb(0x78, 0x5C, 0x3E);

        private static readonly Color Papier = Color.FromArgb(0xEB, 0xEB, 0xF0);

        private static readonly Dictionary<string, double> seules = new();

        private static readonly Dictionary<string, double> fusions = new();

        private static readonly HashSet<string> fusionsJouees = new();

        private static readonly Color[] CouleursConfettis = { Palette2.Vert, Palette2.Bleu, Palette2.Orange, Casque, Palette2.Rouge, Color.FromArgb(235, 235, 240) };

        private static readonly Font PoliceNotes = new(StringResources.fc(), 11f, FontStyle.Bold);

        private static readonly Font PoliceEcoute = new(StringResources.GetString164(), 8f);

        private static readonly Dictionary<string, Transition> suivisPreparatifs = new();

        private static readonly Dictionary<string, double> piquets = new();

        private static readonly HashSet<string> piquetsJoues = new();

        /// <summary>
        /// The timestamp starts at negative infinity, so any real time compares as later. The
        /// transition starts as a null reference despite its nullable type being silenced.
        /// </summary>
        private static ValueTuple<double, Transition?, SceneStyle> derniersPreparatifs = (double.NegativeInfinity, null!, SceneStyle.Chantier);

        private static readonly Dictionary<string, Lane> releves = new();

        private static readonly HashSet<string> equipesDejaVues = new();

        private static readonly Dictionary<string, (string equipe, Color couleur, double jusqu, double depuis)> bandeaux = new();

        private static readonly Dictionary<string, double> arrivees = new();

        private static readonly HashSet<object> visitesLues = new();

        /// <summary>
        /// Bitmaps are cached per pose kind and two pairs of integer coordinates, so each distinct
        /// combination is rendered only once and then reused.
        /// </summary>
        private static readonly Dictionary<(PoseKind motif, int c0, int r0, int c1, int r1), Bitmap> sprites = new();

        private static readonly Color FondCase = Color.FromArgb(0x26, 0x27, 0x2E);

        private static readonly Dictionary<string, VisitTracker> suivisEquipes = new();

        /// <summary>
        /// A ConditionalWeakTable does not keep its keys alive, so an entry disappears once its key
        /// object is no longer referenced elsewhere.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, VisitTracker> listesVues = new();

        private static readonly Color CouleurMessager = Color.FromArgb(0x60, 0xCC, 0xBC);

        /// <summary>La casquette du service de livraison.</summary>
        private static readonly Emblem CasquetteMessager = Emblems.FromName(StringResources.Iz(), Color.FromArgb(0xF0, 0x96, 0x3C));

        private static readonly Dictionary<string, double> zooms = new();

        private static readonly HashSet<string> zoomsJoues = new();

        /// <summary>
        /// An even value gives −9 and anything else gives 9; for example, 4.0 gives −9, and 3.0 or
        /// 2.5 gives 9.
        /// </summary>
        internal static float SwayOffset(double a) => a % 2 == 0 ? -9 : 9;

        /// <summary>
        /// Alternates the sign of Step on each tick by parity. Negative odd ticks also give +Step,
        /// because −3 % 2 is −1, not 0.
        /// </summary>
        private static float SwingOffset(long t, ref StepCounter p) => p.Step * (t % 2 == 0 ? -1 : 1);

        /// <summary>
        /// Counts arrivals since `arrivee` at one per `cadence`, minus the departures of three
        /// series spaced 0.3 apart with period `periode`. For example, with arrivee 0, cadence 0.5,
        /// premierDepart 0, periode 2 and s = 5, this gives 10 − (2 + 2 + 2) = 4.
        /// </summary>
        private static long TickCount(double s, ref Schedule p)
        {
            var t = (long)System.Math.Floor((s - p.arrivee) / p.cadence);
            // Math.Floor before the cast makes times before a series' start count as negative
            // departures rather than rounding toward zero.
            for (int i = 0; i < 3; i++) t -= (long)System.Math.Floor((s - p.premierDepart - i * 0.3) / p.periode);
            return t;
        }

        /// <summary>
        /// Turns the tick count into a number of visible slots between 0 and 5. With minimum 0 and
        /// 4 ticks the raw value 6 is capped at 5, and any negative result becomes 0.
        /// </summary>
        private static int VisibleSlots(double s, ref Schedule p) =>
            (int)System.Math.Clamp(2 - p.minimum + TickCount(s, ref p), 0, 5);

        /// <summary>Le bloc de l'escalier à sa position.</summary>
        private static RectangleF SlotRect(int n, ref Schedule p) => n < 3
            ? new(p.TaskX + 2 + n * LBloc, p.Ground - 3 - 6, LBloc, 6)
            : new(p.TaskX + 7 + (n - 3) * LBloc, p.Ground - 3 - 12, LBloc, 6);

        /// <summary>
        /// t is a fraction of a full turn. Subtracting π/2 puts t = 0 straight up, and since screen
        /// y points down, t = 0.25 points right, so the hand turns clockwise.
        /// </summary>
        private static void DrawClockHand(Pen j, double t, float r, ref DrawingContext p)
        {
            double a = t * System.Math.PI * 2 - System.Math.PI / 2;
            p.Canvas.DrawLine(j, p.CenterX, p.CenterY, p.CenterX + (float)System.Math.Cos(a) * r, p.CenterY + (float)System.Math.Sin(a) * r);
        }

        /// <summary>
        /// Rotates the offset (dx, dy) by the angle whose cosine and sine are given, scales it by
        /// echelle and adds the centre; the rotation happens before the scaling and translation.
        /// </summary>
        private static PointF TransformPoint(float dx, float dy, ref Transform q) => new PointF(
                q.centre.X + (dx * q.Cos - dy * q.Sin) * q.echelle,
                q.centre.Y + (dx * q.Sin + dy * q.Cos) * q.echelle);

        /// <summary>
        /// Wraps into [0, 1) for non-negative inputs. Each index is half a cycle apart, so Ratio
        /// 0.3 gives 0.6 for n = 0 and 0.1 for n = 1.
        /// </summary>
        private static double PhaseOf(int n, ref Load2 r) => (r.Ratio * 2 + n * 0.5) % 1.0;

        /// <summary>
        /// Counts the values (FinTournee − i × 0.5 + k) / 2 for each carrier i and k from 0 to 2
        /// that fall in (z, z2]. The lower bound is exclusive, so a value exactly on z is counted
        /// in the previous interval and not twice.
        /// </summary>
        private static int CountCarriers(double z, double z2, ref Load2 r)
        {
            int compte = 0;
            for (int i = 0; i < r.porteurs; i++)
                for (int k = 0; k < 3; k++)
                {
                    double fr = (FinTournee - i * 0.5 + k) / 2;
                    if (fr > z && fr <= z2) compte++;
                }
            return compte;
        }

        /// <summary>
        /// Converts a rectangle relative to the zone into absolute coordinates by offsetting it by
        /// the zone's origin; the size is unchanged.
        /// </summary>
        private static RectangleF PlaceRect(RectangleF rr, ref Area zm) => new(zm.zone.X + rr.X, zm.zone.Y + rr.Y, rr.Width, rr.Height);

        /// <summary>
        /// Oscillates around the span's midpoint by ± amplitude. Index2 shifts the phase so that
        /// different items do not move in step.
        /// </summary>
        private static float WobbleX(double t, ref Wave2 pp) => pp.X2 + pp.Length / 2f + pp.amplitude * (float)System.Math.Sin(t * 2.39 + pp.Index2);

        /// <summary>
        /// Returns the horizontal centre of column k; for example, gauche 10 and colonne 20 give 50
        /// for k = 1.
        /// </summary>
        private static float ColumnX(int k, ref Column p) => p.gauche + k * p.colonne + p.colonne / 2f;

        /// <summary>
        /// Places a point 3 pixels above the roof line at x, then moves it down by `leve`.
        /// </summary>
        private static PointF FacadePoint(float x, float leve, ref Column p) =>
                new PointF(x, p.facade.RoofHeightAt(x) - 3f + leve);

        /// <summary>
        /// A middle point is added only when the ridge lies strictly inside the span, so the curve
        /// follows the bend in the roof; otherwise a straight two-point segment is enough.
        /// </summary>
        private static PointF[] FacadeCurve(float y, ref Column p, ref Span2 s) =>
                p.facade.Milieu > s.Start && p.facade.Milieu < s.End
                ? new[] { FacadePoint(s.Start, y, ref p), FacadePoint(p.facade.Milieu, y, ref p), FacadePoint(s.End, y, ref p) }
                : new[] { FacadePoint(s.Start, y, ref p), FacadePoint(s.End, y, ref p) };

        /// <summary>
        /// Maps a rectangle from view coordinates into the zone. Each axis is shifted by the view
        /// origin and scaled separately, so non-uniform scaling is allowed.
        /// </summary>
        private static RectangleF MapRect(RectangleF f, ref Viewport cr) => new(
                cr.zone.X + (f.X - cr.View.X) * cr.ScaleX,
                cr.zone.Y + (f.Y - cr.View.Y) * cr.ScaleY,
                f.Width * cr.ScaleX, f.Height * cr.ScaleY);

        /// <summary>
        /// Moves from v1 to v2 over `durée`, starting at time t on the motion's clock. The fraction
        /// is clamped, so before t the result is v1 and after t + durée it is v2.
        /// </summary>
        private static float InterpolateTime(double t, double durée, float v1, float v2, ref Motion r) =>
                v1 + (v2 - v1) * (float)Ease(System.Math.Clamp((r.Elapsed - t) / durée, 0, 1));

        private static void DrawRider(float x, float y, ref Motion r)
        {
            // The icon faces +1 when y is at least x and −1 otherwise. The second argument only
            // decides the direction, and the icon is always placed at the motion's ground line.
            DrawIconWithBrush(r.Canvas, x, r.Ground, 34, Texte, r.Time * 14, PoseKind.Course, r.casque, null, y >= x ? 1 : -1);
        }

        /// <summary>Le voile noir qui recouvre un rectangle.</summary>
        private static void FillPanel(RectangleF f, double a, ref Canvas2 g)
        {
            // Nearly transparent fills and rectangles smaller than a pixel are skipped, which
            // avoids creating a brush for nothing visible.
            if (a <= 0.003 || f.Width < 1 || f.Height < 1) return;
            using var noir = new SolidBrush(WithAlpha(Fond, a));
            g.Canvas.FillRectangle(noir, f);
        }

        /// <summary>
        /// Returns 14 pixels above the seat of workstation k; k must be a valid index into postes.
        /// </summary>
        private static float SeatY(int k, ref Workstations z) => z.postes[k].Siege - 14;

        /// <summary>Le rectangle décalé horizontalement.</summary>
        internal static RectangleF ShiftRect(RectangleF r, float d) => new RectangleF(r.X + d, r.Y, r.Width, r.Height);

        /// <summary>
        /// Same parity rule as SwingOffset, using the pace's Step.
        /// </summary>
        private static float PendulumOffset(long tick, ref Pace cu) => cu.Step * (tick % 2 == 0 ? -1 : 1);

        /// <summary>Interpolation linéaire entre deux valeurs.</summary>
        private static float EaseValue(float a, float b, ref ProgressState p) => a + (b - a) * p.Progress;

        /// <summary>
        /// Per-key state for a team; End starts at negative infinity so that it compares as already
        /// past until it is set.
        /// </summary>
        private sealed class TeamTracker
        {
            public double LastSeen;
            public readonly HashSet<string> Connus = new();
            public readonly HashSet<string> Travaillaient = new();
            public readonly List<(string, double)> File = new();
            public double End = double.NegativeInfinity;
        }

        /// <summary>
        /// Debut stays null until a start is recorded, and ReflexionLe starts at negative infinity
        /// so that it reads as already elapsed.
        /// </summary>
        private sealed class StartTimer
        {
            public double? Debut;
            public double ReflexionLe = double.NegativeInfinity;
        }

        /// <summary>
        /// An immutable value type that groups the seat height, the top edge and three rectangles
        /// so that they can be passed together.
        /// </summary>
        private readonly record struct Layout(float Siege, float Top, RectangleF Plateau, RectangleF Ecran, RectangleF Zone);

        private sealed partial class Snapshot
        {
            public double Cordeau;
            public double Ombre;

            /// <summary>
            /// Array.Clone copies each nullable double, so the copy's arrays can be changed without
            /// affecting this snapshot. The two scalars are copied by value.
            /// </summary>
            public Snapshot Clone() => new Snapshot
            {
                Piquets = (double?[])Piquets.Clone(),
                Cordeau = Cordeau,
                Ombre = Ombre,
                Coup = (double?[])Coup.Clone()
            };
        }
    }
}
