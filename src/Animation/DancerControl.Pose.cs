/*
 * Turns a prop and a time into joint positions for a stick figure, draws that figure, and draws
 * each prop's extras over it. ComputePose compares the time with the prop's DureeRoutine entry:
 * before that point the prop routine's Envelope weights move hands, head and hip, and after it
 * idle or dancing gestures take over. Weights are blended with Lerp, and later overrides replace
 * earlier targets. Legs come from ComputeLegTargets and the two-segment solver SolveElbow. The
 * book helpers share corner geometry between the hand pose and the book drawing.
 */
using App.Drawing;
using ClaudeRunner;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Animation;

internal sealed partial class DancerControl : Control {

  /// <summary>
  /// Strokes the limbs as polylines with round caps and joins, then fills the head and places the
  /// emblem on it.
  /// </summary>
  private void DrawFigure(Graphics graphics, CharacterFigure figure, float time, Color color,
                          Emblem emblem) {
    using Pen pen = new(color, 2.2f) {
      StartCap = LineCap.Round,
      EndCap = LineCap.Round,
      LineJoin = LineJoin.Round
    };
    graphics.DrawLines(pen, [figure.Hanche, figure.GenouA, figure.PiedA]);
    // The second leg starts 0.5 left of and 0.2 below the hip, so the two legs do not leave from
    // the same point.
    graphics.DrawLines(pen,
                       [new PointF(figure.Hanche.X - 0.5f, figure.Hanche.Y + 0.2f), figure.GenouB,
                        figure.PiedB]);
    graphics.DrawLine(pen, figure.Hanche, figure.Cou);
    graphics.DrawLines(pen, [figure.Epaule, figure.CoudeA, figure.MainA]);
    graphics.DrawLines(pen, [figure.Epaule, figure.CoudeB, figure.MainB]);
    using SolidBrush brush = new(color);
    // The head is a filled circle of diameter 8.4 centred on Tete.
    graphics.FillEllipse(brush, figure.Tete.X - 4.2f, figure.Tete.Y - 4.2f, 8.4f, 8.4f);
    // Any Sens of zero or more faces the emblem +1; ComputePose always sets Sens to −1.
    Emblems.Draw(graphics, emblem, figure.Tete.X, figure.Tete.Y, figure.Sens >= 0f ? 1 : -1, time);
  }


  /// <summary>
  /// Builds every joint from weights in the 0..1 range. Prop weights apply only while time is below
  /// the prop's DureeRoutine entry. Idle weights (glance, yawn, tap) and dancing weights (lean,
  /// nod, stretch) apply only after it.
  /// </summary>
  private CharacterFigure ComputePose(Prop prop, float time, float phase, bool dancing = false) {
    Pulse pulse = new() { Time = time };
    // sinceEnd is negative during the routine and counts up from zero once it ends.
    float ground = Sol, wall = Mur, sinceEnd = pulse.Time - DureeRoutine[(int)prop];
    bool finished = sinceEnd >= 0f;
    // The dancing gestures are timed from the routine's end: lean at 0.6, nod at 13 and stretch at
    // 13.5.
    float lean = dancing && finished ? Envelope(sinceEnd, 0.6f, 1.6f, 10.6f, 0.25f) : 0f;
    float nod = dancing && finished ? Envelope(sinceEnd, 13f, 0.08f, 0.25f, 0.4f) : 0f;
    float stretch = dancing && finished ? Envelope(sinceEnd, 13.5f, 0.5f, 0.6f, 0.6f) : 0f;
    // Breathing cross-fades as lean grows. It goes from a 0.45-amplitude sine to a slower
    // 0.85-amplitude sine at phase × 1.05. The faster sine drops from frequency 2.2 to 1.6 once
    // sinceEnd passes 3.2.
    float breath = (float)Math.Sin(phase * (finished && sinceEnd > 3.2f ? 1.6 : 2.2)) * 0.45f *
                    (1f - lean) +
                MathF.Sin(phase * 1.05f) * 0.85f * lean;
    // + binds tighter than &, so this tests whether tourMoment + graine is even. For example, 3 +
    // 4 = 7 gives false, which lets glance, yawn and tap play on that round.
    bool altRound = (tourMoment + graine & 1) == 0;
    float glance = finished && !dancing && !altRound ? Envelope(sinceEnd, 0f, 0.4f, 2f, 0.4f) : 0f;
    float yawn = finished && !dancing && !altRound ? Envelope(sinceEnd, 9.6f, 0.35f, 1.3f, 0.35f) : 0f;
    // Between sinceEnd 5.9 and 7.7, |sin| with a period of 0.4 gives 4.5 bounces, lifting footA by
    // up to 1.6.
    float tap = finished && !dancing && !altRound && sinceEnd > 5.9f && sinceEnd < 7.7f
                    ? Math.Abs((float)Math.Sin((sinceEnd - 5.9f) * Math.PI *
                                               2.5)) *
                          1.6f
                    : 0f;
    // These flags drop once the routine ends. playing is not gated this way and also chooses
    // handA's grip offset.
    bool smoking = prop == Prop.Cigarette && !finished;
    bool onPhone = prop == Prop.Telephone && !finished;
    bool chewing = prop == Prop.ChewingGum && !finished;
    bool vaping = prop == Prop.Vapoteuse && !finished;
    bool reading = prop == Prop.Livre && !finished;
    bool holdsDevice = (prop is Prop.Telephone or Prop.Jeu or Prop.Video or Prop.Crew) && !finished;
    bool playing = prop == Prop.Jeu || prop == Prop.Video;
    float routineLength = DureeRoutine[(int)prop];
    float flick = smoking ? Envelope(pulse.Time, 12.95f, 0.22f, 0.05f, Fondu) : 0f;
    float stub = smoking ? Envelope(pulse.Time, 13.3f, 0.4f, 2.55f, 0.5f) : 0f;
    float deviceUp = holdsDevice ? Envelope(pulse.Time, 0.2f, VersMur, routineLength - 2.8f, VersMur) : 0f;
    float reactionStart = GetActivityOffset(prop);
    // When SceneRenderer.IsAdvanced reports true for this prop's frame count, the laugh below
    // stays at zero.
    bool advancedVideo = prop == Prop.Video &&
                       ClaudeRunner.SceneRenderer.IsAdvanced(PickFrameCount(prop));
    // The laugh bounces four times per time unit, starting at the prop's GetActivityOffset, and
    // lowers the shoulders, neck and head.
    float laugh = holdsDevice && !advancedVideo ? Math.Abs(MathF.Sin((pulse.Time - reactionStart) * MathF.PI * 4f)) *
                                 Envelope(pulse.Time, reactionStart, 0.15f, 1.1f, 0.15f)
                               : 0f;
    // The first matching case wins: the phone window at 9, then a window for Jeu and Video lasting
    // routineLength − 3.4, then a Crew window at 3.6.
    float bothHands = onPhone ? Envelope(pulse.Time, 9f, 0.4f, 3.1f, 0.4f)
               : (playing & holdsDevice) ? Envelope(pulse.Time, VersDanse, 0.5f, routineLength - 3.4f, 0.5f)
               : prop == Prop.Crew & holdsDevice ? Envelope(pulse.Time, 3.6f, Fondu, 1f, Fondu)
                                         : 0f;
    float bookUp = reading ? Envelope(pulse.Time, 0.2f, VersMur, routineLength - 2.8f, VersMur) : 0f;
    if (reading) {
      PagesTournees.Max(pulse.Bump);
    }
    // Inverting the holding window keeps the vape hand lowered before and after the puffing span.
    // The vape's glow is drawn with the same window in DrawVapeGlow.
    float lowerVape = vaping ? 1f - Envelope(pulse.Time, 0.1f, 0.6f, routineLength - 1.9f, 0.6f) : 0f;
    float unwrap = chewing ? Envelope(pulse.Time, 0.1f, 0.9f, 1.4f, 0.6f) : 0f;
    float toMouth = chewing ? Envelope(pulse.Time, 1.2f, 0.5f, 0.4f, 0.5f) : 0f;
    // Chewing shakes the head vertically at phase × 11, but only inside the two windows starting
    // at 2.6 and 10.5.
    float chew = chewing
                       ? MathF.Sin(phase * 11f) * Fondu *
                             Math.Max(Envelope(pulse.Time, 2.6f, Fondu, 3.3f,
                                                Fondu),
                                      Envelope(pulse.Time, 10.5f, Fondu, 3.1f, Fondu))
                       : 0f;
    float bubble = chewing ? Envelope(pulse.Time, 6.5f, 0.4f, 2.9f, 0.2f) : 0f;
    float pop = chewing ? Envelope(pulse.Time, 9.8f, 0.06f, 0.12f, 0.45f) : 0f;
    // Takes the largest Pulse weight over the puff times, so overlapping puffs do not add
    // together.
    float exhale = smoking ? Souffles.Max(pulse.Rise)
               : vaping ? SoufflesVape.Max(pulse.Settle)
                    : 0f;
    // Crouch lasts from just after AuSol until Visse and releases over Remis − Visse,
    // matching the leg's trip to the ground in ComputeLegTargets.
    float crouch = smoking ? Envelope(pulse.Time, AuSol + 0.1f, 0.35f, Visse - AuSol - 0.1f,
                                      Remis - Visse) : 0f;
    // While the foot is planted, the sine runs 3 full cycles every 1.2. It shifts the hip by 0.4
    // and the foot by 0.45 per unit.
    float grind = smoking && pulse.Time >= PiedPose && pulse.Time < Visse
                       ? MathF.Sin((pulse.Time - PiedPose) / 1.2f * MathF.PI * 6f)
                       : 0f;
    // Screen y grows downward, so positive crouch and lean terms lower the hip.
    PointF hip = new(wall - 5.9f + 0.4f * grind - 1.6f * crouch,
                    ground - 9f + VersMur * lean + 0.6f * crouch);
    float dip = laugh * 0.5f;
    float rise = 1f * lean - 0.5f * nod;
    PointF shoulder = new(wall - 2.7f, ground - 16.5f + breath - dip + rise);
    PointF neck = new(wall - 2.1f, ground - 18.4f + breath - dip + rise);
    // Each of these weights tips the head forward; only the strongest counts, moving the head up
    // to 1.6 left and 1.3 down.
    float bow = Math.Max(
        Math.Max(glance, Math.Max(deviceUp * 0.85f, bookUp * 0.95f)),
        stub * 0.9f);
    PointF head = new(wall - 4.6f - 1.6f * bow + 0.5f * yawn + 0.6f * pop +
                                        Fondu * bubble + 0.4f * exhale - 3f * lean,
                    ground - 22.6f + breath - dip + 1.3f * bow - 0.5f * yawn -
                                        0.5f * pop - 0.4f * laugh + chew - 0.5f * exhale +
                                        3.4f * lean - 1.3f * nod -
                                        VersMur * stretch);
    // DrawActivity uses the same mouth offset from Tete, so smoke and props meet the hand targets.
    PointF mouth = new(head.X - 3.6f, head.Y + 2.2f);
    // The flick weight moves the resting cigarette hand out to the flick position.
    PointF restHand = Lerp(new PointF(wall - 9.5f, ground - 10f),
                           new PointF(wall - VisitePart, ground - 8.2f), flick);
    // Smoking makes four trips to the mouth, at 0, 5.6, 8.2 and 10.8; overlapping windows take the
    // larger weight.
    float handToMouth = smoking
                            ? Math.Max(Envelope(pulse.Time, 0f, 0.9f, 2.1f, 0.6f),
                                       Math.Max(Envelope(pulse.Time, 5.6f, 0.5f, VersMur, 0.5f),
                                                Math.Max(Envelope(pulse.Time, 8.2f, 0.5f, VersMur, 0.5f),
                                                         Envelope(pulse.Time, 10.8f, 0.5f, VersMur, 0.5f))))
                        : vaping ? SoufflesVape.Max(pulse.LateRise)
                                 : toMouth;
    float light = smoking ? Envelope(pulse.Time, 0.9f, 0.4f, 0.9f, 0.4f) : 0f;
    PointF otherRest = new(wall - 9f, ground - VisitePart);
    PointF lighterAt = new(mouth.X - 6.5f, mouth.Y + 1.5f);
    PointF chin = new(head.X - 5.2f, head.Y + 4.2f);
    // The device bob fades out as bothHands approaches 1.
    PointF devicePos = new(head.X - HauteurLivre,
                           head.Y + 7.2f + (float)Math.Sin(phase * 3.1) * 0.25f * (1f - bothHands));
    PointF pocket = new(wall - 11f, ground - 13f);
    PointF footA = new(wall - 13.2f, ground - tap);
    PointF bookHold = new(head.X - 6.6f, head.Y + 8.2f + MathF.Sin(phase * 1.7f) * 0.15f);
    float pageTurn = reading ? FindPageTurn(pulse.Time) : -1f;
    // The first nonzero weight picks handB's target. With every weight at zero it rests, because
    // Lerp toward chin with glance = 0 returns otherRest.
    PointF handB = light > 0f ? Lerp(otherRest, lighterAt, light)
                 : deviceUp > 0f ? Lerp(otherRest, devicePos, deviceUp)
                 : bookUp > 0f ? Lerp(otherRest, bookHold, bookUp)
                 : unwrap > 0f ? Lerp(otherRest, pocket, unwrap)
                               : Lerp(otherRest, chin, glance);
    // handA blends from rest toward the mouth, then toward a grip beside the device, weighted by
    // bothHands.
    PointF handA = Lerp(Lerp(restHand, mouth, handToMouth),
                        playing ? new PointF(devicePos.X + VersDanse, devicePos.Y + 1f)
                                : new PointF(devicePos.X + VersMur, devicePos.Y + 0.6f),
                        bothHands);
    // While reading, handA follows the page corner of the book held at bookHold, which handB also
    // targets.
    if (bookUp > 0f) {
      handA = Lerp(handA, PageCorner(bookHold, pageTurn), bookUp);
    }
    if (lowerVape > 0f) {
      handA = Lerp(handA, new PointF(wall - 7.6f, ground - 8.6f), lowerVape);
    }
    float raiseB = Math.Max(Math.Max(light, glance),
                            Math.Max(Math.Max(deviceUp, bookUp), unwrap));
    PointF elbowA = Lerp(new PointF(wall - 5.5f, ground - VisitePart),
                         new PointF(wall - 8.5f, ground - 12.5f),
                         Math.Max(Math.Max(handToMouth, bothHands), bookUp));
    PointF elbowB = Lerp(new PointF(wall - 4.5f, ground - 11.5f),
                         new PointF(wall - 8.5f, ground - 15f), raiseB);
    // Applied last, so dancing poses override every earlier hand and elbow target.
    if (lean > 0f || stretch > 0f) {
      handA = Lerp(Lerp(handA, new PointF(wall - 8f, ground - 11.2f + rise), lean),
                   new PointF(wall - 7f, ground - 30.5f), stretch);
      handB = Lerp(Lerp(handB, new PointF(wall - 9.4f, ground - 12.4f + rise), lean),
                   new PointF(wall - 9.5f, ground - 29.8f), stretch);
      elbowA = Lerp(elbowA, new PointF(wall - 4.8f, ground - 23.5f), stretch);
      elbowB = Lerp(elbowB, new PointF(wall - 7.2f, ground - 23.5f), stretch);
    }
    // Passing −1 keeps the second leg at rest, because −1 is before AuSol in
    // ComputeLegTargets.
    var (kneeB, footB) = ComputeLegTargets(smoking ? pulse.Time : -1f, grind, hip);
    // kneeA is solved against footA, which stays fixed apart from the tap lift.
    PointF kneeA = SolveElbow(hip, footA);
    kneeA.Y -= 0.6f * lean;
    return new CharacterFigure {
      Hanche = hip,
      Cou = neck,
      Tete = head,
      Epaule = shoulder,
      GenouA = kneeA,
      PiedA = footA,
      GenouB = kneeB,
      PiedB = footB,
      CoudeA = elbowA,
      MainA = handA,
      CoudeB = elbowB,
      MainB = handB,
      Sens = -1f
    };
  }


  /// <summary>
  /// Steps the foot through rest, lift, drop, grind and return, using AuSol, PiedLeve, PiedPose,
  /// Visse and Remis in time order, then solves the knee toward it. Any time outside AuSol..Remis,
  /// including the −1 passed for non-smokers, stays at rest.
  /// </summary>
  private (PointF, PointF) ComputeLegTargets(float time, float wiggle, PointF hip) {
    float ground = Sol;
    PointF rest = new(Mur - 10.9f, ground - Fondu);
    // The planted foot sits 2.6 right of MegotSolX, where DrawActivity draws the glint after the
    // routine.
    float buttX = MegotSolX + 2.6f;
    PointF lifted = new(buttX + 0.9f, ground - 6.2f), planted = new(buttX, ground - 0.25f);
    PointF foot;
    if (time < AuSol || time >= Remis) {
      foot = rest;
    } else if (time < PiedLeve) {
      foot = Lerp(rest, lifted, Smoothstep((time - AuSol) / 0.5f));
    } else if (time < PiedPose) {
      // Squaring the progress makes the foot accelerate as it drops onto planted.
      foot = Lerp(lifted, planted, MathF.Pow((time - PiedLeve) / 0.15f, 2f));
    } else if (time < Visse) {
      foot = new PointF(planted.X + 0.45f * wiggle, planted.Y);
    } else {
      float back = Smoothstep((time - Visse) / 0.45f);
      foot = Lerp(planted, rest, back);
      // The return path arcs upward by DureeRetour at its midpoint, where back is 0.5 and the sine
      // peaks.
      foot.Y -= DureeRetour * MathF.Sin(back * MathF.PI);
    }
    return (SolveElbow(hip, foot), foot);
  }


  /// <summary>
  /// Solves a joint for segments of 6.4 and 5.4 by the law of cosines. For a hip at (0,0) and a
  /// foot at (0,10), along = 5.59 and height ≈ 3.12, so the joint lands at (−3.12, 5.59).
  /// </summary>
  private static PointF SolveElbow(PointF from, PointF to) {
    const float upper = 6.4f, lower = 5.4f;
    float dx = to.X - from.X, dy = to.Y - from.Y;
    // The clamp sits just under 6.4 + 5.4 = 11.8, so far targets leave a slight bend. Very near
    // targets give a negative square-root input, which the Max below clamps to a height of zero.
    float distance = Math.Clamp(MathF.Sqrt(dx * dx + dy * dy), 0.5f, 11.79f);
    float dirX = dx / MathF.Max(0.01f, MathF.Sqrt(dx * dx + dy * dy)),
          dirY = dy / MathF.Max(0.01f, MathF.Sqrt(dx * dx + dy * dy));
    float along = (upper * upper - lower * lower + distance * distance) / (2f * distance),
          height = MathF.Sqrt(MathF.Max(0f, upper * upper - along * along));
    float perpX = dirY, perpY = -dirX;
    // Flips the perpendicular so that its x + y is never positive, which keeps every bend on the
    // same side.
    if (-perpX - perpY < 0f) {
      perpX = -perpX;
      perpY = -perpY;
    }
    return new PointF(from.X + dirX * along + perpX * height,
                      from.Y + dirY * along + perpY * height);
  }


  /// <summary>
  /// Before the routine ends, dispatches to one helper per prop. After it, draws the cigarette
  /// glint and then either floating symbols when dancing or the watch glance.
  /// </summary>
  private void DrawActivity(Graphics graphics, CharacterFigure figure, Prop prop, float time, float phase,
                            bool dancing = false) {
    float sinceEnd = time - DureeRoutine[(int)prop];
    if (sinceEnd >= 0f) {
      // The glint stays at full strength until sinceEnd 4, then fades to zero at 8.
      if (prop == Prop.Cigarette && sinceEnd < 8f) {
        DrawGlint(graphics, MegotSolX, Sol,
                  1f - Smoothstep(Math.Clamp((sinceEnd - 4f) / 4f, 0f, 1f)), phase, 1f);
      }
      if (dancing) {
        DrawFloatingSymbols(graphics, figure, sinceEnd);
        return;
      }
      float glance = Envelope(sinceEnd, 0f, 0.4f, 2f, 0.4f);
      // The watch appears only while the glance weight is above 0.2.
      if (glance <= 0.2f) {
        return;
      }
      DrawWristWatch(graphics, figure, glance, phase);
      DrawClockFace(graphics, figure,
                    Envelope(sinceEnd, 0.35f, 0.35f, 1.6f, Fondu));
      return;
    }
    PointF mouth = new(figure.Tete.X - 3.6f, figure.Tete.Y + 2.2f);
    switch (prop) {
      case Prop.Cigarette:
        DrawArms(graphics, figure, time, phase, mouth);
        break;
      case Prop.Telephone:
        DrawFaceEffects(graphics, figure, time, phase);
        break;
      case Prop.ChewingGum:
        DrawHeartsAndStars(graphics, figure, time, phase, mouth);
        break;
      case Prop.Vapoteuse:
        DrawVapeGlow(graphics, figure, time, phase, mouth);
        break;
      case Prop.Livre:
        DrawPose(graphics, figure, time, phase);
        break;
      // Jeu, Video and Crew all fall through to DrawCharacter.
      default:
        DrawCharacter(graphics, figure, prop, time, phase);
        break;
    }
  }


  /// <summary>
  /// Start times for the device laugh in ComputePose; the Telephone and all other props use 6.
  /// </summary>
  private static float GetActivityOffset(Prop prop) {
    return prop switch {
      Prop.Crew => 8.6f,
      Prop.Video => 9.4f,
      Prop.Jeu => 10.9f,
      _ => 6f
    };
  }


  /// <summary>
  /// Draws the vape stick and its LED at handA, then one smoke effect per entry in SoufflesVape.
  /// </summary>
  private void DrawVapeGlow(Graphics graphics, CharacterFigure figure, float time, float phase, PointF mouth) {
    Window window = new() { Time = time };
    float holding = Envelope(time, 0.1f, 0.6f, DureeRoutine[3] - 1.9f, 0.6f);
    bool puffing = SoufflesVape.Any(window.IsWithin);
    if (holding > 0.15f) {
      // Alpha ramps in as holding goes from 0.15 to 0.55. For example, holding 0.35 gives 0.5 ×
      // 255 = 127.
      int alpha = (int)(255f * Math.Clamp((holding - 0.15f) / 0.4f, 0f, 1f));
      PointF tip = new(figure.MainA.X - 3.6f, figure.MainA.Y - 0.9f);
      using (Pen body = new(Color.FromArgb(alpha, 70, 76, 92), 2f) {
        StartCap = LineCap.Round,
        EndCap = LineCap.Round
      }) {
        graphics.DrawLine(body, Lerp(figure.MainA, tip, 0.25f), tip);
      }
      using Pen mouthpiece = new(Color.FromArgb(alpha, 30, 32, 40), 1.4f) { StartCap = LineCap.Round };
      graphics.DrawLine(mouthpiece, figure.MainA, Lerp(figure.MainA, tip, Fondu));
      // While inside a puff window the LED flickers between 0.5 and 1; otherwise it stays at 0.35.
      float glow = puffing ? 0.75f + 0.25f * MathF.Sin(phase * 18f) : 0.35f;
      using (SolidBrush halo = new(Color.FromArgb(
          (int)(alpha * 0.35f * glow), 120, 170, 255))) {
        graphics.FillEllipse(halo, tip.X - 2.2f, tip.Y - 2.2f, 4.4f, 4.4f);
      }
      using (SolidBrush led = new(
                 Color.FromArgb((int)(alpha * glow), 140, 200, 255))) {
        graphics.FillEllipse(led, tip.X - 0.6f, tip.Y - 0.6f, 1.2f, 1.2f);
      }
    }
    for (int index = 0; index < SoufflesVape.Length; index++) {
      // Each puff plays over 2.8 time units; the second entry blows rings and every other entry
      // blows a cloud.
      float progress = (time - SoufflesVape[index]) / 2.8f;
      if (progress <= 0f || progress >= 1f) {
        continue;
      }
      if (index == 1) {
        DrawRings(graphics, mouth, progress);
      } else {
        DrawSmokePuffs(graphics, mouth, progress, phase);
      }
    }
  }


  /// <summary>
  /// Draws seven staggered blobs drifting left and up from the mouth, each growing and fading.
  /// </summary>
  private static void DrawSmokePuffs(Graphics graphics, PointF mouth, float progress, float phase) {
    for (int index = 0; index < 7; index++) {
      const float part = 0.06f;
      // Blob i starts at progress 0.06·i, and all blobs end at progress 1. For blob 3 at progress
      // 0.59, local is 0.41 / 0.82 = 0.5.
      float local = Math.Clamp((progress - index * part) / (1f - index * part), 0f,
                                     1f);
      if (local <= 0f) {
        continue;
      }
      // Cubic ease-out moves blobs fast at first. Alpha ramps in over the first sixth of local,
      // then fades out.
      float eased = 1f - MathF.Pow(1f - local, 3f),
            x = mouth.X - 1.5f - eased * (5f + index * 1.3f) +
                                     MathF.Sin(phase * 1.7f + index) * 0.6f * local,
            y = mouth.Y - eased * (2.5f + index * 0.9f) - local * local * 4f,
            radius = 1.2f + eased * (2.4f + index % 3 * VersDanse);
      using SolidBrush brush = new(
          Color.FromArgb((int)(120f * (1f - local) *
                                          Math.Min(1f, local * 6f)),
                         215, 220, 235));
      graphics.FillEllipse(brush, x - radius, y - radius, radius * 2f, radius * 2f);
    }
  }


  /// <summary>
  /// Draws three rings starting 0.18 apart, each lasting 0.64 of the puff, so the last ring ends
  /// exactly at progress 1.
  /// </summary>
  private static void DrawRings(Graphics graphics, PointF mouth, float progress) {
    for (int index = 0; index < 3; index++) {
      const float part = 0.18f;
      float local = Math.Clamp((progress - index * part) / 0.64f, 0f,
                                     1f);
      if (local <= 0f || local >= 1f) {
        continue;
      }
      float x = mouth.X - 2f - local * 13f, y = mouth.Y - local * 3.5f;
      float radius = VersMur + local * 2.6f;
      using Pen pen = new(
          Color.FromArgb((int)(200f * (1f - local)), 220, 225, 240),
          0.9f * (1f - local * 0.5f));
      // The narrow ellipse, 1.1r wide and 2r tall, widens and thins as it drifts 13 left and 3.5
      // up.
      graphics.DrawEllipse(pen, x - radius * 0.55f, y - radius, radius * 1.1f,
                             radius * 2f);
    }
  }


  /// <summary>
  /// Draws the book at MainB, which ComputePose moves to bookHold while bookUp rises, plus a brief
  /// text label.
  /// </summary>
  private void DrawPose(Graphics graphics, CharacterFigure figure, float time, float phase) {
    float routineLength = DureeRoutine[4],
          bookUp = Envelope(time, 0.2f, VersMur, routineLength - 2.8f, VersMur);
    if (bookUp < 0.15f) {
      return;
    }
    // The book opens as bookUp goes from 0.15 to 0.55.
    float open = Math.Clamp((bookUp - 0.15f) / 0.4f, 0f, 1f);
    DrawBook(graphics, figure.MainB, open, FindPageTurn(time), phase);
    // The label rises 3 and fades out over the one time unit from 12.6.
    if (time > 12.6f && time < 13.6f) {
      float fade = (time - 12.6f) / 1f;
      using SolidBrush brush = new(Color.FromArgb(
          (int)(240f * (1f - fade)), 255, 220, 120));
      graphics.DrawString("x1.5", PoliceNote, brush, figure.Tete.X - 6f,
                             figure.Tete.Y - VisitePart - fade * 3f);
    }
  }


  /// <summary>
  /// Returns the Elapsed value of the first page turn that passes IsInUnitRange. It returns −1 when
  /// none does, which PageCorner treats as a resting hand.
  /// </summary>
  private static float FindPageTurn(float time) {
    Progress2 progress = new() { Time = time };
    return PagesTournees.Select(progress.Elapsed).FirstOrDefault(Predicates.Instance.IsInUnitRange, -1f);
  }


  /// <summary>
  /// Returns spine bottom, spine top, cover top, cover bottom, page top and page bottom, all offset
  /// from the holding hand.
  /// </summary>
  private static (PointF, PointF, PointF, PointF, PointF, PointF)
      BuildBookCorners(PointF
            hand) {
    PointF spineBottom = new(hand.X - 2.2f, hand.Y + 1f),
           spineTop = new(spineBottom.X + 0.5f, spineBottom.Y - 6.2f);
    SizeF depth = new(3.3f, 0.7f), spread = new(4.785f, -1.1f);
    return (spineBottom, spineTop, spineTop + depth, spineBottom + depth, spineTop + spread,
            spineBottom + spread);
  }


  private static PointF BookPoint(PointF hand, float progress) {
    var (_, _, coverTop, _, pageTop, _) = BuildBookCorners(hand);
    float eased = Smoothstep(Math.Clamp(progress, 0f, 1f));
    // The arc lifts the point by up to 2.1 at mid-turn so the page curls over instead of sliding
    // flat.
    float arc = MathF.Sin(eased * MathF.PI);
    float x = Lerp(pageTop, coverTop, eased).X + 0.75f * arc;
    float y = Lerp(pageTop, coverTop, eased).Y - 2.1f * arc;
    return new PointF(x, y);
  }


  /// <summary>
  /// Places handA's target on the book. For any turn of zero or below, the target rests 42% down
  /// the cover edge.
  /// </summary>
  private static PointF PageCorner(PointF hand, float turn) {
    var (_, _, coverTop, coverBottom, _, _) = BuildBookCorners(hand);
    PointF rest = Lerp(coverTop, coverBottom, 0.42f) + new SizeF(0.3f, 0f);
    if (turn <= 0f) {
      return rest;
    }
    // reach peaks at turn ≈ 0.43 and is back to zero by turn ≈ 0.87, so the hand goes out to the
    // page and returns before the turn completes.
    float reach = MathF.Sin(Math.Clamp(turn * 1.15f, 0f, 1f) * MathF.PI);
    return Lerp(rest, BookPoint(hand, Math.Clamp(turn - 0.05f, 0f, 1f)) + new SizeF(0.2f, 0.5f),
                     reach * 0.85f);
  }
}
