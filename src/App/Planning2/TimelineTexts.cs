using Resources;

namespace App.Planning2;

/// <summary>
/// Les textes du fil d'une tâche : libellés, raisons d'attente, clés de position et format de
/// l'heure, lus dans le bloc de textes.
/// </summary>
internal static class TimelineTexts
{
    /// <summary>Texte vide, pour une partie qui ne montre rien.</summary>
    public static string Vide => "";

    /// <summary>
    /// Each property reads StringResources on every access; nothing is stored here.
    /// </summary>
    public static string JourHeure => StringResources.TimelineJourHeure();
    public static string TypeSeparateur => StringResources.TimelineTypeSeparateur();
    public static string TypeInfo => StringResources.TimelineTypeInfo();
    public static string TypeEchange => StringResources.TimelineTypeEchange();
    public static string SuffixeTravail => StringResources.TimelineSuffixeTravail();
    public static string SuffixePendantTravail => StringResources.TimelineSuffixePendantTravail();
    public static string PremierReleve => StringResources.TimelinePremierReleve();
    /// <summary>
    /// The Pourquoi texts are the wait reasons. Each is read separately, so a missing one affects
    /// only its own line.
    /// </summary>
    public static string PourquoiSeul => StringResources.TimelinePourquoiSeul();
    public static string PourquoiPendant => StringResources.TimelinePourquoiPendant();
    public static string PourquoiNon => StringResources.TimelinePourquoiNon();
    public static string PourquoiLien => StringResources.TimelinePourquoiLien();
    public static string PourquoiLiberee => StringResources.TimelinePourquoiLiberee();
    public static string PourquoiFile => StringResources.TimelinePourquoiFile();
    public static string PourquoiBiblio => StringResources.TimelinePourquoiBiblio();
    public static string Pourquoi => StringResources.TimelinePourquoi();
    public static string Piece => StringResources.TimelinePiece();
    public static string Passage => StringResources.TimelinePassage();
    public static string Ouvrir => StringResources.TimelineOuvrir();
    public static string Manquant => StringResources.TimelineManquant();
    public static string JournalInfo => StringResources.TimelineJournalInfo();
    /// <summary>
    /// The Historique texts share one group but are independent strings; renaming one resource
    /// touches only its property.
    /// </summary>
    public static string HistoriqueVoir => StringResources.TimelineHistoriqueVoir();
    public static string HistoriqueTitre => StringResources.TimelineHistoriqueTitre();
    public static string HistoriqueMenu => StringResources.TimelineHistoriqueMenu();
    public static string HistoriqueHeure => StringResources.TimelineHistoriqueHeure();
    public static string HistoriqueHair => StringResources.TimelineHistoriqueHair();
    public static string Historique => StringResources.TimelineHistorique();
    public static string Grandir => StringResources.TimelineGrandir();
    public static string Fiche => StringResources.TimelineFiche();
    public static string BilanToi => StringResources.TimelineBilanToi();
}
