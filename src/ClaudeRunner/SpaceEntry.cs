namespace ClaudeRunner;

/// <summary>
/// Un espace autorisé à l'agent, lu dans la liste des espaces : son nom, sa racine locale, ses
/// dossiers de lecture et d'écriture (ou leurs identifiants dans un nuage), son état, le nuage et
/// le compte qui le portent, et la clé par laquelle une adresse le désigne.
/// </summary>
internal sealed class SpaceEntry
{
    public string DisplayName { get; set; } = "";
    public string Racine { get; set; } = "";
    public string Lecture { get; set; } = "";
    public string Ecriture { get; set; } = "";
    public string Etat { get; set; } = "";
    public string Cloud { get; set; } = "";
    public string Compte { get; set; } = "";
    public string MatchKey { get; set; } = "";
    public string EcritureId { get; set; } = "";
    public string LectureId { get; set; } = "";
}
