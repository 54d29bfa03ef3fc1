/*
 * Describes boat liveries as lists of simple vector shapes and paints them with System.Drawing.
 * GenerateEmblem makes a seeded random choice of a model index and a color from Couleurs, or
 * returns Aucun. FromName rebuilds an Emblem from a model Name. Draw looks up the index in Modeles
 * and resolves each part's tint string against the emblem color through ResolveTint. It then maps
 * the part's coordinates through a mirroring transform and fills or strokes the parts in array
 * order. The fixes dictionary is shared by all calls and caches colors parsed from tint strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using Resources;

namespace App.Drawing;

/// <summary>Livrées des bateaux : quelques figures simples par modèle, chacune
/// avec une teinte dont la couleur est dérivée de la couleur du bateau.</summary>
internal static class Emblems
{
    /// <summary>Une figure de la livrée : forme de coordonnées relatives au bateau
    /// (miroitées vers tribord par multiplication de x par le sens). Polygone =
    /// suite de paires x,y ; Ellipse = [cx,cy,rx,ry] ; Dome = demi-disque porté
    /// par son diamètre ; Anneau = [cx,cy,rx,ry,épaisseur] ; Trait = épaisseur
    /// puis paires x,y ; Helice = [cx,cy,rayon] (pale pivotante).</summary>
    private sealed class ModelPart
    {
        /// <summary>
        /// Keeps the params array as passed, so the meaning of each number depends on kind.
        /// Polygone takes pairs; Trait takes a width followed by pairs; Ellipse, Dome, Anneau and
        /// Helice read fixed positions.
        /// </summary>
        public ModelPart(ShapeKind kind, string tint, params float[] coordinates)
        {
            Forme = kind;
            Teinte = tint;
            Coordinates = coordinates;
        }

        public ShapeKind Forme { get; }
        /// <summary>
        /// Compared against a few StringResources values in ResolveTint; any other string is parsed
        /// as an HTML color.
        /// </summary>
        public string Teinte { get; }
        /// <summary>
        /// x values are mirrored by Draw, y values are not; negative y places a shape above the
        /// origin on screen, because screen y grows downward.
        /// </summary>
        public float[] Coordinates { get; }
    }

    /// <summary>
    /// Each value selects one branch of the switch in Draw; a value with no branch is skipped
    /// without drawing.
    /// </summary>
    private enum ShapeKind
    {
        Polygone,
        Ellipse,
        Dome,
        Anneau,
        Trait,
        Helice
    }

    /// <summary>
    /// Name is the key used by FromName; the model's position in Modeles is the number stored in
    /// Emblem.Modele.
    /// </summary>
    private sealed record Modele(string Name, ModelPart[] Morceaux);

    /// <summary>
    /// GenerateEmblem compares its first NextDouble against this value, so 0.4 gives about 40% of
    /// seeds a livery.
    /// </summary>
    private const double Chance = 0.4;

    /// <summary>
    /// Twelve colors parsed from HTML strings when the type is initialized; GenerateEmblem picks
    /// one of them uniformly.
    /// </summary>
    private static readonly Color[] Couleurs =
    [
        ColorTranslator.FromHtml(StringResources.iJ()), ColorTranslator.FromHtml(StringResources.ij()),
        ColorTranslator.FromHtml(StringResources.iK()), ColorTranslator.FromHtml(StringResources.ik()),
        ColorTranslator.FromHtml(StringResources.iL()), ColorTranslator.FromHtml(StringResources.il()),
        ColorTranslator.FromHtml(StringResources.iM()), ColorTranslator.FromHtml(StringResources.im()),
        ColorTranslator.FromHtml(StringResources.iN()), ColorTranslator.FromHtml(StringResources.@in()),
        ColorTranslator.FromHtml(StringResources.iO()), ColorTranslator.FromHtml(StringResources.Iw())
    ];

    /// <summary>
    /// Taken once at type initialization, so a given index and key give the same livery throughout
    /// one run and usually a different one in the next run.
    /// </summary>
    private static readonly int Sel = Environment.TickCount;
    /// <summary>
    /// Modele -1 is outside Modeles, so Draw returns at once for this value and FromName returns it
    /// for an unknown name.
    /// </summary>
    public static readonly Emblem Aucun = new(-1, Color.Empty);

    /// <summary>
    /// Grows by one entry per distinct unrecognised tint string, so each HTML string is parsed only
    /// once.
    /// </summary>
    private static readonly Dictionary<string, Color> fixes = new();
    /// <summary>
    /// An Emblem stores only an index into this array. Reordering entries changes what existing
    /// Emblem values draw. Adding entries also changes which model GenerateEmblem picks for a given
    /// seed. Within each model, later parts are painted over earlier ones.
    /// </summary>
    private static readonly Modele[] Modeles =
    [
        new(StringResources.Iz(),
        [
            new(ShapeKind.Dome, StringResources.ii(), 0, -2.6f, 4.6f, 3.6f),
            new(ShapeKind.Polygone, StringResources.GetString349(), 1.6f, -3, 8.2f, -2.6f, 8.2f, -1.6f, 1.6f, -1.8f),
            new(ShapeKind.Ellipse, StringResources.GetString349(), 0, -6.2f, 0.8f, 0.6f)
        ]),
        new(StringResources.iB(),
        [
            new(ShapeKind.Dome, StringResources.ii(), 0, -2.6f, 4.6f, 3.6f),
            new(ShapeKind.Polygone, StringResources.GetString349(), -1.6f, -3, -7.6f, -2.8f, -7.6f, -1.8f, -1.6f, -1.8f),
            new(ShapeKind.Ellipse, StringResources.GetString349(), 0, -6.2f, 0.8f, 0.6f)
        ]),
        new(StringResources.@if(),
        [
            new(ShapeKind.Polygone, StringResources.ii(), -3.8f, -12.4f, 3.8f, -12.4f, 3.8f, -4, -3.8f, -4),
            new(ShapeKind.Polygone, StringResources.GetString350(), -3.8f, -6.4f, 3.8f, -6.4f, 3.8f, -4.8f, -3.8f, -4.8f),
            new(ShapeKind.Polygone, StringResources.GetString349(), -6.2f, -4.4f, 6.2f, -4.4f, 6.2f, -3, -6.2f, -3)
        ]),
        new(StringResources.Is(),
        [
            new(ShapeKind.Dome, StringResources.ii(), 0, -3.6f, 4.2f, 5),
            new(ShapeKind.Polygone, StringResources.GetString349(), -4.2f, -5, 4.2f, -5, 4.2f, -3.8f, -4.2f, -3.8f),
            new(ShapeKind.Ellipse, StringResources.ii(), 0, -3.6f, 6.2f, 1.3f)
        ]),
        new(StringResources.iC(),
        [
            new(ShapeKind.Dome, StringResources.ii(), 0, -2.2f, 4.8f, 4.6f),
            new(ShapeKind.Polygone, StringResources.GetString350(), -5, -3.2f, 5, -3.2f, 5, -1.4f, -5, -1.4f),
            new(ShapeKind.Ellipse, StringResources.GetString350(), 0, -7.6f, 1.9f, 1.9f)
        ]),
        new(StringResources.io(),
        [
            new(ShapeKind.Polygone, StringResources.ii(), -3.6f, -3.4f, 3.6f, -3.4f, 0.4f, -13.4f),
            new(ShapeKind.Trait, StringResources.GetString350(), 1.2f, -2.5f, -6, 2.4f, -6.4f),
            new(ShapeKind.Trait, StringResources.GetString350(), 1.2f, -1.3f, -9.2f, 1.5f, -9.6f),
            new(ShapeKind.Ellipse, StringResources.iK(), 0.4f, -13.6f, 1.5f, 1.5f)
        ]),
        new(StringResources.iH(),
        [
            new(ShapeKind.Polygone, StringResources.iK(), -4.6f, -3.2f, 4.6f, -3.2f, 4.8f, -9.2f, 2.3f, -6.2f, 0, -10.4f, -2.3f, -6.2f, -4.8f, -9.2f),
            new(ShapeKind.Trait, StringResources.iP(), 1, -4.6f, -3.8f, 4.6f, -3.8f),
            new(ShapeKind.Ellipse, StringResources.iJ(), 0, -5.6f, 1.1f, 1.1f)
        ]),
        new(StringResources.iD(),
        [
            new(ShapeKind.Polygone, StringResources.ii(), -3.6f, -3.6f, 3.6f, -3.6f, 3.2f, -8.8f, 0, -7.8f, -3.2f, -8.8f),
            new(ShapeKind.Polygone, StringResources.GetString349(), -3.6f, -5, 3.6f, -5, 3.6f, -3.8f, -3.6f, -3.8f),
            new(ShapeKind.Polygone, StringResources.GetString349(), -7.4f, -5.6f, -5, -3.4f, 5, -3.4f, 7.4f, -5.6f, 5.2f, -2.4f, -5.2f, -2.4f)
        ]),
        new(StringResources.iA(),
        [
            new(ShapeKind.Ellipse, StringResources.ii(), -0.8f, -4, 5.6f, 2.4f),
            new(ShapeKind.Trait, StringResources.GetString349(), 1.2f, -0.8f, -6.2f, -0.5f, -7.8f)
        ]),
        new(StringResources.IC(),
        [
            new(ShapeKind.Dome, StringResources.ii(), 0, -2.8f, 4.7f, 4.6f),
            new(ShapeKind.Trait, StringResources.GetString350(), 1.4f, 0, -7.2f, 0, -3.2f),
            new(ShapeKind.Polygone, StringResources.GetString349(), -6, -3.2f, 6.8f, -3.2f, 6.8f, -1.9f, -6, -1.9f)
        ]),
        new(StringResources.ig(),
        [
            new(ShapeKind.Polygone, StringResources.ii(), -3.8f, -3.8f, 3.8f, -3.8f, -1.8f, -15.4f),
            new(ShapeKind.Ellipse, StringResources.iK(), 0, -7.6f, 1.1f, 1.1f),
            new(ShapeKind.Ellipse, StringResources.GetString349(), 0, -3.6f, 6.4f, 1.4f)
        ]),
        new(StringResources.iG(),
        [
            new(ShapeKind.Ellipse, StringResources.ip(), -2.5f, -8.6f, 2.7f, 2.7f),
            new(ShapeKind.Ellipse, StringResources.ip(), 2.5f, -8.6f, 2.7f, 2.7f),
            new(ShapeKind.Ellipse, StringResources.ip(), 0, -10, 3, 2.8f),
            new(ShapeKind.Polygone, StringResources.ip(), -3.8f, -8, 3.8f, -8, 3.8f, -3.2f, -3.8f, -3.2f),
            new(ShapeKind.Trait, StringResources.iQ(), 1, -3.8f, -5, 3.8f, -5)
        ]),
        new(StringResources.iE(),
        [
            new(ShapeKind.Dome, StringResources.ii(), 0, -2.6f, 4.6f, 3.9f),
            new(ShapeKind.Trait, StringResources.GetString349(), 1.2f, 0, -6.4f, 0, -8.8f),
            new(ShapeKind.Helice, StringResources.GetString350(), 0, -9, 5.2f),
            new(ShapeKind.Ellipse, StringResources.GetString349(), 0, -9, 0.9f, 0.9f)
        ]),
        new(StringResources.ia(),
        [
            new(ShapeKind.Polygone, StringResources.ii(), -3.8f, -3.6f, 3.8f, -3.6f, 3, -8.2f, -3, -8.2f),
            new(ShapeKind.Polygone, StringResources.GetString349(), -6.2f, -2, 6.2f, -2, 4, -4, -4, -4)
        ]),
        new(StringResources.IZ(),
        [
            new(ShapeKind.Polygone, StringResources.ii(), -4.4f, -2.6f, 4.4f, -2.6f, 4.4f, -0.8f, -4.4f, -0.8f),
            new(ShapeKind.Trait, StringResources.ii(), 1.2f, -4, -1.6f, -7.4f, 0.6f),
            new(ShapeKind.Trait, StringResources.GetString349(), 1.2f, -4, -1.6f, -7.6f, -2.8f)
        ]),
        new(StringResources.iq(),
        [
            new(ShapeKind.Trait, StringResources.GetString349(), 1, -1.4f, -3.8f, -3.2f, -9.2f),
            new(ShapeKind.Trait, StringResources.GetString349(), 1, 1.4f, -3.8f, 3.2f, -9.2f),
            new(ShapeKind.Ellipse, StringResources.ii(), -3.2f, -9.4f, 1.5f, 1.5f),
            new(ShapeKind.Ellipse, StringResources.ii(), 3.2f, -9.4f, 1.5f, 1.5f)
        ]),
        new(StringResources.iR(),
        [
            new(ShapeKind.Anneau, StringResources.iK(), 0, -8, 4.8f, 1.5f, 1.5f)
        ]),
        new(StringResources.ib(),
        [
            new(ShapeKind.Dome, StringResources.ir(), 0, -3.6f, 3.8f, 4),
            new(ShapeKind.Polygone, StringResources.ii(), -3.7f, -5.9f, 3.7f, -5.9f, 3.7f, -4.5f, -3.7f, -4.5f),
            new(ShapeKind.Ellipse, StringResources.iS(), 0, -3.4f, 7.2f, 1.6f)
        ]),
        new(StringResources.@is(),
        [
            new(ShapeKind.Polygone, StringResources.ii(), -4.4f, -3.4f, 4.4f, -3.4f, 1, -9.6f, -5.4f, -11.2f),
            new(ShapeKind.Polygone, StringResources.ip(), -4.9f, -4.6f, 4.9f, -4.6f, 4.9f, -2.6f, -4.9f, -2.6f),
            new(ShapeKind.Ellipse, StringResources.ip(), -5.6f, -10.8f, 1.8f, 1.8f)
        ]),
        new(StringResources.iF(),
        [
            new(ShapeKind.Polygone, StringResources.ii(), -3, -3.6f, 3, -3.6f, 2.4f, -9.2f, -2.4f, -9.2f),
            new(ShapeKind.Trait, StringResources.GetString349(), 1, 0, -9.2f, -2.8f, -8.4f, -3.4f, -5.4f),
            new(ShapeKind.Ellipse, StringResources.GetString349(), -3.4f, -5.2f, 0.9f, 0.9f)
        ]),
        new(StringResources.id(),
        [
            new(ShapeKind.Polygone, StringResources.iT(), -3.6f, -4.2f, -6.6f, -5.6f, -6.8f, -10.2f, -5.4f, -7, -3.2f, -5.8f),
            new(ShapeKind.Polygone, StringResources.iT(), 3.6f, -4.2f, 6.6f, -5.6f, 6.8f, -10.2f, 5.4f, -7, 3.2f, -5.8f),
            new(ShapeKind.Dome, StringResources.it(), 0, -2.6f, 4.7f, 4.4f),
            new(ShapeKind.Polygone, StringResources.iU(), -4.9f, -3.2f, 4.9f, -3.2f, 4.9f, -1.9f, -4.9f, -1.9f),
            new(ShapeKind.Trait, StringResources.iU(), 1, 0, -7, 0, -3.2f)
        ]),
        new(StringResources.ie(),
        [
            new(ShapeKind.Polygone, StringResources.iu(), -7, -3.8f, 7, -3.8f, 4.6f, -9.2f, 2, -6.8f, 0, -9.8f, -2, -6.8f, -4.6f, -9.2f),
            new(ShapeKind.Trait, StringResources.iK(), 1, -6.6f, -4, 6.6f, -4),
            new(ShapeKind.Ellipse, StringResources.ip(), 0, -6.4f, 1.1f, 1)
        ]),
        new(StringResources.iV(),
        [
            new(ShapeKind.Polygone, StringResources.GetString349(), -3.4f, -5.8f, 3.4f, -5.8f, 3.4f, -3.2f, -3.4f, -3.2f),
            new(ShapeKind.Polygone, StringResources.ii(), -6.6f, -6.4f, 0, -8.8f, 6.6f, -6.4f, 0, -4.2f),
            new(ShapeKind.Trait, StringResources.iK(), 1, 0, -6.4f, 5.2f, -6, 5.4f, -2.2f)
        ]),
        new(StringResources.ic(),
        [
            new(ShapeKind.Ellipse, StringResources.ii(), 4.1f, -5, 1.4f, 1.4f),
            new(ShapeKind.Ellipse, StringResources.ii(), 1.1f, -5, 1.4f, 1.4f),
            new(ShapeKind.Ellipse, StringResources.ii(), 2.6f, -6.5f, 1.4f, 1.4f),
            new(ShapeKind.Ellipse, StringResources.ii(), 2.6f, -3.5f, 1.4f, 1.4f),
            new(ShapeKind.Ellipse, StringResources.iK(), 2.6f, -5, 1, 1)
        ])
    ];

    /// <summary>Tire une livrée au hasard (40% de chance d'en avoir une). La graine
    /// combine le sel de la session, l'index et la clé donnés.</summary>
    public static Emblem GenerateEmblem(int index, long key)
    {
        // Multiplication binds tighter than ^, so four products are XORed: salt*397,
        // (index+1)*7919, low key bits*104729 and the high 32 key bits. unchecked lets the
        // products wrap instead of throwing. The +1 keeps index 0 from zeroing its term.
        Random random = new(unchecked(Sel * 397 ^ (index + 1) * 7919 ^ (int)key * 104729 ^ (int)(key >> 32)));
        // The draws run in a fixed order: chance, then model, then color. Changing that order or
        // the array lengths changes the livery produced by the same seed.
        return random.NextDouble() >= Chance
            ? Aucun
            : new Emblem(random.Next(Modeles.Length), Couleurs[random.Next(Couleurs.Length)]);
    }

    /// <summary>Reconstitue une livrée depuis le nom du modèle et la couleur. Le
    /// modèle inconnu donne la livrée vide.</summary>
    public static Emblem FromName(string name, Color color)
    {
        // Uses an ordinal, case-sensitive comparison and returns the first match, so with a
        // duplicate Name the earlier model wins; no match gives -1.
        int index = Array.FindIndex(Modeles, model => model.Name == name);
        // The color is kept as given and is not checked against Couleurs.
        return index < 0 ? Aucun : new Emblem(index, color);
    }

    /// <summary>Dessine la livrée dans un repère de coordonnées relatif au bateau,
    /// symétrisé selon <paramref name="direction"/>.</summary>
    public static void Draw(Graphics graphics, Emblem emblem, float originX, float originY, int direction, float time)
    {
        // Mirrors only x: with originX 100, direction -1 and dx 8.2 the point lands at x 91.8. A
        // direction of 1 leaves the shape as written.
        void Pt(float dx, float dy, out PointF point)
        {
            point = new PointF(originX + direction * dx, originY + dy);
        }

        // Guards against Aucun and any other index outside Modeles, which would otherwise throw on
        // the array lookup.
        if (emblem.Modele < 0 || emblem.Modele >= Modeles.Length) return;
        foreach (ModelPart part in Modeles[emblem.Modele].Morceaux)
        {
            // Resolved per part, so one model can mix the boat color, its darker and lighter
            // variants, and fixed colors.
            Color color = ResolveTint(part.Teinte, emblem.Couleur);
            float[] coords = part.Coordinates;
            switch (part.Forme)
            {
                case ShapeKind.Polygone:
                {
                    // Integer division drops an unpaired trailing number; FillPolygon closes the
                    // outline back to the first point.
                    PointF[] points = new PointF[coords.Length / 2];
                    for (int i = 0; i < points.Length; i++) Pt(coords[2 * i], coords[2 * i + 1], out points[i]);
                    using SolidBrush brush = new(color);
                    graphics.FillPolygon(brush, points);
                    break;
                }
                case ShapeKind.Ellipse:
                {
                    Pt(coords[0], coords[1], out PointF center);
                    using SolidBrush brush = new(color);
                    // coords[2] and coords[3] are radii, so the bounding box is twice as wide and
                    // tall as them, centred on the mirrored point.
                    graphics.FillEllipse(brush, center.X - coords[2], center.Y - coords[3], 2 * coords[2], 2 * coords[3]);
                    break;
                }
                case ShapeKind.Dome:
                {
                    // Seventeen points sweep the upper half of an ellipse from angle π to 2π. For
                    // 0,-2.6,4.6,3.6 the points run from (-4.6,-2.6) through the top at (0,-6.2)
                    // to (4.6,-2.6).
                    PointF[] points = new PointF[17];
                    for (int i = 0; i < points.Length; i++)
                    {
                        double angle = Math.PI + Math.PI * i / 16;
                        Pt(coords[0] + coords[2] * (float)Math.Cos(angle), coords[1] + coords[3] * (float)Math.Sin(angle),
                            out points[i]);
                    }
                    using SolidBrush brush = new(color);
                    // Filling joins the last point back to the first along the diameter, which
                    // gives the flat base of the half-disc.
                    graphics.FillPolygon(brush, points);
                    break;
                }
                case ShapeKind.Anneau:
                {
                    Pt(coords[0], coords[1], out PointF center);
                    using Pen pen = new(color, coords[4]);
                    graphics.DrawEllipse(pen, center.X - coords[2], center.Y - coords[3], 2 * coords[2], 2 * coords[3]);
                    break;
                }
                case ShapeKind.Trait:
                {
                    // The first number is the pen width, so the points start at index 1. For
                    // example, 1.2,-2.5,-6,2.4,-6.4 gives two points. DrawLines needs at least two
                    // points, so a Trait needs at least five numbers.
                    PointF[] points = new PointF[(coords.Length - 1) / 2];
                    for (int i = 0; i < points.Length; i++)
                        Pt(coords[1 + 2 * i], coords[2 + 2 * i], out points[i]);
                    using Pen pen = new(color, coords[0])
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round,
                        LineJoin = LineJoin.Round
                    };
                    // Round caps and joins keep short strokes and sharp bends from showing square
                    // ends.
                    graphics.DrawLines(pen, points);
                    break;
                }
                case ShapeKind.Helice:
                {
                    // The segment's half-length swings between +radius and -radius with a period
                    // of 2π/22 ≈ 0.29 time units. At time 0 with radius 5.2, the blade runs from
                    // x-5.2 to x+5.2.
                    float half = (float)Math.Cos(time * 22) * coords[2]; // balancement rapide des pales
                    Pt(coords[0] - half, coords[1], out PointF start);
                    Pt(coords[0] + half, coords[1], out PointF end);
                    using Pen pen = new(color, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                    graphics.DrawLine(pen, start, end);
                    break;
                }
            }
        }
    }

    /// <summary>La teinte d'un morceau : la couleur du bateau, son ombre (-38%) ou
    /// éclaircie (+45%), sinon une couleur HTML (#rrggbb).</summary>
    private static Color ResolveTint(string tint, Color baseColor)
    {
        // The darker variant scales each channel by 0.62, so R 200 becomes 124. The lighter
        // variant moves each channel 45% of the way to 255, so R 200 becomes 200 + (int)(55×0.45)
        // = 224. Both variants use FromArgb with three channels, which sets alpha to 255. The
        // plain base tint keeps the base color's alpha. Any other string is parsed with FromHtml
        // on first use and then read from fixes.
        return tint switch
        {
            var _ when tint == StringResources.ii() => baseColor,
            var _ when tint == StringResources.GetString349() => Color.FromArgb((int)(baseColor.R * 0.62f), (int)(baseColor.G * 0.62f),
                (int)(baseColor.B * 0.62f)),
            var _ when tint == StringResources.GetString350() => Color.FromArgb(baseColor.R + (int)((255 - baseColor.R) * 0.45f),
                baseColor.G + (int)((255 - baseColor.G) * 0.45f), baseColor.B + (int)((255 - baseColor.B) * 0.45f)),
            _ => fixes.TryGetValue(tint, out Color cached) ? cached : fixes[tint] = ColorTranslator.FromHtml(tint)
        };
    }
}
