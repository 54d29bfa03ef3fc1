/*
 * Plays a worker's scripted actions along a timeline and freezes the single frame that a chosen
 * instant falls into. It also holds small helper objects and value types used to draw gauges, set
 * rope and shadow progress, and filter old entries. BeaconAnimator appends segments one after
 * another by advancing Time. The first segment whose end passes tau calls its callback with the
 * partial progress and captures an ImageBalisage; later segments only advance Time. Callbacks such
 * as those of PiquetState and RopeShadowUpdater write into a shared Snapshot, and each segment
 * ends by calling them with the end value, so the next segment starts from the completed state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace App.Drawing;

internal static partial class SceneRenderer2
{
    /// <summary>
    /// Carries the snapshot and stake index that the hammer cycle's progress callbacks write into,
    /// with Owner supplying the speed factor.
    /// </summary>
    private sealed class PiquetState
    {
        public Snapshot Worker;
        public int piquet;
        public BeaconAnimator Owner;

        /// <summary>
        /// Shows the stake only in the second half of the reading segment: step 0.4 leaves it null,
        /// and step 0.6 sets it to 1.0.
        /// </summary>
        internal void SetPiquetStep(double step)
        {
            Worker.Piquets[piquet] = step > 0.5 ? 1.0 : null;
        }

        /// <summary>
        /// Three strokes land at step 1/6, 1/2 and 5/6, and each takes 0.05 of the step to
        /// complete; every finished stroke removes a third of the stake height. At step 0.6 the
        /// first two strokes are complete and the third has not started, so the stake stands at
        /// 1/3. The fall is then measured from the stroke at 0.5: 0.1 × 0.5 × vitesse, where 0.5 ×
        /// vitesse is the duration Animate gives the hammer segment.
        /// </summary>
        internal void UpdateHammerStroke(double step)
        {
            double strokes = 0.0;
            double? fall = null;
            for (int stroke = 0; stroke < 3; stroke++)
            {
                double start = (stroke + 0.5) / 3.0;          // heure d'application du coup i
                strokes += Math.Clamp((step - start) / 0.05, 0, 1);     // progression 0..1 du coup
                // Later strokes overwrite earlier ones, so the fall counts from the most recent
                // stroke that has begun.
                if (step >= start) fall = (step - start) * 0.5 * Owner.vitesse; // chute en heures de tâche
            }
            Worker.Piquets[piquet] = 1.0 - (strokes / 3.0);
            // Animate ends with step 1.0, which clears the fall so no impact remains after the
            // segment.
            Worker.Coup[piquet] = step >= 1.0 ? null : fall;
        }
    }

    private sealed partial class BeaconAnimator
    {
        /// <summary>L'instant à montrer, sur la même échelle que <see cref="Time"/>.</summary>
        public double tau;
        /// <summary>Facteur de durée de chaque segment (1 : vitesse normale).</summary>
        public double vitesse = 1.0;
        /// <summary>
        /// Configure builds a new array from CloneBeacon results, so the captured image does not
        /// share this array.
        /// </summary>
        public Snapshot[] balises = Array.Empty<Snapshot>();
        /// <summary>Position du poseur à la fin du dernier segment.</summary>
        public float x;
        /// <summary>Fin du dernier segment sur la ligne du temps.</summary>
        public double Time;
        /// <summary>L'image retenue : celle du segment que tau traverse, null tant qu'aucun ne l'a été.</summary>
        public ImageBalisage? Sign;

        /// <summary>Fige l'image du segment en cours, avec une copie des balises à cet instant.</summary>
        internal void Configure(float position, PoseKind pose, int sens, float? vise, double phase) =>
            Sign = new ImageBalisage(position, pose, sens, vise, phase, balises.Select(SelectorCache.Instance.CloneBeacon).ToArray(), false);

        /// <summary>
        /// True only while no image has been captured and tau lies before the end of the segment
        /// about to be appended. Since segments are appended in order, the first one ending after
        /// tau is the one captured.
        /// </summary>
        internal bool IsPending(double duration) => Sign is null && tau < Time + duration;

        /// <summary>
        /// Distances under half a unit add no segment and leave x and Time unchanged. Otherwise the
        /// duration is distance / BaVitesse, clamped to 0.2..1.7 and scaled by vitesse, so long
        /// moves are capped in time. onStep gets the eased, interpolated position before the
        /// capture, then always the target, so the shared state ends at the arrival point.
        /// </summary>
        internal void MoveTo(float target, Action<float> onStep = null)
        {
            float distance = Math.Abs(target - x);
            if (distance < 0.5f)
                return;

            double duration = Math.Clamp(distance / BaVitesse, 0.2, 1.7) * vitesse;
            if (IsPending(duration))
            {
                float position = SceneRenderer2.Lerp(x, target, (float)SceneRenderer2.Ease((tau - Time) / duration));
                onStep?.Invoke(position);
                // Direction is +1 when moving right and -1 when moving left. The running phase
                // grows by 14 per time unit elapsed in the segment.
                Configure(position, PoseKind.Court, target >= x ? 1 : -1, null, (tau - Time) * 14d);
            }
            Time += duration;
            x = target;
            onStep?.Invoke(target);
        }

        internal void Animate(double duration, PoseKind pose, int direction, float? offset, Action<double> onProgress = null)
        {
            duration *= vitesse;
            if (IsPending(duration))
            {
                double progress = (tau - Time) / duration;
                onProgress?.Invoke(progress);
                // For the hammer pose the phase starts at π/2 and sweeps 3π over the segment;
                // other poses use tau directly.
                Configure(x, pose, direction, offset, pose == PoseKind.Marteau ? Math.PI / 2 + progress * 3 * Math.PI : tau);
            }
            Time += duration;
            onProgress?.Invoke(1.0); // au bout du déplacement, la position est atteinte
        }

        /// <summary>
        /// Runs a 0.15 reading segment that makes the stake appear, then a 0.5 hammer segment that
        /// drives it in; Animate scales both durations by vitesse.
        /// </summary>
        internal void PlayHammerCycle(Snapshot snapshot, int stake, int direction)
        {
            var state = new PiquetState { Owner = this, Worker = snapshot, piquet = stake };
            Animate(0.15, PoseKind.Reading, direction, null, state.SetPiquetStep);
            Animate(0.5, PoseKind.Marteau, direction, null, state.UpdateHammerStroke);
        }
    }

    private sealed class RopeShadowUpdater
    {
        public Snapshot Target;
        public float gauche, Length;

        internal void SetRopeProgress(float position)
        {
            // Fraction of the rope laid out from gauche. Length is floored at 1, so a zero length
            // cannot divide by zero. With gauche 100, Length 200 and position 150, the result is
            // 0.25.
            Target.Cordeau = Math.Clamp((position - gauche) / Math.Max(1f, Length), 0f, 1f);
        }

        internal void SetShadow(double elapsed)
        {
            // Eases the elapsed time over AlCourse, held at 1 once the run is over.
            Target.Ombre = SceneRenderer2.Ease(Math.Clamp(elapsed / AlCourse, 0.0, 1.0));
        }
    }

    /// <summary>
    /// Shared drawing state, read by TeamBarDrawer and, through Owner, by the worker bars.
    /// </summary>
    private sealed class TeamBarContext
    {
        public Graphics Canvas;
        public RectangleF chef;
        public double global;
        public IReadOnlyList<TaskState> equipe;
        public double Time;
    }

    private sealed class LowPositionFilter
    {
        public float basse;

        /// <summary>
        /// Compares with a tolerance of one unit: a layout whose Top equals basse - 0.5 does not
        /// count.
        /// </summary>
        internal bool IsBelow(Layout layout) => layout.Top < basse - 1f;
    }

    private sealed class TeamBarDrawer
    {
        public Color couleur;
        public TeamBarContext Context;

        internal void Draw()
        {
            // Draws a gauge 6 units high along the top of the leader's rectangle, showing the
            // overall progress; it is marked active when any team member is working now.
            SceneRenderer2.DrawGauge(Context.Canvas, new RectangleF(Context.chef.X, Context.chef.Y, Context.chef.Width, 6f), Context.global, couleur, Context.equipe.Any(SelectorCache.Instance.IsWorkingNow), false, Context.Time, 1f, false);
        }
    }

    private sealed class WorkerBarContext
    {
        public TaskState Subject;
        public float presence;
        public RectangleF place;
        public TeamBarContext Owner;

        internal void Draw()
        {
            // The gauge's waiting flag is set only when the task is neither working, finished nor
            // failed.
            SceneRenderer2.DrawGauge(Owner.Canvas, new RectangleF(place.X, place.Y, place.Width, 6f), SceneRenderer2.GetProgress(Subject), SceneRenderer2.ItemColor(Subject),
            Subject.Travaille, !Subject.Travaille && !Subject.Fini && !Subject.Echec, Owner.Time, presence, Subject.Apres);
        }
    }

    private sealed class WorkerBarDrawer
    {
        public WorkerBarContext Owner;
        public RectangleF barre;

        /// <summary>
        /// Draws the same gauge as WorkerBarContext.Draw, but in the full barre rectangle instead
        /// of a 6-unit strip at place.
        /// </summary>
        internal void Draw()
        {
            SceneRenderer2.DrawGauge(Owner.Owner.Canvas, barre, SceneRenderer2.GetProgress(Owner.Subject), SceneRenderer2.ItemColor(Owner.Subject),
            Owner.Subject.Travaille, !Owner.Subject.Travaille && !Owner.Subject.Fini && !Owner.Subject.Echec, Owner.Owner.Time, Owner.presence, Owner.Subject.Apres);
        }
    }

    private sealed class StaleEntryFilter
    {
        public double maintenant;
        public Func<KeyValuePair<string, TeamTracker>, bool> Filter;

        /// <summary>
        /// An entry is stale once more than 120 time units have passed since it was last seen.
        /// </summary>
        internal bool IsStale(KeyValuePair<string, TeamTracker> entry) => maintenant - entry.Value.LastSeen > 120d;
        /// <summary>
        /// The entry expires once maintenant exceeds Item2 by more than AbymeDuree.
        /// </summary>
        internal bool IsExpired((string, double) entry) => maintenant > entry.Item2 + AbymeDuree;
    }

    /// <summary>
    /// MoveTo always captures with Court, and Marteau is the only pose that gets a sweeping phase
    /// in Animate.
    /// </summary>
    private enum PoseKind
    {
        Chef,
        Bravo,
        Marteau,
        Assis,
        Liste,
        Souci,
        Tape,
        Repos,
        Attend,
        Court,
        Montre,
        Reading,
        Pousse,
        Tire,
        Tient,
        Debout,
        Annonce,
        ArretNet,
        ArretNetAvecChoc,
        Bousculee,
        Chariot,
        Course,
        Doux,
        Ecrit,
        EnMonte,
        Immobile,
        Lit,
        Marche,
        Reflechit,
        Silex,
        Yeux,
    }

    public enum SceneStyle
    {
        Chantier,
        Atelier,
        Poste,
        Compact,
        Opération,
    }

    private enum BuildPhase
    {
        Attente,
        Travaille,
        Fini,
        Echec,
    }

    private enum MessageKind
    {
        Tache,
        Demande,
        Message,
        Requete,
    }

    private static class LabelSource
    {
        /// <summary>
        /// A single static selector shared by every caller; it is null until something assigns it.
        /// </summary>
        public static Func<TaskState, string> LabelSelector;
    }

    private struct StepCounter
    {
        public float Step;
    }

    private struct DrawingContext
    {
        public Graphics Canvas;
        public float CenterX;
        public float CenterY;
    }

    private struct Load2
    {
        public double Ratio;
        public int porteurs;
    }

    private struct Column
    {
        public float gauche;
        public float colonne;
        public Bay facade;
    }

    private struct Viewport
    {
        public Rectangle zone;
        public RectangleF View;
        public float ScaleX;
        public float ScaleY;
    }

    private struct Canvas2
    {
        public Graphics Canvas;
    }

    private struct Workstations
    {
        public Layout[] postes;
    }

    private struct ProgressState
    {
        public float Progress;
    }

    private struct Pace
    {
        public float Step;
    }

    private enum PoseKind2
    {
        Debout,
        Court,
        Assis,
        Chef,
        Montre,
        Plein,
        Marche,
    }

    public enum Equipment
    {
        Taches,
        Grue,
        Bande,
    }

    private enum Gesture
    {
        Court,
        Tend,
        Attend,
        Salue,
        Debout,
    }

    private struct Schedule
    {
        public double arrivee;
        public double cadence;
        public double premierDepart;
        public double periode;
        public long minimum;
        public float TaskX;
        public float Ground;
    }

    private struct Transform
    {
        public PointF centre;
        public float Cos;
        public float Sin;
        public float echelle;
    }

    private struct Area
    {
        public Rectangle zone;
    }

    private struct Wave2
    {
        public float X2;
        public float Length;
        public float amplitude;
        public int Index2;
    }

    private struct Span2
    {
        public float Start;
        public float End;
    }

    private struct Motion
    {
        public double Elapsed;
        public Graphics Canvas;
        public float Ground;
        public double Time;
        public Emblem casque;
    }
}
