/*
 * Draws a control with the provider name and two rows, each with a checkbox that switches a
 * percentage cap on or off and a slider that sets the cap. Update pushes outside values into the
 * shared fields, but not while a drag is in progress. Mouse handlers toggle a cap between null and
 * its remembered value, or drag it in 5-point steps, and raise Change with both caps on each
 * toggle and once when a drag is released. Painting goes through DrawGauge and DrawRow, which read
 * the same fields. All geometry goes through Px so it scales with screen DPI.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace Dashboard {
    internal sealed partial class QuotaGauge : Control {
        static readonly Font PoliceTitre = new(StringResources.GetString164(), 10f);
        static readonly Font PoliceNom = new(StringResources.GetString162(), 9.75f);
        static readonly Font PoliceValeur = new(StringResources.GetString164(), 10f);
        static readonly Font PolicePetite = new(StringResources.GetString162(), 8.75f);
        static readonly Font PolicePastille = new(StringResources.GetString164(), 7.5f);

        public const int Hauteur = 120;

        public event Action<double?, double?>? Change;

        /// <summary>
        /// A null cap means the row's checkbox is off. The cap also sets the slider position.
        /// </summary>
        double? session, semaine;
        AiProvider priorite;
        bool avecRelais, sansQuota;
        double? prisSession, prisSemaine;
        double? limiteSession, limiteSemaine;
        string? retenue;
        /// <summary>
        /// Last non-null cap for each row, restored when its checkbox is turned back on. Both start
        /// at 80.
        /// </summary>
        double memoSession = 80d, memoSemaine = 80d;
        /// <summary>
        /// Index of the row being dragged or hovered, with -1 meaning none.
        /// </summary>
        int glisse = -1, survol = -1;

        public QuotaGauge() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Palette2.Fond;
        }


        /// <summary>
        /// Every field is overwritten, including setting a cap to null. A non-null cap also
        /// refreshes its memo, so a later re-check restores the value pushed from outside.
        /// </summary>
        public void Update(double? valeurSession, double? valeurSemaine, AiProvider prio, bool relais, double? tokensSession, double? tokensSemaine, bool aucunQuota, double? plafondSession, double? plafondSemaine, string? jetonRetenu) {
            if (glisse >= 0) {
                return; // Ne pas écraser ce que l'utilisateur est en train de tirer.
            }

            retenue = jetonRetenu;
            limiteSession = plafondSession; limiteSemaine = plafondSemaine;
            session = valeurSession;
            semaine = valeurSemaine;
            if (valeurSession.HasValue) {
                memoSession = valeurSession.Value;
            }

            if (valeurSemaine.HasValue) {
                memoSemaine = valeurSemaine.Value;
            }

            priorite = prio; avecRelais = relais;
            prisSession = tokensSession; prisSemaine = tokensSemaine; sansQuota = aucunQuota;
            Invalidate();
        }

        /// <summary>
        /// At 144 dpi, Px(36) gives 54 device pixels.
        /// </summary>
        float Px(float pix) => pix * this.ScreenDpi / 96f;

        /// <summary>
        /// At 96 dpi, row 0 sits at y=36 and row 1 at y=66.
        /// </summary>
        float RowY(int i) => Px(36f) + i * Px(30f);

        RectangleF CaseRect(int i) => new(Px(18f), RowY(i) - Px(5f), Px(124f), Px(26f));
        /// <summary>
        /// The track runs from x=150 to 140 pixels short of the right edge. On a 600-wide control
        /// at 96 dpi it is 310 wide.
        /// </summary>
        RectangleF PisteRect(int i) => new(Px(150f), RowY(i) + Px(6f), Width - Px(150f) - Px(140f), Px(6f));

        /// <summary>
        /// Row 0 is tested first. A point outside both checkbox areas gives -1.
        /// </summary>
        int HitCase(Point p) {
            return CaseRect(0).Contains(p) ? 0 : CaseRect(1).Contains(p) ? 1 : -1;
        }

        int HitPiste(Point p) {
            // Each track is widened by 6 on both sides and 10 above and below. At 96 dpi the
            // 6-high track becomes a 26-high target.
            return RectangleF.Inflate(PisteRect(0), Px(6f), Px(10f)).Contains(p) ? 0 : RectangleF.Inflate(PisteRect(1), Px(6f), Px(10f)).Contains(p) ? 1 : -1; // Zone de prise plus large que la glissière.
        }

        /// <summary>
        /// Checkbox clicks take priority over the track. A track click starts a drag and moves the
        /// value to the pointer at once, but Change waits for mouse up.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) {
                return;
            }

            int case0 = HitCase(e.Location);
            if (case0 >= 0) {
                if (case0 == 0) {
                    // Re-checking restores the memo rather than a default, so a cap turned off and
                    // on again keeps its last value.
                    session = session.HasValue ? null : memoSession;
                } else {
                    semaine = semaine.HasValue ? null : memoSemaine;
                }

                Invalidate();
                Change?.Invoke(session, semaine);
                return;
            }

            int case1 = HitPiste(e.Location);
            if (case1 >= 0) {
                glisse = case1; Glisser(e.X);
            }
        }

        /// <summary>
        /// During a drag the value follows the pointer even outside the track. Otherwise only a
        /// change of hovered row triggers a repaint.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (glisse >= 0) {
                Glisser(e.X);
                return;
            }

            int case2 = HitCase(e.Location);
            int case3 = case2 >= 0 ? case2 : HitPiste(e.Location);
            Cursor = case3 >= 0 ? Cursors.Hand : Cursors.Default;
            if (case3 != survol) {
                survol = case3; Invalidate();
            }
        }

        /// <summary>
        /// Ending the drag before raising Change lets the next Update apply again. Change fires
        /// once per drag with the final caps.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (glisse < 0) {
                return;
            }

            glisse = -1;
            Change?.Invoke(session, semaine);
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            survol = -1; Invalidate();
        }

        /// <summary>
        /// Maps the pointer to the track fraction clamped to 0..1, then to a multiple of 5 between
        /// 5 and 100. With left 150 and width 310, px 300 gives 0.4839, which becomes 48.39, then
        /// 9.68 steps, rounded to 10, giving 50. Pointer at or left of the track gives 0, which is
        /// clamped up to 5.
        /// </summary>
        void Glisser(int px) {
            RectangleF rectangleF = PisteRect(glisse);
            // Because of the lower clamp of 5, dragging alone never yields 0 or null. Only the
            // checkbox turns a cap off. Math.Round rounds exact half steps to the even step.
            double num = Math.Clamp(Math.Round((Math.Clamp((px - rectangleF.Left) / rectangleF.Width, 0f, 1f) * 100f / 5f)) * 5d, 5d, 100d);
            if (glisse == 0) {
                session = memoSession = num;
            } else {
                semaine = memoSemaine = num;
            }

            Invalidate();
        }

        /// <summary>
        /// Only these three exception kinds are reported and swallowed, leaving that frame partly
        /// drawn. Any other exception propagates.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            try {
                DrawGauge(e.Graphics);
            } catch (Exception exc) when (exc is ArgumentException or ExternalException or OverflowException) {
                ErrorReporter.Report(exc, false);
            }
        }

        /// <summary>The provider's name, then the five-hour and the weekly rows: cap, usage taken and provider limit.</summary>
        void DrawGauge(Graphics g) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            TextRenderer.DrawText(g, ModelRouter.ProviderDisplayName(priorite), PoliceTitre, new Point((int)Px(18f), (int)Px(8f)), Palette2.Texte, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            DrawRow(g, 0, SuiviClaude.FenetreQuota.Noms(300).Nom, session, prisSession ?? 0d, limiteSession, null);
            DrawRow(g, 1, SuiviClaude.FenetreQuota.Noms(10080).Nom, semaine, prisSemaine ?? 0d, limiteSemaine, null);
        }

        /// <summary>
        /// mesure is the cap and reel is the fallback value used for the bar when the cap is off.
        /// attendu places a vertical marker on the track.
        /// </summary>
        void DrawRow(Graphics g, int i, string titre, double? mesure, double reel, double? attendu, double? prevu) {
            float num = RowY(i);
            // This local means the row has a cap, and it shadows the field of the same name for
            // the rest of the method.
            bool avecRelais = mesure.HasValue;
            // A row is emphasized while hovered or dragged.
            bool flag = survol == i || glisse == i;
            RectangleF rect = new(Px(24f), num + Px(1f), Px(15f), Px(15f));
            using (GraphicsPath rr = ProviderIcons2.CreateRoundedPath(rect, Px(4f))) {
                if (avecRelais) {
                    using SolidBrush fil = new(Palette2.Bleu);
                    g.FillPath(fil, rr);
                }

                using Pen flag2 = new(avecRelais ? Palette2.Bleu : (flag ? Palette2.Texte : Palette2.Gris), Px(1.6f));
                g.DrawPath(flag2, rr);
            }

            if (avecRelais) {
                using Pen line = new(Color.White, Px(2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                // Draws a white check mark through three points inside the 15-pixel box.
                g.DrawLines(line, [new PointF(rect.Left + Px(3.5f), rect.Top + Px(7.5f)), new PointF(rect.Left + Px(6.5f), rect.Top + Px(11f)), new PointF(rect.Left + Px(11.5f), rect.Top + Px(4f))]);
            }

            TextRenderer.DrawText(g, titre, PoliceNom, new Rectangle((int)Px(46f), (int)(num - Px(2f)), (int)Px(100f), (int)Px(22f)), avecRelais ? Palette2.Texte : Palette2.TexteDiscret, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            string text = avecRelais ? mesure!.Value.ToString(StringResources.GetString236()) + StringResources.GetString383() : Translator.Translate(StringResources.GetString1114());
            Font font = avecRelais ? PoliceValeur : PolicePetite;
            Size size = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The text is measured first so its box can be placed hard against the right edge, 22
            // pixels in.
            TextRenderer.DrawText(g, text, font, new Rectangle((int)(Width - Px(22f) - size.Width), (int)(num - Px(2f)), size.Width, (int)Px(22f)), avecRelais ? Palette2.Texte : Palette2.TexteDiscret, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (prevu.HasValue) {
                double value = prevu.Value;
                string text2 = StringResources.GetString456() + UsageLimits.FormatTokens(value * (mesure ?? reel) / 100d);
                Size size2 = TextRenderer.MeasureText(g, text2, PolicePetite, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                float num2 = Width - Px(22f) - size.Width - Px(8f) - size2.Width;
                if (num2 > PisteRect(i).Right + Px(6f)) {
                    TextRenderer.DrawText(g, text2, PolicePetite, new Rectangle((int)num2, (int)(num - Px(2f)), size2.Width, (int)Px(22f)), Palette2.TexteDiscret, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                }
            }

            RectangleF piste = PisteRect(i);
            using (GraphicsPath radee = ProviderIcons2.CreateRoundedPath(piste, Px(3f))) {
                using SolidBrush piste2 = new(Palette2.Piste);
                g.FillPath(piste2, radee);
            }

            // Not clamped: mesure 50 gives 0.5, and with no cap reel is used the same way.
            float num3 = (float)((mesure ?? reel) / 100.0);
            Color couleur = avecRelais ? Palette2.Bleu : Palette2.Gris;
            // Skips the fill when it would be under 2 pixels wide, for example at 0.
            if (piste.Width * num3 >= 2f) {
                using GraphicsPath rayon = ProviderIcons2.CreateRoundedPath(new RectangleF(piste.Left, piste.Top, piste.Width * num3, piste.Height), Px(3f));
                using SolidBrush barre = new(couleur);
                g.FillPath(barre, rayon);
            }

            if (attendu.HasValue) {
                double pourCent = attendu.Value;
                // The marker is clamped to the track, so a limit of 120 sits at the right end.
                float num4 = piste.Left + piste.Width * (float)Math.Clamp(pourCent / 100.0, 0.0, 1.0);
                using Pen pen = new Pen(Color.FromArgb(avecRelais && pourCent >= mesure ? 255 : 200, avecRelais && pourCent >= mesure ? Palette2.Orange : Color.FromArgb(220, 220, 226)), Px(2f));
                g.DrawLine(pen, num4, piste.Top - Px(4f), num4, piste.Bottom + Px(4f));
            }

            float num5 = piste.Left + piste.Width * num3;
            // The thumb radius is 8 while emphasized and 7 otherwise. It is centered at the track
            // top plus 3, the middle of the 6-high track.
            float num6 = Px(flag ? 8 : 7);
            using (SolidBrush fil2 = new(avecRelais ? Color.White : Color.FromArgb(150, 150, 156))) {
                g.FillEllipse(fil2, num5 - num6, piste.Top + Px(3f) - num6, 2f * num6, 2f * num6);
            }

            using Pen fond = new(couleur, Px(2f));
            g.DrawEllipse(fond, num5 - num6, piste.Top + Px(3f) - num6, 2f * num6, 2f * num6);
        }
    }
}
