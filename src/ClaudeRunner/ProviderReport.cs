using Resources;

namespace ClaudeRunner;

// Bilan du contenu parcouru chez un fournisseur.
internal sealed class ProviderReport
{
    public int Dossiers;
    public int Fichiers;
    /// <summary>
    /// A long, because a byte total over many files can pass the range of int.
    /// </summary>
    public long Octets;
    /// <summary>
    /// Null when the scan found no problem.
    /// </summary>
    public string? Probleme;
    public string Exemple = StringResources.GetString138();
}
