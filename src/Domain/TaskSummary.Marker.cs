using System.Text.RegularExpressions;
using Resources;

namespace Domain;

internal static partial class TaskSummary
{
    /// <summary>La clé de comparaison d'un texte : la note de découpage remplacée, coupé au séparateur, ramené sur une ligne.</summary>
    internal static string StripMarkerSuffix(string text)
    {
        // The key uses the rewritten note, keeps only the text before the separator, and flattens
        // line breaks.
        return Regex.Replace(AppendSplitNote(text).Split(StringResources.BDF())[0], StringResources.hh(), StringResources.GetString197()).Trim();
    }
}
