using System.Drawing;
using System.Windows.Forms;

namespace IdeaBoard2;

internal sealed partial class TranscriptView : Control
{
    /// <summary>Un message : qui parle, son texte, un nom facultatif et sa teinte.</summary>
    public sealed record Ligne(string Speaker, string Texte, string? Name, Color Teinte);

    /// <summary>Une ligne de l'écran, repérée par le message et les caractères qu'elle couvre.</summary>
    sealed class TextRun
    {
        /// <summary>
        /// Debut and End are character positions in the message's Texte, not in this run's Texte.
        /// End also covers the spaces skipped at the break, so End minus Debut can exceed
        /// Texte.Length.
        /// </summary>
        public readonly int Message, Debut, End, Left, Top, Largeur, Hauteur, Retrait;
        public readonly string Texte;
        public readonly Font Police;
        /// <summary>
        /// Bords is filled lazily by GetEdges and kept for the run's lifetime. A new layout builds
        /// new runs, so stale edges are never reused across widths.
        /// </summary>
        public int[]? Bords;

        public TextRun(int message, int debut, int fin, string texte, int left, int top, int largeur, int hauteur, Font police, int retrait)
        {
            Message = message; Debut = debut; End = fin; Left = left; Top = top;
            Largeur = largeur; Hauteur = hauteur; Retrait = retrait; Texte = texte; Police = police;
        }
    }
}
