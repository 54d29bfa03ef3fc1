/*
 * Quota display pieces of the project screen: a helper that refreshes a quota card only when a
 * text key built from the merged quota changes, a summary panel that hosts a chat view under a
 * header with a back button, a gauge that animates two usage bars toward their current percentages
 * and paints reset and exhaustion text, and two small supporting types. The gauge does not store
 * its data; it calls a supplied callback on each animation step and each paint. UpdateSignature
 * therefore decides when a new animation run starts. The card helper and the gauge share one
 * change-key approach: they join the data and the formatted current time into a string, and skip
 * work when it matches the stored key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace App.Planning;

internal sealed partial class ProjectScreen : UserControl
{
    private sealed partial class AssistantPanel : Panel
    {
        // La carte n'est redessinée que si l'état du quota a changé depuis la dernière fois.
        private static void RefreshCard(QuotaCard carte, AiProvider fournisseur, AppSettings conf, ref string signature)
        {
            // The key joins the provider, last update, reached flag, message, credits and each
            // window's Montre value, plus the current time in a resource format. The key therefore
            // also changes whenever that formatted time changes, even if the quota is the same.
            QuotaIa quota = QuotaService.GetQuotaMerged(conf, fournisseur);
            var separateur = StringResources.GetString296();
            var montres = string.Join(StringResources.GetWindowListSeparator(), quota.Fenetres.Select(fenetre => fenetre.Montre));
            var nouvelle = $"{fournisseur}{separateur}{quota.LastUpdate}{separateur}{quota.EstAtteint}{separateur}{quota.Message}{separateur}{quota.Credits}{separateur}{montres}{separateur}{DateTime.Now.ToString(StringResources.GetSignatureTimeFormat())}";
            // The key is passed by ref, so the caller's stored copy is updated here. An unchanged
            // key returns before SetQuota, so the card is not touched.
            if (nouvelle == signature) return;
            signature = nouvelle;
            carte.SetQuota(quota, conf);
        }
    }

    private sealed class QuotaSummaryPanel : Panel
    {
        private readonly ChatView page = new();

        public QuotaSummaryPanel(ProjectScreen form)
        {
            Dock = DockStyle.Fill;
            BackColor = Palette2.Fond;

            // The button switches the owning screen out of assistant mode; the panel keeps only
            // this callback and no other link to the form.
            var ajouter = CreateSecondaryButton(StringResources.GetSummaryButtonText(), (_, _) => form.SetAssistantMode(false));
            ajouter.Margin = new Padding(0, 0, 14, 0);
            ajouter.Anchor = AnchorStyles.Left;
            var repere = new Label
            {
                Text = StringResources.GetSummaryHeadingText(),
                AutoSize = true,
                ForeColor = Palette2.Texte,
                Font = new Font(StringResources.GetString164(), 15f),
                Anchor = AnchorStyles.Left,
                BackColor = Palette2.Fond
            };
            var tetes = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 64,
                ColumnCount = 2,
                BackColor = Palette2.Fond,
                Padding = new Padding(24, 16, 24, 8)
            };
            // The first column sizes to the button and the second takes the remaining width for
            // the heading.
            tetes.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tetes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tetes.Controls.Add(ajouter, 0, 0);
            tetes.Controls.Add(repere, 1, 0);

            // The hosted chat view hides its project buttons in this summary context.
            page.HideProjectButtons();

            var miroir = new CardPanel
            {
                Dock = DockStyle.Fill,
                Couleur = Palette2.Fond,
                Bord = Contour,
                Padding = new Padding(2)
            };
            miroir.Controls.Add(page);
            var separation = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Palette2.Fond,
                Padding = new Padding(24, 0, 24, 20)
            };
            separation.Controls.Add(miroir);
            // The Fill panel is added before the Top header so that WinForms docks the header
            // first, giving it its 64 pixels before the fill takes the rest. Reversing the order
            // would let the fill cover the header.
            Controls.Add(separation);
            Controls.Add(tetes);
            BackdropPainter.Decorate(this, 3, true);
        }

        protected override void Dispose(bool disposing)
        {
            // The panel created the chat view in its field initializer, so it disposes it here
            // with the other managed resources.
            if (disposing) page.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Les deux fenêtres d'usage (cinq heures et sept jours) côte à côte : pourcentage, barre
    /// animée, heure de remise à zéro et estimation d'épuisement.
    /// </summary>
    private sealed class QuotaGauge : Control
    {
        private readonly Func<Mesure?> mesure;
        /// <summary>
        /// At a nominal 15 ms per tick, moving from 0 to 50 takes about 55 ticks before the snap
        /// threshold in AnimateStep ends the run.
        /// </summary>
        private readonly System.Windows.Forms.Timer animation = new() { Interval = 15 };
        /// <summary>
        /// Holds the percentage currently drawn for each window (index 0 is five hours, 1 is seven
        /// days). It lags behind the target while the animation runs.
        /// </summary>
        private readonly double[] affiches = new double[2];
        private readonly Font nom = new(StringResources.GetString162(), 10f);
        private readonly Font grand = new(StringResources.GetString164(), 26f);
        private readonly Font moyen = new(StringResources.GetString164(), 10f);
        private readonly Font petit = new(StringResources.GetString162(), 9f);
        private string signature = StringResources.GetString138();

        public QuotaGauge(Func<Mesure?> mesure)
        {
            this.mesure = mesure;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Palette2.Fond;
            animation.Tick += OnAnimationTick;
            StartAnimation();
        }

        private (Fenetre? Fenetre, TimeSpan Duree, string Libelle)[] GetWindows()
        {
            // The callback may return null; both windows then come back null and are drawn as
            // having no data.
            Mesure? courante = mesure();
            return
            [
                (courante?.CinqHeures, UsageWindows.CinqHeures, StringResources.GetFiveHourLabel()),
                (courante?.SeptJours, TimeSpan.FromDays(7), StringResources.GetSevenDayLabel())
            ];
        }

        private static double PercentOf(Fenetre? fenetre)
        {
            // Null or inactive windows count as 0. Other values are clamped, so 112 becomes 100
            // and -3 becomes 0.
            if (fenetre == null || !fenetre.Active) return 0d;
            return Math.Clamp(fenetre.Pourcentage, 0d, 100d);
        }

        private void StartAnimation()
        {
            // When the animation module is not allowed, the bars jump straight to their targets
            // and a single repaint is requested instead of starting the timer.
            if (!ModuleRegistry.IsModuleAllowed(StringResources.GetAnimationModuleKey()))
            {
                var fenetres = GetWindows();
                for (int i = 0; i < 2; i++)
                    affiches[i] = PercentOf(fenetres[i].Fenetre);
                Invalidate();
                return;
            }
            animation.Start();
        }

        private void AnimateStep()
        {
            var fenetres = GetWindows();
            bool arrive = true;
            for (int i = 0; i < 2; i++)
            {
                double cible = PercentOf(fenetres[i].Fenetre);
                double ecart = cible - affiches[i];
                // Each tick closes 9% of the remaining gap. From 0 toward 50 the steps are 4.5,
                // then 8.6, and so on. Once the gap is under 0.3 the value snaps to the target
                // exactly, which is what lets the equality test below end the run.
                affiches[i] = Math.Abs(ecart) < 0.3 ? cible : affiches[i] + ecart * 0.09;
                arrive &= affiches[i] == cible;
            }
            if (arrive) animation.Stop();
            Invalidate();
        }

        public void UpdateSignature()
        {
            Mesure? courante = mesure();
            var separateur = StringResources.GetString296();
            // The key holds the measurement timestamp, both windows' string forms and the
            // formatted current time. Only a changed key restarts the animation toward the new
            // targets.
            var nouvelle = $"{courante?.Timestamp}{separateur}{courante?.CinqHeures}{separateur}{courante?.SeptJours}{separateur}{DateTime.Now.ToString(StringResources.GetSignatureTimeFormat())}";
            if (nouvelle == signature) return;
            signature = nouvelle;
            StartAnimation();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            BackdropPainter.PaintBackground(g, this);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Mesure? courante = mesure();
            var fenetres = GetWindows();
            // The width is split into two frames with a 14 px gap. For example, Width 614 gives
            // largeur 300, with frames at x 0 and 314, each 299 wide.
            int largeur = (Width - 14) / 2;
            const TextFormatFlags ligne = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
            for (int i = 0; i < 2; i++)
            {
                var (fenetre, duree, libelle) = fenetres[i];
                var cadre = new Rectangle(i * (largeur + 14), 4, largeur - 1, Height - 9);
                using (var cheminCadre = RoundedRect(cadre, 14))
                using (var fondCadre = new SolidBrush(FondCarte))
                using (var trait = new Pen(Contour))
                {
                    g.FillPath(fondCadre, cheminCadre);
                    g.DrawPath(trait, cheminCadre);
                }

                int x = cadre.X + 20;
                int utile = cadre.Width - 40;
                double affiche = affiches[i];
                // Inactive or missing windows use green; active ones take a palette colour chosen
                // from the clamped target percentage.
                Color couleur = fenetre != null && fenetre.Active ? Palette2.ColorFor(PercentOf(fenetre)) : Palette2.Vert;
                TextCapture.DrawText(g, Translator.Translate(libelle), nom, new Point(x, cadre.Y + 16), Palette2.TexteDiscret, TextFormatFlags.NoPrefix);

                // The big figure shows the animated value, while the remaining text below uses the
                // target, so the two can differ during a run.
                string chiffre = fenetre != null && courante != null
                    ? affiche.ToString(StringResources.GetString236()) + StringResources.GetPercentSuffix()
                    : StringResources.GetNoDataText();
                Size taille = TextRenderer.MeasureText(chiffre, grand, Size.Empty, TextFormatFlags.NoPadding);
                TextCapture.DrawText(g, chiffre, grand, new Point(x - 2, cadre.Y + 34), couleur, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                if (fenetre != null && fenetre.Active)
                {
                    var restant = StringResources.GetRemainingPrefix()
                        + Math.Max(0d, 100d - PercentOf(fenetre)).ToString(StringResources.GetString236())
                        + StringResources.GetRemainingSuffix();
                    // The remaining text sits just right of the big figure, with its bottom
                    // roughly aligned to the figure's baseline.
                    TextCapture.DrawText(g, restant, moyen,
                        new Point(x + taille.Width + 10, cadre.Y + 34 + taille.Height - moyen.Height - 6),
                        Palette2.Texte, TextFormatFlags.NoPrefix);
                }

                var barre = new Rectangle(x, cadre.Y + 88, utile, 10);
                using (var cheminBarre = RoundedRect(barre, 5))
                using (var fondBarre = new SolidBrush(Color.FromArgb(44, 44, 44)))
                    g.FillPath(fondBarre, cheminBarre);
                // Fill width follows the animated value: with utile 259 and 50% shown it is 129
                // px. Widths of 2 px or less are skipped, so no degenerate rounded path is drawn.
                int rempli = (int)(utile * affiche / 100d);
                if (rempli > 2)
                {
                    // The gradient switches to orange-red once the target, not the animated value,
                    // reaches 80%.
                    bool haut = PercentOf(fenetre) >= 80d;
                    using var cheminRempli = RoundedRect(new Rectangle(x, barre.Y, rempli, barre.Height), 5);
                    using var degrade = new LinearGradientBrush(
                        new Rectangle(x - 1, barre.Y, Math.Max(2, rempli + 2), barre.Height),
                        haut ? Palette2.Orange : Palette2.Vert,
                        haut ? Palette2.Rouge : Palette2.Bleu,
                        LinearGradientMode.Horizontal);
                    g.FillPath(degrade, cheminRempli);
                }

                // The estimate keeps this initial value unless the active branch sets it, and the
                // check before drawing it compares against the same value.
                string estimation = StringResources.GetString138();
                Color couleurEstimation = Palette2.TexteDiscret;
                string etat;
                if (fenetre == null || courante == null)
                    etat = StringResources.GetNoMeasureText();
                else if (!fenetre.Active)
                    etat = StringResources.GetInactiveWindowText();
                else
                {
                    etat = StringResources.GetResetPrefix()
                        + TextFormatter.Format(fenetre.Reset)
                        + StringResources.GetResetSeparator()
                        + TextFormatter.Format(fenetre.Reset - DateTimeOffset.Now)
                        + StringResources.GetResetSuffix();
                    var (texte, _, epuisement, rythme) = UsageCalculator.BuildDisplay(fenetre, duree, courante.Timestamp);
                    estimation = texte;
                    // A known exhaustion time under one hour is red, and any later one is orange.
                    // Without one, the rate decides: above 90 is orange, above 50 is green,
                    // otherwise muted.
                    couleurEstimation = epuisement is TimeSpan reste
                        ? reste < TimeSpan.FromHours(1) ? Palette2.Rouge : Palette2.Orange
                        : rythme > 90d ? Palette2.Orange
                        : rythme > 50d ? Palette2.Vert
                        : Palette2.TexteDiscret;
                }
                TextCapture.DrawText(g, Translator.Translate(etat), petit, new Rectangle(x, cadre.Y + 108, utile, 20), Palette2.TexteDiscret, ligne);
                if (estimation != StringResources.GetString138())
                    TextCapture.DrawText(g, estimation, petit, new Rectangle(x, cadre.Y + 128, utile, 20), couleurEstimation, ligne);
            }
        }

        private static GraphicsPath RoundedRect(Rectangle rect, int rayon)
        {
            // The diameter is capped by the shorter side. A 10 px high bar with radius 5 gets
            // fully round ends, and a 4 px wide fill gets diameter 4. A zero or negative size
            // falls back to a plain rectangle.
            int diametre = Math.Min(rayon * 2, Math.Min(rect.Width, rect.Height));
            var chemin = new GraphicsPath();
            if (diametre <= 0)
            {
                chemin.AddRectangle(rect);
                return chemin;
            }
            // Arcs run clockwise from the top-left corner (180°), then top-right, bottom-right and
            // bottom-left. CloseFigure joins the last arc back to the first.
            chemin.AddArc(rect.X, rect.Y, diametre, diametre, 180f, 90f);
            chemin.AddArc(rect.Right - diametre, rect.Y, diametre, diametre, 270f, 90f);
            chemin.AddArc(rect.Right - diametre, rect.Bottom - diametre, diametre, diametre, 0f, 90f);
            chemin.AddArc(rect.X, rect.Bottom - diametre, diametre, diametre, 90f, 90f);
            chemin.CloseFigure();
            return chemin;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer and the four fonts were created by this control, so it disposes them
                // when disposing is true.
                animation.Dispose();
                foreach (var police in new[] { nom, grand, moyen, petit })
                    police.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OnAnimationTick(object? sender, EventArgs e) => AnimateStep();
    }

    /// <summary>
    /// As a record it compares by value, but the List member compares by reference. Two instances
    /// with equal lines in different lists are therefore not equal.
    /// </summary>
    private sealed record Partie(string Titre, List<(string, bool)> Lignes, bool EstResultat);

    private sealed class PanelRow : FlowLayoutPanel
    {
        /// <summary>
        /// Hidden serialization stops the designer from writing this delegate property into
        /// generated code.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Action Relire { get; set; }
    }
}
