/*
 * Draws the hand-off from one task's timeline to the team scene, plus the small animations around
 * it: a folder, walking figures, a ribbon-cutting marker with sparkles and confetti, and music
 * notes that follow the beat. A context seen alone is logged in seules by RecordSolo.
 * FindMergeCandidate later turns such a context into a merge stored in fusions and marks it in
 * fusionsJouees so it plays only once. GetMergeProgress and DrawTeamMember then render that merge
 * over the next 2 seconds, reusing the cached bitmaps imageAvant and imageEquipe between frames.
 * Beat data is cached in instantRythme and rythme and shared by the pulse and note drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace App.Drawing
{
	internal static partial class SceneRenderer2
	{
		/// <summary>
		/// True only when animations are on and either the music player is playing or the beat
		/// detector is active.
		/// </summary>
		public static bool SurLaMusique => Animations && (MusicPlayer.EnCours || BeatDetector.Actif);

		/// <summary>
		/// Draws a 30 by 22 folder whose base sits at bottom. As opening grows, the papers rise and
		/// the front face drops and widens. At opening 1 the face's top edge sits 9.9 px lower and
		/// reaches 4 px past each side; at opening 0 it is a plain rectangle starting 6 px below
		/// the top.
		/// </summary>
		private static void DrawFolder(Graphics g, float x, float bottom, float opening)
		{
			float top = bottom - 22f;
			using (SolidBrush solidBrush = new SolidBrush(DossierFond))
			{
				g.FillRectangle(solidBrush, x + 2f, top - 4f, 12f, 5f);
				using (GraphicsPath path = CreateRoundedPath(new RectangleF(x, top, 30f, 22f), 3f))
				{
					g.FillPath(solidBrush, path);
				}
			}
			using (SolidBrush paperBrush = new SolidBrush(Papier))
			{
				// The papers rise 2 and 3 px per unit of opening. They are painted before the
				// face, so the face hides their lower part.
				g.FillRectangle(paperBrush, x + 4f, top + 2f - opening * 2f, 22f, 4f);
				g.FillRectangle(paperBrush, x + 6f, top + 0.5f - opening * 3f, 18f, 3f);
			}
			float lift = 9.9f * opening;
			float spread = 4f * opening;
			float flapY = top + 6f + lift;
			PointF[] face = new PointF[] { new PointF(x - spread, flapY), new PointF(x + 30f + spread, flapY), new PointF(x + 30f, bottom), new PointF(x, bottom) };
			using (SolidBrush faceBrush = new SolidBrush(DossierFace))
			{
				g.FillPolygon(faceBrush, face);
			}
			using (Pen pen = new Pen(DossierBord, 1f))
			{
				g.DrawPolygon(pen, face);
			}
		}

		/// <summary>
		/// Records the clock time at which a context was seen working alone. Empty contexts are
		/// skipped, as are contexts already seen as a team, already dezoomed or already merged.
		/// Once the map holds more than 200 entries it is emptied completely rather than trimmed.
		/// </summary>
		internal static void RecordSolo(string contexte)
		{
			if (contexte.Length == 0 || equipesVues.ContainsKey(contexte) || dezoomsJoues.Contains(contexte) || fusionsJouees.Contains(contexte))
			{
				return;
			}
			if (seules.Count > 200)
			{
				seules.Clear();
			}
			seules[contexte] = Horloge;
		}

		/// <summary>
		/// Returns the context being merged and the seconds since the merge began, or null. A merge
		/// already in progress wins: under 2 s it is returned with its elapsed time. Otherwise it
		/// is removed and the call returns null, even if another context in the list could qualify.
		/// </summary>
		internal static (string, double)? FindMergeCandidate(IEnumerable<string> contexts, IReadOnlyList<TaskState> tasks)
		{
			if (!Animations)
			{
				return null;
			}
			double now = Horloge;
			List<string> list = contexts.ToList();
			foreach (string context in list)
			{
				double startedAt;
				if (fusions.TryGetValue(context, out startedAt))
				{
					if (now - startedAt < 2)
					{
						return (context, now - startedAt);
					}
					fusions.Remove(context);
					return null;
				}
			}
			// If any listed context has already been seen as a team, no merge starts.
			if (list.Any(equipesVues.ContainsKey))
			{
				return null;
			}
			// A context qualifies if it was seen alone within the last 60 s, for example seen at
			// 100 and checked at 130. It is added to fusionsJouees and dropped from seules before
			// the AnyOtherWorking check, so a context that fails that check is never tried again.
			foreach (string context in list)
			{
				double seenAt;
				if (!seules.TryGetValue(context, out seenAt) || now - seenAt > 60)
				{
					continue;
				}
				if (fusionsJouees.Count > 400)
				{
					fusionsJouees.Clear();
				}
				if (!fusionsJouees.Add(context))
				{
					continue;
				}
				seules.Remove(context);
				if (!AnyOtherWorking(tasks, context))
				{
					continue;
				}
				fusions[context] = now;
				return (context, 0);
			}
			return null;
		}

		/// <summary>
		/// A value of 2 means no merge is running or the merge has finished; a running merge's
		/// elapsed time is capped at 2 to match.
		/// </summary>
		internal static double GetMergeProgress(string contexte)
		{
			double startedAt;
			if (!fusions.TryGetValue(contexte, out startedAt))
			{
				return 2;
			}
			return Math.Min(2, Horloge - startedAt);
		}

		/// <summary>
		/// Falls back to the plain scene when the transition is over, when bounds are smaller than
		/// 260 by 60, or when index is outside tasks. It also falls back if drawing the transition
		/// throws one of the listed GDI+-related exceptions.
		/// </summary>
		internal static void DrawTeamMember(Graphics g, Rectangle bounds, double elapsed, IReadOnlyList<TaskState> tasks, SceneStyle style, int index)
		{
			if (elapsed >= 2 || bounds.Width < 260 || bounds.Height < 60 || index < 0 || index >= tasks.Count)
			{
				DrawScene(g, bounds, tasks, style);
				return;
			}
			try
			{
				DrawTeamMemberTransition(g, bounds, elapsed, tasks, style, index);
			}
			catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException || exception is ExternalException)
			{
				DrawScene(g, bounds, tasks, style);
			}
		}

		private static void DrawTeamMemberTransition(Graphics g, Rectangle bounds, double elapsed, IReadOnlyList<TaskState> tasks, SceneStyle style, int index)
		{
			Area area;
			area.zone = bounds;
			Rectangle local = new Rectangle(0, 0, area.zone.Width, area.zone.Height);
			PanelLayout layout = new PanelLayout(local);
			// In the first 0.5 s, focus eases in to dim the area around the frame. From 0.5 s to 2
			// s, zoom runs over 1.5 s; at elapsed 1.25 its input is 0.75 / 1.5 = 0.5.
			double zoom = (elapsed >= 0.5 ? Ease(Math.Clamp((elapsed - 0.5) / 1.5, 0, 1)) : 0);
			double focus = Ease(Math.Clamp(elapsed / 0.5, 0, 1));
			RectangleF frame = layout.Fenetre;
			// imageAvant is kept across frames and cleared to transparent each time. The task
			// timeline is drawn at the origin and then blitted at the zone's offset.
			EnsureBitmap(ref imageAvant, local);
			using (Graphics soloGraphics = Graphics.FromImage(imageAvant))
			{
				soloGraphics.Clear(Color.Transparent);
				soloGraphics.SmoothingMode = SmoothingMode.AntiAlias;
				TaskState task = tasks[index];
				DrawTimelineLabeled(soloGraphics, local, task.Avance, task.Debut.GetValueOrDefault(DateTimeOffset.Now.AddMinutes(-2)), StringResources.GetString138());
			}
			GraphicsState graphicsState = g.Save();
			g.SetClip(area.zone, CombineMode.Intersect);
			g.DrawImage(imageAvant, area.zone.X, area.zone.Y);
			GraphicsPath framePath = CreateRoundedPath(new RectangleF(area.zone.X + frame.X, area.zone.Y + frame.Y, frame.Width, frame.Height), 10);
			try
			{
				// Excluding the frame path dims everything except the frame. The dim's alpha is
				// 0.55 × focus × (1 − zoom), so the dimming fades away as the zoom progresses.
				g.SetClip(framePath, CombineMode.Exclude);
				using (SolidBrush dimBrush = new SolidBrush(WithAlpha(Color.FromArgb(30, 31, 36), 0.55 * focus * (1 - zoom))))
				{
					g.FillRectangle(dimBrush, area.zone);
				}
				g.Restore(graphicsState);
				// During the focus phase only the dashed outline is drawn, and the method returns
				// early. The outer finally still disposes framePath.
				if (zoom <= 0)
				{
					graphicsState = g.Save();
					g.SetClip(area.zone, CombineMode.Intersect);
					Pen pen = new Pen(WithAlpha(Palette2.Orange, 0.95 * focus), 1.6f)
					{
						DashStyle = DashStyle.Dash
					};
					using (pen)
					{
						g.DrawPath(pen, framePath);
						g.Restore(graphicsState);
						return;
					}
				}
				EnsureBitmap(ref imageEquipe, local);
				using (Graphics teamGraphics = Graphics.FromImage(imageEquipe))
				{
					teamGraphics.Clear(Color.Transparent);
					teamGraphics.SmoothingMode = SmoothingMode.AntiAlias;
					DrawScene(teamGraphics, local, tasks, style);
				}
				// The task's slot in the team layout sets the starting scale: frame height over
				// slot height, clamped to the range 0.3 to 1, or 0.6 if the slot has no height.
				Rectangle slot = ComputeSlots(local, tasks.Count, style)[index];
				float scale = (slot.Height > 0 ? Math.Clamp(frame.Height / slot.Height, 0.3f, 1f) : 0.6f);
				RectangleF full = layout.Plein;
				PointF frameCenter = new PointF(frame.X + frame.Width / 2f, frame.Y + frame.Height / 2f);
				PointF slotCenter = new PointF(slot.X + slot.Width / 2f, slot.Y + slot.Height / 2f);
				// The starting rectangle places the team image so that the slot's center lands on
				// the frame's center at that scale, and it then lerps to the full rectangle as
				// zoom reaches 1. For example, with scale 0.5, slot center (200,100) and frame
				// center (150,80), the start origin is (50,30).
				RectangleF imageRect = LerpRectangle(new RectangleF(frameCenter.X - slotCenter.X * scale, frameCenter.Y - slotCenter.Y * scale, full.Width * scale, full.Height * scale), full, (float)zoom);
				// The clip grows from the frame to the full panel while the corner radius shrinks
				// from 11 to 1.
				GraphicsPath zoomPath = CreateRoundedPath(PlaceRect(LerpRectangle(frame, full, (float)zoom), ref area), (float)(10 * (1 - zoom)) + 1f);
				try
				{
					graphicsState = g.Save();
					g.SetClip(area.zone, CombineMode.Intersect);
					g.SetClip(zoomPath, CombineMode.Intersect);
					g.InterpolationMode = InterpolationMode.HighQualityBilinear;
					g.PixelOffsetMode = PixelOffsetMode.Half;
					using (SolidBrush backgroundBrush = new SolidBrush(Fond))
					{
						g.FillRectangle(backgroundBrush, area.zone);
					}
					g.DrawImage(imageEquipe, PlaceRect(imageRect, ref area));
					g.Restore(graphicsState);
					// The outline fades with 1 − zoom and is skipped in the last 2% of the zoom.
					if (zoom < 0.98)
					{
						graphicsState = g.Save();
						g.SetClip(area.zone, CombineMode.Intersect);
						Pen outlinePen = new Pen(WithAlpha(Palette2.Orange, 0.95 * (1 - zoom)), 1.6f)
						{
							DashStyle = DashStyle.Dash
						};
						using (outlinePen)
						{
							g.DrawPath(outlinePen, zoomPath);
							g.Restore(graphicsState);
						}
					}
				}
				finally
				{
					if (zoomPath != null)
					{
						zoomPath.Dispose();
					}
				}
			}
			finally
			{
				if (framePath != null)
				{
					framePath.Dispose();
				}
			}
		}

		/// <summary>
		/// Returns 0 when animations are off or Tableau is set; otherwise the index's wait duration
		/// plus 0.8 s.
		/// </summary>
		public static double GetCardDelay(int index)
		{
			if (!Animations || Tableau)
			{
				return 0;
			}
			return ComputeWaitDuration(index) + 0.8;
		}

		/// <summary>
		/// The card frame fades in over the first 0.3 of progress. The content's ease input stays
		/// clamped at 1 for any progress up to 0.45 and falls to 0 at progress 1.
		/// </summary>
		public static void DrawFadingCard(Graphics g, Rectangle bounds, Size sceneSize, IReadOnlyList<TaskState> tasks, SceneStyle style, double progress)
		{
			if (bounds.Width < 4 || bounds.Height < 2 || sceneSize.Width < 4 || sceneSize.Height < 4)
			{
				return;
			}
			g.SmoothingMode = SmoothingMode.AntiAlias;
			double frameOpacity = Math.Clamp(progress / 0.3, 0, 1);
			double contentOpacity = 1 - Ease(Math.Clamp((1 - progress) / 0.55, 0, 1));
			float radius = Math.Min(12f, bounds.Height / 2f);
			using (GraphicsPath path = CreateRoundedPath(bounds, radius))
			{
				using (SolidBrush backgroundBrush = new SolidBrush(WithAlpha(Fond, frameOpacity)))
				{
					g.FillPath(backgroundBrush, path);
				}
				if (contentOpacity > 0.02)
				{
					// The scene is rendered into a new bitmap on every call, at sceneSize. Its
					// alpha is scaled through the Matrix33 entry of the color matrix.
					using (Bitmap sceneImage = new Bitmap(sceneSize.Width, sceneSize.Height))
					{
						using (Graphics sceneGraphics = Graphics.FromImage(sceneImage))
						{
							DrawScene(sceneGraphics, new Rectangle(0, 0, sceneSize.Width, sceneSize.Height), tasks, style);
						}
						GraphicsState graphicsState = g.Save();
						g.SetClip(path, CombineMode.Intersect);
						using (ImageAttributes attributes = new ImageAttributes())
						{
							attributes.SetColorMatrix(new ColorMatrix { Matrix33 = (float)contentOpacity });
							// The bitmap is cropped to a vertical band centered in the scene. A
							// 200 px scene shown in a 120 px card starts its crop at row 40.
							int offsetY = (sceneSize.Height - bounds.Height) / 2;
							g.DrawImage(sceneImage, bounds, 0, offsetY, bounds.Width, bounds.Height, GraphicsUnit.Pixel, attributes);
							g.Restore(graphicsState);
						}
					}
				}
				using (Pen borderPen = new Pen(WithAlpha(Bord, frameOpacity)))
				{
					g.DrawPath(borderPen, path);
				}
			}
		}

		/// <summary>
		/// Returns the midpoint of the span and a step of (|end − start| + 60) / count, capped at
		/// 34. For example, 100 to 200 with 5 items gives (150, 32).
		/// </summary>
		private static (float, float) GetBarSpan(float start, float end, int count)
		{
			return ((start + end) / 2f, Math.Min(34f, (Math.Abs(end - start) + 60f) / Math.Max(1, count)));
		}

		/// <summary>
		/// The middle slot is skipped for regular indices, and any index at or past count is placed
		/// there. With count 4, indices 0 to 3 map to slots 0, 1, 3 and 4, giving offsets −2, −1,
		/// +1 and +2 steps, while an overflow index sits at center.
		/// </summary>
		private static float ComputeSlotOffset(int index, int count, float center, float step)
		{
			int half = count / 2;
			int slot = index >= count ? half : (index < half ? index : index + 1);
			return center + (slot - count / 2f) * step;
		}

		/// <summary>
		/// After 1.1 s the walk is handed to DrawWalker with time shifted by 1.1. Each index starts
		/// 0.05 s later than the one before, with the delay capped at 0.25 s.
		/// </summary>
		private static void DrawWobbleStep(Graphics g, float fromX, float toX, float y, float size, Color color, int index, Emblem emblem, float scale, double time)
		{
			if (time >= 1.1)
			{
				DrawWalker(g, toX, y, size, color, index, emblem, scale, time - 1.1);
				return;
			}
			double delay = Math.Min(index * 0.05, 0.2500000000000001);
			double progress = (time - delay) / InMarche;
			// Before starting, after arriving, or when the move is under 2 px, a still Bravo pose
			// is drawn at the origin or the destination.
			if (progress <= 0 || progress >= 1 || Math.Abs(toX - fromX) < 2)
			{
				DrawIconWithBrush(g, (progress <= 0 ? fromX : toX), y, size, color, time * 4 + index, PoseKind.Bravo, emblem, null, 1);
				return;
			}
			float currentX = Lerp(fromX, toX, (float)Ease(progress));
			double phase = time * 14 + index;
			PoseKind pose = PoseKind.Marche;
			int direction = (toX >= fromX ? 1 : -1);
			DrawIconWithBrush(g, currentX, y, size, color, phase, pose, emblem, null, direction);
		}

		/// <summary>
		/// Gives a fixed pseudo-random value in [0, 1) for each seed and channel pair: the
		/// fractional part of a scaled sine. Particles therefore keep the same traits from frame to
		/// frame.
		/// </summary>
		private static double HashNoise(int seed, int channel)
		{
			double value = Math.Sin(seed * 12.9898 + channel * 78.233) * 43758.5453;
			return value - Math.Floor(value);
		}

		/// <summary>
		/// celebration is a time in seconds; when it is null, every stage is drawn as complete. The
		/// flag rises between 0.15 and 1.05 s. The ribbon is cut and the burst plays between 1.1
		/// and 1.45 s, and the knot is shown only while the cut is under 0.05.
		/// </summary>
		private static void DrawMarker(Graphics g, Bay bay, float groundY, float left, float right, int index, double time, double? celebration)
		{
			PointF mast = new PointF(bay.Milieu, bay.Faite);
			using (Pen pen = new Pen(Texte, 1.4f))
			{
				g.DrawLine(pen, mast.X, mast.Y, mast.X, mast.Y - 14f);
			}
			float raise = (celebration.HasValue ? (float)Ease(Math.Clamp((celebration.GetValueOrDefault(1) - 0.15) / 0.9, 0, 1)) : 1f);
			float drop = (1f - raise) * 7f;
			float flutter = (celebration.HasValue ? (float)Math.Sin(time * 7) * 1.3f : 0f);
			using (SolidBrush flagBrush = new SolidBrush(Palette2.Vert))
			{
				g.FillPolygon(flagBrush, new PointF[] { new PointF(mast.X, mast.Y - 14f + drop), new PointF(mast.X + 13f, mast.Y - 10f + drop + flutter), new PointF(mast.X, mast.Y - 6f + drop) });
			}
			float ribbonY = groundY - 9f;
			float knotX = (left + right) / 2f;
			double cut = (celebration.HasValue ? Ease(Math.Clamp((celebration.GetValueOrDefault(1) - 1.1) / 0.35, 0, 1)) : 1);
			float cutF = (float)cut;
			using (Pen ribbonPen = new Pen(Palette2.Rouge, 2.2f)
			{
				StartCap = LineCap.Round,
				EndCap = LineCap.Round
			})
			{
				g.DrawBezier(ribbonPen, left, ribbonY, left + (knotX - left) * 0.5f, ribbonY + 1f + cutF, knotX - 14f * cutF - 1f, ribbonY + 1f + 3f * cutF, knotX - 8f * cutF - 0.5f, ribbonY + 1f + 8f * cutF);
				g.DrawBezier(ribbonPen, right, ribbonY, right - (right - knotX) * 0.5f, ribbonY + 1f + cutF, knotX + 14f * cutF + 1f, ribbonY + 1f + 3f * cutF, knotX + 8f * cutF + 0.5f, ribbonY + 1f + 8f * cutF);
				if (cut < 0.05)
				{
					using (SolidBrush knotBrush = new SolidBrush(Palette2.Rouge))
					{
						g.FillPolygon(knotBrush, new PointF[] { new PointF(knotX, ribbonY + 1f), new PointF(knotX - 6f, ribbonY - 3f), new PointF(knotX - 6f, ribbonY + 5f) });
						g.FillPolygon(knotBrush, new PointF[] { new PointF(knotX, ribbonY + 1f), new PointF(knotX + 6f, ribbonY - 3f), new PointF(knotX + 6f, ribbonY + 5f) });
					}
				}
				if (celebration.HasValue)
				{
					double moment = celebration.GetValueOrDefault(1);
					if (moment >= 1.1 && moment < 1.4500000000000002)
					{
						float burst = (float)((moment - 1.1) / 0.35);
						using (Pen burstPen = new Pen(Color.FromArgb((int)(230f * (1f - burst)), 255, 225, 120), 1.4f))
						{
							for (int j = 0; j < 6; j++)
							{
								double angle = j * 3.1415926535897931 / 3 + 0.3;
								float inner = 3 + 6 * burst;
								float outer = inner + 4f;
								g.DrawLine(burstPen, knotX + (float)Math.Cos(angle) * inner, ribbonY + 1 + (float)Math.Sin(angle) * inner, knotX + (float)Math.Cos(angle) * outer, ribbonY + 1 + (float)Math.Sin(angle) * outer);
							}
						}
					}
				}
				double waitDuration = ComputeWaitDuration(index);
				// settle ramps from 0 to 1 over one second, starting 1.4 s before the index's wait
				// duration ends. Sparkles fade out as settle rises, while confetti fades in.
				double settle = (celebration.HasValue ? Math.Clamp((celebration.GetValueOrDefault() - (waitDuration - 1.4)) / 1, 0, 1) : 1);
				if (celebration.HasValue && settle < 1)
				{
					DrawSparkles(g, bay, groundY, left, right, celebration.GetValueOrDefault(), 1 - settle);
				}
				if (settle > 0)
				{
					DrawConfetti(g, bay, left, right, settle);
				}
			}
		}

		/// <summary>
		/// Draws 18 fixed confetti pieces placed by a sine hash. Taking the value modulo 1, adding
		/// 1 and taking modulo 1 again moves negative remainders into [0, 1). Colors cycle through
		/// five entries.
		/// </summary>
		private static void DrawConfetti(Graphics g, Bay bay, float left, float right, double opacity)
		{
			for (int i = 0; i < 18; i++)
			{
				float x = left + (right - left) * (float)((Math.Sin(i * 12.9898) * 43758.5453 % 1 + 1) % 1);
				float y = bay.Faite - 6f + (float)((Math.Sin(i * 78.233) * 12543.21 % 1 + 1) % 1) * (bay.Haut - bay.Faite + 14f);
				using (SolidBrush solidBrush = new SolidBrush(WithAlpha((new Color[] { Palette2.Vert, Palette2.Bleu, Palette2.Orange, Casque, Palette2.Rouge })[i % 5], opacity)))
				{
					g.FillRectangle(solidBrush, x, y, 3f, 2f);
				}
			}
		}

		/// <summary>
		/// Draws 96 sparkles split by i % 3 into three sources. One source fans upward from the top
		/// of the bay; the other two start on either side of the ribbon and angle toward the
		/// middle. Each sparkle launches 1.1 s into the celebration, plus 0.1 s for the side
		/// sources, plus up to 0.12 s of jitter.
		/// </summary>
		private static void DrawSparkles(Graphics g, Bay bay, float groundY, float left, float right, double time, double opacity)
		{
			for (int i = 0; i < 96; i++)
			{
				int source = i % 3;
				double age = time - 1.1 - (source == 0 ? 0 : 0.1) - HashNoise(i, 1) * 0.12;
				if (age <= 0)
				{
					continue;
				}
				(float, float) origin = (source == 0 ? (bay.Milieu, bay.Faite - 10f) : (source == 1 ? (left - 12f, groundY - 4f) : (right + 12f, groundY - 4f)));
				float originX = origin.Item1;
				float originY = origin.Item2;
				double spread = (HashNoise(i, 2) - 0.5) * 2;
				double angle = (source == 0 ? -1.5707963267948966 + spread * 1.15 : (source == 1 ? -1.2707963267948965 + spread * 0.3 : -1.8707963267948966 + spread * 0.3));
				double speed = (source == 0 ? 95 : 210) + 100 * HashNoise(i, 3);
				double speedX = Math.Cos(angle) * speed;
				double speedY = Math.Sin(angle) * speed;
				// This is the closed-form path under drag at rate 2.4, with vertical speed
				// relaxing toward a constant downward drift of about 52.08 px/s.
				double damping = 1 - Math.Exp(-2.4 * age);
				float x = originX + (float)(speedX * damping / 2.4 + Math.Sin(age * 4.5 + i) * 5 * Math.Min(1, age));
				float y = originY + (float)(52.083333333333336 * age + (speedY - 52.083333333333336) * damping / 2.4);
				float floorY = groundY + 1 + (float)HashNoise(i, 4) * 6;
				// Each piece lands on its own floor, 1 to 7 px below the ground line, and lies
				// flat once it lands.
				bool landed = y >= floorY;
				if (landed)
				{
					y = floorY;
				}
				double spin = (landed ? 0.4 : age * (6 + 7 * HashNoise(i, 5)) + i);
				float width = 1.2f + 2.8f * (float)Math.Abs(Math.Cos(spin));
				using (SolidBrush solidBrush = new SolidBrush(WithAlpha(CouleursConfettis[i % CouleursConfettis.Length], opacity)))
				{
					g.FillRectangle(solidBrush, x - width / 2f, y - 1.2f, width, 2.4f);
				}
			}
		}

		/// <summary>
		/// The result is cached for 150,000 ticks, which is 15 ms. A beat detector that has heard
		/// sound recently wins, with its strength mapped from [0.25, 0.70] onto [0, 1]. Otherwise
		/// the music player's position is used, with strength 1 if it is playing at that instant
		/// and 0.25 if not. With neither source the result is null.
		/// </summary>
		private static (double, float)? GetRhythm()
		{
			DateTime now = DateTime.Now;
			if (Math.Abs(now.Ticks - instantRythme) < 150000)
			{
				return rythme;
			}
			instantRythme = now.Ticks;
			if (!Animations)
			{
				rythme = null;
			}
			else if (!BeatDetector.Actif || !BeatDetector.IsSoundRecent(now))
			{
				rythme = (!MusicPlayer.EnCours ? null : ((double, float)?)(MusicPlayer.GetBeatPosition(now), (MusicPlayer.IsPlayingAt(now) ? 1f : 0.25f)));
			}
			else
			{
				// For example, a smoothed strength of 0.475 maps to 0.225 / 0.45 = 0.5.
				rythme = (BeatDetector.GetSmoothedBeat(now), (float)Math.Clamp((BeatDetector.GetSmoothedStrength(now) - 0.25) / 0.45, 0, 1));
			}
			return rythme;
		}

		private static float GetRhythmPulse(bool compact)
		{
			(double, float) beat;
			(double, float)? rhythm = GetRhythm();
			if (rhythm.HasValue)
			{
				beat = rhythm.GetValueOrDefault();
			}
			else
			{
				return 0;
			}
			// |sin(π·beat)| is zero on whole beats and peaks halfway between them. The amplitude
			// spans 0.5 to 1.1 when compact and 0.8 to 3.4 otherwise.
			return (float)Math.Abs(Math.Sin(beat.Item1 * 3.1415926535897931)) * (compact ? 0.5f + 0.6f * beat.Item2 : 0.8f + 2.6f * beat.Item2);
		}

		/// <summary>
		/// Draws notes for the last three beats, each rising 70 px over three beats and fading as
		/// it rises. A listening badge is added while the detector is active. Save and Restore keep
		/// the caller's smoothing mode.
		/// </summary>
		private static void DrawNotes(Graphics g, Rectangle bounds)
		{
			if (!Animations)
			{
				return;
			}
			GraphicsState graphicsState = g.Save();
			g.SmoothingMode = SmoothingMode.AntiAlias;
			(double, float) beat;
			(double, float)? rhythm = GetRhythm();
			if (rhythm.HasValue)
			{
				beat = rhythm.GetValueOrDefault();
				Font font = PoliceNotes;
				int lastBeat = (int)Math.Floor(beat.Item1);
				for (int i = 0; i < 3; i++)
				{
					int note = lastBeat - i;
					float rise = (float)(beat.Item1 - note) / 3;
					if (rise < 0f || rise > 1f)
					{
						continue;
					}
					// The lane is note × 37 mod 100, kept non-negative; note 5 gives 185 mod 100 =
					// 85, which is 0.85 of the width.
					float lane = (note * 37 % 100 + 100) % 100 / 100f;
					float noteX = bounds.X + 30f + lane * Math.Max(1, bounds.Width - 60);
					float noteY = bounds.Bottom - 40f - rise * 70f;
					using (SolidBrush solidBrush = new SolidBrush(Color.FromArgb(Math.Clamp((int)(200f * (1f - rise) * (0.45f + 0.55f * beat.Item2)), 0, 255), 255, 214, 102)))
					{
						g.DrawString((note % 2 == 0 ? StringResources.fb() : StringResources.fC()), font, solidBrush, noteX, noteY + (float)Math.Sin(rise * 6f) * 3f);
					}
				}
			}
			if (BeatDetector.Actif)
			{
				string label = Translator.Translate(StringResources.Ik());
				Font police = PoliceEcoute;
				SizeF labelSize = g.MeasureString(label, police);
				RectangleF badge = new RectangleF(bounds.X + 8f, bounds.Y + 6f, labelSize.Width + 10f, 18);
				using (SolidBrush badgeBrush = new SolidBrush(Color.FromArgb(200, 60, 40, 10)))
				{
					g.FillRectangle(badgeBrush, badge);
				}
				using (Pen pen = new Pen(Palette2.Orange))
				{
					g.DrawRectangle(pen, badge.X, badge.Y, badge.Width, badge.Height);
				}
				using (SolidBrush textBrush = new SolidBrush(Palette2.Orange))
				{
					g.DrawString(label, police, textBrush, badge.X + 5f, badge.Y + (badge.Height - labelSize.Height) / 2f);
				}
			}
			g.Restore(graphicsState);
		}

		/// <summary>
		/// A negative progress draws the walk-in of a team with a fixed job. Any other value is
		/// clamped to [0, 1] and drawn directly.
		/// </summary>
		public static void DrawCurrentTeam(Graphics g, Rectangle bounds, double progress, SceneStyle style)
		{
			if (progress < 0)
			{
				DrawNamedTeam(g, bounds, progress, style, StringResources.hw());
				return;
			}
			DrawWorkArea(g, bounds, Math.Clamp(progress, 0, 1), style, null, null, null);
		}

		/// <summary>
		/// Draws the work area at the displayed progress of the walk state. It then stores the
		/// clock time, the walk and the style in derniersPreparatifs.
		/// </summary>
		public static void DrawNamedTeam(Graphics g, Rectangle bounds, double progress, SceneStyle style, string job)
		{
			Transition walk = GetWalkState(job, progress, bounds.Width);
			DrawWorkArea(g, bounds, walk.Affichee, style, walk, null, null);
			derniersPreparatifs = (Horloge, walk, style);
		}
	}
}
