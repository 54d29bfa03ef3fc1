/*
 * Draws the progress scenes: a work area whose figure moves across slots as progress rises, and a
 * rail of columns filled by a progress line. ParseDelay turns a text ending in a seconds count
 * into an eased fraction. GetWalkState keeps one Transition per key in the shared
 * suivisPreparatifs dictionary, smooths the shown progress and prunes entries at most every 30
 * seconds. The Transition it returns is passed to DrawWorkArea, which uses it to animate the
 * figure's walks between slots. The Animations flag switches every timed effect off, so each frame
 * is drawn statically.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace App.Drawing;

internal static partial class SceneRenderer2 {
	/// <summary>
	/// Reads the digits just before a trailing 's'. For example, "Step 12s " trims to "Step 12",
	/// the digit run starts at index 5 and 12 seconds is eased. With no 's', no digits, or a run
	/// too long for int, it returns -1, which GetWalkState treats as "no explicit progress".
	/// </summary>
	internal static double ParseDelay(string text) {
		string trimmed = text.TrimEnd();
		if (!trimmed.EndsWith('s')) {
			return -1.0;
		}
		string withUnit = trimmed;
		trimmed = withUnit.Substring(0, withUnit.Length - 1).TrimEnd();
		int start = trimmed.Length;
		while (start > 0 && char.IsAsciiDigit(trimmed[start - 1])) {
			start--;
		}
		if (start >= trimmed.Length || !int.TryParse(trimmed.Substring(start), out var seconds)) {
			return -1.0;
		}
		return EaseProgress(seconds);
	}

	/// <summary>
	/// Maps elapsed seconds to 0..0.9 with an 8 second time constant, after removing Lecture when
	/// Animations is on. With Animations off, 8 s gives 0.632, 12 s gives 0.777, and about 18.4 s
	/// reaches the 0.9 cap. Times before Lecture give 0.
	/// </summary>
	private static double EaseProgress(double elapsed) {
		return Math.Min(0.9, 1.0 - Math.Exp(-Math.Max(0.0, elapsed - (Animations ? Lecture : 0.0)) / 8.0));
	}

	/// <summary>
	/// Seconds since system start, as a double, so differences of Horloge values are durations.
	/// </summary>
	private static double Horloge => Environment.TickCount64 / 1000.0;

	private static Transition GetWalkState(string key, double progress, int width) {
		RecencyFilter filter = new RecencyFilter();
		filter.maintenant = Horloge;
		if (filter.maintenant - menagePreparatifs > 30.0) {
			menagePreparatifs = filter.maintenant;
			// ToList materialises the stale keys before any removal, since removing from the
			// dictionary while its query is still enumerating would throw.
			foreach (string staleKey in suivisPreparatifs.Where(filter.IsStale).Select(SelectorCache.Instance.CiuKey).ToList()) {
				suivisPreparatifs.Remove(staleKey);
			}
		}
		bool thinking = key.StartsWith(StringResources.hw(), StringComparison.Ordinal);
		// A missing or idle entry is replaced: keys starting with the StringResources.hw() string
		// expire after 3 seconds unseen, others after 20.
		if (!suivisPreparatifs.TryGetValue(key, out Transition state) || filter.maintenant - state.Vu > (thinking ? 3 : 20)) {
			state = (suivisPreparatifs[key] = new Transition
			{
				Depart = filter.maintenant,
				Vu = filter.maintenant,
				Reflexion = thinking
			});
		}
		// A negative progress, such as ParseDelay's -1, is replaced by the eased time since
		// Depart, so the bar still creeps up.
		double target = ((progress >= 0.0) ? Math.Clamp(progress, 0.0, 1.0) : EaseProgress(filter.maintenant - state.Depart));
		// A negative Affichee snaps straight to the target. A drop of more than 0.5 on a
		// non-thinking key also snaps and clears the walk positions. Smaller drops fall through
		// both branches and the shown value holds.
		if (state.Affichee < 0.0 || (!thinking && target < state.Affichee - 0.5)) {
			state.Affichee = target;
			state.fromValue = (state.Vers = null);
		}
		else if (target > state.Affichee) {
			double elapsed = Math.Clamp(filter.maintenant - state.Vu, 0.0, 5.0);
			// Moves toward the target by 1-exp(-elapsed/1.4) of the gap. With Affichee 0.2, target
			// 0.6 and 0.7 s since Vu, it moves 0.393 of the gap, to about 0.357. Elapsed is capped
			// at 5 s, so one step covers at most about 97%.
			state.Affichee = (Animations ? (state.Affichee + (target - state.Affichee) * (1.0 - Math.Exp(-elapsed / 1.4))) : target);
			if (target - state.Affichee < 0.0005) {
				state.Affichee = target;
			}
		}
		// Vu is updated only after the easing step, because that step measures time since the
		// previous call.
		state.Vu = filter.maintenant;
		if (state.Largeur != width) {
			state.Largeur = width;
			// A width change invalidates stored pixel offsets, so the next draw places the figure
			// without a walk.
			state.fromValue = (state.Vers = null);
		}
		return state;
	}

	private static void DrawWorkArea(Graphics g, Rectangle bounds, double progress, SceneStyle style, Transition walk, int? columns = null, IReadOnlyList<bool> waiting = null) {
		ColumnGrid grid = new ColumnGrid();
		grid.attendent = waiting;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		double time = (Animations ? Temps : 0.0);
		// Clip and smoothing changes are undone by the Restore at the end. Callers keep their own
		// graphics state.
		GraphicsState savedState = g.Save();
		using (GraphicsPath path = CreateRoundedPath(bounds, 8f)) {
			g.SetClip(path, CombineMode.Intersect);
		}
		using (LinearGradientBrush brush = new LinearGradientBrush(bounds, Ciel, Fond, LinearGradientMode.Vertical)) {
			g.FillRectangle(brush, bounds);
		}
		float ground = bounds.Bottom - 14f;
		if (style == SceneStyle.Atelier) {
			using (SolidBrush brush2 = new SolidBrush(Color.FromArgb(40, 38, 36))) {
				g.FillRectangle(brush2, bounds.X, ground - 6f, bounds.Width, bounds.Bottom - ground + 6f);
			}
		}
		else {
			using (SolidBrush brush3 = new SolidBrush(Color.FromArgb(44, 42, 40))) {
				g.FillRectangle(brush3, bounds.X, ground, bounds.Width, bounds.Bottom - ground);
			}
			using Pen pen = new Pen(Trait, 1.5f);
			g.DrawLine(pen, bounds.X, ground, bounds.Right, ground);
		}
		SceneRenderer.DrawFrame(g, bounds, ground, time, false);
		// Without columns, a width of 600 gives (600-150)/110 = 4 slots. With columns, the request
		// is clamped between 2 and the number of 70-pixel slots that fit.
		int slotCount = (columns.HasValue ? Math.Clamp(columns.Value, 2, Math.Max(2, (bounds.Width - 120) / 70)) : Math.Clamp((bounds.Width - 150) / 110, 2, 5));
		grid.debut = bounds.X + 100f;
		grid.largeur = (bounds.Right - 14f - grid.debut) / slotCount;
		bool thinking = walk != null && walk.Reflexion && !columns.HasValue;
		// Thinking walks keep progress under 0.03. The figure then never leaves the rest spot and
		// the slot loop below is skipped.
		if (thinking) {
			progress = Math.Min(progress, 0.027);
		}
		// grid.IsFree tests slots against the waiting list. If none are free, every slot is used,
		// so the lists below are never empty.
		List<int> slots = Enumerable.Range(0, slotCount).Where(grid.IsFree).ToList();
		if (slots.Count == 0) {
			slots = Enumerable.Range(0, slotCount).ToList();
		}
		int usable = slots.Count;
		// Progress from 0.03 to 0.92 spans all usable slots. With 4 usable slots and progress 0.5,
		// advance is 2.11: current is 2 and currentProgress is 0.11/0.9, about 0.12. At 0.92 and
		// above, current equals usable.
		double advance = Math.Clamp((progress - 0.03) / 0.89, 0.0, 1.0) * usable;
		int current = ((progress < 0.03) ? (-1) : ((progress >= 0.92) ? usable : Math.Min(usable - 1, (int)advance)));
		double currentProgress = ((current >= 0 && current < usable) ? Math.Clamp((advance - current) / 0.9, 0.0, 1.0) : 0.0);
		// Target is the real slot index, or -1 before work starts, or slotCount once every slot is
		// done.
		int target = ((current < 0) ? (-1) : ((current >= usable) ? slotCount : slots[current]));
		bool allDone = progress >= 0.985;
		for (int slot = 0; slot < slotCount && !thinking; slot++) {
			int order = slots.IndexOf(slot);
			// Slots before the current one are complete, the current one shows its fraction, and
			// slots that are not free stay at 0 and get a caption.
			double slotProgress = ((order < 0) ? 0.0 : ((order < current) ? 1.0 : ((order == current) ? currentProgress : 0.0)));
			if (style == SceneStyle.Atelier) {
				DrawLamp(g, grid.SlotCenter(slot), grid.largeur, ground, slotProgress, time, slot);
			}
			else {
				DrawStepMarks(g, grid.SlotCenter(slot), grid.largeur, ground, bounds.Y, slotProgress, time, slot);
			}
			if (order < 0) {
				DrawCaption(g, grid.SlotCenter(slot), grid.largeur, ground, style);
			}
		}
		if (style == SceneStyle.Poste) {
			DrawPointer(g, bounds.X + 22, ground);
		}
		float restX = bounds.X + 48f;
		float deskWidth = grid.largeur - 22f;
		float? markX = null;
		int facing = 1;
		float x;
		PoseKind pose;
		if (target < 0) {
			x = restX;
			pose = PoseKind.Reading;
		}
		else if (target == slotCount) {
			// After all slots are filled, the figure works at the middle slot until progress
			// reaches 0.985. It then returns to rest.
			if (allDone) {
				x = restX;
				pose = PoseKind.Bousculee;
			}
			else {
				x = grid.SlotCenter(slotCount / 2) - grid.largeur * 0.28f;
				pose = PoseKind.Marteau;
			}
		}
		else if (style == SceneStyle.Atelier) {
			x = grid.SlotCenter(target) - grid.largeur * 0.3f + 22f;
			pose = ((currentProgress < 0.35) ? PoseKind.Marteau : PoseKind.Montre);
			if (pose == PoseKind.Montre) {
				markX = grid.SlotCenter(target) + 10f;
			}
		}
		else {
			float slotX = grid.SlotCenter(target);
			// Side counts the four stakes of the plot, matching DrawStepMarks. Sides 1 and 2 put
			// the figure on the right edge, facing left. Sides 2 and 3 add the same 5-pixel shift
			// as the plot's back corners.
			int side = Math.Min(4, (int)Math.Floor(currentProgress * 4.0001));
			if (currentProgress < 0.04 || side >= 4) {
				x = slotX - deskWidth / 2f - 10f;
				pose = ((side >= 4) ? PoseKind.Montre : PoseKind.Marteau);
				if (pose == PoseKind.Montre) {
					markX = slotX;
				}
			}
			else {
				bool onRight = side == 1 || side == 2;
				float stakeX = slotX + (onRight ? (deskWidth / 2f) : (-deskWidth / 2f)) + ((side >= 2) ? 5 : 0);
				facing = (onRight ? (-1) : 1);
				x = stakeX - facing * 9;
				// Each slot hammers for 1.6 of every 7 seconds, offset by 2.3 s per slot, and
				// stands otherwise.
				pose = (((time + target * 2.3) % 7.0 < 1.6) ? PoseKind.Marteau : PoseKind.Debout);
			}
		}
		Emblem emblem = ((style == SceneStyle.Atelier) ? MelonDuChef : ToIconBrush(Casque));
		bool walking = false;
		if (walk != null && Animations) {
			double now = Horloge;
			// The offset is stored relative to bounds.X, so moving the whole area does not start a
			// walk.
			float offset = x - bounds.X;
			// The first placement sets MarcheLe to negative infinity, so no walk is active and the
			// figure appears in place.
			if (!walk.Vers.HasValue) {
				walk.fromValue = (walk.Vers = offset);
				walk.MarcheLe = double.NegativeInfinity;
			}
			else if (Math.Abs(offset - walk.Vers.Value) > 1.5f) {
				float from = walk.ValueAt(now);
				walk.fromValue = from;
				walk.Vers = offset;
				walk.MarcheLe = now;
				// A new walk starts from the figure's current interpolated position at 140 px/s,
				// clamped to 0.35–1.8 s. A 300-pixel move takes 1.8 s.
				walk.MarcheDuree = Math.Clamp(Math.Abs(offset - from) / 140.0, 0.35, 1.8);
			}
			if (walk.IsActive(now)) {
				walking = true;
				float walkerX = bounds.X + walk.ValueAt(now);
				int direction = ((walk.Vers.Value >= walk.fromValue.Value) ? 1 : (-1));
				DrawIconWithBrush(g, walkerX, ground, 34f, Texte, time * 14.0, PoseKind.Chariot, emblem, null, direction);
				if (style == SceneStyle.Atelier && target < slotCount) {
					using SolidBrush brush4 = new SolidBrush(DossierFace);
					g.FillRectangle(brush4, walkerX + direction * 6 - 4f, ground - 19f, 8f, 5f);
				}
			}
		}
		// The standing pose is drawn only when no walk is in progress. For thinking walks,
		// DrawVisitBubble gets the first chance to draw and it applies only if that returns false.
		if (!walking && (walk == null || !walk.Reflexion || !DrawVisitBubble(g, bounds, x, ground, time, emblem, walk))) {
			double phase;
			switch (pose) {
			case PoseKind.Bravo:
				phase = time * 4.0;
				break;
			case PoseKind.Marteau:
				phase = time * 9.0;
				break;
			default:
				phase = time;
				break;
			}
			DrawIconWithBrush(g, x, ground, 34f, Texte, phase, pose, emblem, markX, facing);
		}
		// DrawFrame's second call, with true, comes after the slots and figure, so what it draws
		// here lies over them.
		SceneRenderer.DrawFrame(g, bounds, ground, time, true);
		g.Restore(savedState);
	}

	private static void DrawPointer(Graphics g, float x, float ground) {
		using (Pen pen = new Pen(Color.FromArgb(150, 150, 158), 1.4f)) {
			// Three legs meet 16 pixels above the ground, with a small box above them.
			g.DrawLine(pen, x, ground - 16f, x - 6f, ground);
			g.DrawLine(pen, x, ground - 16f, x + 6f, ground);
			g.DrawLine(pen, x, ground - 16f, x + 1f, ground);
		}
		using (SolidBrush brush = new SolidBrush(Casque)) {
			g.FillRectangle(brush, x - 4f, ground - 22f, 8f, 6f);
		}
		using SolidBrush brush2 = new SolidBrush(Color.FromArgb(60, 60, 66));
		g.FillRectangle(brush2, x + 4f, ground - 21f, 4f, 3f);
	}

	private static void DrawStepMarks(Graphics g, float centerX, float width, float ground, float top, double progress, double time, int index) {
		if (progress <= 0.0) {
			return;
		}
		float plotWidth = width - 22f;
		PointF[] corners = new PointF[4]
		{
			new PointF(centerX - plotWidth / 2f, ground + 6f),
			new PointF(centerX + plotWidth / 2f, ground + 6f),
			new PointF(centerX + plotWidth / 2f + 5f, ground - 1f),
			new PointF(centerX - plotWidth / 2f + 5f, ground - 1f)
		};
		// Number of stakes already placed, 0..4. The factor 4.0001 keeps a product that lands just
		// under a whole number from being floored too low.
		int placed = Math.Min(4, (int)Math.Floor(progress * 4.0001));
		using (Pen dotted = new Pen(Color.FromArgb(200, 235, 235, 240), 1f) { DashStyle = DashStyle.Dot }) {
			// While incomplete, dotted edges join only placed stakes: placed-1 edges. At 4 the
			// loop closes with the fourth edge.
			for (int i = 0; i < ((placed == 4) ? 4 : (placed - 1)); i++) {
				g.DrawLine(dotted, corners[i], corners[(i + 1) % 4]);
			}
		}
		for (int j = 0; j < Math.Min(4, placed + 1); j++) {
			bool isCurrent = j == placed;
			if (isCurrent && progress >= 1.0) {
				break;
			}
			// The stake being placed starts 12 pixels tall and sinks to 7 as its quarter of
			// progress passes.
			double rise = (isCurrent ? (1.0 - (progress * 4.0 - placed)) : 0.0);
			float stakeHeight = 7f + 5f * (float)rise;
			PointF corner = corners[j];
			using (Pen stakePen = new Pen(Color.FromArgb(210, 180, 140), 1.8f)) {
				g.DrawLine(stakePen, corner.X, corner.Y, corner.X, corner.Y - stakeHeight);
			}
			using SolidBrush brush = new SolidBrush(Palette2.Orange);
			g.FillRectangle(brush, corner.X - 1.5f, corner.Y - stakeHeight - 2f, 3f, 2.5f);
		}
		// Only a finished slot gets the dotted outline up to the top and its 1-based number.
		if (progress < 1.0) {
			return;
		}
		RectangleF plot = new RectangleF(centerX - plotWidth / 2f + 3f, top + 10f, plotWidth, ground - 1f - top - 10f);
		using (Pen outline = new Pen(Color.FromArgb(90, Palette2.Bleu), 1f) { DashStyle = DashStyle.Dot }) {
			g.DrawRectangle(outline, plot.X, plot.Y, plot.Width, plot.Height);
		}
		TextRenderer.DrawText(g, (index + 1).ToString(), Fonts.Get(StringResources.GetString164(), 9f, FontStyle.Regular), Rectangle.Round(plot), Color.FromArgb(120, Palette2.Bleu), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
	}

	private static void DrawCaption(Graphics g, float centerX, float width, float ground, SceneStyle style) {
		if (style == SceneStyle.Poste) {
			float plotWidth = width - 22f;
			// No outline is drawn when the slot is too narrow for a plot.
			if (plotWidth >= 8f) {
				using Pen pen = new Pen(WithAlpha(Palette2.Orange, 0.45), 1f) { DashStyle = DashStyle.Dash };
				g.DrawPolygon(pen, new PointF[4]
				{
					new PointF(centerX - plotWidth / 2f, ground + 6f),
					new PointF(centerX + plotWidth / 2f, ground + 6f),
					new PointF(centerX + plotWidth / 2f + 5f, ground - 1f),
					new PointF(centerX - plotWidth / 2f + 5f, ground - 1f)
				});
			}
		}
		DrawLabel(g, centerX - 14f, ground - ((style == SceneStyle.Atelier) ? 58 : 30), Translator.Translate(StringResources.hY()), Palette2.Orange);
	}

	private static void DrawLamp(Graphics g, float centerX, float width, float ground, double progress, double time, int index) {
		RectangleF desk = new RectangleF(centerX - width * 0.3f, ground - 20f, width * 0.62f, 4f);
		RectangleF screen = new RectangleF(desk.X + desk.Width * 0.3f, desk.Y - 22f, Math.Min(52f, desk.Width * 0.65f), 18f);
		using (Pen pen = new Pen(Color.FromArgb(70, 72, 80), 2f)) {
			g.DrawLine(pen, desk.X - 12f, ground - 8f, desk.X - 3f, ground - 8f);
			g.DrawLine(pen, desk.X - 12f, ground - 8f, desk.X - 13f, ground - 18f);
			g.DrawLine(pen, desk.X - 7f, ground - 8f, desk.X - 7f, ground - 2f);
		}
		float stemX = screen.X + screen.Width / 2f;
		using (Pen pen2 = new Pen(Support, 2f)) {
			g.DrawLine(pen2, stemX, screen.Bottom, stemX, desk.Y);
		}
		using (SolidBrush brush = new SolidBrush(Coque)) {
			g.FillRectangle(brush, screen);
		}
		RectangleF display = RectangleF.Inflate(screen, -2f, -2f);
		// Glow is 0 up to 0.7 and then ramps with a flicker. At 0.85 it is 0.5 times a 0.6–1.0
		// flicker, so 0.3–0.5. At 1.0 it is steady at full.
		double glow = ((progress >= 1.0) ? 1.0 : ((progress > 0.7) ? ((progress - 0.7) / 0.3 * (0.6 + 0.4 * Math.Abs(Math.Sin(time * 30.0)))) : 0.0));
		using (SolidBrush brush2 = new SolidBrush(Color.FromArgb(24, 25, 30))) {
			g.FillRectangle(brush2, display);
		}
		if (glow > 0.02) {
			using (SolidBrush brush3 = new SolidBrush(Color.FromArgb((int)(150.0 * glow), 40, 70, 130))) {
				g.FillRectangle(brush3, display);
			}
			using SolidBrush cursor = new SolidBrush(Color.FromArgb((int)(220.0 * glow), Palette2.Texte));
			// The cursor shows constantly while in progress. Once complete, it blinks twice a
			// second, with each index offset by half a cycle.
			if ((int)(time * 2.0 + index) % 2 == 0 || progress < 1.0) {
				g.FillRectangle(cursor, display.X + 3f, display.Bottom - 5f, 4f, 2f);
			}
		}
		DrawDeskStand(g, desk);
		if (progress > 0.35) {
			using (SolidBrush brush5 = new SolidBrush(DossierFond)) {
				g.FillRectangle(brush5, desk.X + 3f, desk.Y - 6f, 10f, 6f);
			}
			using SolidBrush brush6 = new SolidBrush(DossierFace);
			g.FillRectangle(brush6, desk.X + 3f, desk.Y - 4f, 10f, 4f);
		}
	}

	private static void DrawCharacter(Graphics g, float x, float width, float ground, double time, int index, float size = 22f, Emblem? emblem = null, Color? colour = null) {
		Wave2 wave = default;
		wave.X2 = x;
		wave.Length = width;
		wave.Index2 = index;
		Emblem shownEmblem = emblem ?? ToIconBrush(Casque);
		Color shownColour = colour ?? Texte;
		// Each character runs 3.6 second cycles, shifted 1.3 s per index. It walks for the first
		// second between the previous and current WobbleX spots, then stands swinging at the new
		// spot.
		double cycle = Math.Floor((time + wave.Index2 * 1.3) / 3.6);
		double phase = time + wave.Index2 * 1.3 - cycle * 3.6;
		wave.amplitude = Math.Max(0f, wave.Length / 2f - 10f);
		float from = WobbleX(cycle - 1.0, ref wave);
		float to = WobbleX(cycle, ref wave);
		if (phase < 1.0 && Animations) {
			float walkerX = from + (to - from) * (float)Ease(phase / 1.0);
			DrawIconWithBrush(g, walkerX, ground, size, shownColour, time * 14.0, (Math.Abs(to - from) < 2f) ? PoseKind.Immobile : PoseKind.Chariot, shownEmblem, null, (to >= from) ? 1 : (-1));
			return;
		}
		// A figure standing right of the area's centre faces left, and one on the left faces
		// right.
		int direction = ((to >= wave.X2 + wave.Length / 2f) ? (-1) : 1);
		double swing = (phase - 1.0) * 8.0;
		DrawIconWithBrush(g, to, ground, size, shownColour, swing, PoseKind.Debout, shownEmblem, null, direction);
		double impact = Math.Abs(Math.Sin(swing));
		// Sparks appear only near the swing's low points, where |sin| is under 0.25.
		if (Animations && impact < 0.25) {
			using Pen pen = new Pen(Color.FromArgb(200, 255, 220, 150), 1.1f);
			for (int i = 0; i < 3; i++) {
				double angle = -Math.PI / 2.0 + (i - 1) * 0.7;
				float tipX = to + direction * 8 * size / 22f;
				g.DrawLine(pen, tipX, ground - 1f, tipX + (float)Math.Cos(angle) * 4f, ground - 1f + (float)Math.Sin(angle) * 4f);
			}
		}
	}

	private static void DrawRail(Graphics g, Rectangle bounds, float railHeight, float left, float columnWidth, float slope, IReadOnlyList<TaskState> items, double time, bool showMarker) {
		Column column = default;
		Span2 span = default;
		column.gauche = left;
		column.colonne = columnWidth;
		int count = items.Count;
		if (count == 0) {
			return;
		}
		List<TaskState> working = items.Where(SelectorCache.Instance.IsAfterWorking).ToList();
		// Finished requires at least one item matching IsAfterWorking, and every item passing
		// NotAfterAlso must be finished or failed.
		bool finished = working.Count > 0 && items.Where(SelectorCache.Instance.NotAfterAlso).All(SelectorCache.Instance.IsFinishedOrFailed);
		column.facade = CreateSlot(bounds, column.gauche, column.colonne, count, railHeight, slope);
		if (finished && count > 1) {
			// Average advance scaled to the gaps between columns. With 5 items and an average of
			// 0.6, advance is 2.4: two full segments, then a third at 0.4 with sparks at its tip.
			double advance = working.Average(SelectorCache.Instance.AdvanceAlso) * (count - 1);
			using (Pen pen = new Pen(Casque, 3f)
			{
				StartCap = LineCap.Round,
				EndCap = LineCap.Round,
				LineJoin = LineJoin.Round
			})
			using (Pen pen2 = new Pen(Color.FromArgb(150, 120, 90, 10), 1f)) {
				for (int i = 0; i < count - 1; i++) {
					double segment = Math.Clamp(advance - i, 0.0, 1.0);
					// Later segments can only be shorter, so the loop stops at the first one with
					// almost nothing to draw.
					if (segment <= 0.01) {
						break;
					}
					span.Start = ColumnX(i, ref column);
					span.End = span.Start + column.colonne * (float)segment;
					g.DrawLines(pen, FacadeCurve(0f, ref column, ref span));
					g.DrawLines(pen2, FacadeCurve(2f, ref column, ref span));
					PointF tip = FacadePoint(span.End, 0f, ref column);
					if (!(segment < 1.0) || !Animations) {
						continue;
					}
					for (int j = 0; j < 6; j++) {
						double spark = (time * 3.0 + j * 0.37) % 1.0;
						double angle = -Math.PI / 2.0 + Math.Sin(j * 1.7) * 1.2;
						float distance = (float)spark * 9f;
						using SolidBrush brush = new SolidBrush(Color.FromArgb((int)(255.0 * (1.0 - spark)), 255, 210, 90));
						g.FillEllipse(brush, tip.X + (float)Math.Cos(angle) * distance - 1f, tip.Y + (float)Math.Sin(angle) * distance + (float)(spark * spark * 6.0) - 1f, 2f, 2f);
					}
				}
				DrawLabel(g, column.gauche + 4f, Math.Max(bounds.Y + 2, column.facade.Faite - 18f), Translator.Translate(StringResources.hx()), Palette2.Orange);
			}
		}
		if (showMarker) {
			// The marker is drawn whenever requested, whether or not the rail is finished.
			DrawMarker(g, column.facade, railHeight, column.gauche + 2f, column.gauche + count * column.colonne - 2f, count, time, GetRemainingWait(items));
		}
	}

	/// <summary>
	/// Returns true only when an item matches IsAfterWorkingAlso and every item passing
	/// NotAfterThird has ended or failed. It returns false for an empty list.
	/// </summary>
	private static bool HasFinishedRail(IReadOnlyList<TaskState> items) {
		if (items.Any(SelectorCache.Instance.IsAfterWorkingAlso)) {
			return items.Where(SelectorCache.Instance.NotAfterThird).All(SelectorCache.Instance.IsEndedOrFailed);
		}
		return false;
	}
}
