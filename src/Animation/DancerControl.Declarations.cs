/*
 * Shared constants, small value types and pure helpers for a control that draws an animated
 * dancing figure. They cover fonts and colours, per-routine timings, a table of dance beats by
 * tempo, and math for blending poses, easing values, projecting figure coordinates to the screen
 * and placing points on limbs. The helpers get their context through structs passed by ref
 * (Projection, LightState, Limb, Threshold), and ClassifyTempo is the only one that also reads the
 * control's own state, its style. Static fields, including the random Tirage, are set once at type
 * initialization and shared by all instances.
 */
namespace Animation;

internal sealed partial class DancerControl : System.Windows.Forms.Control
{

    private static readonly System.Drawing.Font PoliceNote = new(Resources.StringResources.fc(), 7f);
    private static readonly System.Drawing.Font PoliceMot = new(Resources.StringResources.GetString164(), 3.6f);
    private static readonly System.Drawing.Color Braise = System.Drawing.Color.FromArgb(255, 120, 40);
    private static readonly System.Drawing.Color CouleurMur = System.Drawing.Color.FromArgb(52, 52, 58);
    private static readonly System.Drawing.Color Joint = System.Drawing.Color.FromArgb(40, 40, 45);
    /// <summary>
    /// Eight durations, the same count as the members of Prop and the entries of Toutes.
    /// </summary>
    private static readonly float[] DureeRoutine = [16.6f, 16f, 15f, 14f, 15f, 14.5f, 14f, 15f];

    private enum Prop { Cigarette, Telephone, ChewingGum, Vapoteuse, Livre, Jeu, Crew, Video }
    /// <summary>
    /// All eight Prop values in an order that differs from the enum's, so a position in Toutes is
    /// not the enum ordinal: Toutes[2] is Livre, whose ordinal is 4.
    /// </summary>
    private static readonly Prop[] Toutes = [Prop.Cigarette, Prop.Telephone, Prop.Livre, Prop.ChewingGum, Prop.Vapoteuse, Prop.Jeu, Prop.Video, Prop.Crew];
    /// <summary>
    /// Random.Next excludes its upper bound, giving 0 through 7, so Tirage is always a valid index
    /// into Toutes.
    /// </summary>
    private static readonly int Tirage = System.Random.Shared.Next(Toutes.Length);

    private static readonly float[] PagesTournees = [4f, 7.6f, 11.1f];
    private static readonly float[] SoufflesVape = [3.1f, 7.2f, 11f];
    private static readonly System.Drawing.Font PoliceBulle = new(Resources.StringResources.GetString164(), 3.3f);
    private static readonly System.Drawing.Font PoliceTitre = new(Resources.StringResources.GetString164(), 1.5f);

    private static readonly float[] Souffles = [3f, 6.9f, 9.5f, 12.1f];

    /// <summary>The routine moment, read by the envelope of each timed gesture.</summary>
    private struct Pulse
    {
        /// <summary>
        /// Set before calling the envelope methods; each one passes it to Envelope with its own
        /// start and three fixed durations.
        /// </summary>
        public float Time;

        /// <summary>Smoke breathed out after a drag, from <paramref name="debut"/>.</summary>
        public float Rise(float debut) => Envelope(Time, debut, 0.4f, 0.5f, 0.9f);

        /// <summary>A vape exhale from <paramref name="debut"/>, as long as its 2.8 s cloud.</summary>
        public float Settle(float debut) => Envelope(Time, debut, 0.3f, 1.4f, 1.1f);

        /// <summary>The hand at the mouth for the 1.5 s before an exhale at <paramref name="debut"/>.</summary>
        public float LateRise(float debut) => Envelope(Time, debut - 1.5f, 0.5f, 0.6f, 0.4f);

        /// <summary>A page being turned from <paramref name="debut"/>.</summary>
        public float Bump(float debut) => Envelope(Time, debut, 0.2f, 0.2f, 0.3f);
    }

    /// <summary>The routine moment, tested against the drag that comes before each exhale.</summary>
    private struct Window
    {
        public float Time;

        /// <summary>
        /// Half-open window: with debut 3 it is true for Time from 1.5 up to, but not including, 3.
        /// </summary>
        public bool IsWithin(float debut) => Time >= debut - 1.5f && Time < debut;
    }

    /// <summary>The routine moment, turned into the progress of a page turn.</summary>
    private struct Progress2
    {
        /// <summary>
        /// Negative before debut and above 1 after debut + 0.8. With debut 4, Time 4.4 gives 0.5
        /// and Time 5 gives 1.25, which Predicates.IsInUnitRange rejects.
        /// </summary>
        public float Time;

        /// <summary>0 when the turn starting at <paramref name="debut"/> begins, 1 after its 0.8 s.</summary>
        public float Elapsed(float debut) => (Time - debut) / 0.8f;
    }

    /// <summary>The filters the routines are picked and timed with.</summary>
    private sealed class Predicates
    {
        /// <summary>
        /// The class holds no state, so one shared instance serves every caller.
        /// </summary>
        public static readonly Predicates Instance = new();

        /// <summary>Without the smoke effect, the routines with smoke are left out.</summary>
        public bool IsActiveProp(Prop prop) => prop is not (Prop.Cigarette or Prop.Vapoteuse);

        /// <summary>A page-turn progress that lies within its 0–1 range.</summary>
        public bool IsInUnitRange(float progression) => progression >= 0f && progression <= 1f;
    }
    private static readonly System.Drawing.Font PoliceHeure = new(Resources.StringResources.GetString164(), 4.4f);
    private static readonly System.Drawing.Font PoliceZ = new(Resources.StringResources.fD(), 3.8f);

    /// <summary>
    /// Twelve joints of a stick figure, with A and B for the two legs and the two arms, plus Sens,
    /// a scalar that blends like the points.
    /// </summary>
    private struct CharacterFigure
    {
        public System.Drawing.PointF Hanche, Cou, Tete, Epaule, GenouA, PiedA, GenouB, PiedB, CoudeA, MainA, CoudeB, MainB;
        public float Sens;
        /// <summary>
        /// Interpolates every joint and Sens linearly with the same t, which is not clamped: t 0
        /// gives from, t 1 gives to, and values outside that range extrapolate.
        /// </summary>
        public static CharacterFigure Blend(CharacterFigure from, CharacterFigure to, float t) => new() { Hanche = BlendPoint(from.Hanche, to.Hanche, t), Cou = BlendPoint(from.Cou, to.Cou, t), Tete = BlendPoint(from.Tete, to.Tete, t), Epaule = BlendPoint(from.Epaule, to.Epaule, t), GenouA = BlendPoint(from.GenouA, to.GenouA, t), PiedA = BlendPoint(from.PiedA, to.PiedA, t), GenouB = BlendPoint(from.GenouB, to.GenouB, t), PiedB = BlendPoint(from.PiedB, to.PiedB, t), CoudeA = BlendPoint(from.CoudeA, to.CoudeA, t), MainA = BlendPoint(from.MainA, to.MainA, t), CoudeB = BlendPoint(from.CoudeB, to.CoudeB, t), MainB = BlendPoint(from.MainB, to.MainB, t), Sens = from.Sens + (to.Sens - from.Sens) * t };

        /// <summary>
        /// For from (0,0), to (8,4) and t 0.25, the result is (2,1).
        /// </summary>
        internal static System.Drawing.PointF BlendPoint(System.Drawing.PointF from, System.Drawing.PointF to, float t) => new(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t);
    }

    /// <summary>
    /// Moves a point horizontally only; Y is kept.
    /// </summary>
    internal static System.Drawing.PointF Shift(System.Drawing.PointF point, float dx) => new(point.X + dx, point.Y);
    /// <summary>
    /// The alpha channel is 255 × Level × alpha clamped to 0–1, truncated to int, so Level 0.5 with
    /// alpha 0.6 gives 76. Only alpha is clamped, so Level must stay within 0–1, or Color.FromArgb
    /// throws on an out-of-range channel.
    /// </summary>
    private static System.Drawing.Color FadedColor(int red, int green, int blue, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(1f)] float alpha, ref LightState light) => System.Drawing.Color.FromArgb((int)(255f * light.Level * System.Math.Clamp(alpha, 0f, 1f)), red, green, blue);

    /// <summary>
    /// Scales figure coordinates, then offsets them to the screen. With OriginX 100, Baseline 200
    /// and Scale 2, the point (3, −5) maps to (106, 190), which is above the baseline because
    /// screen y grows downward.
    /// </summary>
    private static System.Drawing.PointF ProjectPoint(float x, float y, ref Projection projection) => new(projection.OriginX + x * projection.Scale, projection.Baseline + y * projection.Scale);

    private enum State { Attend, VaDanser, Danse, RetourMur, Part, Absent, Revient }

    private readonly record struct Beat(Motion Pas, Tempo Style, int Energie);

    private enum Tempo { Calme, Lent, Moyen, Rapide, GrosKick }

    /// <summary>
    /// Exponential easing: elapsed 0 returns start, and each timeConstant of elapsed time closes
    /// about 63% of the remaining gap. Start 0, target 10 and elapsed equal to timeConstant give
    /// about 6.32. For positive elapsed and timeConstant, the result never passes target.
    /// </summary>
    internal static float Approach(float start, float target, float elapsed, float timeConstant) => start + (target - start) * (1f - System.MathF.Exp(-elapsed / timeConstant));

    /// <summary>
    /// Hysteresis around the 95 and 126 bpm boundaries: each boundary is widened by marge on the
    /// side that leaves the current style. With marge 5 and style Lent, 98 bpm stays Lent, 110
    /// gives Moyen and 130 gives Rapide. From Rapide, bpm must fall below 121 to leave it. Any
    /// other style, including Calme and GrosKick, uses the symmetric last branch. Only Lent, Moyen
    /// or Rapide is ever returned.
    /// </summary>
    private Tempo ClassifyTempo(float bpm, ref Threshold threshold) => this.style switch { Tempo.Lent => bpm > 95f + threshold.marge ? bpm > 126f ? Tempo.Rapide : Tempo.Moyen : Tempo.Lent, Tempo.Rapide => bpm < 126f - threshold.marge ? bpm < 95f ? Tempo.Lent : Tempo.Moyen : Tempo.Rapide, _ => bpm < 95f - threshold.marge ? Tempo.Lent : bpm > 126f + threshold.marge ? Tempo.Rapide : Tempo.Moyen, };

    /// <summary>
    /// One beat per Motion member, in the enum's order, each tagged with a tempo and an energy from
    /// 0 to 10.
    /// </summary>
    private static readonly Beat[] Panoplie =
    [
        new Beat(Motion.Respire, Tempo.Calme, 0), new Beat(Motion.Clap, Tempo.Calme, 2), new Beat(Motion.Balancement, Tempo.Lent, 1),
        new Beat(Motion.Doigts, Tempo.Lent, 2), new Beat(Motion.Vague, Tempo.Lent, 3), new Beat(Motion.Epaules, Tempo.Lent, 3),
        new Beat(Motion.Cote, Tempo.Moyen, 4), new Beat(Motion.Disco, Tempo.Moyen, 5), new Beat(Motion.Twist, Tempo.Moyen, 5),
        new Beat(Motion.Toit, Tempo.Moyen, 6), new Beat(Motion.Genoux, Tempo.Moyen, 6), new Beat(Motion.Pompe, Tempo.Rapide, 7),
        new Beat(Motion.Saut, Tempo.Rapide, 8), new Beat(Motion.Shuffle, Tempo.Rapide, 8), new Beat(Motion.Tour, Tempo.Rapide, 8),
        new Beat(Motion.CoupsDePied, Tempo.Rapide, 9), new Beat(Motion.Headbang, Tempo.GrosKick, 8), new Beat(Motion.Stomp, Tempo.GrosKick, 9),
        new Beat(Motion.Squat, Tempo.GrosKick, 9), new Beat(Motion.Poing, Tempo.GrosKick, 10),
    ];
    /// <summary>
    /// Point at distance Length from Origin at angle direction + t·angle, in radians, so sweeping t
    /// traces an arc. For example, Origin (0,0), Length 2, direction 0, angle π/2 and t 1 give
    /// about (0,2).
    /// </summary>
    private static System.Drawing.PointF PointOnLimb(float t, ref Limb limb) => new(limb.Origin.X + limb.Length * System.MathF.Cos(limb.direction + t * limb.angle), limb.Origin.Y + limb.Length * System.MathF.Sin(limb.direction + t * limb.angle));
    /// <summary>
    /// Dot product of the point's offset from milieu with vers: the signed distance along vers when
    /// vers has unit length, positive ahead of milieu.
    /// </summary>
    private static float ProjectOnAxis(System.Drawing.PointF point, ref Limb limb) => (point.X - limb.milieu.X) * limb.vers.X + (point.Y - limb.milieu.Y) * limb.vers.Y;

    private enum Motion { Respire, Clap, Balancement, Doigts, Vague, Epaules, Cote, Disco, Twist, Toit, Genoux, Pompe, Saut, Shuffle, Tour, CoupsDePied, Headbang, Stomp, Squat, Poing }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] private struct Projection { public float OriginX, Scale, Baseline; }
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] private struct Threshold { public DancerControl Form; public float marge; }
    /// <summary>
    /// Origin, Length, direction and angle feed PointOnLimb; milieu and vers feed ProjectOnAxis.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] private struct Limb { public System.Drawing.PointF Origin; public float Length, direction, angle; public System.Drawing.PointF milieu, vers; }
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] private struct LightState { public float Level; }
}
