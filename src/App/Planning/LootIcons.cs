/*
 * Decides which small loot icon, if any, goes on a planning slot, and draws that icon with GDI+.
 * RollLootKind seeds a Random from the slot, a 64-bit key and a salt fixed once per process, so
 * the same slot and key give the same roll for the whole run. DrawLoot then sends the chosen kind
 * to one of five private painters that share the gold colours and fonts below. The painters use a
 * time value to animate, so callers that want motion redraw with a growing time.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace App.Planning
{
    internal static class LootIcons
    {
        public const int Aucun = -1;
        public const int Nombre = 5;

        /// <summary>
        /// Computed once when the type is first used. Rolls stay stable within a run and usually
        /// change between runs, because the tick count differs.
        /// </summary>
        private static readonly int Sel = Environment.TickCount ^ 739982445;
        /// <summary>
        /// Probability that RollLootKind returns a loot kind instead of Aucun.
        /// </summary>
        private const double Chance = 0.03;
        /// <summary>
        /// Both fonts are static and shared by every draw call, so they are created once rather
        /// than per frame.
        /// </summary>
        private static readonly Font PoliceDollar = new Font(Resources.StringResources.fD(), 6.2f, FontStyle.Bold);
        private static readonly Font PoliceBloc = new Font(Resources.StringResources.fD(), 6.8f, FontStyle.Bold);
        private static readonly Color Or = Color.FromArgb(223, 176, 44);
        private static readonly Color OrClair = Color.FromArgb(250, 214, 110);
        private static readonly Color OrFonce = Color.FromArgb(170, 128, 20);

        /// <summary>
        /// When true, RollLootKind skips the random roll and returns 0 for every slot, which draws
        /// the chest.
        /// </summary>
        public static bool ToutEnCoffres { get; set; }

        /// <summary>
        /// Reduces the Unix seconds modulo int.MaxValue so they fit the int parameter, then treats
        /// the noise value as a hit below 0.05.
        /// </summary>
        public static bool RollTimeChance(DateTimeOffset time) => ClaudeRunner.SeasonalTheme.HashNoise((int)(time.ToUnixTimeSeconds() % 2147483647L), 5150, 0) < 0.05f;

        public static int RollLootKind(int slot, long key)
        {
            if (ToutEnCoffres)
                return 0;
            // Multiplication binds tighter than XOR, so the seed is (Sel*31) ^ ((slot+7)*6151) ^
            // (low key bits*92821) ^ (high key bits). Overflow wraps silently, and the key's high
            // half is folded in so keys that differ only above bit 31 still seed differently.
            var random = new Random(Sel * 31 ^ (slot + 7) * 6151 ^ (int)key * 92821 ^ (int)(key >> 32));
            // The first draw decides presence. For example, 0.02 passes and 0.5 returns Aucun, so
            // about 3% of slots get loot.
            if (random.NextDouble() >= Chance)
                return Aucun;
            // The second draw from the same Random picks a kind uniformly from 0 to Nombre-1.
            return random.Next(Nombre);
        }

        /// <summary>
        /// x is the horizontal centre and y is roughly the top of an icon about 12 units square.
        /// Aucun and any other kind outside 0 to 4 draw nothing.
        /// </summary>
        public static void DrawLoot(Graphics g, int kind, float x, float y, float time)
        {
            switch (kind)
            {
                case 0: DrawChest(g, x, y, time); break;
                case 1: DrawCoin(g, x, y, time); break;
                case 2: DrawWallet(g, x, y); break;
                case 3: DrawTrophy(g, x, y, time); break;
                case 4: DrawRainbowBlock(g, x, y, time); break;
            }
        }

        private static void DrawChest(Graphics g, float x, float y, float time)
        {
            using var bodyBrush = new SolidBrush(Color.FromArgb(139, 90, 43));
            using var lidBrush = new SolidBrush(Color.FromArgb(96, 60, 26));
            using var outlinePen = new Pen(Color.FromArgb(70, 42, 16), 1f);
            PointF[] lid =
            [
                new(x - 6f, y + 4f),
                new(x + 6f, y + 4f),
                new(x + 5f, y - 1.5f),
                new(x - 5f, y - 1.5f)
            ];
            // The lid and gold ellipse are drawn before the body, so the body covers the ellipse's
            // lower half and only the top of the gold shows above the rim.
            g.FillPolygon(lidBrush, lid);
            g.DrawPolygon(outlinePen, lid);
            using (var goldBrush = new SolidBrush(Or))
                g.FillEllipse(goldBrush, x - 5.5f, y + 2.6f, 11f, 3.4f);
            var body = new RectangleF(x - 6f, y + 4f, 12f, 7f);
            g.FillRectangle(bodyBrush, body);
            g.DrawRectangle(outlinePen, body.X, body.Y, body.Width, body.Height);
            using var bandBrush = new SolidBrush(OrFonce);
            // A dark band across the body, followed by a small latch at its centre.
            g.FillRectangle(bandBrush, x - 6f, y + 6.6f, 12f, 1.1f);
            g.FillRectangle(bandBrush, x - 1.2f, y + 5.4f, 2.4f, 2.6f);
        }

        private static void DrawCoin(Graphics g, float x, float y, float time)
        {
            // |cos| keeps the scale between 0.2 and 1, so the coin narrows and widens but never
            // collapses. At time 0 it is full width, and near time 0.49 it reaches 0.2.
            var spin = (float)Math.Abs(Math.Cos(time * 3.2)) * 0.8f + 0.2f;
            // The transform is applied around the coin's centre (x, y+5.5) and undone by Restore,
            // so the caller's Graphics transform is left as it was.
            var state = g.Save();
            g.TranslateTransform(x, y + 5.5f);
            g.ScaleTransform(spin, 1f);
            using (var edgeBrush = new SolidBrush(OrFonce))
                g.FillEllipse(edgeBrush, -5.6f, -5.6f, 11.2f, 11.2f);
            using (var faceBrush = new SolidBrush(Or))
                g.FillEllipse(faceBrush, -5f, -5.4f, 10f, 10.6f);
            // The text is skipped while the coin is narrow, which happens when |cos| is at or
            // below 0.3125, so it is not drawn squashed nearly edge-on.
            if (spin > 0.45f)
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                using var textBrush = new SolidBrush(Color.White);
                using var format = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                g.DrawString(Resources.StringResources.BKL(), PoliceDollar, textBrush, new RectangleF(-5f, -5.6f, 10f, 11f), format);
            }
            g.Restore(state);
        }

        private static void DrawWallet(Graphics g, float x, float y)
        {
            // The note is drawn first and the wallet body covers its lower part, leaving only the
            // top strip showing.
            using (var noteBrush = new SolidBrush(Color.FromArgb(89, 179, 107)))
                g.FillRectangle(noteBrush, x - 4f, y - 0.5f, 7.5f, 4.5f);
            using (var notePen = new Pen(Color.FromArgb(46, 120, 60), 0.8f))
                g.DrawLine(notePen, x - 2.5f, y + 1f, x + 2f, y + 1f);
            using (var walletPath = CreateRoundedRect(new RectangleF(x - 6f, y + 2.5f, 12f, 8f), 2f))
            {
                using (var walletBrush = new SolidBrush(Color.FromArgb(110, 66, 32)))
                {
                    g.FillPath(walletBrush, walletPath);
                    using var walletPen = new Pen(Color.FromArgb(70, 40, 18), 1f);
                    g.DrawPath(walletPen, walletPath);
                }
            }
            // The flap is painted over the top 3 units of the rounded body, and the clasp sits
            // across the flap's lower edge.
            using var flapBrush = new SolidBrush(Color.FromArgb(86, 50, 24));
            g.FillRectangle(flapBrush, x - 6f, y + 2.5f, 12f, 3f);
            using var claspBrush = new SolidBrush(OrClair);
            g.FillEllipse(claspBrush, x + 2.5f, y + 4.4f, 2.6f, 2.6f);
        }

        private static void DrawTrophy(Graphics g, float x, float y, float time)
        {
            using var goldBrush = new SolidBrush(Or);
            using (var darkGoldBrush = new SolidBrush(OrFonce))
            {
                PointF[] cup =
                [
                    new(x - 5f, y + 1.5f),
                    new(x + 5f, y + 1.5f),
                    new(x + 2.6f, y + 6.4f),
                    new(x - 2.6f, y + 6.4f)
                ];
                g.FillPolygon(goldBrush, cup);
                // A darker ellipse over the cup's top edge forms the rim.
                g.FillEllipse(darkGoldBrush, x - 5f, y, 10f, 3f);
                using (var shineBrush = new SolidBrush(Color.FromArgb(160, OrClair)))
                    g.FillRectangle(shineBrush, x - 3f, y + 2.5f, 1.2f, 3f);
                g.FillRectangle(goldBrush, x - 0.9f, y + 6.2f, 1.8f, 2.8f);
                g.FillEllipse(darkGoldBrush, x - 3.6f, y + 8.4f, 7.2f, 2.6f);
                using (var gemBrush = new SolidBrush(Color.FromArgb(229, 72, 77)))
                    g.FillEllipse(gemBrush, x - 1.1f, y + 3f, 2.2f, 2.2f);
            }
            // Negative sine is clamped to 0, so the sparkle appears only during the top of each
            // positive half-wave.
            var sparkle = (float)Math.Max(0.0, Math.Sin(time * 2.6));
            if (sparkle > 0.6f)
            {
                // Grows the cross from 0 to 2.6 as the sparkle rises from 0.6 to 1. For example, a
                // sparkle of 0.8 gives a half-length of 1.3.
                var size = 2.6f * (sparkle - 0.6f) / 0.4f;
                using var sparklePen = new Pen(Color.FromArgb(230, Color.White), 0.9f);
                g.DrawLine(sparklePen, x + 4f - size, y - 0.5f, x + 4f + size, y - 0.5f);
                g.DrawLine(sparklePen, x + 4f, y - 0.5f - size, x + 4f, y - 0.5f + size);
            }
        }

        private static void DrawRainbowBlock(Graphics g, float x, float y, float time)
        {
            var bounds = new RectangleF(x - 5.5f, y, 11f, 11f);
            using var blockPath = CreateRoundedRect(bounds, 2.4f);
            // For non-negative time the offset is in [0, 22), equal to one gradient period, so the
            // pattern scrolls right and repeats. For example, time 1 gives an offset of 9.
            var offset = time * 9f % 22f;
            // The Red and Red endpoints are placeholders, because InterpolationColors replaces
            // them. The gradient rectangle is 22 wide, twice the block width, so the block shows
            // half a rainbow at a time.
            using (var rainbowBrush = new LinearGradientBrush(new RectangleF(bounds.X - 22f + offset, bounds.Y, 22f, bounds.Height), Color.Red, Color.Red, LinearGradientMode.Horizontal))
            {
                // Seven colours at even sixths, starting and ending with red, so neighbouring
                // tiles join without a seam.
                rainbowBrush.InterpolationColors = new ColorBlend
                {
                    Colors =
                    [
                        Color.Red,
                        Color.Magenta,
                        Color.Blue,
                        Color.Cyan,
                        Color.Lime,
                        Color.Yellow,
                        Color.Red
                    ],
                    Positions =
                    [
                        0f,
                        0.16666667f,
                        0.33333334f,
                        0.5f,
                        0.6666667f,
                        0.8333333f,
                        1f
                    ]
                };
                // Tile repeats the gradient beyond its rectangle. Without it, the parts of the
                // block outside the shifted rectangle would not continue the pattern.
                rainbowBrush.WrapMode = WrapMode.Tile;
                g.FillPath(rainbowBrush, blockPath);
            }
            using (var outlinePen = new Pen(Color.Black, 1.4f))
                g.DrawPath(outlinePen, blockPath);
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            // A blue copy offset by 0.7 units is drawn first, then white text on the exact bounds
            // goes over it as a drop shadow.
            using (var shadowBrush = new SolidBrush(Color.FromArgb(0, 119, 200)))
                g.DrawString(Resources.StringResources.KF(), PoliceBloc, shadowBrush, new RectangleF(bounds.X + 0.7f, bounds.Y + 0.7f, bounds.Width, bounds.Height), format);
            using (var textBrush = new SolidBrush(Color.White))
                g.DrawString(Resources.StringResources.KF(), PoliceBloc, textBrush, bounds, format);
        }

        /// <summary>
        /// Traces the corners clockwise from the top-left. Each AddArc is joined to the previous
        /// one by a straight edge. The caller owns the returned path and disposes it, and the
        /// radius is expected to be at most half the smaller side.
        /// </summary>
        private static GraphicsPath CreateRoundedRect(RectangleF bounds, float radius)
        {
            var graphicsPath = new GraphicsPath();
            float diameter = radius * 2f;
            graphicsPath.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
            graphicsPath.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
            graphicsPath.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            graphicsPath.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            graphicsPath.CloseFigure();
            return graphicsPath;
        }
    }
}
