/*
 * Picks a holiday from today's date, or from an override, and paints holiday pictures with GDI+
 * shapes onto a Graphics the caller supplies. The pictures are small motifs, accents above a
 * point, a larger mascot that fills with progress, ground decor with particles, fireworks, fish
 * and a candle flame. Every shape is placed from a position and an animation time t. Per-item
 * variation comes from HashNoise, so a given index and seed pick the same variant, colour and
 * offset on every frame. The Force property and the Couleurs palette are the only shared static
 * state. Each fill helper creates and disposes its own brush or pen, and DrawSeasonalMascot saves
 * and restores the Graphics state around its transforms and clips.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ClaudeRunner;

/// <summary>
/// Fêtes saisonnières : tout est dessiné en code, directement sur le
/// <see cref="Graphics"/> de la fenêtre, sans fichier image.
/// </summary>
internal static class SeasonalTheme {

	/// <summary>
	/// Fête imposée ; quand elle est renseignée, elle remplace la date du jour.
	/// </summary>
	public static Holiday? Force { get; set; } = null;

	/// <summary>
	/// La fête du jour, ou aucune.
	/// </summary>
	public static Holiday? Actuel {
		// Force wins outright. After that the checks run in a fixed order, and the order decides
		// overlaps. New Year comes before Christmas because December 30 and 31 also lie within
		// seven days of the 25th. April 1 comes before Easter so that April Fools wins even during
		// Easter week.
		get {
			if (Force.HasValue) {
				Holiday force = Force.GetValueOrDefault();
				return new Holiday?(force);
			}
			var jour = DateTime.Today;
			int annee = jour.Year;
			int mois = jour.Month;
			// The New Year window is January 1 to 4, or December 30 to 31.
			bool nouvelAn = (mois == 1 && jour.Day <= 4) || (mois == 12 && jour.Day >= 30);
			if (nouvelAn) {
				return Holiday.NouvelAn;
			}
			// Only this year's December 25 is tested, and New Year is already handled. In practice
			// this branch covers December 18 to 29.
			if (Proche(new DateTime(annee, 12, 25))) {
				return Holiday.Noel;
			}
			if (jour.Month == 4 && jour.Day == 1) {
				return Holiday.Poisson;
			}
			// Easter moves from year to year, and the window is Easter Sunday plus or minus seven
			// days, inclusive.
			if (Proche(ComputeEaster(annee))) {
				return Holiday.Paques;
			}
			// This branch covers February 7 to 21.
			if (Proche(new DateTime(annee, 2, 14))) {
				return Holiday.Valentin;
			}
			// This branch covers October 24 to November 7.
			if (Proche(new DateTime(annee, 10, 31))) {
				return Holiday.Halloween;
			}
			return null;

			// DateTime.Today has no time part, so the difference is a whole number of days and the
			// inclusive test takes exactly seven days on each side.
			bool Proche(DateTime date) => Math.Abs((jour - date).TotalDays) <= 7.0;
		}
	}

	/// <summary>
	/// Vrai le jour même de la fête : Noël = 24 ou 25 décembre, Pâques = le dimanche
	/// ou le lundi, Saint-Valentin = le 14 février, Nouvel An = 31 décembre ou
	/// 1er janvier, Halloween = le 31 octobre. Toujours vrai pour une fête imposée.
	/// </summary>
	public static bool JourMeme {
		// This narrows the week-long window from Actuel down to the holiday itself. With no
		// holiday in range the result is false, and with Force set the result is true whatever the
		// date.
		get {
			if (Force.HasValue) {
				return true;
			}
			DateTime jour = DateTime.Today;
			Holiday? fete = Actuel;
			if (!fete.HasValue) {
				return false;
			}
			switch (fete.GetValueOrDefault()) {
				case Holiday.Noel: {
					return jour.Month == 12 && (jour.Day == 24 || jour.Day == 25);
				}
				case Holiday.NouvelAn: {
					return (jour.Month == 1 && jour.Day == 1) || (jour.Month == 12 && jour.Day == 31);
				}
				case Holiday.Paques: {
					// Both dates are at midnight, so TotalDays is an exact whole number and the ==
					// comparisons are reliable: 0 is Sunday and 1 is Monday.
					double totalDays = (jour - ComputeEaster(jour.Year)).TotalDays;
					return totalDays == 0.0 || totalDays == 1.0;
				}
				case Holiday.Valentin: {
					return jour.Month == 2 && jour.Day == 14;
				}
				case Holiday.Halloween: {
					return jour.Month == 10 && jour.Day == 31;
				}
				case Holiday.Poisson: {
					// Without Force, Actuel yields Poisson only on April 1, so reaching this case
					// already means it is the day itself.
					return true;
				}
				default: {
					return false;
				}
			}
		}
	}

	/// <summary>
	/// Date du dimanche de Pâques pour l'année donnée.
	/// </summary>
	public static DateTime ComputeEaster(int i) {
		// Finds Easter Sunday with integer-only arithmetic. It uses the year's place in the
		// 19-year lunar cycle, two century corrections, the epact and a weekday offset, then
		// splits one sum into a month and a day. Traced for 2024: cycleLunaire 10, siecle 20,
		// epacte 4, jourSemaine 5 and correctionM 0 give a sum of 123. 123/31 = 3 is March, and
		// 123%31+1 = 31, so the result is March 31.
		int valeurAnnee = i;
		int cycleLunaire = valeurAnnee % 19;
		int siecle = valeurAnnee / 100;
		int resteSiecle = valeurAnnee % 100;
		int siecleSur4 = siecle / 4;
		int resteSiecleSur4 = siecle % 4;
		int correctionF = (siecle + 8) / 25;
		int correctionG = (siecle - correctionF + 1) / 3;
		int epacte = (19 * cycleLunaire + siecle - siecleSur4 - correctionG + 15) % 30;
		int anneeSur4 = resteSiecle / 4;
		int resteAnnee4 = resteSiecle % 4;
		// The leading 32 keeps the operand at 0 or above, since epacte is at most 29 and
		// resteAnnee4 at most 3. C# % on a negative operand would give a negative weekday.
		int jourSemaine = (32 + 2 * resteSiecleSur4 + 2 * anneeSur4 - epacte - resteAnnee4) % 7;
		int correctionM = (cycleLunaire + 11 * epacte + 22 * jourSemaine) / 451;
		// The sum always divides to month 3 or 4, and the remainder plus one gives the day in that
		// month.
		int mois = (epacte + jourSemaine - 7 * correctionM + 114) / 31;
		int jour = (epacte + jourSemaine - 7 * correctionM + 114) % 31 + 1;
		return new DateTime(valeurAnnee, mois, jour);
	}

	/// <summary>
	/// Valeur pseudo-aléatoire déterministe entre 0 et 1.
	/// </summary>
	public static float HashNoise(int x, int y, int graine = 0) {
		// Mixes the coordinates and the seed with three large odd multipliers and XOR. The
		// products overflow int and wrap in the default unchecked context, which scrambles the
		// bits.
		int melange = x * 73856093 ^ y * 19349663 ^ graine * 83492791;
		// Casting to uint makes the shift logical, so the sign bit is not copied into the high
		// bits before the second multiply.
		int brasse = (melange ^ (int)((uint)melange >> 13)) * 1540483477;
		// Keeps the low 24 bits and divides by 2^24, which gives a value in [0, 1) that never
		// reaches 1. At most this is 16777215/16777216, which is about 0.99999994. Callers still
		// apply % 5 after scaling by 5.
		return (uint)((brasse ^ (int)((uint)brasse >> 15)) & 0xFFFFFF) / 16777216f;
	}

	/// <summary>
	/// Petit fantôme.
	/// </summary>
	private static void DrawGhost(Graphics g, float x, float y, float sens, float t, int alpha) {
		// Winding fill mode makes the overlapping ellipses and rectangle fill as one solid body,
		// instead of cancelling where they overlap.
		using (GraphicsPath corps = new GraphicsPath(FillMode.Winding)) {
			corps.AddEllipse(x - 2.4f, y - 2.6f, 4.8f, 5.2f);
			corps.AddRectangle(new RectangleF(x - 2.4f, y, 4.8f, 2.6f));
			// Three small ellipses form the scalloped hem. Each bobs by up to ±0.35 with a
			// 2.1-radian phase step, so they ripple rather than move together.
			for (int i = 0; i < 3; i++) {
				float vague = MathF.Sin(t * 6f + i * 2.1f) * 0.35f;
				corps.AddEllipse(x - 2.4f + i * 1.6f, y + 1.8f + vague, 1.6f, 1.6f);
			}
			// sens is ±1 and mirrors the two arm blobs. Only the arm on the facing side swings
			// with the sine.
			float balancement = MathF.Sin(t * 4f) * 0.7f;
			corps.AddEllipse(x + sens * 2f - 0.6f + sens * 0.5f, y + 0.2f - balancement - 0.5f, 1.3f, 1f);
			corps.AddEllipse(x - sens * 2f - 0.6f - sens * 0.4f, y + 0.7f - 0.5f, 1.2f, 0.9f);
			using (SolidBrush brush = new SolidBrush(Color.FromArgb(alpha, 245, 245, 255))) {
				g.FillPath(brush, corps);
			}
		}
		float regard = sens * 0.45f;
		// The eyes close for 0.12 time units out of every 4.3, which gives a periodic blink.
		float ouverture = ((t % 4.3f < 0.12f) ? 0.12f : 0.7f);
		float[] cotes = [
			-0.9f,
			0.9f,
		];
		foreach (float cote in cotes) {
			// Eye alpha is raised by 60 and capped at 255, because Color.FromArgb rejects channel
			// values above 255.
			FillEllipse(g, Color.FromArgb(Math.Min(255, alpha + 60), 35, 30, 50), x + regard + cote, y - 0.5f, 0.55f, ouverture);
			// The white highlight is drawn only while the eye is open, since it would sit outside
			// a blink-thin eye.
			if (ouverture > 0.3f) {
				FillEllipse(g, Color.FromArgb(Math.Min(255, alpha + 60), 255, 255, 255), x + regard + cote + 0.18f, y - 0.75f, 0.18f, 0.18f);
			}
			// The cheeks sit at 1.75 times the eye offset, so they land further out and below each
			// eye.
			FillEllipse(g, Color.FromArgb(alpha, 255, 150, 180), x + regard + cote * 1.75f, y + 0.55f, 0.45f, 0.26f);
		}
		// The mouth height pulses with |sin(2t)| between 0.28 and 0.40.
		FillEllipse(g, Color.FromArgb(Math.Min(255, alpha + 40), 60, 40, 60), x + regard, y + 0.85f, 0.32f, 0.28f + Math.Abs(MathF.Sin(t * 2f)) * 0.12f);
	}

	/// <summary>
	/// A shared five-colour palette. Every caller indexes it modulo 5, through HashNoise or a loop
	/// counter.
	/// </summary>
	private static readonly Color[] Couleurs = [
		Color.FromArgb(229, 72, 77), 
		Color.FromArgb(66, 133, 244), 
		Color.FromArgb(63, 185, 80), 
		Color.FromArgb(245, 180, 40), 
		Color.FromArgb(170, 90, 220)
	];

	/// <summary>
	/// Ellipse pleine de centre (cx, cy) et de rayons (rx, ry).
	/// </summary>
	private static void FillEllipse(Graphics g, Color couleur, float cx, float cy, float rx, float ry) {
		using SolidBrush brush = new SolidBrush(couleur);
		// GDI+ takes a bounding box, so the centre and radii are converted. For example, cx 10 and
		// rx 2 give left 8 and width 4.
		g.FillEllipse(brush, cx - rx, cy - ry, rx * 2f, ry * 2f);
	}

	/// <summary>
	/// Disque plein.
	/// </summary>
	private static void FillCircle(Graphics g, Color couleur, float cx, float cy, float rayon) {
		FillEllipse(g, couleur, cx, cy, rayon, rayon);
	}

	/// <summary>
	/// Polygone plein.
	/// </summary>
	private static void FillPolygon(Graphics g, Color couleur, params PointF[] points) {
		using SolidBrush brush = new SolidBrush(couleur);
		g.FillPolygon(brush, points);
	}

	/// <summary>
	/// Rectangle plein.
	/// </summary>
	private static void FillRect(Graphics g, Color couleur, float x, float y, float largeur, float hauteur) {
		using SolidBrush brush = new SolidBrush(couleur);
		g.FillRectangle(brush, x, y, largeur, hauteur);
	}

	/// <summary>
	/// Round caps and joins keep thin strokes from showing square ends at small sizes. Every caller
	/// passes at least two points, as DrawLines needs.
	/// </summary>
	private static void DrawPolyline(Graphics g, Color couleur, float epaisseur, params PointF[] points) {
		Pen trait = new Pen(couleur, epaisseur);
		trait.StartCap = LineCap.Round;
		trait.EndCap = LineCap.Round;
		trait.LineJoin = LineJoin.Round;
		using (trait) {
			g.DrawLines(trait, points);
		}
	}

	/// <summary>
	/// Cœur plein.
	/// </summary>
	private static void FillHeart(Graphics g, float cx, float haut, float taille, Color couleur) {
		using GraphicsPath graphicsPath = new GraphicsPath();
		// The outline starts at the notch (cx, haut + 0.35·taille), curves out to the left
		// shoulder, runs straight to the tip, back up the right side, and closes with a mirrored
		// curve. The control points rise above haut by 0.15·taille. For taille 4 and haut 0, the
		// notch is at y 1.4 and the tip at y 4.4.
		graphicsPath.AddBezier(cx, haut + taille * 0.35f, cx - taille * 0.1f, haut - taille * 0.15f, cx - taille, haut - taille * 0.05f, cx - taille * 0.55f, haut + taille * 0.55f);
		graphicsPath.AddLine(cx - taille * 0.55f, haut + taille * 0.55f, cx, haut + taille * 1.1f);
		graphicsPath.AddLine(cx, haut + taille * 1.1f, cx + taille * 0.55f, haut + taille * 0.55f);
		graphicsPath.AddBezier(cx + taille * 0.55f, haut + taille * 0.55f, cx + taille, haut - taille * 0.05f, cx + taille * 0.1f, haut - taille * 0.15f, cx, haut + taille * 0.35f);
		using SolidBrush brush = new SolidBrush(couleur);
		g.FillPath(brush, graphicsPath);
	}

	/// <summary>
	/// tirage depends only on index, so a motif keeps its variant and colour from frame to frame.
	/// The colour slot is (int)(tirage·5) % 5, so tirage 0.7 picks Couleurs[3]. Any holiday value
	/// without a case draws nothing.
	/// </summary>
	public static void DrawHolidayMotif(Graphics g, Holiday fete, int index, float x, float y, float t) {
		float tirage = HashNoise(index, 31);
		Color couleur = Couleurs[(int)(tirage * 5f) % 5];
		switch (fete) {
			default: return;
			case Holiday.Noel: {
				// Below 0.65 a gift box is drawn, and otherwise a candy cane.
				if (tirage < 0.65f) {
					FillRect(g, couleur, x - 5f, y + 2f, 10f, 9f);
					FillRect(g, Color.FromArgb(230, Color.White), x - 0.9f, y + 2f, 1.8f, 9f);
					FillRect(g, Color.FromArgb(230, Color.White), x - 5f, y + 5.6f, 10f, 1.6f);
					FillEllipse(g, Color.White, x - 1.8f, y + 1.2f, 1.8f, 1.1f);
					FillEllipse(g, Color.White, x + 1.8f, y + 1.2f, 1.8f, 1.1f);
					return;
				}
				using GraphicsPath canne = new GraphicsPath();
				canne.AddLine(x + 1f, y + 11f, x + 1f, y + 3f);
				// The arc starts at angle 0, which is the top of the straight line at (x+1, y+3).
				// It sweeps -180 degrees over the top, forming the hook of the cane.
				canne.AddArc(x - 3.4f, y + 0.8f, 4.4f, 4.4f, 0f, -180f);
				// The white stroke goes first, and the dashed red stroke of the same width is laid
				// over it. The gaps in the dash let the white show through as stripes, so swapping
				// the order would hide them.
				using (Pen blanc = new Pen(Color.White, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
					g.DrawPath(blanc, canne);
				}
				using Pen rayures = new Pen(Color.FromArgb(229, 57, 53), 2.4f) { DashPattern = [0.55f, 0.55f] };
				g.DrawPath(rayures, canne);
				break;
			}
			case Holiday.Paques: {
				FillEllipse(g, Color.FromArgb(110, 62, 30), x, y + 6f, 4.3f, 5.4f);
				FillEllipse(g, Color.FromArgb(46, 255, 255, 255), x - 1.6f, y + 3.6f, 1.2f, 1.8f);
				FillRect(g, couleur, x - 4.2f, y + 5.2f, 8.4f, 1.6f);
				FillCircle(g, Color.FromArgb(250, 214, 110), x + 1.6f, y + 9f, 0.7f);
				break;
			}
			case Holiday.Valentin: {
				FillHeart(g, x, y + 1f, 5.5f, Color.FromArgb(205, 40, 70));
				FillHeart(g, x, y + 2.2f, 4f, Color.FromArgb(235, 80, 110));
				FillEllipse(g, Color.FromArgb(255, 215, 230), x, y + 3f, 1.6f, 1f);
				break;
			}
			case Holiday.NouvelAn: {
				// Below 0.55 a filled glass is drawn, and otherwise a rocket.
				if (tirage < 0.55f) {
					using (GraphicsPath coupe = new GraphicsPath()) {
						coupe.AddLine(x - 4f, y + 1f, x + 4f, y + 1f);
						coupe.AddBezier(x + 4f, y + 1f, x + 3.6f, y + 4f, x + 2f, y + 5.8f, x, y + 5.8f);
						coupe.AddBezier(x, y + 5.8f, x - 2f, y + 5.8f, x - 3.6f, y + 4f, x - 4f, y + 1f);
						using (SolidBrush brush = new SolidBrush(Color.FromArgb(242, 246, 214, 110))) {
							g.FillPath(brush, coupe);
						}
						using (Pen pen = new Pen(Color.FromArgb(204, 240, 245, 255), 0.5f)) {
							g.DrawPath(pen, coupe);
						}
						FillRect(g, Color.FromArgb(204, 230, 240, 255), x - 0.4f, y + 5.8f, 0.8f, 4f);
						FillRect(g, Color.FromArgb(204, 230, 240, 255), x - 2.4f, y + 9.6f, 4.8f, 0.8f);
						// The two bubbles rise by (t·3) % 2 and wrap back. The second is offset by
						// 1, so they stay half a cycle apart.
						FillCircle(g, Color.FromArgb(230, 255, 255, 230), x - 1f, y + 3f - t * 3f % 2f, 0.35f);
						FillCircle(g, Color.FromArgb(230, 255, 255, 230), x + 1.2f, y + 3.4f - (t * 3f + 1f) % 2f, 0.3f);
					}
				} else {
					FillRect(g, couleur, x - 1.6f, y + 2f, 3.2f, 7f);
					FillPolygon(g, Color.FromArgb(238, 238, 238), new PointF(x - 1.6f, y + 2f), new PointF(x + 1.6f, y + 2f), new PointF(x, y - 1.2f));
					DrawPolyline(g, Color.FromArgb(150, 110, 70), 0.6f, new PointF(x, y + 9f), new PointF(x, y + 12f));
					// The alpha is 0.5 + 0.5·sin, which stays in [0, 1], so the fuse spark
					// flickers through every alpha from 0 to 255 without going out of range.
					FillCircle(g, Color.FromArgb((int)(255f * (0.5f + 0.5f * MathF.Sin(t * 20f))), 255, 200, 80), x, y + 12.4f, 0.8f);
				}
				break;
			}
			case Holiday.Poisson: {
				DrawFish(g, x, y + 5.5f, 1, couleur, 1.2f);
				break;
			}
			case Holiday.Halloween: {
				// Below 0.55 a wrapped candy is drawn, and otherwise a pumpkin.
				if (tirage < 0.55f) {
					FillEllipse(g, couleur, x, y + 6f, 3.4f, 2.6f);
					FillPolygon(g, couleur, new PointF(x - 3f, y + 6f), new PointF(x - 7f, y + 3.5f), new PointF(x - 7f, y + 8.5f));
					FillPolygon(g, couleur, new PointF(x + 3f, y + 6f), new PointF(x + 7f, y + 3.5f), new PointF(x + 7f, y + 8.5f));
					DrawPolyline(g, Color.FromArgb(150, 255, 255, 255), 0.7f, new PointF(x - 1.5f, y + 4.6f), new PointF(x + 1f, y + 4.4f));
					break;
				}
				FillEllipse(g, Color.FromArgb(240, 130, 30), x, y + 7f, 5f, 4f);
				Color creux = Color.FromArgb(32, 16, 8);
				FillPolygon(g, creux, new PointF(x - 2.6f, y + 5.6f), new PointF(x - 1.2f, y + 5.6f), new PointF(x - 1.9f, y + 4.4f));
				FillPolygon(g, creux, new PointF(x + 1.2f, y + 5.6f), new PointF(x + 2.6f, y + 5.6f), new PointF(x + 1.9f, y + 4.4f));
				DrawPolyline(g, creux, 0.8f, new PointF(x - 2.4f, y + 8.2f), new PointF(x - 1f, y + 9f), new PointF(x + 1f, y + 8.2f), new PointF(x + 2.4f, y + 9f));
				using Pen tige = new Pen(Color.FromArgb(51, 51, 51), 0.8f);
				g.DrawArc(tige, x - 4.6f, y - 0.6f, 9.2f, 9.2f, 180f, 180f);
				break;
			}
		}
	}

	/// <summary>
	/// Petites décorations posées au-dessus d'un point (bonnet, oreilles, antennes, chapeau...).
	/// </summary>
	public static void DrawHolidayAccent(Graphics g, Holiday fete, int index, float x, float y, int sens, float t) {
		// Decorations are drawn above (x, y), at negative y offsets. sens (±1) mirrors the
		// asymmetric parts, such as the hat tip and the cone apex. Poisson has no case and draws
		// nothing.
		switch (fete) {
			default: return;
			case Holiday.Noel: {
				// The hat tip leans away from the facing side and bobs by ±0.4 with time.
				var pointe = new PointF(x - sens * 6.5f, y - 8.5f + MathF.Sin(t * 4f) * 0.4f);
				// The cone is filled before the white band and the pompon, so both of those cover
				// its base and tip.
				FillPolygon(g, Color.FromArgb(214, 40, 40), new PointF(x - 4.4f, y - 2.4f), new PointF(x + 4.4f, y - 2.4f), pointe);
				using (SolidBrush brush = new SolidBrush(Color.White)) {
					g.FillRectangle(brush, x - 4.8f, y - 3.6f, 9.6f, 2.2f);
				}
				FillCircle(g, Color.White, pointe.X, pointe.Y, 1.4f);
				break;
			}
			case Holiday.Paques: {
				foreach (float dx in new float[2] { -1.6f, 1.6f }) {
					FillEllipse(g, Color.FromArgb(242, 242, 242), x + dx, y - 7.6f, 1.5f, 4f);
					FillEllipse(g, Color.FromArgb(250, 170, 190), x + dx, y - 7.4f, 0.7f, 2.8f);
				}
				break;
			}
			case Holiday.Valentin: {
				DrawPolyline(g, Color.FromArgb(204, 51, 51), 0.7f, new PointF(x - 2f, y - 3.6f), new PointF(x - 3f, y - 7f));
				DrawPolyline(g, Color.FromArgb(204, 51, 51), 0.7f, new PointF(x + 2f, y - 3.6f), new PointF(x + 3f, y - 7f));
				FillHeart(g, x - 3f, y - 9f, 1.8f, Color.FromArgb(235, 60, 100));
				FillHeart(g, x + 3f, y - 9f, 1.8f, Color.FromArgb(235, 60, 100));
				break;
			}
			case Holiday.NouvelAn: {
				// The double modulo keeps the palette index non-negative for negative indexes. For
				// example, -3 % 5 is -3, and (-3 + 5) % 5 is 2.
				FillPolygon(g, Couleurs[(index % 5 + 5) % 5], new PointF(x - 3.4f, y - 3f), new PointF(x + 3.4f, y - 3f), new PointF(x - sens * 0.6f, y - 11f));
				DrawPolyline(g, Color.FromArgb(204, 255, 255, 255), 0.7f, new PointF(x - 2.4f, y - 5.4f), new PointF(x + 2f, y - 5.4f));
				DrawPolyline(g, Color.FromArgb(204, 255, 255, 255), 0.6f, new PointF(x - 1.4f, y - 8f), new PointF(x + 0.9f, y - 8f));
				FillCircle(g, Color.FromArgb(250, 214, 110), x - sens * 0.6f, y - 11.3f, 1.1f);
				break;
			}
			case Holiday.Halloween: {
				// The head model comes from index through HashNoise, so each item keeps the same
				// head on every frame. The value is 0 to 4.
				DrawHalloweenHead(g, (int)(HashNoise(index, 7) * 5f) % 5, x, y, sens);
				break;
			}
		}
	}

	/// <summary>
	/// Têtes d'Halloween : citrouille, fantôme, crâne, monstre ou chapeau de sorcière.
	/// </summary>
	private static void DrawHalloweenHead(Graphics g, int modele, float x, float y, int sens) {
		Color creux = Color.FromArgb(28, 18, 10);
		switch (modele) {
			case 0: {
				FillEllipse(g, Color.FromArgb(240, 130, 30), x, y, 4.6f, 4.3f);
				FillRect(g, Color.FromArgb(60, 110, 40), x - 0.5f, y - 5.6f, 1f, 1.8f);
				FillPolygon(g, creux, new PointF(x - 2.4f, y - 0.6f), new PointF(x - 0.8f, y - 0.6f), new PointF(x - 1.6f, y - 2f));
				FillPolygon(g, creux, new PointF(x + 0.8f, y - 0.6f), new PointF(x + 2.4f, y - 0.6f), new PointF(x + 1.6f, y - 2f));
				DrawPolyline(g, creux, 0.7f, new PointF(x - 2.4f, y + 1.6f), new PointF(x - 1.2f, y + 2.4f), new PointF(x, y + 1.6f), new PointF(x + 1.2f, y + 2.4f), new PointF(x + 2.4f, y + 1.6f));
				break;
			}
			case 1: {
				FillEllipse(g, Color.FromArgb(244, 244, 248), x, y - 0.4f, 4.6f, 4.8f);
				// The ghost's eyes shift by 0.6·sens, so it looks toward the facing side.
				FillEllipse(g, Color.FromArgb(17, 17, 17), x + sens * 0.6f - 1.4f, y - 1f, 0.7f, 1f);
				FillEllipse(g, Color.FromArgb(17, 17, 17), x + sens * 0.6f + 1.4f, y - 1f, 0.7f, 1f);
				break;
			}
			case 2: {
				FillEllipse(g, Color.FromArgb(236, 236, 236), x, y - 0.3f, 4.4f, 4.3f);
				FillCircle(g, Color.FromArgb(17, 17, 17), x - 1.6f, y - 0.8f, 1.1f);
				FillCircle(g, Color.FromArgb(17, 17, 17), x + 1.6f, y - 0.8f, 1.1f);
				// Three teeth are spaced 1.3 apart under the eye sockets.
				for (int i = 0; i < 3; i++) {
					FillRect(g, Color.FromArgb(17, 17, 17), x - 1.6f + i * 1.3f, y + 2f, 0.6f, 1f);
				}
				break;
			}
			case 3: {
				FillRect(g, Color.FromArgb(120, 180, 90), x - 4.2f, y - 4.2f, 8.4f, 8.6f);
				FillRect(g, Color.FromArgb(34, 34, 34), x - 4.2f, y - 4.6f, 8.4f, 2f);
				FillRect(g, Color.FromArgb(34, 34, 34), x - 5.2f, y + 1f, 1f, 1.4f);
				FillRect(g, Color.FromArgb(34, 34, 34), x + 4.2f, y + 1f, 1f, 1.4f);
				DrawPolyline(g, Color.FromArgb(34, 34, 34), 0.5f, new PointF(x - 1.5f, y + 2.4f), new PointF(x + 1.5f, y + 2.4f));
				break;
			}
			default: {
				FillRect(g, Color.FromArgb(42, 29, 58), x - 6f, y - 4f, 12f, 1.6f);
				// The hat cone's apex leans by 1.5·sens.
				FillPolygon(g, Color.FromArgb(42, 29, 58), new PointF(x - 3.4f, y - 3.6f), new PointF(x + 3.4f, y - 3.6f), new PointF(x - sens * 1.5f, y - 11f));
				FillRect(g, Color.FromArgb(150, 90, 220), x - 3.2f, y - 5f, 6.4f, 1.1f);
				break;
			}
		}
	}

	/// <summary>
	/// Grande décoration de la fête, qui se remplit avec <paramref name="progress"/> ;
	/// <paramref name="pulse"/> la fait s'écraser et s'illuminer, <paramref name="shake"/> la secoue.
	/// </summary>
	public static void DrawSeasonalMascot(Graphics g, Holiday fete, float left, float baseY, float progress, bool alt, float t, float pulse = 0f, int pulseIndex = 0, float shake = 0f) {
		// nbDecos is progress·8 rounded, so progress 0.4 gives 3 (from 3.2). progress is expected
		// to be in [0, 1], because the Christmas case reads that many entries from its 8-entry
		// ornament table.
		int nbDecos = (int)Math.Round(progress * 8f);
		// The mascot is laid out in a box 34 units wide from left, and cx is its centre.
		float cx = left + 17f;
		float impulsion = Math.Clamp(pulse, 0f, 1f);
		// This is restored at the very end. Every case ends in break, so transforms set here never
		// leak to the caller.
		GraphicsState etat = g.Save();
		if (impulsion > 0.01f) {
			// Scaling about the bottom centre (cx, baseY) keeps the base in place. At impulsion 1
			// the mascot is 5% narrower and 9% taller.
			g.TranslateTransform(cx, baseY);
			g.ScaleTransform(1f - 0.05f * impulsion, 1f + 0.09f * impulsion);
			g.TranslateTransform(-cx, -baseY);
		}
		// Shake rocks the picture by up to ±1.7 degrees × shake about its base. Halloween is left
		// out because it spends shake on opening its door instead.
		if (shake > 0.02f && fete != Holiday.Halloween) {
			g.TranslateTransform(cx, baseY);
			g.RotateTransform(MathF.Sin(t * 18f) * 1.7f * shake);
			g.TranslateTransform(-cx, -baseY);
		}
		switch (fete) {
			case Holiday.Noel: {
				FillRect(g, Color.FromArgb(96, 60, 34), cx - 2.2f, baseY - 6f, 4.4f, 6f);
				(float demiLargeur, float hauteur, float bas)[] etages = [(17f, 9f, 5f), (14.5f, 8.5f, 10.5f), (12f, 8f, 16f), (9f, 7.5f, 21.5f), (6f, 7f, 26.5f)];
				for (int i = 0; i < etages.Length; i++) {
					var (demiLargeur, hauteur, bas) = etages[i];
					float ligne = baseY - bas;
					float sommet = ligne - hauteur - 2f;
					var points = new List<PointF> { new PointF(cx, sommet) };
					// Seven points run from the right edge to the left along the tier's bottom.
					// Odd points dip by 1.6, which gives a scalloped hem under the apex.
					for (int j = 0; j <= 6; j++) {
						points.Add(new PointF(cx + demiLargeur - 2f * demiLargeur * j / 6f, ligne + ((j % 2 == 1) ? 1.6f : 0f)));
					}
					FillPolygon(g, (i % 2 == 1) ? Color.FromArgb(30, 112, 58) : Color.FromArgb(36, 128, 66), points.ToArray());
					// A translucent black triangle shades the right half of each tier.
					FillPolygon(g, Color.FromArgb(46, 0, 0, 0), new PointF(cx, sommet), new PointF(cx + demiLargeur, ligne), new PointF(cx + demiLargeur * 0.2f, ligne));
					// Snow caps sit on the even hem points j = 0, 2, 4 and 6.
					for (int k = 0; k <= 6; k += 2) {
						FillEllipse(g, Color.FromArgb(230, 240, 248, 255), cx + demiLargeur - 2f * demiLargeur * k / 6f, ligne - 0.3f, 1.3f, 0.6f);
					}
				}
				PointF[] guirlande = new PointF[41];
				for (int i = 0; i <= 40; i++) {
					float f = i / 40f;
					// The garland is a zigzag over 2.5 sine periods, running down from baseY-30 to
					// baseY-6. Its swing widens from 4·0.85 to 17·0.85 as it goes down, following
					// the cone.
					guirlande[i] = new PointF(cx + MathF.Sin(f * MathF.PI * 5f) * (4f + f * 13f) * 0.85f, baseY - 30f + f * 24f);
				}
				using (Pen pen = new Pen(Color.FromArgb(230, 250, 214, 110), 0.6f)) {
					g.DrawLines(pen, guirlande);
				}
				(float dx, float dy)[] boules = [(-9f, -8f), (7f, -9f), (-3f, -12f), (10f, -13.5f), (-8f, -16f), (4f, -18f), (-4f, -22.5f), (3f, -26f)];
				// Ornaments appear one per decoration, in table order, so rising progress adds
				// them from the lower branches upward.
				for (int i = 0; i < nbDecos; i++) {
					FillCircle(g, Couleurs[i % 5], cx + boules[i].dx, baseY + boules[i].dy, 1.5f);
					FillCircle(g, Color.FromArgb(140, 255, 255, 255), cx + boules[i].dx - 0.5f, baseY + boules[i].dy - 0.5f, 0.5f);
				}
				Color[] lampes = [
					Color.FromArgb(242, 255, 90, 90),
					Color.FromArgb(242, 255, 220, 90),
					Color.FromArgb(242, 110, 190, 255),
				];
				for (int i = 0; i < 10; i++) {
					float f = i / 9f;
					// During a pulse, only lights with (i + pulseIndex) even are lit, and only
					// once impulsion exceeds 0.15, so each new pulseIndex swaps which half shines.
					// Without a pulse, each light twinkles on its own sine phase.
					bool allumee = ((impulsion > 0.01f) ? ((i + pulseIndex) % 2 == 0 && impulsion > 0.15f) : (MathF.Sin(t * 3f + i * 1.7f) > 0f));
					FillCircle(g, allumee ? lampes[i % 3] : Color.FromArgb(150, 80, 80, 80), cx + MathF.Cos(i * 2.4f) * (3f + f * 12f) * 0.8f, baseY - 29f + f * 23f, 0.7f);
				}
				// Étoile au sommet
				float eclat = Math.Max(0.6f + 0.4f * MathF.Sin(t * 3f), impulsion * 1.4f);
				FillCircle(g, Color.FromArgb((int)Math.Min(255f, 64f * eclat), 255, 220, 90), cx, baseY - 36.5f, 4.5f + 2.5f * impulsion);
				PointF[] etoile = new PointF[10];
				for (int i = 0; i < 10; i++) {
					// There are ten vertices every 36 degrees, starting straight up, alternating
					// outer radius 2.8 and inner radius 1.2. This makes a five-pointed star.
					float angle = -MathF.PI / 2f + i * MathF.PI / 5f;
					float rayon = ((i % 2 == 1) ? 1.2f : 2.8f);
					etoile[i] = new PointF(cx + MathF.Cos(angle) * rayon, baseY - 36.5f + MathF.Sin(angle) * rayon);
				}
				FillPolygon(g, Color.FromArgb(255, 214, 70), etoile);
				// Cadeaux au pied
				(float dx, float largeur, float hauteur)[] cadeaux = [(-15f, 6f, 5f), (-8.5f, 5f, 4f), (9f, 6f, 6f), (2.5f, 5f, 3.5f)];
				// Gifts grow at half the rate of the decorations, with at most four. nbDecos 3
				// gives 2 gifts, and nbDecos 8 gives 4.
				for (int i = 0; i < Math.Min(cadeaux.Length, (nbDecos + 1) / 2); i++) {
					var (dx, largeur, hauteur) = cadeaux[i];
					float gauche = cx + dx;
					FillRect(g, Couleurs[(i + 2) % 5], gauche, baseY - hauteur, largeur, hauteur);
					FillRect(g, Color.FromArgb(230, 255, 255, 255), gauche + largeur / 2f - 0.45f, baseY - hauteur, 0.9f, hauteur);
					FillRect(g, Color.FromArgb(230, 255, 255, 255), gauche, baseY - hauteur * 0.6f, largeur, 0.8f);
					FillEllipse(g, Color.White, gauche + largeur / 2f - 0.9f, baseY - hauteur - 0.5f, 0.9f, 0.6f);
					FillEllipse(g, Color.White, gauche + largeur / 2f + 0.9f, baseY - hauteur - 0.5f, 0.9f, 0.6f);
				}
				break;
			}
			case Holiday.Paques: {
				// alt mirrors the bunny left to right.
				int sens = (alt ? -1 : 1);
				float corps = cx - sens * 2;
				Color fourrure = Color.FromArgb(236, 233, 228);
				Color rose = Color.FromArgb(250, 170, 190);
				FillEllipse(g, fourrure, corps, baseY - 9f, 9f, 9f);
				FillEllipse(g, fourrure, corps + sens * 5f, baseY - 21f, 6f, 5.6f);
				FillEllipse(g, fourrure, corps + sens * 3f, baseY - 32f, 1.8f, 6.5f);
				FillEllipse(g, fourrure, corps + sens * 6.5f, baseY - 31f, 1.8f, 6.5f);
				FillEllipse(g, rose, corps + sens * 3f, baseY - 32f, 0.8f, 4.6f);
				FillEllipse(g, rose, corps + sens * 6.5f, baseY - 31f, 0.8f, 4.6f);
				FillCircle(g, fourrure, corps - sens * 8f, baseY - 6f, 2.6f);
				FillCircle(g, Color.FromArgb(34, 34, 34), corps + sens * 7f, baseY - 22.5f, 0.9f);
				FillCircle(g, Color.FromArgb(240, 140, 160), corps + sens * 10.6f, baseY - 20.6f, 0.8f);
				// The smile deepens with progress. Without alt it starts a quarter curved at
				// progress 0, and with alt it starts flat.
				float sourire = (alt ? progress : (0.25f + 0.75f * progress));
				using (Pen pen = new Pen(Color.FromArgb(51, 51, 51), 0.7f)) {
					g.DrawBezier(pen, corps + sens * 7.8f, baseY - 19.2f, corps + sens * 8.6f, baseY - 19.2f + 1.4f * sourire, corps + sens * 9.6f, baseY - 19.2f + 1.4f * sourire, corps + sens * 10.4f, baseY - 19.6f + 0.4f * sourire);
				}
				for (int i = 0; i < nbDecos; i++) {
					// Eggs 0 to 3 sit in a bottom row 7 apart. Eggs 4 to 7 form a second row
					// shifted 3 right and 4 up. For example, i = 5 lands at (left+13, baseY-7).
					float ox = left + 3f + i % 4 * 7 + ((i > 3) ? 3 : 0);
					float oy = baseY - 3f - ((i > 3) ? 4 : 0);
					FillEllipse(g, Color.FromArgb(110, 62, 30), ox, oy, 2.6f, 3.2f);
					FillRect(g, Couleurs[i % 5], ox - 2.5f, oy - 0.4f, 5f, 1f);
				}
				break;
			}
			case Holiday.Valentin: {
				using (GraphicsPath coeur = new GraphicsPath()) {
					coeur.AddBezier(cx, baseY - 17f, cx - 3f, baseY - 26f, cx - 17f, baseY - 24f, cx - 13f, baseY - 11f);
					coeur.AddLine(cx - 13f, baseY - 11f, cx, baseY);
					coeur.AddLine(cx, baseY, cx + 13f, baseY - 11f);
					coeur.AddBezier(cx + 13f, baseY - 11f, cx + 17f, baseY - 24f, cx + 3f, baseY - 26f, cx, baseY - 17f);
					// Closing the figure makes the clip region and the outline one sealed heart.
					coeur.CloseFigure();
					using (SolidBrush brush = new SolidBrush(Color.FromArgb(20, 255, 255, 255))) {
						g.FillPath(brush, coeur);
					}
					// The clip is set inside a saved state and dropped at the restore below. This
					// lets the outline and the top piece be drawn unclipped.
					GraphicsState avantClip = g.Save();
					g.SetClip(coeur, CombineMode.Intersect);
					// The liquid rises 24 units from baseY as progress goes from 0 to 1, and its
					// surface wobbles by ±0.5.
					float niveau = baseY - 24f * progress;
					FillRect(g, Color.FromArgb(235, 70, 110), left, niveau + MathF.Sin(t * 3f) * 0.5f, 34f, baseY - niveau + 2f);
					for (int i = 0; i < 3; i++) {
						// Three bubbles each rise over a cycle, staggered by a third of the cycle.
						// Their travel height scales with progress, so an empty heart shows none
						// moving.
						FillCircle(g, Color.FromArgb(150, 255, 220, 230), cx - 6f + i * 6, baseY - 2f - (t * 0.4f + i / 3f) % 1f * 22f * progress, 0.8f);
					}
					g.Restore(avantClip);
					using (Pen pen = new Pen(Color.FromArgb(200, 255, 190, 210), 1.2f)) {
						g.DrawPath(pen, coeur);
					}
					FillRect(g, Color.FromArgb(150, 100, 70), cx - 2f, baseY - 22f, 4f, 3f);
				}
				break;
			}
			case Holiday.Halloween: {
				// With alt, the candy pile stands in for the house scene.
				if (alt) {
					DrawCandyPile(g, cx, baseY, progress, t, impulsion);
				} else {
					int sens = (alt ? -1 : 1);
					float lueur = 0.85f + 0.15f * MathF.Sin(t * 0.7f);
					FillCircle(g, Color.FromArgb((int)(30f * lueur), 255, 240, 200), cx + sens * 11f, baseY - 35f, 6f);
					FillCircle(g, Color.FromArgb((int)(255f * lueur), 245, 236, 200), cx + sens * 11f, baseY - 35f, 3.6f);
					FillCircle(g, Color.FromArgb(128, 200, 190, 150), cx + sens * 10f, baseY - 36f, 0.8f);
					// The house is drawn in local coordinates with its origin at the bottom centre
					// and tilted 2 degrees. It is restored before the pumpkin and the bats, which
					// stay upright.
					GraphicsState avantMaison = g.Save();
					g.TranslateTransform(cx, baseY);
					g.RotateTransform(sens * -2f);
					FillRect(g, Color.FromArgb(62, 52, 74), -14f, -19f, 28f, 19f);
					using (Pen pen = new Pen(Color.FromArgb(178, 30, 24, 38), 0.35f)) {
						for (float ly = -17f; ly < 0f; ly += 2.4f) {
							g.DrawLine(pen, -14f, ly, 14f, ly);
						}
					}
					FillRect(g, Color.FromArgb(44, 34, 52), sens * 6, -33f, 3.4f, 9f);
					FillPolygon(g, Color.FromArgb(34, 26, 44), new PointF(-17f, -18f), new PointF(17f, -18f), new PointF(sens * 2f, -33f));
					using (Pen pen = new Pen(Color.FromArgb(204, 70, 56, 86), 0.4f)) {
						for (int i = 1; i < 5; i++) {
							float demi = 17f * (1f - i * 3 / 15f);
							g.DrawLine(pen, sens * 2f - demi, -18 - i * 3, sens * 2f + demi, -18 - i * 3);
						}
					}
					FillCircle(g, Color.FromArgb(24, 18, 30), sens * 2f, -24f, 2.6f);
					using (GraphicsPath lucarne = new GraphicsPath()) {
						lucarne.AddEllipse(sens * 2 - 2.3f, -26.3f, 4.6f, 4.6f);
						// The ghost is clipped to the round attic window, so it appears only
						// inside the window as it drifts ±3 units.
						GraphicsState avantClip = g.Save();
						g.SetClip(lucarne, CombineMode.Intersect);
						FillCircle(g, Color.FromArgb(217, 255, 200, 90), sens * 2f, -24f, 2.3f);
						float fantome = sens * 2 + MathF.Sin(t * 0.8f) * 3f;
						FillEllipse(g, Color.FromArgb(242, 240, 240, 255), fantome, -23.6f, 1.2f, 1.5f);
						FillCircle(g, Color.FromArgb(34, 34, 34), fantome - 0.4f, -24f, 0.25f);
						FillCircle(g, Color.FromArgb(34, 34, 34), fantome + 0.4f, -24f, 0.25f);
						g.Restore(avantClip);
					}
					foreach (float fx in new float[2] { -10f, 5.5f }) {
						// The window light flickers between 0.55 and 1.0. During a pulse it is
						// first dimmed by 0.4, but it never falls below impulsion, so a strong
						// pulse lights the windows fully.
						float allume = Math.Max(0.55f + 0.45f * MathF.Abs(MathF.Sin(t * 2.3f + fx)) - 0.4f * ((impulsion > 0.01f) ? 1 : 0), impulsion);
						FillRect(g, Color.FromArgb((int)(255f * allume), 255, 180, 60), fx, -15f, 4.6f, 4.6f);
						FillRect(g, Color.FromArgb(30, 22, 34), fx + 2.05f, -15f, 0.5f, 4.6f);
						FillRect(g, Color.FromArgb(30, 22, 34), fx, -12.95f, 4.6f, 0.5f);
					}
					FillRect(g, Color.FromArgb(14, 9, 18), -2.6f, -9f, 5.2f, 9f);
					// The warm glow behind the door grows with shake. shake must stay between 0
					// and about 4, because the alpha is 64·shake.
					FillEllipse(g, Color.FromArgb((int)(64f * shake), 255, 170, 70), 0f, -4f, 2.2f, 3.5f);
					// The door is drawn as a skewed quadrilateral. At shake 1 it narrows to 18% of
					// its width and slants by 1.1, so it looks swung open.
					float porteLargeur = 5.2f * (1f - 0.82f * shake);
					float porteBiais = 1.1f * shake;
					FillPolygon(g, Color.FromArgb(96, 60, 40), new PointF(-2.6f, -9f), new PointF(-2.6f + porteLargeur, -9f + porteBiais), new PointF(-2.6f + porteLargeur, -porteBiais * 0.4f), new PointF(-2.6f, 0f));
					using (Pen pen = new Pen(Color.FromArgb(204, 40, 24, 16), 0.3f)) {
						foreach (float part in new float[2] { 0.33f, 0.66f }) {
							g.DrawLine(pen, -2.6f + porteLargeur * part, -9f + porteBiais * part, -2.6f + porteLargeur * part, -porteBiais * 0.4f * part);
						}
					}
					// The knob is hidden once the door is 60% open or more.
					if (shake < 0.6f) {
						FillCircle(g, Color.FromArgb(250, 214, 110), -2.6f + porteLargeur * 0.8f, -4.4f, 0.4f);
					}
					FillRect(g, Color.FromArgb(80, 70, 86), -4f, -0.9f, 8f, 0.9f);
					g.Restore(avantMaison);
					// The pumpkin's eyes pulse between 0.6 and 1.0 brightness, raised to impulsion
					// while a pulse lasts.
					Color yeux = Color.FromArgb((int)(255f * Math.Max(0.6f + 0.4f * MathF.Abs(MathF.Sin(t * 7f)), impulsion)), 255, 220, 90);
					FillEllipse(g, Color.FromArgb(230, 120, 25), cx + sens * 8f, baseY - 1.8f, 2.4f, 1.9f);
					FillCircle(g, yeux, cx + sens * 7.3f, baseY - 2.2f, 0.5f);
					FillCircle(g, yeux, cx + sens * 8.8f, baseY - 2.2f, 0.5f);
					for (int i = 0; i < 2; i++) {
						float phase = t * 1.3f + i * 3;
						// Each bat moves as sin(phase) across and sin(2·phase) up and down, which
						// traces a figure eight. Its wings flap faster during a pulse.
						float bx = cx + MathF.Sin(phase) * 12f;
						float by = baseY - 31f + MathF.Sin(phase * 2f) * 3f;
						float aile = MathF.Sin(t * (14f + 10f * impulsion) + i) * 1.6f;
						FillPolygon(g, Color.FromArgb(20, 16, 24), new PointF(bx - 3.2f, by - aile), new PointF(bx - 1f, by + 0.4f), new PointF(bx, by - 0.6f), new PointF(bx + 1f, by + 0.4f), new PointF(bx + 3.2f, by - aile), new PointF(bx, by + 1.2f));
					}
					for (int i = 0; i < nbDecos; i++) {
						// Candies sit in rows of six, 4.2 apart, with each new row 1.6 higher.
						FillEllipse(g, Couleurs[i % 5], cx - 11f + i % 6 * 4.2f, baseY - 0.9f - i / 6 * 1.6f, 1.3f, 0.9f);
					}
				}
				break;
			}
			case Holiday.NouvelAn: {
				// Without alt, a bottle tilted -7 degrees about its base is drawn, and its
				// label-coloured liquid rises 18·progress from the bottom. With alt, a flute glass
				// is filled instead.
				if (!alt) {
					GraphicsState avantBouteille = g.Save();
					g.TranslateTransform(cx, baseY);
					g.RotateTransform(-7f);
					FillRect(g, Color.FromArgb(24, 70, 46), -6f, -22f, 12f, 22f);
					FillRect(g, Color.FromArgb(24, 70, 46), -2f, -32f, 4f, 11f);
					FillRect(g, Color.FromArgb(214, 180, 80), -2.3f, -34f, 4.6f, 5f);
					FillRect(g, Color.FromArgb(240, 232, 210), -5f, -14f, 10f, 7f);
					FillCircle(g, Color.FromArgb(200, 160, 60), 0f, -10.5f, 1.6f);
					FillRect(g, Color.FromArgb(140, 240, 210, 120), -5f, -2f - 18f * progress, 10f, 18f * progress);
					g.Restore(avantBouteille);
				} else {
					FillRect(g, Color.FromArgb(90, 220, 230, 245), cx - 0.8f, baseY - 12f, 1.6f, 11f);
					FillEllipse(g, Color.FromArgb(115, 220, 230, 245), cx, baseY - 0.8f, 6f, 1.2f);
					using (GraphicsPath flute = new GraphicsPath()) {
						flute.AddLine(cx - 13f, baseY - 30f, cx + 13f, baseY - 30f);
						flute.AddBezier(cx + 13f, baseY - 30f, cx + 11f, baseY - 18f, cx + 6f, baseY - 12f, cx, baseY - 12f);
						flute.AddBezier(cx, baseY - 12f, cx - 6f, baseY - 12f, cx - 11f, baseY - 18f, cx - 13f, baseY - 30f);
						using (SolidBrush brush = new SolidBrush(Color.FromArgb(30, 220, 230, 245))) {
							g.FillPath(brush, flute);
						}
						GraphicsState avantClip = g.Save();
						g.SetClip(flute, CombineMode.Intersect);
						// The drink level rises 18 units above the bowl's bottom at baseY-12, and
						// its surface ripples by ±0.4.
						float niveau = baseY - 12f - 18f * progress;
						FillRect(g, Color.FromArgb(230, 246, 214, 110), cx - 14f, niveau + MathF.Sin(t * 2.5f) * 0.4f, 28f, 20f);
						for (int i = 0; i < 6; i++) {
							FillCircle(g, Color.FromArgb(204, 255, 250, 220), cx - 6f + i * 2.4f, baseY - 13f - (t * 0.6f + i / 6f) % 1f * 18f * progress, 0.45f);
						}
						g.Restore(avantClip);
						using (Pen pen = new Pen(Color.FromArgb(178, 230, 240, 255), 0.8f)) {
							g.DrawPath(pen, flute);
						}
					}
				}
				float horloge = t + (alt ? 1.2f : 0f);
				// Each burst lasts 2.5 time units. alt shifts the clock by 1.2, so two mascots
				// shown together do not burst at the same moment.
				float avancement = horloge % 2.5f / 2.5f;
				int salve = (int)(horloge / 2.5f);
				// A pulse of matching parity takes over the timing. impulsion 1 gives a fresh
				// burst at progress 0, and as the pulse fades it moves toward 0.69. That stays
				// below the 0.7 cut-off, so the burst stays visible, and salve = pulseIndex picks
				// its place and colour.
				if (pulse > 0.01f && (pulseIndex + (alt ? 1 : 0)) % 2 == 0) {
					avancement = (1f - impulsion) * 0.69f;
					salve = pulseIndex;
				}
				if (avancement < 0.7f) {
					// The burst centre is hashed from the burst number, with seed 8 or 9 depending
					// on alt, so each burst lands somewhere new within ±10 of cx.
					float fx = cx + (HashNoise(salve, alt ? 9 : 8) - 0.5f) * 20f;
					float fy = baseY - 40f + HashNoise(salve, 3) * 6f;
					Color[] teintes = [
						Color.FromArgb(255, 90, 90),
						Color.FromArgb(255, 220, 90),
						Color.FromArgb(110, 190, 255),
						Color.FromArgb(190, 120, 255),
					];
					// The sparks fade from alpha 255 to 0 over the first 0.7 of the cycle. At 0.35
					// the alpha is 127.
					Color etincelle = Color.FromArgb((int)(255f * (1f - avancement / 0.7f)), teintes[salve % 4]);
					float rayon = 2f + avancement * 9f;
					for (int i = 0; i < 10; i++) {
						float angle = i * MathF.PI / 5f;
						// Ten sparks spread from radius 2 out to about 8.3, and fall by
						// avancement²·4.
						FillCircle(g, etincelle, fx + MathF.Cos(angle) * rayon, fy + MathF.Sin(angle) * rayon + avancement * avancement * 4f, 0.55f);
					}
				}
				break;
			}
			case Holiday.Poisson: {
				using (GraphicsPath bocal = new GraphicsPath()) {
					bocal.AddEllipse(cx - 14f, baseY - 25.5f, 28f, 25f);
					using (SolidBrush brush = new SolidBrush(Color.FromArgb(36, 120, 190, 255))) {
						g.FillPath(brush, bocal);
					}
					GraphicsState avantClip = g.Save();
					g.SetClip(bocal, CombineMode.Intersect);
					FillRect(g, Color.FromArgb(90, 80, 160, 240), left, baseY - 21f, 34f, 22f);
					FillRect(g, Color.FromArgb(178, 230, 210, 150), left, baseY - 3f, 34f, 3f);
					for (int i = 0; i < nbDecos; i++) {
						// Each fish has its own speed from HashNoise, and all fish speed up to 2.5
						// times during a full pulse. The alt seeds give the second bowl a
						// different school.
						float nage = t * (0.6f + HashNoise(i, alt ? 5 : 4) * 0.5f) * (1f + 1.5f * impulsion) + i * 2;
						// x follows sin(nage), so the sign of cos(nage) gives its direction of
						// motion, and each fish faces the way it is swimming.
						DrawFish(g, cx + MathF.Sin(nage) * 9f, baseY - 6f - HashNoise(i, alt ? 6 : 7) * 12f, (MathF.Cos(nage) > 0f) ? 1 : (-1), Couleurs[i % 5], 0.8f);
					}
					g.Restore(avantClip);
					using (Pen pen = new Pen(Color.FromArgb(190, 200, 230, 255), 1f)) {
						g.DrawPath(pen, bocal);
					}
					FillRect(g, Color.FromArgb(128, 200, 230, 255), cx - 9f, baseY - 26.5f, 18f, 1.2f);
				}
				break;
			}
		}

		// This undoes every transform and clip made since the save, including the squash and the
		// shake.
		g.Restore(etat);
	}

	/// <summary>
	/// Tas de bonbons qui grossit avec <paramref name="remplissage"/>, avec deux sucettes au-delà d'un quart.
	/// </summary>
	private static void DrawCandyPile(Graphics g, float cx, float baseY, float remplissage, float t, float rebond) {
		// The pile grows linearly with remplissage, from 6 by 2 with 6 candies at 0 up to 30 by 15
		// with 52 candies at 1. At 0.5 it is 18 wide, 8.5 high and has 29 candies.
		float largeur = 6f + 24f * remplissage;
		float hauteur = 2f + 13f * remplissage;
		int nombre = 6 + (int)(46f * remplissage);
		FillEllipse(g, Color.FromArgb(60, 0, 0, 0), cx, baseY - 0.3f, largeur / 2f + 1f, 1f);
		for (int i = 0; i < nombre; i++) {
			float decalage = HashNoise(i, 61) - 0.5f;
			// decalage is in [-0.5, 0.5), and 1 - 2|decalage| falls from 1 at the centre to 0 at
			// the edges, which gives a mound profile. Math.Max keeps MathF.Pow away from a
			// negative base, which would give NaN.
			float pile = hauteur * MathF.Pow(Math.Max(0f, 1f - 2f * MathF.Abs(decalage)), 0.8f);
			float bx = cx + decalage * largeur;
			float by = baseY - 0.9f - HashNoise(i, 62) * pile;
			Color couleur = Couleurs[i % 5];
			// Only the last candy, the newest, bounces, and its jump grows with rebond.
			float saut = ((i == nombre - 1) ? (MathF.Sin(t * 6f) * 0.3f + rebond * 0.8f) : 0f);
			FillEllipse(g, couleur, bx, by - saut, 1.3f, 0.95f);
			FillPolygon(g, couleur, new PointF(bx - 1.1f, by - saut), new PointF(bx - 2.1f, by - 0.7f - saut), new PointF(bx - 2.1f, by + 0.7f - saut));
			FillPolygon(g, couleur, new PointF(bx + 1.1f, by - saut), new PointF(bx + 2.1f, by - 0.7f - saut), new PointF(bx + 2.1f, by + 0.7f - saut));
			FillEllipse(g, Color.FromArgb(110, 255, 255, 255), bx - 0.4f, by - 0.35f - saut, 0.4f, 0.2f);
		}
		// Lollipops stand in the pile once it passes a quarter full.
		if (remplissage > 0.25f) {
			(float position, Color teinte)[] sucettes = [(-0.18f, Color.FromArgb(255, 120, 190)), (0.22f, Color.FromArgb(120, 200, 255))];
			foreach (var (position, teinte) in sucettes) {
				float sx = cx + position * largeur;
				float sommet = baseY - hauteur * 0.85f - 4f;
				DrawPolyline(g, Color.FromArgb(240, 240, 240), 0.5f, new PointF(sx, baseY - hauteur * 0.6f), new PointF(sx, sommet));
				FillEllipse(g, teinte, sx, sommet - 1.4f, 1.6f, 1.6f);
				using Pen pen = new Pen(Color.FromArgb(200, 255, 255, 255), 0.35f);
				// The white swirl turns 90 degrees per time unit, wrapping at 360.
				g.DrawArc(pen, sx - 1f, sommet - 2.4f, 2f, 2f, t * 90f % 360f, 270f);
			}
		}
	}

	/// <summary>
	/// Décor au sol et particules animées de la fête entre <paramref name="left"/> et <paramref name="right"/>.
	/// </summary>
	public static void DrawSeasonalParticles(Graphics g, Holiday fete, float left, float right, float baseY, float t) {
		float largeur = right - left;
		// A strip narrower than 20 units gets no decor at all.
		if (largeur < 20f) {
			return;
		}
		// There is one ground item per 60 units, and never fewer than two. A width of 300 gives 5.
		int nombre = Math.Max(2, (int)(largeur / 60f));
		for (int i = 0; i < nombre; i++) {
			// Each item sits in its own equal slot, jittered between 30% and 70% across it, so
			// items never overlap their neighbours' slots.
			float x = left + (i + 0.3f + HashNoise(i, 71) * 0.4f) * largeur / nombre;
			float alea = HashNoise(i, 72);
			switch (fete) {
				case Holiday.Halloween: {
					// Even slots get a tombstone tilted by up to ±7 degrees about its base, and
					// odd slots get a small pumpkin.
					if (i % 2 == 0) {
						GraphicsState avantTombe = g.Save();
						g.TranslateTransform(x, baseY);
						g.RotateTransform((alea - 0.5f) * 14f);
						using (SolidBrush brush = new SolidBrush(Color.FromArgb(90, 150, 150, 165))) {
							g.FillPie(brush, -2.6f, -7.5f, 5.2f, 5.2f, 180f, 180f);
						}
						FillRect(g, Color.FromArgb(90, 150, 150, 165), -2.6f, -5f, 5.2f, 5f);
						FillRect(g, Color.FromArgb(90, 90, 90, 100), -0.25f, -6f, 0.5f, 3f);
						FillRect(g, Color.FromArgb(90, 90, 90, 100), -1f, -5f, 2f, 0.5f);
						g.Restore(avantTombe);
					} else {
						FillEllipse(g, Color.FromArgb(90, 240, 130, 30), x, baseY - 1.2f, 1.8f, 1.3f);
					}
					break;
				}
				case Holiday.Noel: {
					// Every third slot (i % 3 == 2) gets a snowman, and the others get a small
					// fir.
					if (i % 3 == 2) {
						FillEllipse(g, Color.FromArgb(90, 240, 245, 255), x, baseY - 2.5f, 2.6f, 2.5f);
						FillEllipse(g, Color.FromArgb(90, 240, 245, 255), x, baseY - 6.4f, 1.8f, 1.8f);
						FillRect(g, Color.FromArgb(90, 230, 120, 40), x + 0.8f, baseY - 6.6f, 1.2f, 0.4f);
					} else {
						FillPolygon(g, Color.FromArgb(90, 40, 110, 60), new PointF(x - 3f, baseY), new PointF(x + 3f, baseY), new PointF(x, baseY - 8f - alea * 3f));
					}
					break;
				}
				case Holiday.Paques: {
					DrawPolyline(g, Color.FromArgb(90, 80, 160, 80), 0.4f, new PointF(x, baseY), new PointF(x, baseY - 4f));
					// Five petals sit 1.256 radians apart, about a fifth of a turn, around the
					// flower's centre.
					for (int k = 0; k < 5; k++) {
						FillEllipse(g, Color.FromArgb(90, 255, 200, 230), x + MathF.Cos(k * 1.256f) * 0.9f, baseY - 4f + MathF.Sin(k * 1.256f) * 0.9f, 0.7f, 0.7f);
					}
					FillEllipse(g, Color.FromArgb(90, 250, 214, 110), x, baseY - 4f, 0.5f, 0.5f);
					FillEllipse(g, Color.FromArgb(90, Couleurs[i % 5]), x + 4f, baseY - 1.2f, 1f, 1.3f);
					break;
				}
				case Holiday.Valentin: {
					DrawPolyline(g, Color.FromArgb(90, 80, 150, 80), 0.4f, new PointF(x, baseY), new PointF(x, baseY - 5f));
					FillEllipse(g, Color.FromArgb(90, 220, 50, 80), x, baseY - 5.6f, 1.2f, 1.1f);
					break;
				}
				case Holiday.NouvelAn: {
					float scintille = 0.5f + 0.5f * MathF.Sin(t * 3f + i * 2f);
					FillEllipse(g, Color.FromArgb((int)(90f * scintille), 255, 240, 180), x, baseY - 30f - alea * 8f, 0.6f, 0.6f);
					break;
				}
				case Holiday.Poisson: {
					float ondule = MathF.Sin(t * 1.5f + i) * 1.2f;
					DrawPolyline(g, Color.FromArgb(90, 60, 150, 110), 0.7f, new PointF(x, baseY), new PointF(x + ondule * 0.5f, baseY - 3f), new PointF(x - ondule * 0.3f, baseY - 6f), new PointF(x + ondule, baseY - 9f));
					break;
				}
			}
		}
		// Ten drifting elements each cycle chute through [0, 1). Each has a hashed speed between
		// 0.15 and 0.25 and a hashed phase, so they never move in step.
		for (int i = 0; i < 10; i++) {
			float x = left + HashNoise(i, 81) * largeur;
			float chute = (t * (0.15f + HashNoise(i, 82) * 0.1f) + HashNoise(i, 83)) % 1f;
			switch (fete) {
				case Holiday.Noel: {
					FillEllipse(g, Color.FromArgb(120, 255, 255, 255), x + MathF.Sin(t + i) * 2f, baseY - 40f + chute * 40f, 0.45f, 0.45f);
					break;
				}
				case Holiday.Valentin: {
					// Hearts rise from the ground and fade out as they climb.
					FillHeart(g, x + MathF.Sin(t + i) * 1.5f, baseY - chute * 38f, 1.1f, Color.FromArgb((int)(90f * (1f - chute)), 255, 110, 150));
					break;
				}
				case Holiday.NouvelAn: {
					FillRect(g, Color.FromArgb(110, Couleurs[i % 5]), x + MathF.Sin(t * 2f + i) * 2f, baseY - 40f + chute * 40f, 0.6f, 0.35f);
					if (i < 3) {
						// The first three elements each drive their own firework, with index 0 to
						// 2.
						DrawFirework(g, left, largeur, baseY, t, i);
					}
					break;
				}
				case Holiday.Poisson: {
					using (Pen pen = new Pen(Color.FromArgb((int)(90f * (1f - chute)), 200, 230, 255), 0.2f)) {
						g.DrawEllipse(pen, x, baseY - chute * 36f, 0.9f, 0.9f);
					}
					if (i < 3) {
						// Three fish cross from left to right at different speeds and wrap at the
						// right edge. i + 1 stays within the palette because i < 3.
						DrawFish(g, left + (t * (8 + i * 3) + i * largeur / 3f) % largeur, baseY - 14f - i * 7 + MathF.Sin(t * 2f + i) * 2f, 1, Color.FromArgb(90, Couleurs[i + 1]), 0.6f);
					}
					break;
				}
				case Holiday.Paques: {
					if (i < 3) {
						float px = left + (HashNoise(i, 84) * largeur + t * (7 + i * 2)) % largeur;
						float py = baseY - 16f - HashNoise(i, 85) * 14f + MathF.Sin(t * 3f + i) * 4f;
						float battement = MathF.Abs(MathF.Sin(t * 12f + i)) * 1.2f;
						FillEllipse(g, Color.FromArgb(110, Couleurs[i % 5]), px - battement * 0.6f, py, battement * 0.6f + 0.1f, 0.8f);
						FillEllipse(g, Color.FromArgb(110, Couleurs[i % 5]), px + battement * 0.6f, py, battement * 0.6f + 0.1f, 0.8f);
					}
					break;
				}
				case Holiday.Halloween: {
					if (i < 4) {
						int sens = ((i % 2 == 0) ? 1 : (-1));
						// Even ghosts drift right and odd ones drift left. Both wrap around the
						// strip.
						float trajet = (HashNoise(i, 87) * largeur + t * (5f + i * 2.5f)) % largeur;
						float gx = ((sens > 0) ? (left + trajet) : (left + largeur - trajet));
						float gy = baseY - 20f - i * 4.5f + MathF.Sin(t * 1.6f + i * 2) * 3f;
						DrawGhost(g, gx, gy, sens, t + i * 1.7f, 90);
						if (i < 2) {
							float bx = left + (HashNoise(i, 86) * largeur + t * 9f) % largeur;
							float by = baseY - 34f + MathF.Sin(t * 2f + i) * 2f;
							float aile = MathF.Sin(t * 12f + i) * 1.2f;
							FillPolygon(g, Color.FromArgb(120, 30, 24, 36), new PointF(bx - 2.4f, by - aile), new PointF(bx, by + 0.6f), new PointF(bx + 2.4f, by - aile), new PointF(bx, by - 0.2f));
						}
					}
					break;
				}
			}
		}
	}

	/// <summary>
	/// Feu d'artifice : la fusée monte, puis éclate en étincelles.
	/// </summary>
	private static void DrawFirework(Graphics g, float left, float largeur, float baseY, float t, int index) {
		// Each firework has its own period, 2.4 + 0.5·index, and tir counts completed periods. A
		// new tir re-hashes the position, height and colour. For index 1 at t = 5 the period is
		// 2.9, tir is 2 and the phase is about 0.03, so the rocket is still rising.
		float periode = 2.4f + index * 0.5f;
		int tir = (int)((t + index * 0.9f) / periode);
		float phase = (t + index * 0.9f) % periode / periode;
		float x = left + (0.15f + HashNoise(tir, 90 + index) * 0.7f) * largeur;
		float hautEclat = baseY - 30f - HashNoise(tir, 95 + index) * 8f;
		Color[] teintes = [
			Color.FromArgb(255, 90, 90), 
			Color.FromArgb(255, 220, 90), 
			Color.FromArgb(110, 190, 255), 
			Color.FromArgb(190, 120, 255),
			Color.FromArgb(120, 230, 140),
		];
		Color couleur = teintes[(tir + index) % teintes.Length];
		if (phase < 0.3f) {
			float montee = phase / 0.3f;
			// During the first 30% of the period the rocket climbs from baseY-2 to the burst
			// height. It uses an ease-out of 1 - (1-m)², so it slows near the top.
			float y = baseY - 2f + (hautEclat - baseY + 2f) * (1f - (1f - montee) * (1f - montee));
			using Pen pen = new Pen(Color.FromArgb(120, 255, 220, 160), 0.35f);
			g.DrawLine(pen, x, y, x + MathF.Sin(t * 30f) * 0.2f, y + 3f);
			FillEllipse(g, Color.FromArgb(220, 255, 240, 200), x, y, 0.45f, 0.45f);
		} else {
			float eclat = (phase - 0.3f) / 0.7f;
			// During the remaining 70% the radius eases out to 12, the alpha falls from 220 to 0,
			// and the sparks sag by eclat²·6.
			float rayon = 12f * (1f - (1f - eclat) * (1f - eclat));
			int alpha = (int)(220f * (1f - eclat));
			// A white flash expands and fades during the first 12% of the burst.
			if (eclat < 0.12f) {
				FillEllipse(g, Color.FromArgb((int)(140f * (1f - eclat / 0.12f)), 255, 255, 230), x, hautEclat, 3f + eclat * 20f, 3f + eclat * 20f);
			}
			for (int k = 0; k < 14; k++) {
				// The spray is rotated by the shot number in radians, so consecutive shots do not
				// repeat the same spark pattern.
				float angle = k * (MathF.PI * 2f / 14f) + tir;
				float ex = x + MathF.Cos(angle) * rayon;
				float ey = hautEclat + MathF.Sin(angle) * rayon * 0.85f + eclat * eclat * 6f;
				FillEllipse(g, Color.FromArgb(alpha, couleur), ex, ey, 0.65f, 0.65f);
				// A fainter, smaller dot behind each spark forms a short trail.
				FillEllipse(g, Color.FromArgb(alpha / 3, couleur), ex - MathF.Cos(angle) * 1.2f, ey - MathF.Sin(angle) * 1f, 0.35f, 0.35f);
			}
		}
	}

	/// <summary>
	/// sens is ±1 and sets which way the fish faces: the tail goes on the opposite side, and the
	/// eye on the facing side. echelle scales every dimension.
	/// </summary>
	public static void DrawFish(Graphics g, float x, float y, int sens, Color couleur, float echelle = 1f) {
		FillEllipse(g, couleur, x, y, 3.4f * echelle, 1.9f * echelle);
		FillPolygon(g, couleur, new PointF(x - sens * 3f * echelle, y), new PointF(x - sens * 5.6f * echelle, y - 2f * echelle), new PointF(x - sens * 5.6f * echelle, y + 2f * echelle));
		FillCircle(g, Color.White, x + sens * 1.8f * echelle, y - 0.4f * echelle, 0.6f * echelle);
		FillCircle(g, Color.FromArgb(17, 17, 17), x + sens * 1.9f * echelle, y - 0.4f * echelle, 0.3f * echelle);
	}

	public static void DrawCandleFlame(Graphics g, float x, float y, float opacite, bool couche, float t) {
		// Opacity is clamped to [0, 1] before scaling, so FromArgb always receives an alpha
		// between 0 and 255.
		int alpha = (int)(255f * Math.Clamp(opacite, 0f, 1f));
		// When couche is true, two flat ellipses are drawn and the flicker is skipped.
		if (couche) {
			FillEllipse(g, Color.FromArgb(alpha, 170, 128, 20), x, y + 0.4f, 2f, 0.9f);
			FillEllipse(g, Color.FromArgb(alpha, 250, 214, 110), x, y, 1.9f, 0.8f);
			return;
		}
		// The flame width flickers between 0.25 and 1 with |cos|. Adding x to the phase keeps
		// flames at different positions from flickering in step.
		float largeur = MathF.Abs(MathF.Cos(t * 9f + x)) * 0.75f + 0.25f;
		FillEllipse(g, Color.FromArgb(alpha, 170, 128, 20), x, y, 1.7f * largeur, 1.7f);
		FillEllipse(g, Color.FromArgb(alpha, 250, 214, 110), x, y, 1.4f * largeur, 1.45f);
	}
}
