/*
 * Draws a progress scene for a list of TaskState items and computes the layout rectangles the
 * scene uses. DrawScene paints a rounded panel and a header line (percentage, the SummaryText
 * elapsed and remaining-time text, per-state counts). It then branches on Sobre, Tableau and the
 * SceneStyle: it draws compact cards, the item grid, or a clipped stage with ground, a team or
 * crane scene and overlays. ColumnsFor, ComputeCardBounds, CalculateHeight and ComputeSlots use
 * the same margins and row heights, so the slots they return match what is drawn. StyleChoisi
 * caches the chosen style in choisi, and SetTeamScenes clears that cache when the scenes setting
 * changes. Time-based motion uses Temps only when Animations is true, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace App.Drawing;

internal static partial class SceneRenderer2
{
    /// <summary>
    /// Returns the GetString138 resource when no item has a start time or no item is running.
    /// Otherwise it builds the elapsed time since the earliest start, then appends a remaining
    /// estimate unless some running item has no remainder.
    /// </summary>
    public static string SummaryText(IReadOnlyList<TaskState> items)
    {
        // DefaultIfEmpty makes Min return default(DateTimeOffset) when no item matches
        // HasStartTime, and the check below treats that as "not started".
        DateTimeOffset start = items.Where(SelectorCache.Instance.HasStartTime).Select(SelectorCache.Instance.StartTime).DefaultIfEmpty().Min();
        List<TaskState> running = items.Where(SelectorCache.Instance.IsRunningNoFailure).ToList();
        if (start == default(DateTimeOffset) || running.Count == 0)
        {
            return StringResources.GetString138();
        }

        string text = TextFormatter.FormatDuration(DateTimeOffset.Now - start) + StringResources.GetString197()
            + (Translator.Anglais ? StringResources.GetString838() : StringResources.GetString837());
        // A single running item without a remainder makes the whole estimate unknown, so only the
        // elapsed part is returned.
        if (running.Any(SelectorCache.Instance.HasNoRemainder))
        {
            return text;
        }

        // Adds the largest remainder among running items not selected by IsAfter to the largest
        // RemainderOf among those selected by IsAfter; an empty group contributes 0. Example:
        // remainders 2.5 and 4 plus an IsAfter remainder of 3 give 7, which is passed through
        // Math.Ceiling.
        double remaining = running.Where(SelectorCache.Instance.NotAfter).Select(SelectorCache.Instance.RemainderValue).DefaultIfEmpty().Max()
            + running.Where(SelectorCache.Instance.IsAfter).Select(SelectorCache.Instance.RemainderOf).DefaultIfEmpty().Max();
        // Values below 1 use a fixed translated resource instead of a number; otherwise the word
        // order of the number and its surrounding resources depends on Translator.Anglais.
        return text + StringResources.GetString314() + (remaining < 1d
            ? Translator.Translate(StringResources.GetString834())
            : Translator.Anglais
                ? StringResources.GetString456() + TaskEstimator.FormatMinutes(Math.Ceiling(remaining)) + StringResources.GetString840()
                : StringResources.GetString839() + TaskEstimator.FormatMinutes(Math.Ceiling(remaining)));
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a working item requests animation in every mode,
    /// while visits, the queue, ReleveAJouer and pending transitions count only when Tableau is
    /// false. Nothing animates when Animations is false.
    /// </summary>
    public static bool NeedsAnimation(IReadOnlyList<TaskState> items)
    {
        if (Animations)
        {
            return items.Any(SelectorCache.Instance.IsWorkingAlso)
                || !Tableau && (HasActiveVisits(items) || HasAbymeQueue(items) || ReleveAJouer || HasPendingTransitions(items));
        }

        return false;
    }

    public static bool AnimeReflexion => Animations;

    /// <summary>
    /// Both the module check and the effect check must pass; Sobre below is simply the negation of
    /// this.
    /// </summary>
    private static bool Animations =>
        ModuleRegistry.IsModuleAllowed(StringResources.GetString521()) && EffectCatalog.IsAnimationAllowed(StringResources.GetString841());

    public static bool Sobre => !Animations;

    /// <summary>
    /// One column per started group of eight items, clamped to 1..4. Examples: 8 items give 1, 9
    /// give 2, 20 give 3, and 40 would give 5 but are clamped to 4.
    /// </summary>
    private static int ColumnsFor(int count)
    {
        return Math.Clamp((count + 7) / 8, 1, 4);
    }

    public static int CalculateHeight(int count)
    {
        if (!Sobre)
        {
            return Hauteur;
        }

        // Row count is count divided by the column count, rounded up, with at least one row so an
        // empty list still reserves a line. Example: 20 items give 3 columns and 7 rows, so the
        // result is HautSobre + 7 * LigneSobre + 8.
        return HautSobre + Math.Max(1, (count + ColumnsFor(count) - 1) / ColumnsFor(count)) * LigneSobre + 8;
    }

    public static int HauteurCarteReflexion
    {
        get
        {
            if (!Sobre)
            {
                return HauteurReflexion;
            }

            // In the Sobre layout the thinking card has a fixed height of 50.
            return 50;
        }
    }

    /// <summary>
    /// Places cards column by column: item i goes to column i / perColumn and row i % perColumn,
    /// with 14 px side margins and 18 px gutters. Example: width 600 and 20 items give 3 columns of
    /// 7 and card width (600 - 28 - 36) / 3 = 178, so item 8 sits in column 1, row 1. Zero items
    /// give an empty array.
    /// </summary>
    private static Rectangle[] ComputeCardBounds(Rectangle bounds, int count)
    {
        Rectangle[] cards = new Rectangle[count];
        if (count == 0)
        {
            return cards;
        }

        int columns = ColumnsFor(count);
        int perColumn = (count + columns - 1) / columns;
        int width = (bounds.Width - 28 - (columns - 1) * 18) / columns;
        for (int i = 0; i < count; i++)
        {
            cards[i] = new Rectangle(bounds.X + 14 + i / perColumn * (width + 18), bounds.Y + HautSobre + i % perColumn * LigneSobre, width, LigneSobre);
        }

        return cards;
    }

    /// <summary>
    /// Splits each card into a name area (40% of the width), a status area at the right (30% of the
    /// width, capped at 120 px) and a 6 px progress bar centred vertically between them with 8 px
    /// gaps. All rows share one CanvasContext.
    /// </summary>
    private static void DrawCompactCards(Graphics g, Rectangle bounds, IReadOnlyList<TaskState> items)
    {
        CanvasContext canvas = new CanvasContext();
        canvas.graphics = g;
        Rectangle[] cards = ComputeCardBounds(bounds, items.Count);
        Font font = Fonts.Get(StringResources.GetString162(), 8f, FontStyle.Regular);
        for (int i = 0; i < items.Count; i++)
        {
            BarRow row = new BarRow();
            row.canvas = canvas;
            row.item = items[i];
            Rectangle card = cards[i];
            int statusWidth = (int)Math.Min(120d, card.Width * 0.3);
            int nameWidth = (int)(card.Width * 0.4);
            TextRenderer.DrawText(row.canvas.graphics, row.item.Nom, font, new Rectangle(card.X, card.Y, nameWidth, card.Height), ItemColor(row.item),
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // The bar width is clamped at 0 so very narrow cards produce an empty bar rather than
            // a negative width.
            row.barre = new RectangleF(card.X + nameWidth + 8, card.Y + card.Height / 2f - 3f, Math.Max(0, card.Width - nameWidth - statusWidth - 16), 6f);
            // The bar drawing goes through DrawSafely, and the status text is drawn after it.
            DrawSafely(row.canvas.graphics, row.Draw);
            (string label, string detail, Color detailColor) = DescribeStatus(row.item);
            DrawLabelPair(row.canvas.graphics, new RectangleF(card.Right - statusWidth, card.Y + 3, statusWidth, card.Height - 6), label, ItemColor(row.item), detail, detailColor, 1f);
        }
    }

    /// <summary>
    /// The first read resolves the style and stores it in choisi, so later reads return the same
    /// value until the setter or SetTeamScenes changes it.
    /// </summary>
    public static SceneStyle StyleChoisi
    {
        get
        {
            if (choisi.HasValue)
            {
                return choisi.Value;
            }

            // The setting is loaded at most once; ??= keeps any value already placed in scenes by
            // SetTeamScenes.
            string value = scenes ??= LoadTeamScenes();
            SceneStyle style;
            if (value == StringResources.GetString842())
            {
                style = SceneStyle.Chantier;
            }
            else if (value == StringResources.GetString843())
            {
                style = SceneStyle.Atelier;
            }
            else
            {
                // Any value other than the two recognised resources picks a style at random.
                // Caching it in choisi keeps the scene from switching style between frames.
                style = Random.Shared.Next(2) == 0 ? SceneStyle.Chantier : SceneStyle.Atelier;
            }

            choisi = style;
            return style;
        }
        set
        {
            choisi = value;
        }
    }

    /// <summary>
    /// Only IOException and UnauthorizedAccessException fall back to a resource string; any other
    /// exception reaches the caller of StyleChoisi.
    /// </summary>
    private static string LoadTeamScenes()
    {
        try
        {
            return AppSettings.LoadSettings().ScenesEquipe;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return StringResources.GetString844();
        }
    }

    /// <summary>
    /// An unchanged setting is ignored so a cached random choice survives. A new value replaces
    /// scenes and clears choisi, so the next StyleChoisi read derives the style again.
    /// </summary>
    public static void SetTeamScenes(AppSettings settings)
    {
        if (scenes == settings.ScenesEquipe)
        {
            return;
        }

        scenes = settings.ScenesEquipe;
        choisi = null;
    }

    /// <summary>
    /// The header rectangle is 144 px wide and starts 150 px from the right edge, leaving a 6 px
    /// right margin, 6 px below the top and LigneSobre high.
    /// </summary>
    public static Rectangle HeaderBounds(Rectangle bounds)
    {
        return new Rectangle(bounds.Right - 150, bounds.Y + 6, 144, LigneSobre);
    }

    /// <summary>
    /// Returns one rectangle per item in the same layout DrawScene uses. Sobre uses card bounds and
    /// Tableau uses the two-argument ComputeSlots overload. Chantier uses a horizontal row of
    /// columns, and Atelier uses seats from LayoutSeats.
    /// </summary>
    public static Rectangle[] ComputeSlots(Rectangle bounds, int count, SceneStyle style)
    {
        Rectangle stage = new Rectangle(bounds.X + 8, bounds.Y + 30, bounds.Width - 16, bounds.Height - HauteurCase);
        if (Sobre)
        {
            return ComputeCardBounds(bounds, count);
        }

        if (Tableau)
        {
            return ComputeSlots(bounds, count);
        }

        Rectangle[] slots = new Rectangle[count];
        if (count == 0)
        {
            return slots;
        }

        if (style == SceneStyle.Chantier)
        {
            // 96 px at the left and MargeGrue at the right are kept free of columns. The step is
            // capped at 130 px and the row is centred. Example: width 800 and 4 items give step
            // 130 and left = stage.X + 96 + 140.
            int width = stage.Width - 96 - MargeGrue;
            float step = Math.Min(130f, (float)width / count);
            float left = stage.X + 96 + (width - step * count) / 2f;
            for (int i = 0; i < count; i++)
            {
                slots[i] = Rectangle.Round(new RectangleF(left + i * step, stage.Y, step, bounds.Bottom - 2 - stage.Y));
            }

            return slots;
        }

        Layout[] seats = LayoutSeats(stage, count);
        for (int i = 0; i < count; i++)
        {
            // Seats whose zone reaches within LigneSobre of the stage bottom are stretched down to
            // 2 px above the outer bounds; the other seats keep their own zone.
            slots[i] = seats[i].Zone.Bottom >= stage.Bottom - LigneSobre
                ? Rectangle.Round(RectangleF.FromLTRB(seats[i].Zone.X, seats[i].Zone.Y, seats[i].Zone.Right, bounds.Bottom - 2))
                : Rectangle.Round(seats[i].Zone);
        }

        return slots;
    }

    /// <summary>
    /// Seconds since system start as a double, used as the animation clock.
    /// </summary>
    private static double Temps => Environment.TickCount64 / 1000d;

    /// <summary>
    /// Scales the colour's existing alpha rather than replacing it, with the factor clamped to
    /// 0..1. Example: 0.5 on alpha 255 gives 127 after truncation.
    /// </summary>
    private static Color WithAlpha(Color color, double alpha)
    {
        return Color.FromArgb((int)(Math.Clamp(alpha, 0d, 1d) * color.A), color);
    }

    /// <summary>
    /// The checks run in priority order, so an item flagged both Echec and Fini is drawn red, and
    /// Fini wins over Travaille.
    /// </summary>
    private static Color ItemColor(TaskState item)
    {
        if (item.Echec)
        {
            return Palette2.Rouge;
        }

        if (item.Fini)
        {
            return Palette2.Vert;
        }

        if (item.Travaille)
        {
            return Palette2.Bleu;
        }

        if (item.Apres)
        {
            return Palette2.Orange;
        }

        return Discret;
    }

    /// <summary>
    /// Draw order matters here: the panel and header come first, the clipped stage content next,
    /// then the team panel and survey bars after the clip is restored.
    /// </summary>
    public static void DrawScene(Graphics g, Rectangle bounds, IReadOnlyList<TaskState> items, SceneStyle style)
    {
        const TextFormatFlags lineFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        const TextFormatFlags measureFlags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;

        g.SmoothingMode = SmoothingMode.AntiAlias;
        double time = Animations ? Temps : 0d;
        // The per-frame scene state is refreshed and the visit bubble reset before anything is
        // drawn.
        suiviScene = GetTeamState(items);
        bulleVisite = null;
        using (GraphicsPath path = CreateRoundedPath(bounds, 12f))
        {
            using (SolidBrush brush = new SolidBrush(Fond))
            {
                g.FillPath(brush, path);
            }

            using (Pen pen = new Pen(Bord))
            {
                g.DrawPath(pen, path);
            }
        }

        double progress = OverallProgress(items);
        int finished = items.Count(SelectorCache.Instance.IsFinishedAlso);
        int working = items.Count(SelectorCache.Instance.IsWorkingThird);
        int failed = items.Count(SelectorCache.Instance.HasFailed);
        int paused = items.Count(SelectorCache.Instance.IsPaused);
        // Waiting is derived as whatever remains after the four counted groups rather than from
        // its own selector.
        int waiting = items.Count - finished - working - failed - paused;
        Font titleFont = Fonts.Get(StringResources.GetString164(), LBloc, FontStyle.Regular);
        Font smallFont = Fonts.Get(StringResources.GetString162(), 8f, FontStyle.Regular);
        string title = Translator.Translate(StringResources.GetString845());
        TextRenderer.DrawText(g, title, titleFont, new Point(bounds.X + 14, bounds.Y + 8), Texte, TextFormatFlags.NoPrefix);
        int x = bounds.X + 14 + TextRenderer.MeasureText(title, titleFont).Width;

        // While any item is unfinished the percentage is capped at 99. Example: progress 0.996
        // rounds to 100 but is shown as 99 until every item is finished.
        double percent = finished < items.Count ? Math.Min(99d, Math.Round(progress * 100d)) : Math.Round(progress * 100d);
        string percentText = percent.ToString(StringResources.GetString236()) + StringResources.GetString383();
        // Green appears only at 99.9% progress with no failures; otherwise the percentage is blue.
        TextRenderer.DrawText(g, percentText, titleFont, new Point(x, bounds.Y + 8), progress >= 0.999 && failed == 0 ? Palette2.Vert : Palette2.Bleu, TextFormatFlags.NoPrefix);
        x += TextRenderer.MeasureText(percentText, titleFont).Width + 2;

        string elapsed = SummaryText(items);
        string[] parts = new string[5];
        // Each of the five parts is the GetString138 resource when its count is zero, so the
        // concatenation shows only the groups that are present. The finished label uses a second
        // resource when more than one item is finished.
        parts[0] = $"{finished}{StringResources.GetString846()}{items.Count}{StringResources.GetString197()}{Translator.Translate(finished > 1 ? StringResources.GetString848() : StringResources.GetString847())}";
        parts[1] = working <= 0
            ? StringResources.GetString138()
            : $"{StringResources.GetString314()}{working}{StringResources.GetString197()}{Translator.Translate(StringResources.GetString369())}";
        parts[2] = waiting <= 0
            ? StringResources.GetString138()
            : $"{StringResources.GetString314()}{waiting}{StringResources.GetString197()}{Translator.Translate(StringResources.GetString368())}";
        parts[3] = paused <= 0
            ? StringResources.GetString138()
            : $"{StringResources.GetString314()}{paused}{StringResources.GetString197()}{Translator.Translate(StringResources.GetString398())}";
        parts[4] = items.Any(SelectorCache.Instance.HasResumedAlso)
            ? StringResources.GetString314() + Translator.Translate(StringResources.GetString849())
            : StringResources.GetString138();
        string counts = string.Concat(parts);

        // The room left before the 14 px right margin, never negative.
        int room = Math.Max(0, bounds.Right - 14 - x);
        if (elapsed.Length > 0)
        {
            TextRenderer.DrawText(g, elapsed, smallFont, new Rectangle(x, bounds.Y + 10, room, 16), Palette2.Bleu, lineFlags);
            // The width taken by the elapsed text includes one trailing GetString197 resource plus
            // 4 px. The x position moves by no more than the room left, and the counts that follow
            // get a GetString824 prefix.
            int used = TextRenderer.MeasureText(elapsed + StringResources.GetString197(), smallFont, Size.Empty, measureFlags).Width + 4;
            x += Math.Min(used, room);
            room = Math.Max(0, room - used);
            counts = StringResources.GetString824() + counts;
        }

        TextRenderer.DrawText(g, counts, smallFont, new Rectangle(x, bounds.Y + 10, room, 16), Discret, lineFlags);
        if (failed > 0)
        {
            int countsWidth = TextRenderer.MeasureText(counts, smallFont, Size.Empty, measureFlags).Width;
            // The failure count is drawn only if the counts text plus LigneSobre still fits in the
            // remaining room; it starts 4 px after the counts.
            if (countsWidth + LigneSobre < room)
            {
                string failedText = $"{StringResources.GetString314()}{failed}{StringResources.GetString197()}{Translator.Translate(failed > 1 ? StringResources.GetString850() : StringResources.GetString833())}";
                TextRenderer.DrawText(g, failedText, smallFont, new Rectangle(x + countsWidth + 4, bounds.Y + 10, room - countsWidth - 4, 16), Palette2.Rouge, lineFlags);
            }
        }

        // The Sobre and Tableau layouts return here and never draw the stage, ground or overlays
        // below.
        if (Sobre)
        {
            DrawCompactCards(g, bounds, items);
            return;
        }

        if (Tableau)
        {
            DrawItems(g, bounds, items, time);
            return;
        }

        Rectangle stage = new Rectangle(bounds.X + 8, bounds.Y + 30, bounds.Width - 16, bounds.Height - HauteurCase);
        // The saved state is restored after the stage overlays, so the clip to the rounded stage
        // applies only to them. The team panel and survey bars may then draw outside the stage.
        GraphicsState state = g.Save();
        using (GraphicsPath clip = CreateRoundedPath(stage, 8f))
        {
            g.SetClip(clip);
        }

        using (LinearGradientBrush sky = new LinearGradientBrush(stage, Ciel, Fond, LinearGradientMode.Vertical))
        {
            g.FillRectangle(sky, stage);
        }

        SceneRenderer.DrawGround(g, stage, style, time);
        if (items.Count > 0)
        {
            if (style == SceneStyle.Atelier)
            {
                // releveScene holds the survey only while the Atelier team scene is drawn; the
                // finally block clears it even if drawing throws, so it does not leak into later
                // frames.
                Lane survey = GetOrCreateSurvey(items);
                releveScene = survey != null && survey.Style == SceneStyle.Atelier ? survey : null;
                try
                {
                    DrawTeamScene(g, stage, items, time, progress);
                }
                finally
                {
                    releveScene = null;
                }
            }
            else
            {
                DrawCraneAndItems(g, stage, items, time, progress);
            }
        }

        SceneRenderer.DrawGroundDetails(g, stage, style, items, progress, time);
        DrawDeskBanners(g, bounds, stage, items, style);
        DrawQueue(g, stage, items);
        DrawNotes(g, stage);
        g.Restore(state);
        DrawTeamPanel(g, bounds, stage, items, style, time, progress);
        if (style == SceneStyle.Atelier)
        {
            DrawSurveyBars(g, bounds, stage, items);
        }
    }

    /// <summary>
    /// Draws the same rounded frame as DrawScene, with an orange title and the given label. In the
    /// Sobre layout it draws only the marker track; otherwise it draws a named team using the delay
    /// parsed from the label and the current StyleChoisi.
    /// </summary>
    public static void DrawSceneBanner(Graphics g, Rectangle bounds, string label)
    {
        Marker marker = new Marker();
        marker.graphics = g;
        marker.zone = bounds;
        marker.graphics.SmoothingMode = SmoothingMode.AntiAlias;
        marker.time = Animations ? Temps : 0d;
        using (GraphicsPath path = CreateRoundedPath(marker.zone, 12f))
        {
            using (SolidBrush brush = new SolidBrush(Fond))
            {
                marker.graphics.FillPath(brush, path);
            }

            using (Pen pen = new Pen(Bord))
            {
                marker.graphics.DrawPath(pen, path);
            }
        }

        Font titleFont = Fonts.Get(StringResources.GetString164(), LBloc, FontStyle.Regular);
        Font smallFont = Fonts.Get(StringResources.GetString162(), 8f, FontStyle.Regular);
        string title = StringResources.GetString820() + Translator.Translate(StringResources.GetString821());
        TextRenderer.DrawText(marker.graphics, title, titleFont, new Point(marker.zone.X + 14, marker.zone.Y + 8), Palette2.Orange, TextFormatFlags.NoPrefix);
        int x = marker.zone.X + 14 + TextRenderer.MeasureText(title, titleFont).Width;
        TextRenderer.DrawText(marker.graphics, StringResources.GetString824() + label, smallFont,
            new Rectangle(x, marker.zone.Y + 10, Math.Max(0, marker.zone.Right - x - 12), 16), Discret,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        if (Sobre)
        {
            DrawSafely(marker.graphics, marker.DrawTrack);
            return;
        }

        Rectangle stage = new Rectangle(marker.zone.X + 8, marker.zone.Y + 30, marker.zone.Width - 16, marker.zone.Height - HauteurCase);
        DrawNamedTeam(marker.graphics, stage, ParseDelay(label), StyleChoisi, StringResources.GetString825());
        DrawNotes(marker.graphics, stage);
        DrawSafely(marker.graphics, marker.DrawProgress);
    }

    /// <summary>
    /// Draws the Chantier stage: a 16 px ground strip, the board, one building column per item, the
    /// crane and its animation, the rail and an optional celebration. LayoutColumns supplies the
    /// crane's left x, the column width and the left edge of each column.
    /// </summary>
    private static void DrawCraneAndItems(Graphics g, Rectangle stage, IReadOnlyList<TaskState> items, double time, double progress)
    {
        ColumnPlacer placer = new ColumnPlacer();
        int ground = stage.Bottom - 16;
        using (SolidBrush brush = new SolidBrush(Color.FromArgb(44, 42, 40)))
        {
            g.FillRectangle(brush, stage.X, ground, stage.Width, stage.Bottom - ground);
        }

        using (Pen pen = new Pen(Trait, 1.5f))
        {
            g.DrawLine(pen, stage.X, ground, stage.Right, ground);
        }

        DrawBoardFrame(g, stage, ground, items, time, progress);

        (float, float, float[]) columns = LayoutColumns(stage, items);
        float craneLeft = columns.Item1;
        placer.colonne = columns.Item2;
        placer.places = columns.Item3;
        int count = items.Count;
        float height = ground - stage.Y - 34f;
        List<(float, float, float)> activeSpots = new List<(float, float, float)>();
        // teintesActives is rebuilt for each call from the materials of the working items.
        teintesActives.Clear();
        bool allDone = progress >= 0.999 && items.All(SelectorCache.Instance.IsFinishedFourth);
        double? remainingWait = GetRemainingWait(items);
        Bay bay = CreateSlot(stage, craneLeft, placer.colonne, count, ground, height);
        RememberTeams(items);
        List<(float, Color, Emblem)> celebrants = new List<(float, Color, Emblem)>();

        for (int i = 0; i < count; i++)
        {
            TaskState item = items[i];
            float left = placer.places[i];
            float width = placer.colonne;
            Color color = ItemColor(item);
            CrossingState crossing = new CrossingState(i);
            // DrawQueueItem returns how much of the column is revealed. An item at 0 or below is
            // skipped entirely, including its name.
            float reveal = DrawQueueItem(g, item, left + 6f, width - 12f, ground, height);
            if (reveal <= 0f)
            {
                continue;
            }

            // A partial reveal clips to a band growing up from the ground, height + 26 px times
            // the reveal fraction. Example: height 200 and reveal 0.5 give a band 113 px tall. The
            // state is restored at the end of the iteration.
            GraphicsState state = reveal < 1f ? g.Save() : null;
            if (state != null)
            {
                g.SetClip(new RectangleF(left - 12f, ground - (height + 26f) * reveal, width + 24f, (height + 26f) * reveal), CombineMode.Intersect);
            }

            RectangleF building = DrawBuilding(g, bay, i, left, width, item.Avance, GetWorkerState(item), crossing, time + crossing.Decalage, 20f, true, 1f, allDone);
            if (item.Travaille)
            {
                // Each active spot stores the building's centre x, its bottom and three times its
                // padded width; the crane animation and the card focus use these.
                activeSpots.Add((building.X + building.Width / 2f, building.Bottom, (building.Width + 2f) * 3f));
                teintesActives.Add(crossing.Matiere);
            }
            else if (item.Echec)
            {
                DrawIconWithBrush(g, left + width / 2f, ground, HauteurDossierProjet, crossing.ColourFor(4), 0d, PoseKind.Souci, crossing.HatFor(4), null, 1);
                DrawLabel(g, left + width / 2f + 8f, ground - 40, StringResources.GetString564(), Palette2.Rouge);
            }
            else if (allDone)
            {
                // Workers for a finished scene are only collected here when a remaining wait
                // exists; they are drawn later, after the crane.
                if (remainingWait.HasValue)
                {
                    celebrants.Add((left + width / 2f, crossing.ColourFor(4), crossing.HatFor(4)));
                }
            }
            else if (!item.Fini)
            {
                DrawIconWithBrush(g, left + width / 2f, ground, HauteurDossierProjet, Discret, time, item.Apres ? PoseKind.Attend : PoseKind.Repos, crossing.HatFor(4), null, 1);
                if (Animations)
                {
                    // The idle dots cycle through 1 to 3 at 1.5 steps per second. Example: time
                    // 1.0 gives 1.5, so 2 dots.
                    DrawLabel(g, left + width / 2f + 8f, ground - 34,
                        item.Apres ? Translator.Translate(StringResources.GetString828()) : new string('.', 1 + (int)(time * 1.5 % 3d)), Discret);
                }
            }

            TextRenderer.DrawText(g, item.Nom, Fonts.Get(StringResources.GetString162(), 7f, FontStyle.Regular),
                new Rectangle((int)(left - 4f), ground + 1, (int)width + 8, 14), color,
                TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (state != null)
            {
                g.Restore(state);
            }
        }

        // Draws the crane: the mast from the ground to the jib, the jib from craneLeft to 14 px
        // past the mast, a brace, and a zigzag lattice every 10 px up to 8 px below the jib.
        float mastX = CarrierEdgeX(stage);
        float jibY = stage.Y + LBloc;
        using (Pen pen = new Pen(Casque, 2f))
        {
            g.DrawLine(pen, mastX, ground, mastX, jibY);
            g.DrawLine(pen, craneLeft, jibY, mastX + 14f, jibY);
            g.DrawLine(pen, mastX, jibY + LBloc, mastX + 14f, jibY);
            for (int y = ground; y > jibY + 8f; y -= 10)
            {
                g.DrawLine(pen, mastX - 4f, y, mastX + 4f, y - 10);
            }
        }

        // With PisteGrue the carrier scene is drawn even when no item is working; otherwise the
        // wire animation is drawn only when there are active spots.
        if (PisteGrue)
        {
            DrawCarrierScene(g, time, mastX, jibY, ground, stage, activeSpots, ComputeRowHeight(bay) + 2f);
        }
        else if (activeSpots.Count > 0)
        {
            DrawWireAnimation(g, time, mastX, jibY, activeSpots, ComputeRowHeight(bay) + 2f);
        }

        DrawRail(g, stage, ground, craneLeft, placer.colonne, height, items, time, allDone);
        if (remainingWait.HasValue && celebrants.Count > 0)
        {
            double wait = remainingWait.Value;
            (float spanStart, float spanEnd) = GetBarSpan(placer.places[0] + placer.colonne / 2f, placer.places[count - 1] + placer.colonne / 2f, count);
            for (int i = 0; i < celebrants.Count; i++)
            {
                DrawWobbleStep(g, celebrants[i].Item1, ComputeSlotOffset(i, count, spanStart, spanEnd), ground, HauteurDossierProjet, celebrants[i].Item2, i, celebrants[i].Item3, stage.X, wait);
            }
        }

        // The focus moves to the next active spot every 5 seconds. Example: 3 spots at time 12
        // give index 2. With animations off, time is 0, so the first spot is always chosen.
        float? focusX = activeSpots.Count > 0 ? activeSpots[(int)(time / 5d) % activeSpots.Count].Item1 : null;
        DrawCard(g, stage, SceneStyle.Chantier, items, placer.ColumnCenter, stage.X + 44, ground, time, ToIconBrush(Casque), focusX, allDone, 12f, null, null);
        DrawVisitMarks(g, stage, items, placer.places, placer.colonne, ground, height, stage.X + 44);
        // The completion label appears once everything is done and there is either no remaining
        // wait or one of at least 1.1.
        if (allDone && (!remainingWait.HasValue || remainingWait.Value >= 1.1))
        {
            DrawLabel(g, stage.X + 8, ground - 104, Translator.Translate(StringResources.GetString829()), Palette2.Vert);
        }
    }
}
