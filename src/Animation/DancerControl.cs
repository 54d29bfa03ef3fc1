/*
 * Draws an animated stick figure in a strip at the right edge of a panel, either over its own wall
 * and floor or over another control whose pixels it shows beneath the figure. A frame timer calls
 * AdvanceFrame, which polls a busy predicate and a sound detector and moves a state machine. The
 * states are waiting at the wall with prop routines, walking out to dance, dancing, walking back,
 * running off while busy, staying absent, and returning. SetState stores the last drawn pose as
 * the start pose, so DrawScene, which rebuilds the pose from the time since the state began,
 * blends each new state in from it. In overlay mode, the clip Region and hit-test handling let
 * input reach the covered control everywhere except on the figure.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace Animation;

internal sealed partial class DancerControl : Control
{
    /// <summary>
    /// LocateRoutine divides elapsed seconds by this, so with 2 a routine lasting 10 units takes 20
    /// real seconds.
    /// </summary>
    private const float Lenteur = 2f;        // tout le rythme est ralenti par ce facteur

    /// <summary>
    /// Matches the run drawn in DrawScene: it starts after 0.12 s and lasts 1.13 s, so the figure
    /// is off-panel exactly at 1.25 s.
    /// </summary>
    private const float DureeDepart = 1.25f;
    /// <summary>
    /// Matches Revient in DrawScene: the walk ends at 1.5 s, and the fade into the next routine
    /// runs from 1.45 s for 0.35 s, ending at 1.8 s.
    /// </summary>
    private const float DureeRetour = 1.80f;
    private const float VersDanse = 0.7f;
    /// <summary>
    /// The walk back takes 0.55 s, and the fade into the next routine's end pose starts at 0.5 s
    /// and lasts Fondu, so it ends at 0.8 s.
    /// </summary>
    private const float VersMur = 0.8f;
    /// <summary>
    /// Also the length of every start-pose blend and the largest gap between covered-control
    /// repaints that still counts as the same burst.
    /// </summary>
    private const float Fondu = 0.3f;
    private const float HauteurBase = 46f;              // hauteur du panneau à l'échelle 1

    /// <summary>
    /// Polled at most every 0.25 s; while it returns true the figure runs off and stays away.
    /// </summary>
    private readonly Func<bool> occupe;
    private readonly Emblem chapeau;
    private readonly int graine;
    /// <summary>
    /// Advanced once per return, so the figure comes back in the next colour of the list.
    /// </summary>
    private int rangEncre;
    /// <summary>
    /// Frame timer. Its interval is changed to 15 ms while running off and to 250 ms once absent
    /// for more than 2 s.
    /// </summary>
    private readonly System.Windows.Forms.Timer minuterie = new() { Interval = 33 };
    /// <summary>
    /// Runs only while animation is disallowed, to notice when it is allowed again.
    /// </summary>
    private readonly System.Windows.Forms.Timer veille = new() { Interval = 500 };
    private readonly Stopwatch horloge = Stopwatch.StartNew();
    private readonly HoldRingOverlay appuiLong;

    private State etat;
    /// <summary>
    /// depuis is the time the current state began; every state's animation is computed from Temps
    /// minus it.
    /// </summary>
    private float depuis, partiLe = -10;
    /// <summary>
    /// Time and x position of the dropped butt, which is drawn for 2.2 s after megotLe.
    /// </summary>
    private float megotLe = -10;
    private float? megotX;
    private double prochainControle;
    /// <summary>
    /// derniere is the last drawn pose and depart the pose at the start of the current state; the
    /// two flags tell whether each holds a pose yet.
    /// </summary>
    private CharacterFigure derniere, depart;
    private bool aDerniere, aDepart;
    private Control? dessous;
    /// <summary>
    /// Copy of the covered control's pixels under this control, used when that control cannot paint
    /// itself through IPaintable.
    /// </summary>
    private Bitmap? fond;
    private bool fondPerime = true;
    /// <summary>
    /// Set while this control makes the covered control paint, so the Paint events that causes are
    /// not taken as outside changes.
    /// </summary>
    private bool enCapture;
    private float captureLe = -10;
    private Rectangle zonePleine; // panneau entier ; Bounds peut n'en couvrir que la droite
    private bool enVisite;
    /// <summary>
    /// The clip inputs last turned into a Region, so an unchanged clip is not rebuilt.
    /// </summary>
    private bool videApplique;
    private Rectangle trouApplique;
    /// <summary>
    /// Burst detection: time of the last counted repaint of the covered control, how many came
    /// close together, and how long the overlay stays hidden.
    /// </summary>
    private float derniereSalve = -10;
    private float masqueJusqua = -10;
    private readonly System.Windows.Forms.Timer reveil = new() { Interval = 300 };
    private int salves;
    /// <summary>
    /// Moments in routine time, before Lenteur; a butt can only be dropped before Jete, and
    /// IsMidStep ends at PiedPose.
    /// </summary>
    private const float Jete = 13.25f, Tombe = 13.65f;
    private const float AuSol = 13.8f, PiedLeve = 14.3f, PiedPose = 14.45f;
    private const float Visse = 15.65f, Remis = 16.1f;
    /// <summary>
    /// Gap added after every routine in LocateRoutine, and the distance from the wall to the dance
    /// spot.
    /// </summary>
    private const float Pause = 24f;
    /// <summary>
    /// routineDepart is the index of the first routine of the current wait, and attentes counts
    /// waits, which feeds the extra rolls.
    /// </summary>
    private int routineDepart;
    private int attentes;
    private int tourMoment;
    /// <summary>
    /// Cached random pick for the next wait; -1 means none has been drawn yet.
    /// </summary>
    private int prochainTire = -1;
    /// <summary>
    /// Longest paint in milliseconds across all instances, since it is static.
    /// </summary>
    internal static double PlusLongDessin;
    private const float Cuisse = 6.4f;
    private const float Tibia = 5.4f;
    private const float HauteurLivre = 6.2f;
    private const float ProfondeurLivre = 3.3f;
    private const float VisiteArrive = 3f, VisiteLa = 5f, VisitePart = 12f, VisiteParti = 14.2f;

    private Emblem? chapeauVisiteur;
    private const double Phrase = 8d;
    private const double Transition = 1d;
    private float bpmLisse = 110f;
    private float forceLongue;
    private float niveauCourt;
    private float niveauLong;
    private float ampleur = 0.55f;
    private float derniereEcoute = -1;
    private bool rythme = true;
    private Tempo style = Tempo.Moyen;
    private Motion pasActuel = Motion.Balancement;
    private Motion pasAvant;
    private Motion pasSuivant;
    private double debutPhrase = double.NaN;
    private double origineTemps = double.NaN;
    private double origineDanse;
    private int rapport = 1;
    private int phrases;
    private int tempsIntenses;
    private bool suivantChoisi;
    private CharacterFigure departDanse;
    private float fonduDanseLe = -10;

    /// <summary>
    /// Used to forward mouse-wheel messages to the covered control.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendMessageW(nint hWnd, int msg, nint wParam, nint lParam);

    private Color Encre => PanelBase.CouleursBonshommes[rangEncre % PanelBase.CouleursBonshommes.Count];

    public DancerControl(Func<bool> occupe, int graine)
    {
        this.occupe = occupe;
        this.graine = graine;
        // Masking off the sign bit keeps the index non-negative; a seed of -1 gives int.MaxValue
        // modulo the colour count.
        rangEncre = (graine & int.MaxValue) % PanelBase.CouleursBonshommes.Count;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Palette2.FondBloc;
        Margin = Padding.Empty;
        chapeau = Emblems.Aucun;
        // Emblems are generated from the seed and the attempt number while Modele stays negative,
        // for up to 40 attempts; after that the last one generated is kept.
        for (long essai = 0; essai < 40 && chapeau.Modele < 0; essai++)
            chapeau = Emblems.GenerateEmblem(graine, essai);
        // Starting Absent when already busy means the first frames after the busy period end bring
        // the figure in through Revient.
        etat = occupe() ? State.Absent : State.Attend;
        minuterie.Tick += (_, _) => AdvanceFrame();
        reveil.Tick += (_, _) => OnWakeTick();
        VisibleChanged += (_, _) => ApplyAnimationSetting();
        // Only one of the two timers starts here; ApplyAnimationSetting later switches between
        // them.
        if (EffectCatalog.IsAnimationAllowed(StringResources.Fu()))
            minuterie.Start();
        else
            veille.Start();
        veille.Tick += (_, _) => ApplyAnimationSetting();
        EffectCatalog.Change += ApplyAnimationSetting;
        // EffectCatalog.Change is a static event, so without this the control would stay
        // subscribed after disposal.
        Disposed += (_, _) => EffectCatalog.Change -= ApplyAnimationSetting;
        // The long-press ring only reacts to presses that land on the figure.
        appuiLong = new HoldRingOverlay(this, IsPointOnFigure);
        new ToolTip().SetToolTip(this, Translator.Translate(StringResources.FV()));
    }

    /// <summary>
    /// Seconds since construction; every timestamp field uses this clock.
    /// </summary>
    private float Temps => (float)horloge.Elapsed.TotalSeconds;

    /// <summary>
    /// Runs the frame timer while animation is allowed and the control is shown; otherwise only the
    /// slow timer runs, while shown, to notice when animation is allowed again.
    /// </summary>
    private void ApplyAnimationSetting()
    {
        if (IsDisposed)
            return;
        bool anime = EffectCatalog.IsAnimationAllowed(StringResources.Fu());
        minuterie.Enabled = anime && Visible;
        veille.Enabled = !anime && Visible;
        // Repaints so the current frame shows, whichever timer is now running.
        Invalidate();
    }

    /// <summary>
    /// Fires once the covered control has stopped repainting in bursts: the copy of it is taken
    /// again and the overlay shows once more.
    /// </summary>
    private void OnWakeTick()
    {
        reveil.Stop();
        salves = 0;
        fondPerime = true;
        // By now the 0.25 s mask set on a burst has passed, so recomputing the clip makes the
        // overlay visible again.
        UpdateClipRegion();
        Invalidate();
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Control? Dessous
    {
        get => dessous;
        set
        {
            // Returning early keeps the same control from getting its handlers attached twice.
            if (dessous == value)
                return;
            if (dessous != null)
            {
                dessous.Paint -= HandleRefresh;
                dessous.Resize -= HandleRefresh;
                if (dessous is ListBox ancienne)
                    ancienne.DrawItem -= HandleDrawItem;
            }
            dessous = value;
            UpdateClipRegion();
            if (dessous != null)
            {
                dessous.Paint += HandleRefresh;
                dessous.Resize += HandleRefresh;
                // DrawItem is hooked too, so redrawn list items also mark the copy as stale.
                if (dessous is ListBox nouvelle)
                    nouvelle.DrawItem += HandleDrawItem;
            }
            fondPerime = true;
            Invalidate();
        }
    }

    private bool Surimpression => dessous != null;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Rectangle Zone
    {
        get => zonePleine;
        set
        {
            zonePleine = value;
            UpdateBounds();
        }
    }

    /// <summary>
    /// The strip spans the whole panel while running off, returning or hosting a visitor. Otherwise
    /// it is 64 figure units wide at the right edge, so a height of 92 gives scale 2 and a width of
    /// 128 pixels, capped at the panel width.
    /// </summary>
    private void UpdateBounds()
    {
        if (zonePleine.IsEmpty)
            return;
        bool pleine = (etat is State.Part or State.Revient) || enVisite;
        float echelle = Math.Max(0.6f, zonePleine.Height / HauteurBase);
        int largeur = pleine ? zonePleine.Width : Math.Min(zonePleine.Width, (int)(echelle * 64f));
        var cible = new Rectangle(zonePleine.Right - largeur, zonePleine.Y, largeur, zonePleine.Height);
        if (Bounds == cible)
            return;
        // Bounds grow or shrink on the left, which moves the figure's origin. For example, going
        // from 128 to 400 pixels at scale 2 shifts the stored poses by +136 units, so the figure
        // stays where it was on screen.
        float decalage = (largeur - Width) / Echelle;
        // Skipped when the height changes, because the scale then changes too and a unit shift no
        // longer matches.
        if (Width > 0 && Height == cible.Height && decalage != 0f)
        {
            derniere = ShiftPose(derniere, decalage);
            depart = ShiftPose(depart, decalage);
            if (megotX is float x)
                megotX = x + decalage;
        }
        Bounds = cible;
    }

    /// <summary>
    /// Moves every joint by dx; the caller assigns the result back to its own field.
    /// </summary>
    private static CharacterFigure ShiftPose(CharacterFigure f, float dx)
    {
        f.Hanche = Shift(f.Hanche, dx);
        f.Cou = Shift(f.Cou, dx);
        f.Tete = Shift(f.Tete, dx);
        f.Epaule = Shift(f.Epaule, dx);
        f.GenouA = Shift(f.GenouA, dx);
        f.PiedA = Shift(f.PiedA, dx);
        f.GenouB = Shift(f.GenouB, dx);
        f.PiedB = Shift(f.PiedB, dx);
        f.CoudeA = Shift(f.CoudeA, dx);
        f.MainA = Shift(f.MainA, dx);
        f.CoudeB = Shift(f.CoudeB, dx);
        f.MainB = Shift(f.MainB, dx);
        return f;
    }

    /// <summary>
    /// The clip is fully empty while overlaying and the figure is absent or masked. If the covered
    /// control reports a front rectangle, the overlap is cut out so that part shows through;
    /// otherwise there is no clip.
    /// </summary>
    private void UpdateClipRegion()
    {
        bool vide = Surimpression && (etat == State.Absent || Temps < masqueJusqua);
        Rectangle trou = Rectangle.Empty;
        if (!vide && dessous is IPaintable peint)
        {
            Rectangle devant = peint.Devant;
            if (!devant.IsEmpty)
            {
                // Both rectangles are in the covered control's coordinates. Here is an example:
                // this control at (100,0,128,46) and a front rectangle at (150,10,20,20) give a
                // hole at (50,10,20,20) after the shift below.
                var nous = new Rectangle(Left - dessous.Left, Top - dessous.Top, Width, Height);
                Rectangle commun = Rectangle.Intersect(devant, nous);
                if (!commun.IsEmpty)
                {
                    commun.X -= nous.X;
                    commun.Y -= nous.Y;
                    trou = commun;
                }
            }
        }
        if (vide == videApplique && trou == trouApplique)
            return;
        Region? ancienne = Region;
        if (vide)
        {
            Region = new Region(Rectangle.Empty);
        }
        else if (!trou.IsEmpty)
        {
            var region = new Region(new Rectangle(0, 0, Width, Height));
            region.Exclude(trou);
            Region = region;
        }
        else
        {
            Region = null;
        }
        // The old Region is disposed only after the new one is in place.
        ancienne?.Dispose();
        // Once visible again, the covered pixels may have changed while hidden, so the copy is
        // marked stale.
        if (!vide)
            fondPerime = true;
        videApplique = vide;
        trouApplique = trou;
    }

    private void HandleDrawItem(object? sender, DrawItemEventArgs e) => HandleRefresh(sender, e);

    private void HandleRefresh(object? sender, EventArgs e)
    {
        // Paints caused by this control's own capture or paint calls would otherwise loop back
        // here.
        if (enCapture)
            return;
        fondPerime = true;
        UpdateClipRegion();
        // Bursts matter only for controls that are copied as bitmaps.
        if (dessous is not IPaintable)
        {
            float t = Temps;
            // Events less than 30 ms apart count once.
            if (t - derniereSalve > 0.03f)
            {
                // For example, repaints at 0, 0.1 and 0.2 s give three salves. The overlay then
                // hides for 0.25 s, and the wake timer restarts so it fires 300 ms after the
                // latest repaint.
                salves = t - derniereSalve < Fondu ? salves + 1 : 1;
                derniereSalve = t;
            }
            if (salves >= 3)
            {
                masqueJusqua = t + 0.25f;
                UpdateClipRegion();
                reveil.Stop();
                reveil.Start();
            }
        }
        Invalidate();
    }

    /// <summary>
    /// The pixels under the control differ after a move or resize, so the copy must be retaken.
    /// </summary>
    protected override void OnLocationChanged(EventArgs e)
    {
        fondPerime = true;
        base.OnLocationChanged(e);
    }

    protected override void OnResize(EventArgs e)
    {
        fondPerime = true;
        base.OnResize(e);
    }

    private void CaptureBackdrop()
    {
        // The capture time is recorded even when the checks below return early, so DrawScene's 0.1
        // s and 1.5 s limits count from this attempt.
        fondPerime = false;
        captureLe = Temps;
        Control? source = dessous;
        if (source == null || !source.Visible || source.Width <= 0 || source.Height <= 0 || Width <= 0 || Height <= 0)
            return;
        // DrawToBitmap repaints the source, which raises the Paint handler that HandleRefresh is
        // attached to.
        enCapture = true;
        try
        {
            using (var complet = new Bitmap(source.Width, source.Height))
            {
                source.DrawToBitmap(complet, new Rectangle(0, 0, source.Width, source.Height));
                var decoupe = new Bitmap(Width, Height);
                using (Graphics g = Graphics.FromImage(decoupe))
                {
                    // Areas outside the source stay in its background colour.
                    g.Clear(source.BackColor);
                    // The source rectangle uses both controls' Left and Top, which line up only
                    // when they share a parent.
                    g.DrawImage(complet, new Rectangle(0, 0, Width, Height),
                        new Rectangle(Left - source.Left, Top - source.Top, Width, Height), GraphicsUnit.Pixel);
                }
                // The old copy is replaced only after the new one is complete, so a failed capture
                // keeps showing the previous one.
                fond?.Dispose();
                fond = decoupe;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or ExternalException)
        {
            // These failures are reported without stopping the program, and the overlay keeps its
            // previous copy.
            ErrorReporter.Report(ex, false);
        }
        finally
        {
            enCapture = false;
        }
    }

    /// <summary>
    /// Hit box in pixels: the joints' horizontal span padded by 5 units on each side, from 9 units
    /// above the head down to 2 below the floor. Everything is multiplied by the current scale.
    /// </summary>
    private bool IsPointOnFigure(Point point)
    {
        if (!aDerniere || etat == State.Absent)
            return false;
        CharacterFigure f = derniere;
        float[] xs = { f.Hanche.X, f.Cou.X, f.Tete.X, f.PiedA.X, f.PiedB.X, f.MainA.X, f.MainB.X, f.GenouA.X, f.GenouB.X };
        float echelle = Echelle;
        return RectangleF.FromLTRB((xs.Min() - 5f) * echelle, (f.Tete.Y - 9f) * echelle,
            (xs.Max() + 5f) * echelle, (Sol + 2f) * echelle).Contains(point);
    }

    protected override void WndProc(ref Message m)
    {
        // 522 is WM_MOUSEWHEEL; sending it to the covered control lets scrolling work through the
        // overlay.
        if (m.Msg == 522)
        {
            Control? cible = dessous;
            if (cible != null && cible.IsHandleCreated)
            {
                m.Result = SendMessageW(cible.Handle, m.Msg, m.WParam, m.LParam);
                return;
            }
        }
        // 132 is WM_NCHITTEST. Away from the figure, the result -1 (HTTRANSPARENT) passes the
        // mouse to the window beneath.
        if (m.Msg == 132 && Surimpression)
        {
            long lp = m.LParam.ToInt64();
            // LParam packs screen coordinates as signed 16-bit values; the short casts keep
            // negative ones on monitors left of or above the primary one.
            Point point = PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
            if (!IsPointOnFigure(point))
            {
                m.Result = (nint)(-1);
                return;
            }
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// A height of 92 pixels gives 2; heights under about 28 pixels are held at 0.6.
    /// </summary>
    private float Echelle => Math.Max(0.6f, Height / HauteurBase);

    /// <summary>
    /// The x position of the 5-pixel wall, in figure units.
    /// </summary>
    private float Mur => (Width - 5) / Echelle;

    private float Accueil => Mur - 5.9f;

    /// <summary>
    /// The dance spot is Pause units left of the wall, but never left of 16. A width of 133 at
    /// scale 2 puts the wall at 64 and the spot at 40.
    /// </summary>
    private float Piste => Math.Max(16f, Mur - Pause);

    private float Sol => 44.6f;

    private void SetState(State nouvel, bool enCours = false)
    {
        // The pose on screen becomes the start pose that the new state blends from.
        depart = derniere;
        aDepart = aDerniere;
        if (nouvel == State.Revient && etat != State.Revient)
            rangEncre++;
        if (nouvel == State.Danse)
            ResetPhrase();
        float avance = 0f;
        if (nouvel == State.Attend)
        {
            // Reading ProchainDepart here and then clearing the cache makes the walk back and the
            // new wait use the same routine, while the next wait draws a fresh one.
            routineDepart = ProchainDepart;
            prochainTire = -1;
            attentes++;
            // When coming back from dancing, the start is moved back by the routine's length.
            // LocateRoutine therefore begins at the routine's end pose, which is the pose
            // RetourMur faded into.
            if (enCours)
                avance = DureeRoutine[(int)RoutineAt(routineDepart)] * Lenteur;
        }
        etat = nouvel;
        depuis = Temps - avance;
        UpdateClipRegion();
        UpdateBounds();
        if (nouvel == State.Part)
            partiLe = Temps;
        // On entering Absent straight after a 1.25 s run, Temps minus partiLe is about 1.25, so 33
        // ms is used; AdvanceFrame later switches to 250 ms.
        minuterie.Interval = nouvel == State.Absent && Temps - partiLe > 2f ? 250 : nouvel == State.Part ? 15 : 33;
    }

    private void AdvanceFrame()
    {
        // FreezeMonitor.EnPause pauses the animation without changing the timers.
        if (!Visible || FreezeMonitor.EnPause)
            return;
        if (!EffectCatalog.IsAnimationAllowed(StringResources.Fu()))
        {
            minuterie.Stop();
            veille.Enabled = Visible;
            return;
        }
        // The Region is also set while masked, so it is recomputed once the mask may have expired.
        if (Region != null && etat != State.Absent && Temps >= masqueJusqua)
            UpdateClipRegion();
        if (etat == State.Absent && Temps - partiLe > 2f && minuterie.Interval != 250)
            minuterie.Interval = 250;
        float ecoule = Temps - depuis;
        if (Temps >= prochainControle)
        {
            prochainControle = Temps + 0.25;
            if (occupe() && etat is not (State.Part or State.Absent))
            {
                // Called before SetState because it needs the current state and elapsed time.
                TryDropButt(ecoule);
                SetState(State.Part);
                Invalidate();
                return;
            }
        }
        bool toujoursOccupe = (etat is State.Part or State.Absent) && occupe();
        bool son = BeatDetector.IsSoundRecent(DateTime.Now);
        switch (etat)
        {
            case State.Attend:
                if (son)
                {
                    TryDropButt(ecoule);
                    SetState(State.VaDanser);
                }
                break;
            case State.VaDanser:
                if (ecoule >= VersDanse)
                    SetState(State.Danse);
                break;
            case State.Danse:
                if (!son)
                    SetState(State.RetourMur);
                break;
            // Sound during the walk back sends the figure out again; silence for 0.8 s returns it
            // to its routines.
            case State.RetourMur:
                if (son)
                    SetState(State.VaDanser);
                else if (ecoule >= VersMur)
                    SetState(State.Attend, true);
                break;
            case State.Part:
                // At the end of the run, the figure stays away if still busy and otherwise turns
                // straight back.
                if (ecoule >= DureeDepart)
                    SetState(toujoursOccupe ? State.Absent : State.Revient);
                break;
            case State.Absent:
                if (!toujoursOccupe)
                    SetState(State.Revient);
                break;
            case State.Revient:
                if (ecoule >= DureeRetour)
                    SetState(State.Attend);
                break;
        }
        Invalidate();
    }

    private void TryDropButt(float ecoule)
    {
        if (etat != State.Attend || !aDerniere)
            return;
        var (routine, moment, _, _) = LocateRoutine(ecoule);
        // A butt is dropped only while waiting in the cigarette routine, between moment 2 and the
        // throw at Jete.
        if (routine != Prop.Cigarette || !IsMidStep(moment) || moment >= Jete)
            return;
        megotX = derniere.MainA.X - 3f;
        megotLe = Temps;
    }

    /// <summary>
    /// Eases 0 to 1 with zero slope at both ends; 0.5 maps to 0.5.
    /// </summary>
    private static float Smoothstep(float t) => t * t * (3f - 2f * t);

    private static PointF Lerp(PointF a, PointF b, float t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    private static bool IsMidStep(float moment) => moment >= 2f && moment < PiedPose;

    private float MegotSolX => Mur - 17.4f;

    /// <summary>
    /// When animation for the Fv key is not allowed, only routines passing IsActiveProp are used.
    /// </summary>
    private static Prop[] Actives =>
        !EffectCatalog.IsAnimationAllowed(StringResources.Fv())
            ? Toutes.Where(Predicates.Instance.IsActiveProp).ToArray()
            : Toutes;

    /// <summary>
    /// The double modulo wraps negative ranks; with 5 routines, rank -1 gives 4.
    /// </summary>
    private static Prop RoutineAt(int rang) =>
        Actives[(rang % Actives.Length + Actives.Length) % Actives.Length];

    /// <summary>
    /// Deterministic from the seed, the wait count, the routine index and Tirage. It is never true
    /// for the first routine of a wait or when RollBase is true.
    /// </summary>
    private bool RollExtra(int moment) =>
        moment > 0 && !RollBase(moment) && ((graine & 32767) * 5 + attentes * 3 + moment * 3 + Tirage) % 7 == 2;

    private bool RollBase(int moment) =>
        moment > 0 && ((graine & 32767) * 3 + attentes * 2 + moment + Tirage) % 3 == 2;

    private int PremierMoment => ((graine & int.MaxValue) + Tirage) % Toutes.Length;

    private int ProchainDepart
    {
        get
        {
            if (prochainTire >= 0)
                return prochainTire;
            int nombre = Actives.Length;
            prochainTire = Random.Shared.Next(nombre);
            // This avoids repeating the current first routine: with 4 routines, a repeat of 2
            // becomes 2+1+r (r from 0 to 2) modulo 4, which is 3, 0 or 1.
            if (nombre > 1 && prochainTire % nombre == (routineDepart % nombre + nombre) % nombre)
                prochainTire = (prochainTire + 1 + Random.Shared.Next(nombre - 1)) % nombre;
            return prochainTire;
        }
    }

    /// <summary>
    /// Walks the routine cycle from routineDepart, each slot lasting its duration plus Pause. For
    /// example, with durations 10 and 20, 80 s gives 40 units; the first slot takes 34, leaving
    /// moment 6 in the second routine. The index found is also stored in tourMoment.
    /// </summary>
    private (Prop routine, float moment, bool avecBase, bool visite) LocateRoutine(float ecoule)
    {
        float reste = Math.Max(0f, ecoule / Lenteur);
        // The loop is capped, and the fallback below is returned if no slot is reached.
        for (int i = 0; i < 10000; i++)
        {
            Prop routine = RoutineAt(routineDepart + i);
            float duree = DureeRoutine[(int)routine] + Pause;
            if (reste < duree)
            {
                tourMoment = i;
                return (routine, reste, RollBase(i), RollExtra(i));
            }
            reste -= duree;
        }
        return (Prop.Telephone, 0f, false, false);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Stopwatch chrono = Stopwatch.StartNew();
        try
        {
            DrawScene(e);
        }
        finally
        {
            // The longest time is recorded even when drawing throws.
            PlusLongDessin = Math.Max(PlusLongDessin, chrono.Elapsed.TotalMilliseconds);
        }
    }

    private void DrawScene(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float t = Temps;
        float ecoule = t - depuis;
        float echelle = Echelle;
        if (Surimpression)
        {
            if (dessous is IPaintable peint)
            {
                enCapture = true;
                try
                {
                    peint.Paint(g, new Rectangle(Left - dessous.Left, Top - dessous.Top, Width, Height));
                }
                finally
                {
                    enCapture = false;
                }
            }
            else
            {
                // The copy is retaken when there is none, when the size changed, when it is stale
                // and more than 0.1 s old, and in any case every 1.5 s.
                if (fond == null || fond.Size != Size || (fondPerime && t - captureLe > 0.1f) || t - captureLe > 1.5f)
                    CaptureBackdrop();
                if (fond != null)
                    g.DrawImageUnscaled(fond, 0, 0);
            }
        }
        else
        {
            // Without a covered control, the control draws its own wall strip, joint lines every 7
            // pixels and the floor.
            using (var mur = new SolidBrush(CouleurMur))
                g.FillRectangle(mur, Width - 5, 0, 5, Height);
            using (var joint = new Pen(Joint))
            {
                for (int y = 3; y < Height; y += 7)
                    g.DrawLine(joint, Width - 5, y, Width, y);
            }
            using (var sol = new Pen(Color.FromArgb(46, 46, 52)))
                g.DrawLine(sol, 0f, Sol * echelle + 0.5f, Width - 5, Sol * echelle + 0.5f);
        }

        // Saving the state keeps the scale transform away from the long-press ring drawn
        // afterwards.
        GraphicsState etatGraphique = g.Save();
        g.ScaleTransform(echelle, echelle);
        if (megotX is float mx && t - megotLe < 2.2f)
        {
            // The butt falls for 0.35 s, moving 2 units left and dropping 10 units to one unit
            // above the floor. It fades out between 0.6 s and 2.2 s.
            float chute = Math.Clamp((t - megotLe) / 0.35f, 0f, 1f);
            DrawFootMark(g, mx - 2f * chute, Sol - 11f + 10f * chute * chute,
                1f - Math.Clamp((t - megotLe - 0.6f) / 1.6f, 0f, 1f));
        }

        CharacterFigure? pose = null;
        bool danse = false;
        switch (etat)
        {
            case State.Attend:
            {
                var (routine, moment, avecBase, _) = LocateRoutine(ecoule);
                pose = BlendFromStart(ComputePose(routine, moment, t, avecBase), ecoule, Fondu);
                break;
            }
            case State.VaDanser:
            {
                // Eases from the waiting spot to the dance spot over 0.7 s.
                float avance = Smoothstep(Math.Clamp(ecoule / VersDanse, 0f, 1f));
                pose = BlendFromStart(MakePose(Accueil + (Piste - Accueil) * avance, -1, ecoule, false), ecoule, Fondu);
                break;
            }
            case State.Danse:
                Tick(t);
                // Tick advances the dance phrase before the pose for the current beat is taken.
                pose = BlendFromStart(PoseAt(BeatDetector.GetSmoothedBeat(DateTime.Now), t), ecoule, Fondu);
                danse = true;
                break;
            case State.RetourMur:
            {
                // The walk back takes 0.55 s; from 0.5 s it fades into the end pose of the routine
                // SetState will start from.
                float retour = Smoothstep(Math.Clamp(ecoule / 0.55f, 0f, 1f));
                CharacterFigure marche = MakePose(Piste + (Accueil - Piste) * retour, 1, ecoule, false);
                float fondu = Math.Clamp((ecoule - 0.5f) / Fondu, 0f, 1f);
                pose = BlendFromStart(fondu > 0f
                    ? CharacterFigure.Blend(marche, ComputePose(RoutineAt(ProchainDepart), DureeRoutine[(int)RoutineAt(ProchainDepart)], t, false), Smoothstep(fondu))
                    : marche, ecoule, Fondu);
                break;
            }
            case State.Part:
            {
                float origine = aDepart ? depart.Hanche.X : Accueil;
                float course = Math.Clamp((ecoule - 0.12f) / 1.13f, 0f, 1f);
                // The figure starts at its last hip position and accelerates quadratically. At
                // course 1 the x position is -Pause, fully off the panel on the left.
                float x = origine - (origine + Pause) * course * course;
                DrawDust(g, origine, ecoule);
                if (ecoule > 0.12f)
                    DrawRail(g, x, course);
                pose = BlendFromStart(MakePose(x, -1, ecoule, ecoule > 0.12f), ecoule, 0.15f);
                break;
            }
            case State.Revient:
            {
                // The figure enters from x = -16 and reaches the waiting spot at 1.5 s. It has no
                // start-pose blend, since the previous state was off-panel.
                float arrivee = Smoothstep(Math.Clamp(ecoule / 1.5f, 0f, 1f));
                CharacterFigure marche = MakePose(-16f + (Accueil + 16f) * arrivee, 1, ecoule, false);
                float fondu = Math.Clamp((ecoule - 1.4499999f) / 0.35f, 0f, 1f);
                pose = fondu > 0f
                    ? CharacterFigure.Blend(marche, ComputePose(RoutineAt(ProchainDepart), 0f, t, false), Smoothstep(fondu))
                    : marche;
                break;
            }
        }

        if (pose is CharacterFigure figure)
        {
            // The clamped pose is drawn and stored, so later blends and hit tests use the same
            // shape.
            CharacterFigure corps = ClampNeck(figure);
            DrawFigure(g, corps, t);
            if (etat == State.Attend)
            {
                var (routine, moment, avecBase, visite) = LocateRoutine(ecoule);
                DrawActivity(g, corps, routine, moment, t, avecBase);
                if (visite)
                    DrawFigure(g, corps, moment - DureeRoutine[(int)routine], t);
                if (visite != enVisite)
                {
                    enVisite = visite;
                    // Bounds change through BeginInvoke rather than in the middle of this paint.
                    if (!zonePleine.IsEmpty)
                        BeginInvoke(new Action(UpdateBounds));
                }
            }
            if (danse)
            {
                DrawNotes(g, corps, BeatDetector.GetSmoothedBeat(DateTime.Now));
                DrawKickTrails(g, corps, BeatDetector.GetSmoothedBeat(DateTime.Now));
            }
            // The stored pose is used for hit testing, bounds shifts and the next state's blend.
            derniere = corps;
            aDerniere = true;
        }
        else
        {
            aDerniere = false;
        }
        g.Restore(etatGraphique);
        appuiLong.Draw(g);
    }

    private CharacterFigure BlendFromStart(CharacterFigure pose, float ecoule, float duree = Fondu)
    {
        // After duree has passed, or with no start pose, the target pose is used as is. At half of
        // duree the eased weight is 0.5.
        if (!aDepart || !(ecoule < duree))
            return pose;
        return CharacterFigure.Blend(depart, pose, Smoothstep(Math.Clamp(ecoule / duree, 0f, 1f)));
    }

    private Pen CreateInkPen() =>
        new(Encre, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };

    private static CharacterFigure ClampNeck(CharacterFigure f)
    {
        float dx = f.Tete.X - f.Cou.X;
        float dy = f.Tete.Y - f.Cou.Y;
        float longueur = (float)Math.Sqrt(dx * dx + dy * dy);
        // Keeps the head within 3.7 units of the neck in the same direction; a head 7.4 units
        // straight above is moved to 3.7 above.
        if (longueur > 3.7f)
            f.Tete = new PointF(f.Cou.X + dx / longueur * 3.7f, f.Cou.Y + dy / longueur * 3.7f);
        return f;
    }

    /// <summary>
    /// Draws with the current ink colour and this figure's emblem.
    /// </summary>
    private void DrawFigure(Graphics g, CharacterFigure f, float t) => DrawFigure(g, f, t, Encre, chapeau);
}
