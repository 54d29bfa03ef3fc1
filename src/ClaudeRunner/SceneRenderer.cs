/*
 * Draws the animated scenes of the opening short film with System.Drawing primitives into a
 * Graphics supplied by the caller. DrawBlock picks one of six scenes by index and then overlays
 * either a play badge or letterbox bars, a progress bar and, while elapsed is under 1.6, a paused
 * veil; DrawScene picks among three full-frame scenes, and DrawBanner draws a title card. In every
 * scene, elapsed or a 0..1 progress drives the scripted events and time drives the looping motion.
 * Opacity is folded into every colour through WithAlpha. Fixed offsets such as 0.35 or 3.3 are in
 * the same units as bounds, and each Graphics transform a method saves is restored before it
 * returns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using IdeaBoard2;
using Resources;

namespace ClaudeRunner;

/// <summary>
/// Scènes animées du mini-film d'ouverture, dessinées avec les primitives GDI.
/// </summary>
internal static class SceneRenderer
{
	// Index des segments.
	public const int Videos = 6;
	/// <summary>
	/// First segment index treated as advanced: IsAdvanced and GetTileInfo both test index &gt;=
	/// Jeux, so indices 3, 4 and 5 get the delayed progress bar and letterbox bars in DrawBlock.
	/// </summary>
	public const int Jeux = 3;

	/// <summary>
	/// Scales the colour's existing alpha rather than replacing it, after clamping opacity to 0..1.
	/// For example, a colour with A = 120 at opacity 0.5 gives A = 60, and an opacity of -0.3 gives
	/// 0. Negative opacities can reach this method from DrawBanner's fade once progress passes 1.
	/// </summary>
	private static Color WithAlpha(Color color, float opacity)
	{
		return Color.FromArgb((int)(color.A * Math.Clamp(opacity, 0f, 1f)), color);
	}

	private static void FillRect(Graphics g, Color color, float x, float y, float width, float height)
	{
		using var brush = new SolidBrush(color);
		g.FillRectangle(brush, x, y, width, height);
	}

	private static void FillEllipseCentered(Graphics g, Color color, float centerX, float centerY, float radiusX, float radiusY)
	{
		using var brush = new SolidBrush(color);
		g.FillEllipse(brush, centerX - radiusX, centerY - radiusY, radiusX * 2f, radiusY * 2f);
	}

	/// <summary>
	/// The brush rectangle reaches half a unit above and below the filled area. LinearGradientBrush
	/// tiles its gradient, so a brush exactly the size of the fill can show a row of the opposite
	/// colour at an edge. The 90° angle runs the gradient from top to bottom.
	/// </summary>
	private static void FillGradient(Graphics g, RectangleF bounds, Color top, Color bottom)
	{
		using var brush = new LinearGradientBrush(
			new RectangleF(bounds.X, bounds.Y - 0.5f, bounds.Width, bounds.Height + 1f),
			top, bottom, 90f);
		g.FillRectangle(brush, bounds);
	}

	private static void DrawText(Graphics g, string text, Font font, Color color, float x, float y)
	{
		using var brush = new SolidBrush(color);
		g.DrawString(text, font, brush, x, y);
	}

	/// <summary>
	/// Every index at or above Jeux shares one entry, whose number is float.MaxValue. Index 2 has
	/// its own entry, and every other index, negatives included, falls into the last arm.
	/// </summary>
	public static (string, float) GetTileInfo(int index) => index switch
	{
		>= Jeux => (StringResources.GetString138(), float.MaxValue),
		2       => (StringResources.YX(), 7.5f),
		_       => (StringResources.Fw(), 9.4f),
	};

	/// <summary>Segments à départ retardé (index à partir de <see cref="Jeux"/>).</summary>
	public static bool IsAdvanced(int index) => index >= Jeux;

	/// <summary>
	/// Only reached from DrawBlock for advanced indices, so the default arm serves index 5 and
	/// anything above it. The returned value is where that segment's progress bar starts.
	/// </summary>
	private static float GetDelayedStart(int index) => index switch
	{
		3 => 0.03f,
		4 => 0.34f,
		_ => 0.48f,
	};

	/// <summary>
	/// Scene clock for indices 3 to 5. It stays at 0 until elapsed is 1.4, then climbs linearly to
	/// 1 at 11.4. For example, elapsed 6.4 gives 0.5. It does not use DrawBlock's duration.
	/// </summary>
	private static float GetLocalProgress(float elapsed) => Math.Clamp((elapsed - 1.4f) / 10f, 0f, 1f);

	/// <summary>
	/// Indices 1 and every value other than 2 return the same pair; only index 2 differs.
	/// </summary>
	public static (string, float) GetBannerInfo(int index) => index switch
	{
		1 => (StringResources.YY(), 10.9f),
		2 => (StringResources.Yx(), 10.4f),
		_ => (StringResources.YY(), 10.9f),
	};

	/// <summary>
	/// Draws the scene first and the overlays after it, so the bars, badge and pause veil always
	/// sit on top of the scene's pixels.
	/// </summary>
	public static void DrawBlock(Graphics g, RectangleF bounds, int index, float elapsed, float time, float opacity, float duration)
	{
		bool advanced = IsAdvanced(index);
		// Bar fill for ordinary segments. For example, with duration 9.4 and elapsed 4.0, (4.0 -
		// 1.4) / (9.4 - 4.2) = 0.5, which is half the width. Clamping keeps the bar empty before
		// 1.4 and full once the time window has passed.
		float progress = Math.Clamp((elapsed - 1.4f) / (duration - 4.2f), 0f, 1f);
		// Advanced segments start at a fixed fraction and creep forward by at most 0.012. For
		// example, index 4 always shows a bar between 0.34 and 0.352 of the width.
		if (advanced) progress = GetDelayedStart(index) + progress * 0.012f;
		switch (index)
		{
			case 0: DrawCharacterScene(g, bounds, elapsed, time, opacity); break;
			case 1: DrawCityScene(g, bounds, elapsed, time, opacity, true); break;
			case 2: DrawMusicScene(g, bounds, time, opacity); break;
			case 3: DrawBoulderScene(g, bounds, GetLocalProgress(elapsed), time, opacity); break;
			case 4: DrawBuildScene(g, bounds, GetLocalProgress(elapsed), time, opacity); break;
			default: DrawMonsterScene(g, bounds, GetLocalProgress(elapsed), time, opacity); break;
		}
		// The letterbox bars are 14% of the height. Scenes 3 to 5 put their floor and sky lines at
		// that same 14% so that nothing important is hidden behind the bars.
		if (advanced)
		{
			// Bandes cinémascope.
			float barHeight = bounds.Height * 0.14f;
			FillRect(g, WithAlpha(Color.Black, opacity), bounds.X, bounds.Y, bounds.Width, barHeight);
			FillRect(g, WithAlpha(Color.Black, opacity), bounds.X, bounds.Bottom - barHeight, bounds.Width, barHeight);
		}
		else
		{
			// Badge de lecture.
			using (var badgeBrush = new SolidBrush(WithAlpha(Color.FromArgb(230, 33, 33), opacity)))
			using (var badgePath = PathHelper.CreateRoundedRect(new RectangleF(bounds.X + 0.5f, bounds.Y + 0.5f, 2.6f, 1.8f), 0.5f))
				g.FillPath(badgeBrush, badgePath);
			using (var playBrush = new SolidBrush(WithAlpha(Color.White, opacity)))
				g.FillPolygon(playBrush,
					new[] { new PointF(bounds.X + 1.5f, bounds.Y + 0.9f), new PointF(bounds.X + 2.4f, bounds.Y + 1.4f),
						new PointF(bounds.X + 1.5f, bounds.Y + 1.9f) });
		}
		// Barre de lecture.
		FillRect(g, WithAlpha(Color.FromArgb(120, 255, 255, 255), opacity), bounds.X, bounds.Bottom - 0.35f, bounds.Width, 0.35f);
		// The filled part is grey for advanced segments and red otherwise. It is drawn over the
		// translucent full-width track laid down just before.
		FillRect(g, WithAlpha(advanced ? Color.FromArgb(200, 200, 200) : Color.FromArgb(235, 40, 40), opacity),
			bounds.X, bounds.Bottom - 0.35f, bounds.Width * progress, 0.35f);
		// Écran de pause : voile + triangle de lecture.
		if (elapsed < 1.6f)
		{
			// The veil and the centred triangle last while elapsed is under 1.6, slightly past the
			// 1.4 at which progress starts moving.
			FillRect(g, WithAlpha(Color.FromArgb(120, 0, 0, 0), opacity), bounds.X, bounds.Y, bounds.Width, bounds.Height);
			var center = new PointF(bounds.X + bounds.Width / 2f, bounds.Y + bounds.Height / 2f);
			using (var playBrush = new SolidBrush(WithAlpha(Color.FromArgb(240, 255, 255, 255), opacity)))
				g.FillPolygon(playBrush, new[] {
					new PointF(center.X - 0.8f, center.Y - 1.2f),
					new PointF(center.X + 1.2f, center.Y),
					new PointF(center.X - 0.8f, center.Y + 1.2f)});
		}
	}

	/// <summary>
	/// Portrait scene for index 0. A talking head waves and, between elapsed 6 and 8.5, a cursor
	/// clicks a button that changes label and rings a bell. The mouth and hand loop on time, and
	/// the click sequence follows elapsed.
	/// </summary>
	private static void DrawCharacterScene(Graphics g, RectangleF bounds, float elapsed, float time, float opacity)
	{
		FillGradient(g, bounds, WithAlpha(Color.FromArgb(250, 205, 160), opacity),
			WithAlpha(Color.FromArgb(230, 160, 130), opacity));
		FillRect(g, WithAlpha(Color.FromArgb(120, 80, 60), opacity),
			bounds.X + bounds.Width * 0.7f, bounds.Y + bounds.Height * 0.25f,
			bounds.Width * 0.18f, bounds.Height * 0.3f);
		FillEllipseCentered(g, WithAlpha(Color.FromArgb(120, 200, 120), opacity),
			bounds.X + bounds.Width * 0.79f, bounds.Y + bounds.Height * 0.25f,
			bounds.Width * 0.08f, bounds.Height * 0.08f);
		float bodyX = bounds.X + bounds.Width * 0.4f, bodyY = bounds.Bottom;
		FillEllipseCentered(g, WithAlpha(Color.FromArgb(70, 110, 200), opacity), bodyX, bodyY, bounds.Width * 0.17f, bounds.Height * 0.30f);
		FillEllipseCentered(g, WithAlpha(Color.FromArgb(255, 220, 190), opacity), bodyX, bodyY - bounds.Height * 0.45f,
			bounds.Height * 0.17f, bounds.Height * 0.19f);
		FillEllipseCentered(g, WithAlpha(Color.FromArgb(90, 50, 30), opacity), bodyX, bodyY - bounds.Height * 0.58f,
			bounds.Height * 0.19f, bounds.Height * 0.10f);
		// Mouth height swings between 1.5% and 5% of the scene height; |sin(11·time)| makes it
		// open twice per sine period.
		FillEllipseCentered(g, WithAlpha(Color.FromArgb(150, 50, 60), opacity), bodyX, bodyY - bounds.Height * 0.37f,
			bounds.Height * 0.05f, bounds.Height * (0.015f + 0.035f * MathF.Abs(MathF.Sin(time * 11f))));
		var hand = new PointF(bodyX + bounds.Width * 0.2f + MathF.Sin(time * 8f) * 0.6f, bodyY - bounds.Height * 0.55f);
		FillEllipseCentered(g, WithAlpha(Color.FromArgb(255, 220, 190), opacity), hand.X, hand.Y,
			bounds.Height * 0.06f, bounds.Height * 0.07f);
		// The click window is open from elapsed 6 to 8.5. The same elapsed > 7 test below switches
		// the button colour, its label and the bell, so all three change on the same frame.
		bool subscribing = elapsed > 6f && elapsed < 8.5f;
		var button = new RectangleF(bounds.Right - 8.2f, bounds.Bottom - 2.8f, 7.4f, 1.9f);
		using (var buttonPath = PathHelper.CreateRoundedRect(button, 0.6f))
		using (var buttonBrush = new SolidBrush(WithAlpha(
			subscribing && elapsed > 7f ? Color.FromArgb(120, 120, 120) : Color.FromArgb(230, 33, 33), opacity)))
			g.FillPath(buttonBrush, buttonPath);
		DrawText(g, subscribing && elapsed > 7f ? StringResources.YZ() : StringResources.Yy(), Minuscule,
			WithAlpha(Color.White, opacity), button.X + 0.45f, button.Y + 0.15f);
		if (subscribing)
		{
			// The cursor glides for one second from 4 units right and 3 up down to the button's
			// centre area (X + 3, Y + 1). For example, at elapsed 6.5 it is still 2 right and 1.5
			// up.
			float approach = Math.Clamp((elapsed - 6f) / 1f, 0f, 1f);
			var cursor = new PointF(button.X + 3f + (1f - approach) * 4f, button.Y + 1f - (1f - approach) * 3f);
			using var cursorBrush = new SolidBrush(WithAlpha(Color.White, opacity));
			g.FillPolygon(cursorBrush, new[] { cursor,
				new PointF(cursor.X, cursor.Y + 1.4f),
				new PointF(cursor.X + 0.4f, cursor.Y + 1f),
				new PointF(cursor.X + 1f, cursor.Y + 1f) });
			if (elapsed > 7f)
			{
				// Cloche.
				float bellX = button.Right - 1.2f + MathF.Sin(time * 30f) * 0.25f, bellY = button.Y - 1.9f;
				// The bell wobbles by ±0.25 at a high frequency and is built from a top
				// half-ellipse (pie from 180°), a rim bar and a clapper dot, all with one brush.
				using var bellBrush = new SolidBrush(WithAlpha(Color.FromArgb(255, 210, 70), opacity));
				g.FillPie(bellBrush, bellX - 0.8f, bellY, 1.6f, 2.2f, 180f, 180f);
				g.FillRectangle(bellBrush, bellX - 0.8f, bellY + 1.05f, 1.6f, 0.4f);
				g.FillEllipse(bellBrush, bellX - 0.25f, bellY + 1.4f, 0.5f, 0.5f);
			}
		}
	}

	/// <summary>
	/// Pixel-block landscape with a miner breaking an ore block on a 2.6-second loop. withPresenter
	/// chooses between a presenter inset, used by DrawBlock, and a health and inventory HUD, used
	/// by DrawScene.
	/// </summary>
	private static void DrawCityScene(Graphics g, RectangleF bounds, float elapsed, float time, float opacity, bool withPresenter)
	{
		FillGradient(g, bounds, WithAlpha(Color.FromArgb(110, 165, 255), opacity), WithAlpha(Color.FromArgb(170, 210, 255), opacity));
		for (int i = 0; i < 3; i++)                                   // nuages qui filent
		{
			// Clouds drift left at 0.8 units per second and wrap over W + 4, so they leave 2 units
			// past the left edge and re-enter 2 past the right. The three are spaced a third of
			// the width apart in phase.
			float cloudX = bounds.X + (bounds.Width + 4f - (time * 0.8f + i * bounds.Width / 3f)
				% (bounds.Width + 4f)) - 2f;
			FillRect(g, WithAlpha(Color.FromArgb(240, 245, 255), opacity),
				cloudX, bounds.Y + 0.8f + (i % 2) * 0.9f, 2.6f, 0.8f);
		}
		FillRect(g, WithAlpha(Color.FromArgb(255, 245, 170), opacity), bounds.X + bounds.Width * 0.82f, bounds.Y + 0.7f, 1.6f, 1.6f);
		// Everything in the block world is sized from tile = H / 6.5, so the scene scales with the
		// height of bounds. The ground line is at 60% of the height.
		float tile = bounds.Height / 6.5f, groundY = bounds.Y + bounds.Height * 0.6f;
		for (float x = bounds.X; x < bounds.Right; x += tile)
		{
			int column = (int)((x - bounds.X) / tile);
			// Each column is widened by 0.05 so that neighbouring columns overlap slightly instead
			// of leaving hairline gaps.
			FillRect(g, WithAlpha(Color.FromArgb(100, 175, 65), opacity), x, groundY, tile + 0.05f, tile * 0.3f);                // herbe
			FillRect(g, WithAlpha(Color.FromArgb(134, 96, 62), opacity), x, groundY + tile * 0.3f, tile + 0.05f, tile * 1.7f);   // terre
			FillRect(g, WithAlpha(Color.FromArgb(125, 125, 130), opacity), x, groundY + tile * 2f, tile + 0.05f, bounds.Bottom - groundY); // béton
			// The column index seeds the noise, so each column keeps the same pebble and gravel
			// offsets from frame to frame.
			FillRect(g, WithAlpha(Color.FromArgb(110, 76, 48), opacity), x + tile * (0.2f + SeasonalTheme.HashNoise(column, 1, 0) * 0.5f),
				groundY + tile * 0.9f, tile * 0.22f, tile * 0.22f);                                                             // caillou
			FillRect(g, WithAlpha(Color.FromArgb(95, 95, 100), opacity), x + tile * (0.2f + SeasonalTheme.HashNoise(column, 2, 0) * 0.5f),
				groundY + tile * 2.5f, tile * 0.22f, tile * 0.22f);                                                             // gravier
		}
		// cycle runs 0..1 every 2.6 s. Below 0.7 the block stands and cracks; from 0.7 on it
		// bursts and releases the gem.
		float cycle = time % 2.6f / 2.6f;
		float blockX = bounds.X + bounds.Width * 0.58f;
		float blockY = groundY - tile;
		if (cycle < 0.7f)
		{
			FillRect(g, WithAlpha(Color.FromArgb(130, 130, 136), opacity), blockX, blockY, tile, tile);
			foreach (var (dx, dy) in new[] { (0.2f, 0.25f), (0.6f, 0.55f), (0.3f, 0.7f) })
				FillRect(g, WithAlpha(Color.FromArgb(90, 220, 230), opacity), blockX + tile * dx, blockY + tile * dy, tile * 0.2f, tile * 0.18f);
			// Fissures, une de plus à chaque étape.
			int cracks = (int)(cycle / 0.7f * 4f);
			using var crackPen = new Pen(WithAlpha(Color.FromArgb(40, 40, 44), opacity), 0.12f);
			// The crack count is (int)(cycle / 0.7 · 4), so 0 to 3 cracks. For example, cycle 0.4
			// gives 2.28, which is 2 cracks. The three lines share the point (0.4, 0.5) of the
			// tile so that they read as one spreading fracture.
			if (cracks >= 1) g.DrawLine(crackPen, blockX + tile * 0.5f, blockY + tile * 0.1f, blockX + tile * 0.4f, blockY + tile * 0.5f);
			if (cracks >= 2) g.DrawLine(crackPen, blockX + tile * 0.4f, blockY + tile * 0.5f, blockX + tile * 0.8f, blockY + tile * 0.7f);
			if (cracks >= 3) g.DrawLine(crackPen, blockX + tile * 0.4f, blockY + tile * 0.5f, blockX + tile * 0.15f, blockY + tile * 0.9f);
		}
		else
		{
			// Éclats + gemme qui s'élève.
			float burst = (cycle - 0.7f) / 0.3f;
			// burst goes 0..1 over the last 30% of the cycle. Six shards alternate between stone
			// and ore colours, fan out horizontally by cos(i · 1.05), rise and fall along
			// sin(burst · π), and fade with 1 - burst.
			for (int i = 0; i < 6; i++)
				FillRect(g, WithAlpha(Color.FromArgb(i % 2 == 0 ? 130 : 90, i % 2 == 0 ? 130 : 220,
					i % 2 == 0 ? 136 : 230), opacity * (1f - burst)),
					blockX + tile * 0.5f + MathF.Cos(i * 1.05f) * burst * tile * 1.2f,
					blockY + tile * 0.5f - MathF.Sin(burst * MathF.PI) * tile * 0.6f + (i % 3) * 0.2f,
					tile * 0.18f, tile * 0.18f);
			// The gem follows the same sin(burst · π) arc as the shards, peaking at burst 0.5, 0.8
			// tiles above its start.
			float gemY = blockY + tile * 0.2f - MathF.Sin(burst * MathF.PI) * tile * 0.8f;
			using (var gemBrush = new SolidBrush(WithAlpha(Color.FromArgb(110, 235, 240), opacity)))
				g.FillPolygon(gemBrush, new[] { new PointF(blockX + tile * 0.5f, gemY),
					new PointF(blockX + tile * 0.75f, gemY + tile * 0.25f),
					new PointF(blockX + tile * 0.5f, gemY + tile * 0.55f),
					new PointF(blockX + tile * 0.25f, gemY + tile * 0.25f) });
			// The label fades only to half opacity by the end of the burst and then vanishes when
			// the cycle wraps back below 0.7.
			DrawText(g, StringResources.Yz(), Minuscule, WithAlpha(Color.FromArgb(255, 255, 140), opacity * (1f - burst * 0.5f)),
				blockX + tile * 0.9f, gemY - tile * 0.4f);
		}
		// Mineur.
		float minerX = blockX - tile * 1.6f,
			minerY = groundY;
		FillRect(g, WithAlpha(Color.FromArgb(60, 70, 160), opacity), minerX, minerY - tile * 1.2f, tile * 0.55f, tile * 1.2f);
		FillRect(g, WithAlpha(Color.FromArgb(40, 170, 175), opacity), minerX - tile * 0.05f, minerY - tile * 2.1f, tile * 0.65f, tile * 0.95f);
		FillRect(g, WithAlpha(Color.FromArgb(210, 160, 120), opacity), minerX - tile * 0.05f, minerY - tile * 2.75f, tile * 0.65f, tile * 0.65f);
		FillRect(g, WithAlpha(Color.FromArgb(70, 45, 25), opacity), minerX - tile * 0.05f, minerY - tile * 2.75f, tile * 0.65f, tile * 0.2f);
		FillRect(g, WithAlpha(Color.FromArgb(40, 40, 60), opacity), minerX + tile * 0.42f, minerY - tile * 2.45f, tile * 0.1f, tile * 0.1f);
		// Bras et pioche.
		float swing = cycle < 0.7f ? MathF.Abs(MathF.Sin(cycle / 0.7f * 4f * MathF.PI)) : 0.2f,
			angle = -1.2f + swing * 1.6f;
		// The arm angle is -1.2 + swing · 1.6 radians. swing = |sin(cycle / 0.7 · 4π)| gives four
		// strokes during the cracking phase, one for each crack stage and the break, and it rests
		// at 0.2 (angle -0.88) during the burst.
		var shoulder = new PointF(minerX + tile * 0.35f, minerY - tile * 1.9f);
		var hand = new PointF(shoulder.X + MathF.Cos(angle) * tile * 0.7f,
			shoulder.Y + MathF.Sin(angle) * tile * 0.7f);
		using (var armPen = new Pen(WithAlpha(Color.FromArgb(210, 160, 120), opacity), tile * 0.22f))
			g.DrawLine(armPen, shoulder, hand);
		using (var handlePen = new Pen(WithAlpha(Color.FromArgb(120, 85, 50), opacity), tile * 0.12f))
			g.DrawLine(handlePen, hand, new PointF(hand.X + MathF.Cos(angle - 1.3f) * tile * 0.7f,
				hand.Y + MathF.Sin(angle - 1.3f) * tile * 0.7f));
		// The pick head sits at the far end of the handle, using the same expression as the
		// handle's end point. Its blade is drawn along the arm direction, 0.35 tiles each side.
		var pickHead = new PointF(hand.X + MathF.Cos(angle - 1.3f) * tile * 0.7f,
			hand.Y + MathF.Sin(angle - 1.3f) * tile * 0.7f);
		using (var pickPen = new Pen(WithAlpha(Color.FromArgb(170, 175, 185), opacity), tile * 0.14f))
			g.DrawLine(pickPen, pickHead.X - MathF.Cos(angle) * tile * 0.35f, pickHead.Y - MathF.Sin(angle) * tile * 0.35f,
				pickHead.X + MathF.Cos(angle) * tile * 0.35f, pickHead.Y + MathF.Sin(angle) * tile * 0.35f);
		// The presenter inset and its mouth, which opens from 0.15 to 0.3 with |sin(9·time)|, are
		// drawn last so that they overlay the landscape.
		if (withPresenter)
		{
			// Incrustation du présentateur.
			FillRect(g, WithAlpha(Color.FromArgb(30, 30, 40), opacity), bounds.X + 0.4f, bounds.Bottom - 3.6f, 3.6f, 3f);
			FillEllipseCentered(g, WithAlpha(Color.FromArgb(255, 220, 190), opacity), bounds.X + 2.2f, bounds.Bottom - 2.1f, 0.95f, 1.05f);
			FillEllipseCentered(g, WithAlpha(Color.FromArgb(120, 40, 40), opacity), bounds.X + 2.2f, bounds.Bottom - 1.7f, 0.4f,
				0.15f + 0.15f * MathF.Abs(MathF.Sin(time * 9f)));
			FillRect(g, WithAlpha(Color.FromArgb(230, 40, 40), opacity), bounds.X + 0.6f, bounds.Bottom - 3.4f, 0.5f, 0.5f);
		}
		else
		{
			// Barre d'inventaire.
			float slot = bounds.Width / 13f;
			for (int i = 0; i < 9; i++)
			{
				// Nine slots of width W / 13 are centred by starting 4.5 slots left of the middle.
				// The first slot gets a white outline and the others grey.
				var cell = new RectangleF(bounds.X + bounds.Width / 2f - slot * 4.5f + i * slot,
					bounds.Bottom - slot - 0.3f, slot, slot);
				FillRect(g, WithAlpha(Color.FromArgb(150, 40, 40, 40), opacity), cell.X, cell.Y, cell.Width, cell.Height);
				using var cellPen = new Pen(WithAlpha(i == 0 ? Color.White : Color.FromArgb(150, 120, 120, 120), opacity), 0.15f);
				g.DrawRectangle(cellPen, cell.X, cell.Y, cell.Width, cell.Height);
			}
			// Cœurs.
			for (int i = 0; i < 5; i++)
			{
				var heartX = bounds.X + 0.6f + i * 1f;
				FillRect(g, WithAlpha(Color.FromArgb(220, 40, 40), opacity), heartX, bounds.Y + 0.6f, 0.35f, 0.35f);
				FillRect(g, WithAlpha(Color.FromArgb(220, 40, 40), opacity), heartX + 0.4f, bounds.Y + 0.6f, 0.35f, 0.35f);
				FillRect(g, WithAlpha(Color.FromArgb(220, 40, 40), opacity), heartX + 0.1f, bounds.Y + 0.9f, 0.55f, 0.35f);
			}
		}
	}

	/// <summary>Bandeau de titre avec confettis et rebond.</summary>
	public static void DrawBanner(Graphics g, RectangleF bounds, float progress, string text, float opacity)
	{
		// Fondu de sortie à partir de 0,8.
		float alpha = opacity * (progress < 0.8f ? 1f : (1f - progress) / 0.2f);
		// Alpha is full until progress 0.8 and then falls linearly to 0 at 1. For example,
		// progress 0.9 gives half opacity. Past 1 it goes negative, and WithAlpha clamps it to 0.
		FillRect(g, WithAlpha(Color.FromArgb(110, 0, 0, 0), alpha), bounds.X, bounds.Y, bounds.Width, bounds.Height);
		for (int i = 0; i < 16; i++)
		{
			float confettiX = bounds.X + SeasonalTheme.HashNoise(i, 41, 0) * bounds.Width;
			// Each confetto starts at a noise-seeded height and falls 1.2 banner heights over the
			// whole progress. The modulo wraps it back to the top.
			float confettiY = bounds.Y + ((SeasonalTheme.HashNoise(i, 42, 0) * 0.3f + progress * 1.2f) * bounds.Height)
				% bounds.Height;
			var palette = new[] { Color.FromArgb(255, 90, 90), Color.FromArgb(255, 220, 90),
				Color.FromArgb(110, 190, 255), Color.FromArgb(120, 230, 120) };
			FillRect(g, WithAlpha(palette[i % 4], alpha), confettiX, confettiY, 0.5f, 0.3f);
		}
		// The pop is positive only where sin(3πp) > 0, that is for p in 0..1/3 and 2/3..1, and it
		// is damped by 1 - p. For example, p = 1/6 gives 1 + 0.25 · 1 · 5/6 ≈ 1.21.
		float scale = 1f + 0.25f * MathF.Max(0f, MathF.Sin(progress * MathF.PI * 3f)) * (1f - progress);
		// The font is rebuilt every call because its size follows the bounce. It is disposed at
		// the end of the method.
		using var font = new Font(StringResources.fD(), 4.2f * scale);
		// The text is centred from its measured size, and a dark copy offset by 0.3 is drawn first
		// as a drop shadow.
		var size = g.MeasureString(text, font);
		float textX = bounds.X + (bounds.Width - size.Width) / 2f, textY = bounds.Y + (bounds.Height - size.Height) / 2f;
		DrawText(g, text, font, WithAlpha(Color.FromArgb(120, 60, 0), alpha), textX + 0.3f, textY + 0.3f);
		DrawText(g, text, font, WithAlpha(Color.FromArgb(255, 210, 60), alpha), textX, textY);
	}

	private static void DrawMusicScene(Graphics g, RectangleF bounds, float time, float opacity)
	{
		FillGradient(g, bounds, WithAlpha(Color.FromArgb(40, 34, 60), opacity), WithAlpha(Color.FromArgb(20, 18, 30), opacity));
		// Two singers face each other. The position decides whether the mic stand is placed to the
		// right (left singer) or to the left (right singer), so each stand sits between the two
		// singers.
		foreach (var (position, skin, _) in new[] {
			(0.22f, Color.FromArgb(255, 210, 180), 0f), (0.78f, Color.FromArgb(200, 150, 110), 1.7f) })
		{
			float singerX = bounds.X + bounds.Width * position;
			FillEllipseCentered(g, WithAlpha(Color.FromArgb(70, 70, 90), opacity), singerX, bounds.Bottom,
				bounds.Width * 0.12f, bounds.Height * 0.25f);
			FillEllipseCentered(g, WithAlpha(skin, opacity), singerX, bounds.Bottom - bounds.Height * 0.38f,
				bounds.Height * 0.14f, bounds.Height * 0.16f);
			FillRect(g, WithAlpha(Color.FromArgb(40, 40, 46), opacity),
				singerX + (position < 0.5f ? 1.4f : -2.4f), bounds.Bottom - bounds.Height * 0.42f, 1f, 1.6f);
			FillRect(g, WithAlpha(Color.FromArgb(120, 120, 130), opacity),
				singerX + (position < 0.5f ? 1.6f : -2.2f), bounds.Bottom - bounds.Height * 0.25f, 0.3f, bounds.Height * 0.25f);
		}
		using (var barBrush = new SolidBrush(WithAlpha(Color.FromArgb(120, 200, 255), opacity)))
			for (int i = 0; i < 9; i++)                              // barres de l'égaliseur
			{
				// Each of the nine equaliser bars has its phase shifted by 0.9, so the heights
				// ripple across the row. Heights run from 0.3 to 0.3 + 0.25·H, centred on 55% of
				// the height.
				float barHeight = 0.3f + MathF.Abs(MathF.Sin(time * 7f + i * 0.9f)) * bounds.Height * 0.25f;
				g.FillRectangle(barBrush, bounds.X + bounds.Width * 0.34f + i * bounds.Width * 0.035f,
					bounds.Y + bounds.Height * 0.55f - barHeight / 2f, bounds.Width * 0.02f, barHeight);
			}
		DrawText(g, StringResources.yA(), Petite, WithAlpha(Color.FromArgb(255, 200, 90), opacity),
			bounds.X + bounds.Width * 0.38f, bounds.Y + 0.4f);
	}

	/// <summary>
	/// Cubic ease 3t² - 2t³, flat at both ends. For example, t = 0.25 gives 0.15625 and t = 0.5
	/// gives 0.5. Callers clamp t to 0..1 first.
	/// </summary>
	private static float SmoothStep(float t) => t * t * (3f - 2f * t);

	/// <summary>
	/// Does not clamp t. Every caller passes an already clamped or eased value.
	/// </summary>
	private static float Lerp(float from, float to, float t) => from + (to - from) * t;

	private static void FillPolygon(Graphics g, Color color, params PointF[] p)
	{
		using var brush = new SolidBrush(color);
		g.FillPolygon(brush, p);
	}

	private static void DrawPolyline(Graphics g, Color color, float width, params PointF[] p)
	{
		// Round caps and joins make the thick limb strokes read as rounded limbs instead of
		// square-ended bars.
		using var pen = new Pen(color, width)
			{ StartCap = LineCap.Round, EndCap = LineCap.Round,
				LineJoin = LineJoin.Round };
		g.DrawLines(pen, p);
	}

	private static void DrawBoulderScene(Graphics g, RectangleF bounds, float progress, float time, float opacity)
	{
		// The floor sits 1 unit above the lower letterbox bar that DrawBlock adds at 14% of the
		// height.
		float floorY = bounds.Bottom - bounds.Height * 0.14f - 1f;           // ligne du sol
		FillGradient(g, bounds, WithAlpha(Color.FromArgb(132, 86, 44), opacity), WithAlpha(Color.FromArgb(58, 34, 18), opacity));
		using (var brickPen = new Pen(WithAlpha(Color.FromArgb(90, 40, 22, 10), opacity), 0.12f))
			for (int row = 0; row < 5; row++)
			{
				// Five brick courses 1.6 high rise from just above the floor. Odd rows start 1.4
				// in, half the 2.8 brick length, to give a staggered bond.
				float rowY = floorY - 1.6f - row * 1.6f;
				g.DrawLine(brickPen, bounds.X, rowY, bounds.Right, rowY);
				for (float x = bounds.X + (row % 2) * 1.4f; x < bounds.Right; x += 2.8f)
					g.DrawLine(brickPen, x, rowY, x, rowY - 1.6f);
			}
		FillRect(g, WithAlpha(Color.FromArgb(70, 42, 22), opacity), bounds.X, floorY, bounds.Width, bounds.Bottom - floorY);
		// Sortie lumineuse.
		FillRect(g, WithAlpha(Color.FromArgb(255, 228, 165), opacity), bounds.X, floorY - 5.4f, 1.6f, 5.4f);
		// A horizontal (0°) gradient fades the light from alpha 110 to 0 over 4 units to the right
		// of the bright doorway.
		using (var lightBrush = new LinearGradientBrush(
			new RectangleF(bounds.X + 1.5f, floorY - 5.4f, 4f, 5.4f),
			WithAlpha(Color.FromArgb(110, 255, 228, 165), opacity), WithAlpha(Color.FromArgb(0, 255, 228, 165), opacity), 0f))
			g.FillPolygon(lightBrush, new[] { new PointF(bounds.X + 1.6f, floorY - 5.4f),
				new PointF(bounds.X + 5.5f, floorY - 4.2f), new PointF(bounds.X + 5.5f, floorY),
				new PointF(bounds.X + 1.6f, floorY) });
		// Course puis plongeon.
		float run = Math.Clamp(progress / 0.78f, 0f, 1f),
			dive = Math.Clamp((progress - 0.78f) / 0.12f, 0f, 1f);
		// The runner crosses from 66% to 20% of the width while run goes 0..1 (progress 0 to
		// 0.78). From 0.78 to 0.9 he dives to 0.4 units from the left edge.
		float runnerX = dive > 0f ? Lerp(bounds.X + bounds.Width * 0.2f, bounds.X + 0.4f, dive)
			: Lerp(bounds.X + bounds.Width * 0.66f, bounds.X + bounds.Width * 0.2f, run);
		// The dive arcs up to 1.5 units above the floor. For example, progress 0.84 gives dive
		// 0.5, the top of the arc, halfway to the doorway.
		float runnerY = floorY - 1.5f * MathF.Sin(dive * MathF.PI);
		// The runner disappears once dive reaches 0.95, as if through the exit, while the boulder
		// keeps coming.
		if (dive < 0.95f)
		{
			var skin = WithAlpha(Color.FromArgb(232, 212, 168), opacity);
			var hair = WithAlpha(Color.FromArgb(70, 42, 22), opacity);
			float stride = MathF.Sin(time * 15f);
			float lean = dive > 0f ? 1f : 0.35f;
			var hip = new PointF(runnerX, runnerY - 1.8f);
			var neck = new PointF(runnerX - lean * 0.9f, runnerY - 3.1f + lean * 0.4f);
			if (dive > 0f)
			{
				DrawPolyline(g, skin, .42f, new[] { new PointF(runnerX + 1.6f, runnerY - 1.2f), hip,
					new PointF(runnerX - 1.4f, runnerY - 1.6f) });
				DrawPolyline(g, skin, .38f, new[] { new PointF(runnerX - 1.4f, runnerY - 1.6f),
					new PointF(runnerX - 2.6f, runnerY - 1.9f) });
				FillEllipseCentered(g, skin, runnerX - 1.9f, runnerY - 2.2f, 0.5f, 0.5f);
				FillEllipseCentered(g, hair, runnerX - 1.9f, runnerY - 2.65f, 0.85f, 0.17f);
			}
			else
			{
				DrawPolyline(g, skin, .42f, new[] { new PointF(runnerX - 0.5f - stride * 0.6f, runnerY),
					new PointF(runnerX - 0.1f, runnerY - 0.9f), hip });
				DrawPolyline(g, skin, .42f, new[] { new PointF(runnerX + 0.6f + stride * 0.6f, runnerY - 0.1f),
					new PointF(runnerX + 0.3f, runnerY - 0.9f), hip });
				DrawPolyline(g, skin, .42f, new[] { hip, neck });
				DrawPolyline(g, skin, .36f, new[] { new PointF(neck.X + 0.1f, neck.Y + 0.4f),
					new PointF(neck.X - 0.5f + stride * 0.5f, neck.Y + 1.3f) });
				DrawPolyline(g, skin, .36f, new[] { new PointF(neck.X + 0.1f, neck.Y + 0.4f),
					new PointF(neck.X + 0.7f - stride * 0.5f, neck.Y + 1.1f) });
				using (var whipPen = new Pen(WithAlpha(Color.FromArgb(95, 60, 30), opacity), 0.18f))
					g.DrawEllipse(whipPen, hip.X + 0.05f, hip.Y - 0.1f, 0.6f, 0.6f);
				var head = new PointF(neck.X - 0.15f, neck.Y - 0.6f);
				FillEllipseCentered(g, skin, head.X, head.Y, 0.55f, 0.55f);
				FillEllipseCentered(g, hair, head.X, head.Y - 0.42f, 1f, 0.2f);
				FillRect(g, hair, head.X - 0.48f, head.Y - 1.05f, 0.96f, 0.62f);
				FillRect(g, WithAlpha(Color.FromArgb(35, 20, 10), opacity), head.X - 0.48f, head.Y - 0.62f, 0.96f, 0.16f);
			}
		}
		// Le rocher roule derrière le coureur.
		float boulderX = progress < 0.78f
			? Lerp(bounds.Right + 3.3f + 1f, bounds.X + bounds.Width * 0.2f + 3.3f + 1.2f, SmoothStep(run))
			: Lerp(bounds.X + bounds.Width * 0.2f + 3.3f + 1.2f, bounds.X + 2.475f,
				SmoothStep(Math.Clamp((progress - 0.78f) / 0.17f, 0f, 1f)));
		// The boulder radius is 3.3 throughout. While running, its centre eases from 4.3 past the
		// right edge to 4.5 units behind the runner's crossing point, and then it follows him to X
		// + 2.475 (0.75 radii) by progress 0.95.
		var boulderY = floorY - 3.3f;
		// Rolling angle = distance / radius, so the scratches turn exactly as far as the rim
		// travels. The angle falls as the boulder moves left, which with y pointing down turns it
		// anticlockwise on screen.
		float roll = -(boulderX - bounds.X) / 3.3f;
		FillEllipseCentered(g, WithAlpha(Color.FromArgb(60, 0, 0, 0), opacity), boulderX, floorY + 0.1f, 3.3f * 0.9f, 0.35f);
		using (var boulderBrush = new LinearGradientBrush(
			new RectangleF(boulderX - 3.3f, boulderY - 3.3f, 6.6f, 6.6f),
			WithAlpha(Color.FromArgb(150, 122, 88), opacity), WithAlpha(Color.FromArgb(82, 62, 42), opacity), 60f))
			g.FillEllipse(boulderBrush, boulderX - 3.3f, boulderY - 3.3f, 6.6f, 6.6f);
		using (var scratchPen = new Pen(WithAlpha(Color.FromArgb(70, 50, 32), opacity), 0.22f)
			{ StartCap = LineCap.Round, EndCap = LineCap.Round })
			for (int i = 0; i < 3; i++)
			{
				// The three scratches are 2.1 radians apart, roughly a third of a turn, and each
				// runs from 25% to 85% of the radius with a 0.3 radian twist.
				float scratchAngle = roll + i * 2.1f;
				g.DrawLine(scratchPen, boulderX + MathF.Cos(scratchAngle) * 3.3f * 0.25f, boulderY + MathF.Sin(scratchAngle) * 3.3f * 0.25f,
					boulderX + MathF.Cos(scratchAngle + 0.3f) * 3.3f * 0.85f, boulderY + MathF.Sin(scratchAngle + 0.3f) * 3.3f * 0.85f);
			}                                                                  // griffures
		if (progress < 0.95f)
		{
			// Poussière soulevée.
			for (int i = 0; i < 3; i++)
			{
				// Three puffs are staggered by a third of a cycle behind the boulder. Each grows,
				// drifts right and up, and fades from alpha 120 as puff runs 0..1.
				float puff = (time * 1.7f + i / 3f) % 1f;
				FillEllipseCentered(g, WithAlpha(Color.FromArgb((int)(120f * (1f - puff)), 190, 160, 120), opacity),
					boulderX + 1.98f + puff * 3f, floorY - 0.3f - puff * 1.2f, 0.5f + puff * 1f, 0.35f + puff * 0.6f);
			}
		}
		else
		{   // impact : nuage de poussière
			// After 0.95 the trailing puffs stop, and a single cloud grows at the boulder's
			// resting place over the last 5% of progress.
			float impact = Math.Clamp((progress - 0.95f) / 0.05f, 0f, 1f);
			FillEllipseCentered(g, WithAlpha(Color.FromArgb((int)(130f * (1f - impact * 0.6f)), 200, 170, 130), opacity),
				bounds.X + 3.3f * 0.9f, floorY - 0.8f, 2f + impact * 2.5f, 0.9f + impact * 1f);
		}
	}

	/// <summary>
	/// Four yellow crates slide in from the left as a row and then fly into the shape of a robot
	/// standing on wheels. The head's eyes light up, and the robot raises an arm. All timing comes
	/// from progress; only the eye flicker uses time.
	/// </summary>
	private static void DrawBuildScene(Graphics g, RectangleF bounds, float progress, float time, float opacity)
	{
		// Shared state for the helpers below: Canvas, Opacity and Progress are set first and
		// GroundY before anything is drawn. CenterX must be set before the first ScaleAroundBase
		// call and Shake before the first DrawPiece call.
		DrawState state = default;
		state.Progress = progress;
		state.Canvas = g;
		state.Opacity = opacity;
		float floorTop = bounds.Bottom - bounds.Height * 0.14f;
		state.GroundY = floorTop - 1.3f;
		FillGradient(state.Canvas, bounds, WithAlpha(Color.FromArgb(255, 150, 85), state.Opacity),
			WithAlpha(Color.FromArgb(95, 60, 120), state.Opacity));
		for (int i = 0; i < 8; i++)               // silhouettes d'immeubles
		{
			float buildingWidth = bounds.Width / 8.5f;
			// Eight skyline blocks are spaced 1.1 widths apart, with heights of 2.5 plus up to 5
			// scaled noise units seeded by their index.
			float buildingHeight = 2.5f + SeasonalTheme.HashNoise(i, 4, 0) * 5f;
			FillRect(state.Canvas, WithAlpha(Color.FromArgb(70, 45, 85), state.Opacity),
				bounds.X + i * buildingWidth * 1.1f, state.GroundY - buildingHeight, buildingWidth, buildingHeight);
		}
		FillRect(state.Canvas, WithAlpha(Color.FromArgb(48, 46, 54), state.Opacity), bounds.X, state.GroundY, bounds.Width, bounds.Bottom - state.GroundY);
		for (float x = bounds.X + 0.5f; x < bounds.Right; x += 2.6f)      // marquage au sol
			FillRect(state.Canvas, WithAlpha(Color.FromArgb(220, 220, 200), state.Opacity), x, state.GroundY + 0.55f, 1.2f, 0.18f);
		state.CenterX = bounds.X + bounds.Width * 0.55f;
		// The crate row eases in from 5 units left of the scene to CenterX over progress 0..0.28.
		float stackX = Lerp(bounds.X - 5f, state.CenterX, SmoothStep(Math.Clamp(state.Progress / 0.28f, 0f, 1f)));
		// A brief tremor between 0.72 and 0.78: sin((p - 0.72) · 300) reaches 18 radians, about
		// three oscillations of ±0.12. Shake is added to every piece, wheel and head.
		state.Shake = state.Progress > 0.72f && state.Progress < 0.78f
			? MathF.Sin((state.Progress - 0.72f) * 300f) * 0.12f : 0f;
		var yellow = WithAlpha(Color.FromArgb(250, 205, 35), state.Opacity);
		// Staggered assembly windows of 0.26 each: legs from 0.32 to 0.58, body from 0.40 to 0.66,
		// arms from 0.48 to 0.74 and head from 0.56 to 0.82. For example, at progress 0.45 the
		// legs are at 0.5 and the body at about 0.10.
		float legs = GetPieceProgress(0f, ref state);
		float body = GetPieceProgress(0.08f, ref state);
		float arms = GetPieceProgress(0.16f, ref state);
		float head = GetPieceProgress(0.24f, ref state);
		// The dark joint shapes fade in as body goes from 0.3 to 1. They are drawn before the
		// pieces so that the yellow parts land on top of them.
		if (body > 0.3f)
		{
			FillRect(state.Canvas, WithAlpha(Color.FromArgb((int)(255f * (body - 0.3f) / 0.7f), 40, 40, 48), state.Opacity),
				state.CenterX - 0.36f, state.GroundY - 4.8f + state.Shake, 0.72f, 1.6f);
			FillRect(state.Canvas, WithAlpha(Color.FromArgb((int)(255f * (body - 0.3f) / 0.7f), 40, 40, 48), state.Opacity),
				state.CenterX - 1.84f, state.GroundY - 5.92f + state.Shake, 3.68f, 0.4f);
		}
		// Each DrawPiece call moves one crate from its slot in the row to a robot part. The target
		// rectangles are authored at full size and shrunk by ScaleAroundBase.
		DrawPiece(new RectangleF(stackX + 2f, state.GroundY - 2.1f, 2f, 1.3f),
			ScaleAroundBase(state.CenterX - 1.55f, state.GroundY - 4.3f, 1.1f, 4.3f, ref state), legs, yellow, false, ref state);
		DrawPiece(new RectangleF(stackX, state.GroundY - 2.1f, 2f, 1.3f),
			ScaleAroundBase(state.CenterX + 0.45f, state.GroundY - 4.3f, 1.1f, 4.3f, ref state), legs, yellow, false, ref state);
		DrawPiece(new RectangleF(stackX - 2f, state.GroundY - 2.1f, 2f, 1.3f),
			ScaleAroundBase(state.CenterX - 1.5f, state.GroundY - 5.6f, 3f, 1.4f, ref state), body, yellow, false, ref state);
		DrawPiece(new RectangleF(stackX - 4f, state.GroundY - 2.1f, 2f, 1.3f),
			ScaleAroundBase(state.CenterX - 1.9f, state.GroundY - 7.5f, 3.8f, 1.9f, ref state), body, yellow, true, ref state);
		// The arm lift runs from 0.84 to 0.94 and only moves the second arm's target up by 2
		// units, which is 1.6 after the 0.8 scaling.
		float raise = SmoothStep(Math.Clamp((state.Progress - 0.84f) / 0.1f, 0f, 1f));
		DrawPiece(new RectangleF(stackX - 2f, state.GroundY - 3.05f, 1.7f, 0.95f),
			ScaleAroundBase(state.CenterX - 3.1f, state.GroundY - 7.3f, 1f, 3.6f, ref state), arms, yellow, false, ref state);
		DrawPiece(new RectangleF(stackX - 0.3f, state.GroundY - 3.05f, 1.7f, 0.95f),
			ScaleAroundBase(state.CenterX + 2.1f, state.GroundY - 7.3f - 2f * raise, 1f, 3.6f, ref state), arms, yellow, false, ref state);
		// The dark patches at the arm crates' start positions fade out over the first half of the
		// arm motion, with alpha 255·(1 - 2·arms).
		if (arms < 0.5f)
		{
			var shade = WithAlpha(Color.FromArgb((int)(255f * (1f - arms * 2f)), 60, 80, 110), state.Opacity);
			FillRect(state.Canvas, shade, stackX - 1.8f, state.GroundY - 2.9f, 1.4f, 0.6f);
			FillRect(state.Canvas, shade, stackX - 0.1f, state.GroundY - 2.9f, 1.4f, 0.6f);
		}
		// Roues.
		foreach (var (fromX, toX) in new[] { (stackX - 2.6f, state.CenterX - 0.8f), (stackX + 2.6f, state.CenterX + 0.8f) })
		{
			// The wheels travel from the outer ends of the crate row to under the body, and shrink
			// from 0.68 to 0.45 while staying on the ground line.
			float wheelX = Lerp(fromX, toX, legs);
			float radius = Lerp(0.68f, 0.45f, legs);
			FillEllipseCentered(state.Canvas, WithAlpha(Color.FromArgb(25, 25, 28), state.Opacity), wheelX,
				state.GroundY - radius + state.Shake, radius, radius);
			FillEllipseCentered(state.Canvas, WithAlpha(Color.FromArgb(150, 150, 160), state.Opacity), wheelX,
				state.GroundY - radius + state.Shake, radius * 0.45f, radius * 0.45f);
		}
		if (head > 0f)   // tête et yeux qui s'allument
		{
			// The head grows to 0.8 scale. Its alpha is tied to the same factor, so it reaches 204
			// and never full opacity.
			float scale = head * 0.8f;
			float headX = state.CenterX;
			float headY = state.GroundY - 6.6f + state.Shake;
			FillRect(state.Canvas, WithAlpha(Color.FromArgb((int)(255f * scale), 70, 70, 80), state.Opacity),
				headX - 0.65f * scale, headY - 0.7f * scale, 1.3f * scale, 1.4f * scale);
			// Eye glow ramps in from 0.7 to 0.78, which can start before the head has finished
			// arriving. It then flickers between 80% and 100%.
			float glow = Math.Clamp((state.Progress - 0.7f) / 0.08f, 0f, 1f)
				* (0.8f + 0.2f * MathF.Sin(time * 5f));
			FillEllipseCentered(state.Canvas, WithAlpha(Color.FromArgb((int)(90f * glow), 90, 200, 255), state.Opacity),
				headX, headY, 1.1f, 0.65f);
			FillRect(state.Canvas, WithAlpha(Color.FromArgb((int)(255f * glow), 120, 220, 255), state.Opacity),
				headX - 0.38f, headY - 0.12f, 0.29f, 0.18f);
			FillRect(state.Canvas, WithAlpha(Color.FromArgb((int)(255f * glow), 120, 220, 255), state.Opacity),
				headX + 0.1f, headY - 0.12f, 0.29f, 0.18f);
		}
	}

	private static void DrawMonsterScene(Graphics g, RectangleF bounds, float progress, float time, float opacity)
	{
		var skyY = bounds.Y + bounds.Height * 0.14f;
		var floorY = bounds.Bottom - bounds.Height * 0.14f;
		FillGradient(g, bounds, WithAlpha(Color.FromArgb(24, 40, 52), opacity), WithAlpha(Color.FromArgb(8, 15, 20), opacity));
		// pulse repeats every 1.3 s and drives both the ground thump and the glass ripples, so the
		// two stay in step. bite rises from 0.72 to 0.78, holds, and falls from 0.93 to 1.
		float pulse = time % 1.3f / 1.3f,
			bite = Math.Clamp((progress - 0.72f) / 0.06f, 0f, 1f)
				* (1f - Math.Clamp((progress - 0.93f) / 0.07f, 0f, 1f));
		// The thump is a sine damped by (1 - pulse)^4, strongest at the start of each pulse. While
		// the jaw is active, a fast ±0.18 jitter is added.
		float shake = 0.35f * MathF.Pow(1f - pulse, 4f) * MathF.Sin(pulse * 60f)
				 + bite * 0.18f * MathF.Sin(time * 47f);
		// Everything up to the matching Restore is shifted vertically by shake. The lightning
		// flash is drawn after that Restore so that it covers the whole frame steadily.
		var sceneState = g.Save();
		g.TranslateTransform(0f, shake);
		float platformY = floorY - 2f;
		using (var postBrush = new SolidBrush(WithAlpha(Color.FromArgb(70, 75, 80), opacity)))
			foreach (float post in new[] { 0.42f, 0.68f, 0.94f })
				g.FillRectangle(postBrush, bounds.X + bounds.Width * post, platformY - 7.2f, 0.5f, 7.2f);
		using (var wirePen = new Pen(WithAlpha(Color.FromArgb(120, 130, 140), opacity), 0.1f))
			for (int i = 0; i < 4; i++)
				g.DrawLine(wirePen, bounds.X + bounds.Width * 0.42f, platformY - 6.6f + i * 1.4f,
					bounds.Right, platformY - 6.6f + i * 1.4f + 0.2f);
		FillRect(g, WithAlpha(Color.FromArgb(240, 200, 40), opacity), bounds.X + bounds.Width * 0.68f - 0.3f,
			platformY - 4.2f, 1.1f, 0.9f);                                        // lanterne
		// The head slides down from 6.5 units above the sky line to 1.6 below it, eased over
		// progress 0.42 to 0.60. Nothing is drawn before 0.42.
		var reveal = SmoothStep(Math.Clamp((progress - 0.42f) / 0.18f, 0f, 1f));
		if (reveal > 0f)
		{
			var headState = g.Save();
			// All head coordinates below are local to this point and scaled 1.35 times; headState
			// undoes both.
			g.TranslateTransform(bounds.X + bounds.Width * 0.78f, Lerp(skyY - 6.5f, skyY + 1.6f, reveal));
			g.ScaleTransform(1.35f, 1.35f);
			// The offset is zero, so OffsetPoint returns the local coordinates unchanged.
			var head = new Offset { OffsetX = 0f, OffsetY = 0f };
			var skin = WithAlpha(Color.FromArgb(62, 70, 52), opacity);
			FillPolygon(g, skin, new[] {
				OffsetPoint(-0.2f, 0.60f, ref head), OffsetPoint(1.4f, -4.5f, ref head), OffsetPoint(4.5f, -4.5f, ref head), OffsetPoint(1.6f, 3.4f, ref head) });
			// The jaw is drawn before the upper head polygon, so that the head covers the hinge.
			var jawState = g.Save();                              // mâchoire
			// The jaw pivots about (-0.5, 2.3) in head space, and its own coordinates start at
			// that hinge.
			g.TranslateTransform(head.OffsetX - 0.5f, head.OffsetY + 2.3f);
			// RotateTransform takes degrees, so bite turns the jaw by up to 34° about the hinge.
			g.RotateTransform(bite * 34f);
			FillPolygon(g, WithAlpha(Color.FromArgb(52, 58, 44), opacity), new PointF(0f, 0f),
				new PointF(-4.1f, 0.15f), new PointF(-3.8f, 0.85f), new PointF(-0.4f, 1.1f));
			// The mouth interior and lower teeth appear once bite passes 0.1. They are drawn
			// inside the jaw transform so they turn with it.
			if (bite > 0.1f)
			{
				FillPolygon(g, WithAlpha(Color.FromArgb(150, 45, 50), opacity), new PointF(-0.4f, 0.1f),
					new PointF(-3.6f, 0.2f), new PointF(-3.4f, 0.5f), new PointF(-0.6f, 0.6f));
				for (var x = -3.6f; x < -0.8f; x += 0.55f)        // dents du bas
					FillPolygon(g, WithAlpha(Color.FromArgb(235, 230, 210), opacity), new PointF(x, 0.1f),
						new PointF(x + 0.3f, 0.1f), new PointF(x + 0.15f, -0.35f));
			}
			// Restores must be done in reverse order of the saves: this one leaves jaw space
			// first, then headState leaves head space, and sceneState is restored last.
			g.Restore(jawState);
			FillPolygon(g, skin, new[] {
				OffsetPoint(0f, 0f, ref head), OffsetPoint(-2.2f, -0.2f, ref head),
				OffsetPoint(-4.4f, 0.7f, ref head), OffsetPoint(-5f, 1.7f, ref head), OffsetPoint(-4.8f, 2.3f, ref head),
				OffsetPoint(-0.6f, 2.5f, ref head), OffsetPoint(0.5f, 1.6f, ref head) });
			using (var ridgePen = new Pen(WithAlpha(Color.FromArgb(95, 105, 80), opacity), 0.2f))
				g.DrawLines(ridgePen, new[] { OffsetPoint(-0.4f, 0.2f, ref head), OffsetPoint(-2.2f, 0.05f, ref head),
					OffsetPoint(-4.2f, 0.85f, ref head) });
			// Upper teeth hang from y = 2.3 down to 2.75, along the lower lip of the head polygon,
			// and are spaced 0.55 apart.
			for (var x = -4.6f; x < -1f; x += 0.55f)          // dents du haut
				FillPolygon(g, WithAlpha(Color.FromArgb(235, 230, 210), opacity), new[] { OffsetPoint(x, 2.3f, ref head),
					OffsetPoint(x + 0.3f, 2.3f, ref head), OffsetPoint(x + 0.15f, 2.75f, ref head) });
			FillEllipseCentered(g, WithAlpha(Color.FromArgb(235, 200, 60), opacity),
				head.OffsetX - 1.7f, head.OffsetY + 0.95f, 0.38f, 0.26f);   // œil
			FillRect(g, WithAlpha(Color.Black, opacity), head.OffsetX - 1.76f, head.OffsetY + 0.72f, 0.12f, 0.46f);
			FillEllipseCentered(g, WithAlpha(Color.FromArgb(30, 34, 26), opacity), head.OffsetX - 4.5f, head.OffsetY + 1.3f, 0.18f, 0.12f);
			g.Restore(headState);
		}
		using (var rainPen = new Pen(WithAlpha(Color.FromArgb(100, 170, 200, 230), opacity), 0.11f))  // pluie
			for (int i = 0; i < 16; i++)
			{
				// Sixteen drops sit at noise-seeded positions and move at 3 units per second
				// sideways and 16 down, each axis wrapped by modulo so that drops re-enter on the
				// opposite side.
				float dropX = bounds.X + (SeasonalTheme.HashNoise(i, 9, 0) * bounds.Width + time * 3f) % bounds.Width;
				float dropY = bounds.Y + (SeasonalTheme.HashNoise(i, 8, 0) * bounds.Height + time * 16f) % bounds.Height;
				g.DrawLine(rainPen, dropX, dropY, dropX - 0.35f, dropY + 1f);
			}
		// The platform is filled after the rain, so drops never show below the platform line.
		FillRect(g, WithAlpha(Color.FromArgb(28, 28, 32), opacity), bounds.X, platformY, bounds.Width, bounds.Bottom - platformY);
		foreach (float glassX in new[] { bounds.X + bounds.Width * 0.14f, bounds.X + bounds.Width * 0.27f })
		{
			FillPolygon(g, WithAlpha(Color.FromArgb(70, 220, 235, 245), opacity), new PointF(glassX - 0.9f, platformY - 2.4f),
				new PointF(glassX + 0.9f, platformY - 2.4f), new PointF(glassX + 0.65f, platformY),
				new PointF(glassX - 0.65f, platformY));                                       // verre
			FillPolygon(g, WithAlpha(Color.FromArgb(150, 140, 190, 225), opacity),
				new PointF(glassX - 0.82f, platformY - 1.8f), new PointF(glassX + 0.82f, platformY - 1.8f),
				new PointF(glassX + 0.65f, platformY), new PointF(glassX - 0.65f, platformY));
			for (int i = 0; i < 2; i++)                // ondes à la surface
			{
				// The two rings are 0.35 of a pulse apart. Each grows from the centre of the water
				// surface and fades from alpha 230 to 0 as its phase runs to 1.
				var ripple = (pulse + i * 0.35f) % 1f;
				using var ripplePen = new Pen(WithAlpha(Color.FromArgb((int)(230f * (1f - ripple)), 235, 248, 255), opacity), 0.1f);
				g.DrawEllipse(ripplePen, glassX - 0.75f * ripple, platformY - 1.8f - 0.12f * ripple, 1.5f * ripple, 0.24f * ripple);
			}
		}
		g.Restore(sceneState);
		// Éclair.
		var flash = progress > 0.4f && progress < 0.5f ? 1f - (progress - 0.4f) / 0.1f : 0f;
		// The flash lasts from progress 0.4 to 0.5, decaying linearly from alpha 170, and it
		// starts just before the head reveal at 0.42.
		if (flash > 0f) FillRect(g, WithAlpha(Color.FromArgb((int)(170f * flash), 230, 240, 255), opacity),
			bounds.X, bounds.Y, bounds.Width, bounds.Height);
	}

	/// <summary>
	/// Index 1 reuses the block landscape with the HUD instead of the presenter, index 2 is the
	/// road, and every other index, negatives included, gets the runner.
	/// </summary>
	public static void DrawScene(Graphics g, RectangleF bounds, int index, float elapsed, float time, float opacity)
	{
		switch (index)
		{
			case 1: DrawCityScene(g, bounds, elapsed, time, opacity, false); break;
			case 2: DrawRoadScene(g, bounds, elapsed, time, opacity); break;
			default: DrawRunnerScene(g, bounds, elapsed, time, opacity); break;
		}
	}

	private static void DrawRunnerScene(Graphics g, RectangleF bounds, float elapsed, float time, float opacity)
	{
		FillRect(g, WithAlpha(Color.FromArgb(100, 150, 255), opacity), bounds.X, bounds.Y, bounds.Width, bounds.Height);
		for (int i = 0; i < 2; i++)        // nuages
			FillEllipseCentered(g, WithAlpha(Color.White, opacity), bounds.X + (bounds.Width - (time * 1.5f + i * bounds.Width / 2f) % bounds.Width),
				bounds.Y + 1.5f + i * 0.8f, 1.4f, 0.6f);
		float groundY = bounds.Bottom - 1.6f;
		FillRect(g, WithAlpha(Color.FromArgb(190, 100, 50), opacity), bounds.X, groundY, bounds.Width, 1.6f);
		// Brick joints every 1.4 units scroll left at 4 units per second. Starting at X minus
		// (time·4 mod 1.4) keeps the first joint within one brick of the left edge.
		using (var brickPen = new Pen(WithAlpha(Color.FromArgb(120, 60, 30), opacity), 0.1f))
			for (float x = bounds.X - time * 4f % 1.4f; x < bounds.Right; x += 1.4f)  // joints des briques
				g.DrawLine(brickPen, x, groundY, x, bounds.Bottom);
		float speed = 4f;
		for (int i = 0; i < 2; i++)        // obstacles et pièces qui défilent
		{
			// Two obstacles, half a width apart in phase, move left at speed and wrap over W + 1.
			// Each carries a coin 2 units higher.
			float obstacleX = bounds.Right - (time * speed + i * bounds.Width / 2f) % (bounds.Width + 1f);
			FillRect(g, WithAlpha(Color.FromArgb(40, 160, 60), opacity), obstacleX, groundY - 1.2f, 0.9f, 1.2f);
			FillEllipseCentered(g, WithAlpha(Color.FromArgb(250, 210, 60), opacity), obstacleX + 0.45f, groundY - 3.2f, 0.35f, 0.45f);
		}
		// The hop repeats every (W/2 + 0.5) / speed seconds, half the obstacles' wrap period of (W
		// + 1) / speed. That gives two hops per wrap, one for each obstacle, and each hop peaks
		// 2.4 units up.
		float hop = MathF.Abs(MathF.Sin(time * speed / (bounds.Width / 2f + 0.5f) * MathF.PI)) * 2.4f;
		FillRect(g, WithAlpha(Color.FromArgb(220, 50, 40), opacity), bounds.X + 2f, groundY - 1.6f - hop, 1f, 1.6f);
		FillRect(g, WithAlpha(Color.FromArgb(220, 50, 40), opacity), bounds.X + 1.8f, groundY - 1.9f - hop, 1.4f, 0.4f);
		// The score is (int)(elapsed · 120) · 10, so it always ends in 0 and rises by 1200 per
		// second of elapsed.
		DrawText(g, ((int)(elapsed * 120f) * 10).ToString(StringResources.ya()), Minuscule,
			WithAlpha(Color.White, opacity), bounds.Right - 6.4f, bounds.Y + 0.3f);
	}

	private static void DrawRoadScene(Graphics g, RectangleF bounds, float elapsed, float time, float opacity)
	{
		float horizonY = bounds.Y + bounds.Height * 0.42f;
		// The sky gradient fills only the band above the horizon at 42% of the height; the lawn
		// fills the rest.
		FillGradient(g, new RectangleF(bounds.X, bounds.Y, bounds.Width, horizonY - bounds.Y),
			WithAlpha(Color.FromArgb(255, 170, 90), opacity), WithAlpha(Color.FromArgb(255, 220, 160), opacity));
		FillRect(g, WithAlpha(Color.FromArgb(70, 130, 60), opacity), bounds.X, horizonY, bounds.Width, bounds.Bottom - horizonY);   // pelouse
		float centerX = bounds.X + bounds.Width / 2f;
		// The road is a trapezoid 1.2 units wide at the horizon that widens to the full width
		// minus 1 unit each side at the bottom.
		using (var roadBrush = new SolidBrush(WithAlpha(Color.FromArgb(60, 60, 66), opacity)))
			g.FillPolygon(roadBrush, new[] { new PointF(centerX - 0.6f, horizonY), new PointF(centerX + 0.6f, horizonY),
				new PointF(bounds.Right - 1f, bounds.Bottom), new PointF(bounds.X + 1f, bounds.Bottom) });  // route
		for (int i = 0; i < 5; i++)        // marquage central
		{
			// Squaring depth makes the dashes bunch near the horizon and speed up as they come
			// closer. For example, depth 0.5 puts a dash 25% of the way down, and depth and size
			// grow together.
			float depth = (i / 5f + time * 1.8f) % 1f, lineY = horizonY + (bounds.Bottom - horizonY) * depth * depth;
			FillRect(g, WithAlpha(Color.FromArgb(240, 240, 220), opacity), centerX - 0.1f - depth * 0.15f, lineY,
				0.2f + depth * 0.3f, 0.3f + depth * 0.9f);
		}
		// The overtake takes place between elapsed 7.5 and 10.5.
		var overtake = Math.Clamp((elapsed - 7.5f) / 3f, 0f, 1f);
		// The other car moves from 25% down the road to the bottom along a quadratic ease, grows
		// from 0.4 to 2.0 units and drifts 3 units right. Meanwhile the player's car slides 1.2
		// units left.
		float otherY = horizonY + (bounds.Bottom - horizonY) * (0.25f + 0.75f * overtake * overtake);
		float otherSize = 0.4f + 1.6f * overtake;
		FillRect(g, WithAlpha(Color.FromArgb(60, 120, 230), opacity), centerX + 0.8f + overtake * 3f - otherSize, otherY - otherSize * 0.5f, otherSize * 2f, otherSize);
		var carX = centerX - 2.2f + MathF.Sin(time * 1.3f) * 0.8f - overtake * 1.2f;
		FillRect(g, WithAlpha(Color.FromArgb(215, 35, 40), opacity), carX, bounds.Bottom - 2.4f, 4.4f, 1.8f);
		FillRect(g, WithAlpha(Color.FromArgb(40, 40, 50), opacity), carX + 0.6f, bounds.Bottom - 3.1f, 3.2f, 0.8f);
		FillRect(g, WithAlpha(Color.FromArgb(255, 80, 80), opacity), carX + 0.3f, bounds.Bottom - 1.8f, 0.6f, 0.4f);
		FillRect(g, WithAlpha(Color.FromArgb(255, 80, 80), opacity), carX + 3.5f, bounds.Bottom - 1.8f, 0.6f, 0.4f);
		// The speed readout is 180 plus a slow ±20 swing plus 3 per second of elapsed. The cast
		// truncates the whole sum, and the result is followed by the resource suffix.
		DrawText(g, $"{180 + (int)(MathF.Sin(time * 0.7f) * 20f + elapsed * 3f)}{StringResources.yB()}",
			Minuscule, WithAlpha(Color.White, opacity), bounds.Right - 7.2f, bounds.Bottom - 1.9f);
		// The label changes once overtake passes 0.8, which is elapsed 9.9.
		DrawText(g, overtake > 0.8f ? StringResources.yC() : StringResources.yb(),
			Petite, WithAlpha(Color.FromArgb(255, 230, 90), opacity), bounds.X + 0.4f, bounds.Y + 0.3f);
	}

	/// <summary>
	/// Both fonts are built once, when the class is first used, and are shared by every scene that
	/// draws small text.
	/// </summary>
	private static readonly Font Petite = new Font(StringResources.fD(), 1.5f);
	private static readonly Font Minuscule = new Font(StringResources.GetString164(), 1.15f);

	/// <summary>
	/// Shrinks a rectangle to 80% about the ground point (CenterX, GroundY), so parts keep their
	/// places relative to that base. For example, x = CenterX - 1.55 becomes CenterX - 1.24, y =
	/// GroundY - 4.3 becomes GroundY - 3.44, and a width of 1.1 becomes 0.88.
	/// </summary>
	private static RectangleF ScaleAroundBase(float x, float y, float width, float height, ref DrawState state)
	{
		return new RectangleF(state.CenterX + (x - state.CenterX) * 0.8f, state.GroundY + (y - state.GroundY) * 0.8f,
			width * 0.8f, height * 0.8f);
	}

	/// <summary>
	/// Eased 0..1 for one part: it starts at progress 0.32 + delay and completes 0.26 later.
	/// </summary>
	private static float GetPieceProgress(float delay, ref DrawState state)
	{
		return SmoothStep(Math.Clamp((state.Progress - 0.32f - delay) / 0.26f, 0f, 1f));
	}

	/// <summary>Pièce qui glisse de sa place de départ à sa place finale en tournant.</summary>
	private static void DrawPiece(RectangleF from, RectangleF to, float t, Color color,
		[Optional, DefaultParameterValue(false)] bool cracked, ref DrawState state)
	{
		// The rectangle is interpolated between from and to, and then the shared Shake is added to
		// its Y.
		var piece = new RectangleF(Lerp(from.X, to.X, t), Lerp(from.Y, to.Y, t) + state.Shake,
			Lerp(from.Width, to.Width, t), Lerp(from.Height, to.Height, t));
		var saved = state.Canvas.Save();
		state.Canvas.TranslateTransform(piece.X + piece.Width / 2f, piece.Y + piece.Height / 2f);
		// The tilt is sin(tπ) · 28°, so pieces are level at rest and at their target and tilt
		// most, 28°, halfway through the flight.
		state.Canvas.RotateTransform(MathF.Sin(t * MathF.PI) * 28f);
		FillRect(state.Canvas, color, -piece.Width / 2f, -piece.Height / 2f, piece.Width, piece.Height);
		if (cracked)
		{
			using var linePen = new Pen(WithAlpha(Color.FromArgb(25, 25, 30), state.Opacity), 0.22f);
			foreach (float ratio in new[] { 0.38f, 0.62f })
			{
				// For the cracked piece, each of the two lines swings from horizontal at height
				// ratio (t = 0) to vertical at width ratio (t = 1), turning the panel lines as the
				// piece flies.
				var start = new PointF(Lerp(-piece.Width / 2f, -piece.Width / 2f + piece.Width * ratio, t),
					Lerp(-piece.Height / 2f + piece.Height * ratio, -piece.Height / 2f, t));
				var end = new PointF(Lerp(piece.Width / 2f, -piece.Width / 2f + piece.Width * ratio, t),
					Lerp(-piece.Height / 2f + piece.Height * ratio, piece.Height / 2f, t));
				state.Canvas.DrawLine(linePen, start, end);
			}
		}
		// Undoes the per-piece translate and rotate so that the next piece and the rest of the
		// scene draw in the caller's coordinates.
		state.Canvas.Restore(saved);
	}

	/// <summary>
	/// Adds the struct's offsets to a local point. The monster head passes a zero offset.
	/// </summary>
	private static PointF OffsetPoint(float x, float y, ref Offset offset)
	{
		return new(offset.OffsetX + x, offset.OffsetY + y);
	}

	/// <summary>
	/// Values set up by DrawBuildScene and read by ScaleAroundBase, GetPieceProgress and DrawPiece.
	/// It is passed by ref, so every helper sees the same CenterX, GroundY, Shake and Canvas.
	/// </summary>
	private struct DrawState
	{
		public float CenterX;
		public float GroundY;
		public float Progress;
		public float Shake;
		public Graphics Canvas;
		public float Opacity;
	}

	/// <summary>
	/// Origin added by OffsetPoint to the points of the monster head.
	/// </summary>
	private struct Offset
	{
		public float OffsetX;
		public float OffsetY;
	}

}
