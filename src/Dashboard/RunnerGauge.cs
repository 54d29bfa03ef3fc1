/*
 * Draws an animated progress panel for one ProjectRun: a dark rounded backdrop, two stick figures,
 * a caption line with the project and step on the left and the percentage or a final state on the
 * right, and a green bar under it. ShowItem stores the run and switches visibility and the 33 ms
 * timer together. Each tick only invalidates, and OnPaint rebuilds every pose from the stopwatch's
 * elapsed seconds, so the motion follows real time rather than the frame count. Once EndedAt has a
 * value, the notebook figure is drawn as full whatever Valeur holds.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

// Indicateur d'avancement du job en cours. Animé : le mineur « parle » dans une
// bulle, le pharmacien remplit son carnet, et une barre de progression suit.
namespace Dashboard
{
    internal sealed class RunnerGauge : Control
    {
        // rayon du crâne
        private const float Tete = 3.8f;

        /// <summary>
        /// The run on display; when it is null, OnPaint only clears the background.
        /// </summary>
        private ProjectRun verification;
        /// <summary>
        /// 33 ms gives about 30 repaints per second; the timer runs only while a run is set.
        /// </summary>
        private readonly System.Windows.Forms.Timer minuterie = new() { Interval = 33 };
        /// <summary>
        /// Started at construction and never reset, so the animation phase and the rotating phrase
        /// continue across ShowItem calls.
        /// </summary>
        private readonly Stopwatch horloge = Stopwatch.StartNew();

        // Phrases prononcées, qui défilent.
        private static readonly string[] Paroles =
        {
            StringResources.GetString3530(), StringResources.GetString3531(),
            StringResources.GetString3532(), StringResources.GetString3533(),
            StringResources.GetString3534(), StringResources.GetString3535(),
            StringResources.GetString3536(), StringResources.GetString3537(),
        };

        public RunnerGauge()
        {
            // Double buffering and user painting keep the frequent full redraws from flickering;
            // ResizeRedraw repaints the whole control when its size changes.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            Visible = false;
            Height = ZoomState.ScaleValue(175);
            // aucune marge autour de la bande
            Margin = Padding.Empty;
            // The tick carries no state; everything moving is computed from the clock inside
            // OnPaint.
            minuterie.Tick += (_, _) => Invalidate();
        }

        public void ShowItem(ProjectRun v)
        {
            verification = v;
            // masqué sans vérification : rien ne réserve d'espace
            Visible = v != null;
            // The height is set again on every call, so it picks up the current ZoomState scale.
            Height = ZoomState.ScaleValue(175);
            // Stopping the timer with a null run means a hidden gauge causes no repaints.
            minuterie.Enabled = v != null;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing with the parent's colour makes the rounded corners of the backdrop blend
            // into the container.
            g.Clear(Parent?.BackColor ?? Palette2.Fond);
            ProjectRun v = verification;
            if (v == null)
            {
                return;
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // heure du moment affiché : tous les personnages y sont calculés
            float t = (float)horloge.Elapsed.TotalSeconds;

            // Zone de scène : le mineur à gauche, le pharmacien à droite.
            Rectangle scene = new Rectangle(0, 0, Width, Height - ZoomState.ScaleValue(10));
            using (GraphicsPath fond = Capsule(scene, 12))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(38, 38, 43)))
            {
                g.FillPath(b, fond);
            }

            // The ground line sits 40 scaled pixels above the scene bottom, which leaves room for
            // the caption and the bar.
            int sol = scene.Bottom - ZoomState.ScaleValue(40);
            // One figure unit is 1/24 of the space above the ground; for example, at 100 % zoom
            // the scene is 165 high, sol is 125 and taille is (125-40)/24 ≈ 3.54. Math.Max keeps
            // the unit at 1 or more on very short controls.
            float taille = Math.Max(1f, (sol - ZoomState.ScaleValue(40)) / 24f);
            float baseQui = scene.Width / 2f;

            // The two figures stand 17 units either side of the centre line.
            Personnage(g, baseQui - 34f * taille / 2f, sol, taille, t);
            Pharmacien(g, baseQui + 34f * taille / 2f, sol, taille, t,
                       v.EndedAt.HasValue ? 1 : v.Valeur);

            // Ligne basse : projet et étape à gauche, % ou état final à droite.
            Font petite = Fonts.PetiteGras;
            string evaluateur = Feedback.ProjectSiteName(v.Projet) + StringResources.GetString314() + Translator.Translate(v.Etape);
            // A finished run shows the translated final text; otherwise Valeur 0.437 becomes "44"
            // followed by the suffix string.
            string etat = v.EndedAt.HasValue
                ? Translator.Translate(StringResources.GetString3529())
                : $"{v.Valeur * 100:0}{StringResources.GetString383()}";
            // The bar is inset 16 px on each side, is 6 px tall and sits 14 px above the scene
            // bottom; both captions are drawn 22 px above it.
            Rectangle barre = new Rectangle(ZoomState.ScaleValue(16), scene.Bottom - ZoomState.ScaleValue(14), scene.Width - ZoomState.ScaleValue(32), ZoomState.ScaleValue(6));
            TextCapture.DrawText(g, evaluateur, petite, new Point(barre.X, barre.Y - ZoomState.ScaleValue(22)), Palette2.Vert);
            // The state text is measured so that it ends exactly at the bar's right edge.
            int largeur = TextRenderer.MeasureText(etat, petite).Width;
            TextCapture.DrawText(g, etat, petite, new Point(barre.Right - largeur, barre.Y - ZoomState.ScaleValue(22)), Palette2.Vert);

            // Piste, puis remplissage vert qui grandit.
            using (SolidBrush piste = new SolidBrush(Palette2.Piste)) { g.FillRectangle(piste, barre); }
            using SolidBrush rempli = new SolidBrush(Palette2.Vert);
            // Clamping keeps the fill between empty and full; with a 300 px bar and Valeur 0.5 the
            // fill is 150 px wide.
            g.FillRectangle(rempli, barre.X, barre.Y,
                            (int)(barre.Width * Math.Clamp(v.Valeur, 0, 1)), barre.Height);
        }

        /// <summary>
        /// Builds a rounded rectangle from four quarter arcs, going clockwise from the top-left
        /// corner; the -1 keeps the right and bottom arcs inside the rectangle's last pixel. The
        /// caller disposes the returned path.
        /// </summary>
        private static GraphicsPath Capsule(Rectangle r, int rayon)
        {
            GraphicsPath chemin = new GraphicsPath();
            int d = rayon * 2;
            chemin.AddArc(r.X, r.Y, d, d, 180, 90);
            chemin.AddArc(r.Right - d - 1, r.Y, d, d, 270, 90);
            chemin.AddArc(r.Right - d - 1, r.Bottom - d - 1, d, d, 0, 90);
            chemin.AddArc(r.X, r.Bottom - d - 1, d, d, 90, 90);
            chemin.CloseFigure();
            return chemin;
        }

        /// <summary>
        /// The stroke is 2.2 units wide, and its round caps and joins make the polylines read as
        /// limbs; the caller disposes the pen.
        /// </summary>
        private static Pen Trait(Color couleur, float taille)
            => new Pen(couleur, 2.2f * taille) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };

        // Le mineur : bonhomme vert qui balance le bras et parle dans une bulle.
        private void Personnage(Graphics g, float x, float sol, float taille, float t)
        {
            // The figure is drawn as polylines measured in units of taille above the ground, then
            // a filled head, then a speech bubble timed by t.
            Color brun = Color.FromArgb(63, 185, 80);
            using Pen pen = Trait(brun, taille);

            // The head bobs at 9 rad/s; after the two 0.4 factors it moves about ±0.16 units.
            float ondulation = MathF.Sin(t * 9) * 0.4f;
            PointF pied = new PointF(x, sol - 9 * taille);
            PointF bassin = new PointF(x + 0.5f * taille, sol - 18 * taille);
            PointF crane = new PointF(x + 1.2f * taille, sol - 21.8f * taille + ondulation * taille * 0.4f);

            // Moves the tip of the front arm up and down by up to 2.5 units at 3.1 rad/s.
            float tangage = MathF.Sin(t * 3.1f); // balancement du bras

            // Both legs start at the point 9 units above the ground and end at ±3 units on the
            // ground line.
            g.DrawLines(pen, new[]
            {
                pied, new PointF(x - 1.6f * taille, sol - 4.5f * taille), new PointF(x - 3 * taille, sol),
            });
            g.DrawLines(pen, new[]
            {
                pied, new PointF(x + 1.8f * taille, sol - 4.5f * taille), new PointF(x + 3 * taille, sol),
            });
            g.DrawLine(pen, pied, bassin);

            // The arms start 2 units below the top of the body line.
            PointF epaules = new PointF(bassin.X, bassin.Y + 2 * taille);
            g.DrawLines(pen, new[]    // bras qui frappent
            {
                epaules, new PointF(x + 4 * taille, epaules.Y + 2.5f * taille),
                new PointF(x + 7.5f * taille, epaules.Y - (1.5f + 2.5f * tangage) * taille),
            });
            g.DrawLines(pen, new[]    // l'autre bras
            {
                epaules, new PointF(x - 2.5f * taille, epaules.Y + 4 * taille),
                new PointF(x - 1f * taille + MathF.Sin(t * 2.3f) * taille, epaules.Y + 7.5f * taille),
            });

            using (SolidBrush fil = new SolidBrush(brun))
            {
                // Diameter 7.6 is twice Tete, so the circle is centred on crane.
                g.FillEllipse(fil, crane.X - Tete * taille, crane.Y - Tete * taille, 7.6f * taille, 7.6f * taille);
            }

            // « Parole » : une phrase toutes les 2,2 s, qui pop et grandit.
            int phrase = (int)(t / 2.2f) % Paroles.Length;
            // Over the first 0.25 s of each 2.2 s window the bubble grows from 0 to 1. At t = 4.5
            // s the phrase index is 2 and the value is 0.1/0.25 = 0.4; at t = 5.0 s it is clamped
            // to 1.
            float eclosion = Math.Clamp(t % 2.2f / 0.25f, 0, 1);
            string texte = Translator.Translate(Paroles[phrase]);
            Font petiteNoire = Fonts.Petite;
            Size m = TextRenderer.MeasureText(texte, petiteNoire);
            // The bubble is the measured text plus 14×8 px of padding, placed three quarters of
            // the text width left of the head and 18 px above its top.
            RectangleF bulle = new RectangleF(
                crane.X - m.Width * 0.75f, crane.Y - Tete * taille - m.Height - 18, m.Width + 14, m.Height + 8);

            // la bulle grandit depuis son coin bas droit
            GraphicsState etat = g.Save();
            // Translating to the bottom-right corner, scaling from 0.6 up to 1, and translating
            // back makes the bubble grow out of that corner.
            g.TranslateTransform(bulle.Right, bulle.Bottom);
            g.ScaleTransform(0.6f + 0.4f * eclosion, 0.6f + 0.4f * eclosion);
            g.TranslateTransform(-bulle.Right, -bulle.Bottom);
            using (GraphicsPath fond = Capsule(Rectangle.Round(bulle), 8))
            {
                // The alpha also follows eclosion, so the bubble fades in while it scales.
                using (SolidBrush couleurBulle = new SolidBrush(Color.FromArgb((int)(235 * eclosion), 235, 240, 250)))
                {
                    g.FillPath(couleurBulle, fond);
                }
                using SolidBrush pointe = new SolidBrush(Color.FromArgb((int)(235 * eclosion), 235, 240, 250));
                // A small triangle below the bubble's right end, pointing down toward the speaker.
                g.FillPolygon(pointe, new[]
                {
                    new PointF(bulle.Right - 14, bulle.Bottom - 1),
                    new PointF(bulle.Right - 4, bulle.Bottom - 1),
                    new PointF(bulle.Right - 2, bulle.Bottom + 7),
                });
                // The transform is restored before the text is drawn, so the text stays unscaled;
                // it appears only once eclosion passes 0.6, which is 0.15 s into each phrase.
                g.Restore(etat);
                if (eclosion > 0.6f)
                {
                    TextCapture.DrawText(g, texte, petiteNoire, new Point((int)bulle.X + 7, (int)bulle.Y + 4), Color.FromArgb(40, 40, 48));
                }
            }
        }

        // Le pharmacien, en bleu : le carnet se remplit de lignes au fil du
        // travail.
        private static void Pharmacien(Graphics g, float x, float sol, float taille, float t, double avancement)
        {
            Color bleu = Color.FromArgb(59, 130, 246);
            // A thinner unit, used for the notebook's edge, its lines and the pencil.
            float trait = taille / 2.4f;
            using Pen pen = Trait(bleu, taille);

            PointF pied = new PointF(x, sol - 9 * taille);
            PointF bassin = new PointF(x - 0.5f * taille, sol - 18 * taille);
            // The head bob is slower and smaller than the miner's: ±0.15 units at 1.7 rad/s.
            PointF crane = new PointF(x - 1.4f * taille, sol - 21.8f * taille + MathF.Sin(t * 1.7f) * 0.15f * taille);

            g.DrawLines(pen, new[]
            {
                pied, new PointF(x - 1.8f * taille, sol - 4.5f * taille), new PointF(x - 3 * taille, sol),
            });
            g.DrawLines(pen, new[]
            {
                pied, new PointF(x + 1.6f * taille, sol - 4.5f * taille), new PointF(x + 3 * taille, sol),
            });
            g.DrawLine(pen, pied, bassin);

            // Le carnet tenu contre la poitrine, rempli ligne par ligne.
            PointF epaules = new PointF(bassin.X, bassin.Y + 2 * taille);
            // A 6×7.5 unit notebook held to the left of the body, starting just below the
            // shoulders.
            RectangleF carnet = new RectangleF(x - 9 * taille, epaules.Y + 0.5f * taille, 6 * taille, 7.5f * taille);
            using (SolidBrush fond = new SolidBrush(Color.FromArgb(240, 238, 225)))
            {
                g.FillRectangle(fond, carnet);
            }
            using (Pen reliure = new Pen(Color.FromArgb(150, 150, 160), 1.2f * trait))
            {
                g.DrawLine(reliure, carnet.Left, carnet.Top, carnet.Right, carnet.Top);
            }

            // The number of fully written lines, from 0 to 6; for example, progress 0.55 gives
            // floor(3.3) = 3.
            int cases = (int)Math.Floor(Math.Clamp(avancement, 0, 1) * 6);
            // The length of the line being written repeats from 0 to 1 every 1.25 s.
            float pas = (float)((t * 0.8) % 1);
            using (Pen page = new Pen(Color.FromArgb(90, 110, 160), 0.9f * trait))
            {
                // Lines before index cases are drawn at full length and line cases grows with pas.
                // At 6 the loop stops at index 5, so all six lines are full.
                for (int k = 0; k <= Math.Min(cases, 5); k++)
                {
                    float y = carnet.Top + (1.2f + k * 1.05f) * taille;
                    float longueur = k < cases ? 1 : pas;
                    g.DrawLine(page, carnet.Left + 0.8f * taille, y,
                               carnet.Left + 0.8f * taille + (carnet.Width - 1.6f * taille) * longueur, y);
                }
            }
            // The pencil tip follows the end of the growing line; at 6 it keeps moving along the
            // last line.
            int ligne = Math.Min(cases, 5);
            PointF tete = new PointF(carnet.Left + 0.8f * taille + (carnet.Width - 1.6f * taille) * pas,
                                     carnet.Top + (1.2f + ligne * 1.05f) * taille);
            // The writing arm ends just beside the pencil tip, so the hand follows the text as it
            // is written.
            g.DrawLines(pen, new[]    // bras écrivant sur le carnet
            {
                epaules, new PointF(x - 2 * taille, epaules.Y + 4 * taille),
                new PointF(tete.X + 0.6f * taille, tete.Y + 0.4f * taille),
            });
            g.DrawLines(pen, new[]    // l'autre bras tient le carnet
            {
                epaules, new PointF(x - 4 * taille, epaules.Y + 3 * taille),
                new PointF(carnet.Left + 0.4f * taille, carnet.Bottom - 1.5f * taille),
            });
            // A short yellow stroke rising to the right from the tip stands for the pencil.
            using (Pen mine = new Pen(Color.FromArgb(245, 190, 60), 1.4f * trait))
            {
                g.DrawLine(mine, tete.X, tete.Y, tete.X + 1.4f * taille, tete.Y - 1.8f * taille);
            }

            using (SolidBrush fil = new SolidBrush(bleu))
            {
                g.FillEllipse(fil, crane.X - Tete * taille, crane.Y - Tete * taille, 7.6f * taille, 7.6f * taille);
            }
        }

        protected override void Dispose(bool tous)
        {
            if (tous)
            {
                // The timer is the only resource the control itself creates that needs disposing.
                minuterie.Dispose();
            }
            base.Dispose(tous);
        }
    }
}
