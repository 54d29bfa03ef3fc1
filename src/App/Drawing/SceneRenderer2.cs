/*
 * Draws animated progress scenes and tracks two kinds of timed sequences, both kept in static
 * state shared by every caller. The first is a per-team close-up queue in suivisAbyme:
 * UpdateAbymeTracker adds entries when members start working, and FindWorkingTeamMember and
 * DrawTeamScene read the current one. The second is a per-key solo departure spread over
 * departsSeuls, departsJoues and finsDepart. ResetDeparture arms it, repeated GetDepartureProgress
 * calls start it and then time it, and GetSoloElapsed turns that state into the elapsed time that
 * DrawStatusCard and DrawScene draw. A departure scene goes from a runner view, to a zoom into the
 * folder card, to a blurred transfer band.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace App.Drawing {
    static partial class SceneRenderer2 {
        /// <summary>
        /// Zoom-in, hold and zoom-out phases of a member close-up, in seconds; AbymeDuree adds them
        /// to 4.5 s, the span each queued entry covers.
        /// </summary>
        private const double AbymeEntree = 1.5;
        private const double AbymeArret = 1.8;
        private const double AbymeSortie = 1.2;
        private const double AbymeDuree = AbymeEntree + AbymeArret + AbymeSortie;
        /// <summary>
        /// Offscreen copy of the full team scene, kept between frames and only recreated when the
        /// target size changes.
        /// </summary>
        static System.Drawing.Bitmap? imageAtelier;
        /// <summary>
        /// Solo departure phases in seconds; the running sums below put the zoom start at 2.2 s,
        /// the blur start at 3.8 s and the whole run, DureeDepartSeul, at 4.7 s.
        /// </summary>
        private const double DsAnnonce = 0.5;
        private const double DsMarche = 0.8;
        private const double DsAllume = 0.9;
        private const double DsZoom = 1.6;
        private const double DsFin = 0.9;
        private const double DsDebutAllume = DsAnnonce + DsMarche;
        private const double DsDebutZoom = DsDebutAllume + DsAllume;
        private const double DsDebutFin = DsDebutZoom + DsZoom;
        internal const double DureeDepartSeul = DsDebutFin + DsFin;
        /// <summary>
        /// Seconds after ResetDeparture during which GetDepartureProgress may start a run even when
        /// am is false; GetRemainingSoloTime also uses it as the end of a run that has not started.
        /// </summary>
        private const double AttenteFeuVert = 10;
        /// <summary>
        /// Offscreen frame that holds the plain transfer band for the final blur phase of
        /// DrawSceneLayers.
        /// </summary>
        static System.Drawing.Bitmap? imageDepartFin;

        private const double DzTenue = 0.35;
        private const double DzRecul = 1.6;
        private const double DzTotal = DzTenue + DzRecul;

        static System.Drawing.Bitmap? imageDezoom;

        private const double AllumageCourt = 1.8;
        internal const double DureeAllumage = AllumageCourt;
        private const double AlCourse = 0.6;
        private const double AlAppui = 0.8;
        private const double AlRecul = 1.05;
        private const double AlAssis = 1.3;
        private const double AlEcran = 0.55;

        private const double BaLecture = 1.15;
        private const double BaPose = 0.15;
        private const double BaCoups = 0.5;
        private const double BaMontre = 0.75;
        private const double BaVitesse = 300;
        private const double BaDureeMax = 9;
        private const double BaAccelerationMax = 0.5;

        private const double TourReflet = 2.4;

        private const double CycleChef = 7;
        private const float LBloc = 10, HBloc = 6, TailleOuvrier = 24, MarcheBande = 55, VitesseTapis = 24;
        private const double Prise = 0.9, Jet = 0.8, ChargeBrouette = 1.1, Lancer = 1.4, Pressee = 0.25, Chute = 0.3, EntreBlocs = 0.3, VolBloc = 0.4;

        public const string NomChef = "Multitâche";
        private const int HautSobre = 32, LigneSobre = 20;
        private static SceneStyle? choisi;
        private static string? scenes;

        public const int Hauteur = 196;
        public const int HauteurReflexion = 148;

        private const double CycleGrue = 5;
        private const double FeteDeFin = 2.4;
        private const double CourseDeFin = 2.2;
        private const double EcartDeDepart = 0.15;
        private const float BaisseMurs = 8;

        private const int Porteur = 0, Macon = 2, Batisseur = 4, AuBureau = 5;

        private const float LargeurDossierProjet = 30, HauteurDossierProjet = 22;

        private const double FuTenue = 0.5;
        private const double FuOuverture = 1.5;
        private const double FuTotal = 2.0;

        private static System.Drawing.Bitmap? imageAvant;

        static System.Drawing.Bitmap? imageEquipe;

        private const double InVenue = 1.1, InMarche = 0.85, InCoupe = 1.1, InChuteRuban = 0.35;
        private static long instantRythme;
        private static (double duree, float vitesse)? rythme;

        public const int HauteurPreliminaire = 90;
        private static double menagePreparatifs;
        private const double DebutTournee = 0.03;
        private const double FinTournee = 0.92;
        private const double ToutPret = 0.985;

        private const double PqLecture = 0.3, PqMarche = 0.8, PqPiquet = 0.55, PqPas = 0.2, PqMontre = 0.5, PqRapproche = 1, PqArret = 0.4, PqDeplie = 1.4;
        private const double PqDebutPiquets = PqLecture + PqMarche;
        private const double PqFinPiquets = PqDebutPiquets + 4 * PqPiquet;
        private const double PqFinMontre = PqFinPiquets + PqMontre;
        private const double PqDebutRapproche = PqFinPiquets + PqMontre / 2;
        private const double PqDebutDeplie = PqDebutRapproche + PqRapproche + PqArret;
        private const double PqTotal = PqDebutDeplie + PqDeplie;

        private static System.Drawing.Bitmap? imagePiquets;

        static System.Drawing.Bitmap? imageReel;
        private const double ReleveBravo = 1.1, ReleveFondu = 0.7;
        private const double RaMarche = 0.55, RaRetour = 0.7;
        private const double AmDebutCoin = 0.2, AmDebutPostes = 0.7, AmFondu = 0.9, AmPause = 0.35;
        private static Lane? releveScene;

        private const int LargeurCase = 190, HauteurCase = 58;
        private const int MaxAnimes = 24;

        static DateTime spritesDu;

        private const double Arrivee = 1, Remise = 1.8, Lecture = 2.6, FinPointe = 4.2, FinRetour = 4.8, Echelon = 0.4;
        private const double DureeEffet = 3.6, RaEntree = 1.3;
        private static double menageEquipes;
        private static VisitTracker? suiviScene;
        private static (float x, float y, string texte, System.Drawing.Color couleur)? bulleVisite;

        private const double ArretZoom = 0.5, DureeZoom = 2, AvantFin = 0.3, DureeFin = 1;
        private static System.Drawing.Bitmap? imageFin;
        private static System.Drawing.Bitmap? imageFloue;

        private static bool ZoomDesPostes => false;

        /// <summary>
        /// Finds or creates the tracker for the team, keyed by the first item's Equipe or, failing
        /// that, its item key, and queues a close-up for each member that has just switched to
        /// working.
        /// </summary>
        private static TeamTracker UpdateAbymeTracker(IReadOnlyList<TaskState> aj) {
            StaleEntryFilter ak = new StaleEntryFilter();
            ak.maintenant = Horloge;
            var succes = aj[0].Equipe;
            if (succes == null) succes = ItemKey(aj[0]);
            // A tracker met for the first time queues nothing on this call, so members already
            // working when a team first appears are only recorded.
            var nouveau = !suivisAbyme.TryGetValue(succes, out var suivi);
            if (suivi == null) suivisAbyme[succes] = suivi = new();

            suivi.LastSeen = ak.maintenant;
            // Pruning runs only once more than 8 trackers exist; the keys are copied with ToList
            // first because removing while enumerating the dictionary would throw.
            if (suivisAbyme.Count > 8) foreach (var ancien in suivisAbyme.Where(ak.IsStale).Select(SelectorCache.CiuKeySelector ?? (SelectorCache.CiuKeySelector = new Func<KeyValuePair<string, TeamTracker>, string>(SelectorCache.Instance.CiuKey))).ToList()) suivisAbyme.Remove(ancien);

            foreach (var equipe in aj) {
                var om = ItemKey(equipe);
                // Add returns false for a key already present, so dejaConnu is true for members
                // seen on an earlier call.
                var dejaConnu = !suivi.Connus.Add(om);
                if (!equipe.Travaille) suivi.Travaillaient.Remove(om);
                else if (suivi.Travaillaient.Add(om) && !nouveau && Animations) {
                    // A member never seen before is delayed by 1.4 s minus its wait time, e.g. a
                    // wait of 0.5 s gives 0.9 s; known members, or a missing wait, get no delay.
                    double avance = !dejaConnu && GetWaitTime(equipe) is double e ? Math.Max(0, 1.4 - e) : 0;
                    // Entries are spaced 0.4 s after the previous one ends: with now 100 and End
                    // 102 the start is 102.4 and End becomes 106.9. Starts more than 25 s ahead,
                    // or a queue already holding 4, are dropped.
                    if (Math.Max(ak.maintenant + avance, suivi.End + 0.4) is var depart && depart - ak.maintenant <= 25 && suivi.File.Count < 4) {
                        suivi.File.Add(new(om, depart)); suivi.End = depart + AbymeDuree;
                    }
                }
            }
            suivi.File.RemoveAll(ak.IsExpired);
            return suivi;
        }
        /// <summary>
        /// Returns the first queued member whose 4.5 s window contains the current time and who is
        /// still present and working, along with the seconds since its window began.
        /// </summary>
        private static (int index, double temps)? FindWorkingTeamMember(IReadOnlyList<TaskState> equipe) {
            if (!Animations || equipe.Count < 1) return null;
            var suivi = UpdateAbymeTracker(equipe);
            var maintenant = Horloge;
            foreach (var (om, debut) in suivi.File)
                if (maintenant >= debut && maintenant < debut + AbymeDuree &&
                    IndexOfItem(equipe, om) is var i && i >= 0 && equipe[i].Travaille)
                    return (i, maintenant - debut);
            return null;
        }
        /// <summary>
        /// Reads the queue with the same key rule as UpdateAbymeTracker but does not update it.
        /// </summary>
        private static bool HasAbymeQueue(IReadOnlyList<TaskState> aj) => Animations && aj.Count >= 1 && suivisAbyme.TryGetValue(aj[0].Equipe ?? ItemKey(aj[0]), out var z) && z.File.Count > 0;
        /// <summary>
        /// A dezoom target takes priority over everything else. Otherwise, when a member close-up
        /// is active, the full scene is rendered offscreen and a sub-rectangle of it is magnified.
        /// Failing both, the scene is drawn directly.
        /// </summary>
        private static void DrawTeamScene(Graphics aj, Rectangle ak, IReadOnlyList<TaskState> al, double am, double an) {
            if (PickDezoomTarget(al) is var ga && ga != null) {
                var (index, temps) = ga.GetValueOrDefault();
                DrawDezoomView(aj, ak, al, am, an, index, temps); return;
            }
            if (ZoomDesPostes && FindWorkingTeamMember(al) is var dd && dd != null) {
                var (i, t) = dd.GetValueOrDefault();
                double zoom_;
                // Example: t = 0.75 gives Ease(0.5) while zooming in, and t = 3.9 gives Ease(0.5)
                // while zooming out.
                if (t < AbymeEntree) zoom_ = Ease(t / AbymeEntree);
                else if (t >= AbymeEntree + AbymeArret) zoom_ = Ease(1 - (t - AbymeEntree - AbymeArret) / AbymeSortie);
                else zoom_ = 1;
                var zone_ = new Rectangle(0, 0, ak.Width, ak.Height);
                if (imageAtelier == null || imageAtelier.Size != zone_.Size) { imageAtelier?.Dispose(); imageAtelier = new System.Drawing.Bitmap(zone_.Width, zone_.Height); }
                using (var doc = Graphics.FromImage(imageAtelier)) { doc.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(zone_, Ciel, Fond, LinearGradientMode.Vertical)) doc.FillRectangle(brush, zone_);
                    DrawScene(doc, zone_, al, am, an);
                }
                // The view rectangle slides from the whole bitmap to the member's screen rectangle
                // inset by 3 px, so a zoom of 1 shows only that screen.
                var total = ComputeLayouts(zone_, al); var corne = RectangleF.Inflate(total[i].Ecran, -3, -3); float zoom__ = (float)zoom_;
                var vue = LerpRectangle(new RectangleF(0, 0, zone_.Width, zone_.Height), corne, zoom__);
                aj.InterpolationMode = InterpolationMode.HighQualityBilinear;
                aj.DrawImage(imageAtelier, ak, vue.X, vue.Y, vue.Width, vue.Height, GraphicsUnit.Pixel);
                // Maps the member's screen rectangle into destination coordinates using separate x
                // and y scales, so the live panel drawn over it lines up with the magnified
                // bitmap.
                var k_ = ak.Width / vue.Width; var d_ = ak.Height / vue.Height; var dans_ = new RectangleF(ak.X + (corne.X - vue.X) * k_, ak.Y + (corne.Y - vue.Y) * d_, corne.Width * k_, corne.Height * d_);
                // Three consecutive inks starting at index 2i, wrapping around the palette, so
                // neighbouring members get shifted colour sets.
                var chef_ = al[i]; var encres_ = new[] { EncresEquipe[(i * 2) % EncresEquipe.Length], EncresEquipe[(i * 2 + 1) % EncresEquipe.Length], EncresEquipe[(i * 2 + 2) % EncresEquipe.Length] };
                using (var brosse = new SolidBrush(FondEcran)) aj.FillRectangle(brosse, dans_);
                // Each member's start time is moved back by 1.7 s per index so neighbouring panels
                // are out of step. When PanelBase.DrawTransferBand returns false, a plain progress bar is drawn
                // instead.
                if (!PanelBase.DrawTransferBand(aj, dans_, chef_.Avance, GetStartTime(chef_).AddSeconds(-i * 1.7), FondEcran, encres_)) DrawProgressBar(aj, dans_, chef_.Avance, Temps);
                // The frame and name fade in once the zoom passes 0.55 and are fully opaque at
                // 0.9; for example, 0.725 gives alpha 0.5.
                if (zoom__ > 0.55f) { float alpha = (float)Math.Clamp((zoom__ - 0.55) / 0.35, 0, 1);
                    using (var pinceau = new Pen(WithAlpha(Coque, alpha), 5)) aj.DrawRectangle(pinceau, dans_.X + 1, dans_.Y + 1, dans_.Width - 2, dans_.Height - 2);
                    TextRenderer.DrawText(aj, chef_.Nom, Fonts.Get(StringResources.GetString164(), 9, FontStyle.Regular), new Rectangle((int)dans_.X + 14, (int)dans_.Y + 8, (int)dans_.Width - 28, 18), WithAlpha(Palette2.Bleu, alpha), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                }
            }
            else { DrawScene(aj, ak, al, am, an); }
        }
        /// <summary>
        /// True for 3 s after GetDepartureProgress recorded a finished run for this key.
        /// </summary>
        internal static bool WasDepartureFinished(string aj) => finsDepart.TryGetValue(aj, out var debut) && Horloge - debut < 3;
        /// <summary>
        /// Re-arms the departure: it clears the start time, stamps ReflexionLe to open the
        /// AttenteFeuVert window and forgets any played mark. The state table is emptied once it
        /// passes 100 entries.
        /// </summary>
        internal static void ResetDeparture(string aj) { if (departsSeuls.Count > 100) departsSeuls.Clear(); if (!departsSeuls.TryGetValue(aj, out var s)) departsSeuls[aj] = s = new(); s.ReflexionLe = Horloge; s.Debut = null; departsJoues.Remove(aj); }
        /// <summary>
        /// Returns null when nothing plays, -1 while a run is allowed but ak is false, 0 on the
        /// call that starts the run, and the elapsed seconds after that. Once 4.7 s have passed the
        /// run is moved to the played set and its finish time is recorded.
        /// </summary>
        internal static double? GetDepartureProgress(string aj, bool ak, bool al, bool am) {
            if (!Animations) return null;
                bool an = StyleChoisi == SceneStyle.Atelier;
                var maintenant = Horloge;
                departsSeuls.TryGetValue(aj, out var s);
                if (s?.Debut is { } debut) {
                    if (maintenant - debut < DureeDepartSeul) return maintenant - debut;
                    departsSeuls.Remove(aj); departsJoues.Add(aj);
                    if (finsDepart.Count > 100) finsDepart.Clear(); finsDepart[aj] = maintenant;
                    return null;
                }
                // A played key never starts again until ResetDeparture removes the mark.
                if (departsJoues.Contains(aj)) return null;
                // The run may start either within 10 s of ResetDeparture or whenever am is true;
                // al cancels it outright.
                bool annonce = s != null && maintenant - s.ReflexionLe < AttenteFeuVert;
                if (al || (!annonce && !am)) { if (s != null) departsSeuls.Remove(aj); return null; }
                if (!ak) return -1;
                // Runs only start in the Atelier style; in any other style the pending state is
                // discarded.
                if (!an) { departsSeuls.Remove(aj); return null; }
                if (departsJoues.Count > 400) departsJoues.Clear();
                if (s == null) departsSeuls[aj] = s = new();
                s.Debut = maintenant;
                return 0;
        }
        /// <summary>
        /// A missing timestamp is never stale; otherwise it is stale once more than 30 s old.
        /// </summary>
        internal static bool IsStale(DateTimeOffset? aj) => aj is { } ak && (DateTimeOffset.Now - ak).TotalSeconds > 30;
        /// <summary>
        /// An item counts as done when finished, failed, or started more than 30 s ago.
        /// </summary>
        private static bool IsDone(TaskState aj) => aj.Fini || aj.Echec || IsStale(aj.Debut);
        /// <summary>
        /// With sauf null, every unfinished item counts; otherwise the item whose key equals sauf
        /// is ignored.
        /// </summary>
        private static bool AnyOtherWorking(IReadOnlyList<TaskState> aj, string? sauf = null) => aj.Any(ak => !IsDone(ak) && (sauf == null || ItemKey(ak) != sauf));

        /// <summary>
        /// Leaves a running departure alone; otherwise it drops pending state and marks the key as
        /// played, so GetSoloElapsed reports the run as complete.
        /// </summary>
        internal static void MarkDeparturePlayed(string aj) {
                if (departsSeuls.TryGetValue(aj, out var s) && s.Debut != null) return;
                departsSeuls.Remove(aj); if (departsJoues.Count > 400) departsJoues.Clear(); departsJoues.Add(aj);
            }
        /// <summary>
        /// When Debut is null the nullable sum is null and the deadline falls back to ReflexionLe +
        /// 10 s; e.g. ReflexionLe 50 at time 53 leaves 7 s.
        /// </summary>
        internal static double? GetRemainingSoloTime(string aj) { if (!departsSeuls.TryGetValue(aj, out var s)) return null; var depart = s.Debut + DureeDepartSeul ?? s.ReflexionLe + AttenteFeuVert; return Math.Max(0, depart - Horloge); }
        internal static bool IsDepartureIdle(string aj) => GetSoloElapsed(aj) < 0;
        /// <summary>
        /// Running gives elapsed seconds capped at 4.7, played gives 4.7, and anything else gives
        /// -1, which callers treat as idle.
        /// </summary>
        private static double GetSoloElapsed(string aj) { if (departsSeuls.TryGetValue(aj, out var s) && s.Debut is { } d) return Math.Min(DureeDepartSeul, Horloge - d); return departsJoues.Contains(aj) ? DureeDepartSeul : -1; }
        /// <summary>
        /// Draws a rounded card with a title, a status line chosen by whether the departure is
        /// idle, a scene area, and a bar drawn through BarDrawer.
        /// </summary>
        public static void DrawStatusCard(Graphics aj, Rectangle ak, string al, double am, DateTimeOffset an) {
            BarDrawer rood = new BarDrawer();
            rood.graphics = aj; rood.zone = ak;
            rood.graphics.SmoothingMode = SmoothingMode.AntiAlias;
            rood.time = Animations ? Temps : 0;
            var temps = GetSoloElapsed(al);
            using (var contour = CreateRoundedPath(rood.zone, 12)) { using (var fond = new SolidBrush(Fond)) rood.graphics.FillPath(fond, contour); using (var pinceau = new Pen(Bord)) rood.graphics.DrawPath(pinceau, contour); }
            var titre = Fonts.Get(StringResources.GetString164(), 10, FontStyle.Regular); var sous = Fonts.Get(StringResources.GetString162(), 8, FontStyle.Regular);
            var nom = StringResources.hU() + Translator.Translate(StringResources.hu());
            TextRenderer.DrawText(rood.graphics, nom, titre, new Point(rood.zone.X + 14, rood.zone.Y + 8), Palette2.Orange, TextFormatFlags.NoPrefix);
            // The status text starts right after the measured title width and is clipped with an
            // ellipsis at the right edge.
            int x = rood.zone.X + 14 + TextRenderer.MeasureText(nom, titre).Width;
            var etat = Translator.Translate(temps < 0 ? StringResources.hv() : StringResources.hV());
            TextRenderer.DrawText(rood.graphics, StringResources.hW() + etat, sous, new Rectangle(x, rood.zone.Y + 10, Math.Max(0, rood.zone.Right - x - 12), 16), temps < 0 ? Discret : Palette2.Vert, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            // The scene area sits 30 px below the card top and is HauteurCase pixels shorter than
            // the card.
            var visuZone = new Rectangle(rood.zone.X + 8, rood.zone.Y + 30, rood.zone.Width - 16, rood.zone.Height - HauteurCase);
            if (temps < 0) DrawNamedTeam(rood.graphics, visuZone, -1, StyleChoisi, StringResources.hw());
            else DrawScene(rood.graphics, visuZone, temps, am, an);
            DrawNotes(rood.graphics, visuZone);
            // The bar grows only during the zoom phase; for example, elapsed 3.0 s gives Ease((3.0
            // - 2.2) / 1.6) = Ease(0.5), multiplied by am clamped to 0..1.
            rood.barre = temps < 0 ? 0 : Math.Clamp(am, 0, 1) * Ease(Math.Clamp((temps - DsDebutZoom) / DsZoom, 0, 1));
            DrawSafely(rood.graphics, new Action(rood.DrawBar));
        }
        /// <summary>
        /// Areas narrower than 180 px or shorter than 50 px get only the transfer band. Argument,
        /// invalid-operation and external exceptions from drawing are discarded, leaving that frame
        /// partly drawn.
        /// </summary>
        internal static void DrawScene(Graphics aj, Rectangle ak, double al, double am, DateTimeOffset an) {
            aj.SmoothingMode = SmoothingMode.AntiAlias;
            if (ak.Width < 180 || ak.Height < 50) { PanelBase.DrawTransferBand(aj, ak, am, an, Fond, null); return; }
            try { DrawSceneLayers(aj, ak, al, am, an); }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is ExternalException) { }
        }
        /// <summary>
        /// The graphics state is saved and clipped to a rounded rectangle, and restored on every
        /// exit. From 3.8 s on, the transfer band is drawn offscreen and then blurred, with
        /// progress reaching 1 at 4.7 s.
        /// </summary>
        private static void DrawSceneLayers(Graphics aj, Rectangle ak, double al, double am, DateTimeOffset an) { var zv = aj.Save(); using (var corne = CreateRoundedPath(ak, 8)) aj.SetClip(corne, CombineMode.Intersect); if (al >= DsDebutFin) { var zd = new Rectangle(0, 0, ak.Width, ak.Height); EnsureBitmap(ref imageDepartFin, zd); using (var v = Graphics.FromImage(imageDepartFin)) { v.SmoothingMode = SmoothingMode.AntiAlias; using (var dos = new SolidBrush(FondEcran)) v.FillRectangle(dos, zd); PanelBase.DrawTransferBand(v, zd, am, an, FondEcran, null); } DrawBlurredPanel(aj, ak, imageDepartFin!, Math.Clamp((al - DsDebutFin) / DsFin, 0, 1)); aj.Restore(zv); return; }
            // Before 2.2 s, d is 0 and the runner scene is drawn unscaled.
            float d = (float)Ease(Math.Clamp((al - DsDebutZoom) / DsZoom, 0, 1)); if (d <= 0) { DrawRunnerScene(aj, ak, al, true); aj.Restore(zv); return; }
            var dz = ComputeProgressBarLayout(ak).dossier;
            // Zooms toward the folder rectangle; k is the scale at which the view rectangle fills
            // the area.
            var vue = ScaleRectAround(ak, dz, d); float k = ak.Width / vue.Width;
            // The transforms map the view rectangle onto the area, so the runner scene is drawn
            // magnified. Restoring av puts the card back in plain coordinates while keeping the
            // clip.
            var av = aj.Save(); aj.TranslateTransform(ak.X, ak.Y); aj.ScaleTransform(k, k); aj.TranslateTransform(-vue.X, -vue.Y); DrawRunnerScene(aj, ak, al, false);
            aj.Restore(av);
            var dans = new RectangleF(ak.X + (dz.X - vue.X) * k, ak.Y + (dz.Y - vue.Y) * k, dz.Width * k, dz.Height * k);
            // The card starts growing from the folder position once d passes 0.55 and fills the
            // area at d = 1, while its frame fades out as 1 - f.
            float f = (float)Ease(Math.Clamp((d - 0.55) / 0.45, 0, 1)); DrawCard(aj, LerpRectangle(dans, ak, f), 1 - f, k, am, an, null);
            aj.Restore(zv);
        }
        /// <summary>
        /// For a 400×196 area at the origin, the span is 286, so the width is 150 and the centre
        /// 243. The wall is then (198, 162, 93, 4) and the folder, shrunk 2 px per side, is (227.9,
        /// 142, 48, 14).
        /// </summary>
        private static (float x, float largeur, RectangleF murGauche, RectangleF dossier) ComputeProgressBarLayout(Rectangle ak) {
            float sol = ak.Bottom - 14, murs_x = ak.X + 100;
            float largeur = Math.Clamp(ak.Right - 14 - murs_x, 60, 150);
            float milieu = murs_x + (ak.Right - 14 - murs_x) / 2;
            RectangleF murGauche = new(milieu - largeur * 0.3f, sol - 20, largeur * 0.62f, 4);
            RectangleF dossierRelevé = new(murGauche.X + murGauche.Width * 0.3f, murGauche.Y - HauteurDossierProjet, Math.Min(52, murGauche.Width * 0.65f), 18);
            return (milieu, largeur, murGauche, RectangleF.Inflate(dossierRelevé, -2, -2));
        }
        /// <summary>
        /// Zooms geometrically by am^t, where am is the factor that makes the target's height fill
        /// the outer height. The centre moves toward the target by 1 - ao, so t = 0 returns the
        /// outer rectangle and t = 1 centres on the target at outer/am. Example: with heights 196
        /// and 14, am is 14, and t = 0.5 gives a scale of 3.74 and a centre moved 79% of the way.
        /// </summary>
        private static RectangleF ScaleRectAround(RectangleF aj, RectangleF ak, float al) { float am = Math.Max(1.01f, aj.Height / Math.Max(4, ak.Height)); float an = (float)Math.Pow(am, al); float ao = (1 - (an - 1) / (am - 1)) / an; float ap = aj.X + aj.Width / 2, aq = aj.Y + aj.Height / 2; float @as = ap + (ak.X + ak.Width / 2 - ap) * (1 - ao); float at = aq + (ak.Y + ak.Height / 2 - aq) * (1 - ao); return new RectangleF(@as - aj.Width / an / 2, at - aj.Height / an / 2, aj.Width / an, aj.Height / an); }
        private static void DrawCard(Graphics aj, RectangleF ak, double al, float am, double an, DateTimeOffset ao, System.Drawing.Color[]? encres) {
            if (ak.Width < 3 || ak.Height < 3) return;
            // The frame thickness is 2·am per side, so it grows with the zoom scale; below an
            // opacity of 0.02 it is not drawn.
            if (al > 0.02) { using var c_ = new SolidBrush(WithAlpha(Coque, al)); aj.FillRectangle(c_, RectangleF.Inflate(ak, 2 * am, 2 * am)); }
            using (var brosse = new SolidBrush(FondEcran)) aj.FillRectangle(brosse, ak);
            // If the band was drawn, the veil is 1 at 20 px of height or less and fades to 0 at 46
            // px; for example, 33 px gives 0.5. If the band was not drawn, the veil stays at 1.
            float voile = PanelBase.DrawTransferBand(aj, ak, an, ao, FondEcran, encres) ? 1 - Math.Clamp((ak.Height - 20) / 26, 0, 1) : 1;
            if (voile <= 0.02) return;
            using (var o = new SolidBrush(WithAlpha(System.Drawing.Color.FromArgb(24, 25, 30), voile))) aj.FillRectangle(o, ak);
            using (var om = new SolidBrush(WithAlpha(System.Drawing.Color.FromArgb(150, 40, 70, 130), voile))) aj.FillRectangle(om, ak);
        }
    }
}
