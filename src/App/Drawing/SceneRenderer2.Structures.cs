/*
 * Declares the nested value types the renderer passes around: row layouts, task status with
 * derived flags, a bay's geometry with a peaked roof, and an index-keyed selector that picks
 * colours and emblems with modular arithmetic, so each index always gets the same look.
 */
using System.Drawing;

namespace App.Drawing;

internal static partial class SceneRenderer2
{
    private sealed partial class Snapshot { public double?[] Piquets = new double?[4]; public double?[] Coup = new double?[4]; }

    private sealed record ImageBalisage(
        float X,
        PoseKind Pose,
        int Sens,
        float? Vise,
        double Phase,
        Snapshot[] Places,
        bool Pret);

    private readonly record struct RowLayout(int Places, float[] Centres, float Largeur, List<int> Tournee)
    {
        public float CentreAt(int c) => Centres[c];
        /// <summary>
        /// Width left after subtracting HauteurDossierProjet; it goes negative when the row is
        /// narrower than that.
        /// </summary>
        public float Slack => Largeur - HauteurDossierProjet;
    }

    public record struct TaskState(
        string Nom, double Avance, bool Travaille, bool Fini, bool Echec, bool Apres)
    {
        public DateTimeOffset? Debut { get; set; }
        public string? Id { get; set; }
        public string? Equipe { get; set; }
        public int Demandes { get; set; }
        public bool Tri { get; set; }
        public double? Reste { get; set; }
        public bool Pause { get; set; }
        public bool Resume { get; set; }
        public readonly bool IsActive => Travaille;
        /// <summary>
        /// Unlike IsActive, this also requires that the task is not paused.
        /// </summary>
        public readonly bool IsBusy => Travaille && !Pause;
        public readonly bool IsEnded => Fini || Echec;
    }

    private readonly record struct Bay(
        float Gauche, float Colonne, int Bays, float Floor, float Haut, float Toit)
    {
        public const float Debord = 4f;
        public float Droite => Gauche + Colonne * Bays;
        public float Milieu => (Gauche + Droite) / 2f;
        public float Faite => Haut - Toit;
        /// <summary>
        /// Height falls linearly from the peak at Milieu to Haut over half the span plus Debord.
        /// With Gauche 0, Colonne 10 and Bays 4, the reach is 24: cx 20 gives Haut - Toit, cx 32
        /// gives Haut - Toit/2, and from cx 44 on, the clamp keeps Haut.
        /// </summary>
        public float RoofHeightAt(float cx) => Haut - Toit * Math.Max(0, 1 - Math.Abs(cx - Milieu) / ((Droite - Gauche) / 2 + Debord));
        public float XCheminee => Gauche + (Droite - Gauche) * 0.74f;
    }

    private readonly partial record struct CrossingState(int Index)
    {
        public Color Matiere => Matieres[Index % Matieres.Length];
        public int Machine => Index % 3;
        public int Engin => Index % 3;
        public int Contenant => Index % 4;
        public double Decalage => Index * 2.37;
        /// <summary>
        /// Index 0 returns Texte for every slot but 5. Otherwise the index steps through
        /// EncresEquipe: Index 1 with c 3 takes entry 5, wrapped to the array length.
        /// </summary>
        public Color ColourFor(int c) => Index == 0 && c != 5 ? Texte : EncresEquipe[(Index * 2 + c) % EncresEquipe.Length];
        public Emblem HatFor(int c)
        {
            // Slots below 2 use ChapeauxPorteur and slot 5 ChapeauxBureau. Slot 4 builds a brush
            // from its own tint, and every other slot uses ChapeauxMacon offset by c - 2.
            var encre = TeintesChapeaux[(Index * 5 + c * 3) % TeintesChapeaux.Length];
            return c switch
            {
                < 2 => Emblems.FromName(ChapeauxPorteur[(Index * 3 + c) % ChapeauxPorteur.Length], encre),
                4 => ToIconBrush(TeintesChapeaux[(Index * 7 + 2) % TeintesChapeaux.Length]),
                5 => Emblems.FromName(ChapeauxBureau[Index * 5 % ChapeauxBureau.Length], encre),
                _ => Emblems.FromName(ChapeauxMacon[(Index * 2 + c - 2) % ChapeauxMacon.Length], encre)
            };
        }
    }
}
