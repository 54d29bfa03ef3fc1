/*
 * Holds the per-scene state that SceneRenderer2 animates and draws from: eased value transitions,
 * lane occupancy, a shared snapshot record, panel geometry and per-project visit bookkeeping.
 * PanelLayout computes every coordinate once from the zone's width and height. Transition
 * interpolates between two values through Ease over a time window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace App.Drawing;

internal static partial class SceneRenderer2
{
    /// <summary>Le passage d'une valeur à une autre, sur une durée.</summary>
    private sealed class Transition
    {
        public double Vu, Depart, MarcheDuree;
        public float? fromValue, Vers;
        public int Largeur;
        public bool Reflexion;
        public double Affichee = -1;
        /// <summary>
        /// Starting at negative infinity makes the window end at negative infinity, so IsActive is
        /// false and ValueAt returns the end value until a start time is set.
        /// </summary>
        public double MarcheLe = double.NegativeInfinity;

        public float ValueAt(double t)
        {
            if (fromValue is float start && Vers is float end)
                return t >= MarcheLe + MarcheDuree ? end : start + (end - start) * (float)Ease((t - MarcheLe) / MarcheDuree);
            return 0f;
        }

        public bool IsActive(double t) => t < MarcheLe + MarcheDuree;
    }

    /// <summary>La vitesse du tapis, et où il en est.</summary>
    private sealed class Lane
    {
        public double Debut, De, Duree;
        public required Transition Suivi;
        public double[] Fins;
        public float[] Colonnes;
        public float Colonne;
        public SceneStyle Style;
        public int Places;
        public bool[] Attendent = [];
        /// <summary>
        /// Places minus the waiting flags, floored at 1: four places with two waiting give 2, and
        /// all waiting still give 1.
        /// </summary>
        public int Allumes => Math.Max(1, Places - Attendent.Count(attend => attend));
    }

    /// <summary>Ce que tout le monde partage.</summary>
    private sealed record EtatReleve(float ChefX, PoseKind Pose, int Sens, bool Marche,
        float? Vise, bool Bravo, double[] Allume, double[] Arrivee);

    /// <summary>Les positions du panneau, calculées depuis sa zone.</summary>
    private sealed class PanelLayout
    {
        public readonly float gap;
        public readonly float Largeur, Hauteur;
        public readonly float ground;
        public readonly float centerX;
        public readonly float Haut;
        public readonly float ChefX;
        public readonly float XDepart;
        public readonly float[] XPiquet;
        public readonly float XMontre;
        public readonly RectangleF Plein, Proche, Fenetre;

        public PanelLayout(Rectangle zone)
        {
            Largeur = zone.Width;
            Hauteur = zone.Height;
            ground = Hauteur - 12f;
            ChefX = Largeur - 13f;
            float dx = SceneRenderer.EnFete ? ChefX - 64 : ChefX - 26;
            // Width 500 gives 55, raised to 56; width 1000 gives 110, capped at 96.
            gap = Math.Clamp(Largeur * 0.11f, 56f, 96f);
            centerX = dx - 4 - 1 - gap / 2;
            // Haut lies 60 percent of the ground height above the ground line, rounded: height 112
            // gives ground 100 and Haut 40.
            Haut = ground - MathF.Round(ground * 0.6f);
            XPiquet = [centerX - gap / 2 - 9, centerX + gap / 2 + 9, centerX + gap / 2 + 14, centerX - gap / 2 - 4];
            XMontre = centerX - gap / 2 - LBloc;
            // The start sits 22 percent of the width (70 to 170) left of the first post, but never
            // left of HauteurDossierProjet.
            XDepart = Math.Max(HauteurDossierProjet, XPiquet[0] - Math.Clamp(Largeur * 0.22f, 70f, 170f));
            Plein = new(0, 0, Largeur, Hauteur);
            float hp = Hauteur * 0.56f, wp = hp * Largeur / Hauteur;
            // A bottom-anchored view at 56 percent of the height with the panel's aspect ratio,
            // centred on centerX but shifted to stay inside the panel.
            Proche = new(Math.Clamp(centerX - wp / 2, 0, Largeur - wp), Hauteur - hp, wp, hp);
            Fenetre = RectangleF.FromLTRB(centerX - gap / 2 - 18, Haut - 8, Math.Min(Largeur, centerX + gap / 2 + HauteurDossierProjet), Hauteur);
        }
    }

    private readonly partial record struct CrossingState : IEquatable<CrossingState>
    {
        /// <summary>
        /// Equality looks only at Index; other members do not affect it.
        /// </summary>
        public bool Equals(CrossingState other) => EqualityComparer<int>.Default.Equals(Index, other.Index);

        public void ReadIndex(out int value) => value = Index;
    }

    /// <summary>Une visite, et l'instant où elle a commencé.</summary>
    private sealed class Session2
    {
        public List<string> Ids = [];

        public double Debut;

        public MessageKind Genre;

        public bool SansMessager;

        /// <summary>
        /// Three ids give Debut plus the larger of FinRetour and 7.0, plus 0.2; an empty list
        /// counts like one id.
        /// </summary>
        public double Fin => Debut + Math.Max(FinRetour, 6.2 + 0.4 * Math.Max(0, Ids.Count - 1)) + 0.2;
    }

    /// <summary>Ce qu'on a vu d'un projet, et ses visites en cours.</summary>
    private sealed class VisitTracker
    {
        public readonly HashSet<string> Vues = [];
        public readonly Dictionary<string, int> Demandes = [];
        public readonly List<Session2> Visites = [];
        public double Vu, PlanVu;
        public double TriVuLe = double.NegativeInfinity, TriFiniLe = double.NegativeInfinity;
        public bool Tri;
        public bool SansCle;
        public double Plan = -1;
    }
}
