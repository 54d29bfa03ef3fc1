/*
 * Plain data records for remote listing entries and exported content; each string field starts
 * from one shared resource string, the rest from their type defaults.
 */
using Resources;

namespace ClaudeRunner;

// Élément d'un dossier ou d'une recherche distante.
internal sealed class FileEntry
{
    public string Id = StringResources.GetString138();
    public string Name = StringResources.GetString138();
    public string Mime = StringResources.GetString138();
    public string Lien = StringResources.GetString138();
    public bool Dossier;
    public bool Corbeille;
    /// <summary>
    /// Null when no size was assigned.
    /// </summary>
    public long? Taille;
    public DateTimeOffset? Modifie;
    public bool ParContenu;
    /// <summary>
    /// Each entry gets its own list.
    /// </summary>
    public List<string> Parents = new();
}

// Contenu exporté dans un format donné.
internal sealed class ExportedFile
{
    public byte[] Octets = Array.Empty<byte>();
    public string Mime = StringResources.GetString138();
    public string? Export;
}
