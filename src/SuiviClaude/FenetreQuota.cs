using System.Text.Json.Serialization;
using Resources;

namespace SuiviClaude;

/// <summary>Une fenêtre de quota (session courante / semaine, une par famille Max).</summary>
/// La fenêtre de quota, au format d&apos;Anthropic : les minutes disent laquelle
/// (300 pour 5 heures, 10 080 pour sept jours), quelles qu&apos;elles soient plus tard.
internal sealed record FenetreQuota(string Nom, string Court, double? Utilise,
    DateTimeOffset? Recharge, int Minutes)
{
    /// <summary>La jauge et le chiffre sont remis à zéro dès que la recharge est passée
    /// — recalculé à chaque affichage, pas à chaque relevé : le moteur ne relève pas en
    /// permanence, et le chiffre d&apos;avant aurait menti par oubli.</summary>
    [JsonIgnore] public bool Finie => Recharge is { } r && r <= DateTimeOffset.Now;

    /// <summary>Ce qu&apos;on montre : zéro des que la recharge est passée — le
    /// releve d&apos;avant decrit une fenetre qui n&apos;existe plus.</summary>
    [JsonIgnore] public double? Montre => Utilise == null ? null : Finie ? 0 : Utilise;

    /// <summary>Une fenêtre nommée d&apos;après sa durée.</summary>
    public static FenetreQuota Create(int? minutes, double? utilise, DateTimeOffset? recharge)
    {
        // A missing duration becomes 0 and falls through to the generic name.
        var (nom, court) = Noms(minutes.GetValueOrDefault());
        return new FenetreQuota(nom, court, utilise, recharge, minutes.GetValueOrDefault());
    }

    /// <summary>Les noms d&apos;une fenêtre à partir de sa durée réelle : « 5 h » et
    /// « 7 j » partout où l&apos;on regardait sa formule tombaient à vide sur une durée
    /// qu&apos;on n&apos;avait pas prévue (72, 200) ; la barre ronde nommait alors le message
    /// brut d&apos;Anthropic dans l&apos;infobulle.</summary>
    public static (string Nom, string Court) Noms(int minutes)
    {
        // Each range allows for some slack around the nominal length: 300, 1440, 10,080 and about
        // 43,200 minutes.
        if (minutes is >= 280 and <= 320)
        {
            return (StringResources.GetString4524(), StringResources.GetString2321());
        }
        if (minutes is >= 1380 and <= 1500)
        {
            return (StringResources.GetString7464(), StringResources.GetString7465());
        }
        if (minutes is >= 9800 and <= 10400)
        {
            return (StringResources.GetString3479(), StringResources.GetString2322());
        }
        if (minutes is >= 40000 and <= 46000)
        {
            return (StringResources.GetString7466(), StringResources.GetString7466());
        }
        // Above 1500 minutes, durations not covered by a named range get a name in days. For
        // example, 4320 minutes gives 3.
        if (minutes > 1500)
        {
            return (Math.Round(minutes / 1440.0) + StringResources.GetString7468(), Math.Round(minutes / 1440.0) + StringResources.GetString7469());
        }
        // Shorter durations get a name in hours. For example, 72 gives 1 and 200 gives 3.
        if (minutes > 0)
        {
            return (Math.Round(minutes / 60.0) + StringResources.GetString7467(), Math.Round(minutes / 60.0) + StringResources.GetString6827());
        }

        // A duration of zero or less falls through to this generic name.
        return (StringResources.GetString7443(), StringResources.GetString7443());
    }
}
