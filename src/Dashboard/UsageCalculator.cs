using IdeaBoard2;
using SuiviClaude;

namespace App.Planning;

/// <summary>Ce que dit le rythme d'usage d'une fenêtre de quota, relevé à un moment donné.</summary>
internal static class UsageCalculator
{
    /// <summary>
    /// Le texte de l'estimation, un signe à montrer devant (ou rien), le temps avant épuisement si
    /// le rythme actuel vide la fenêtre avant sa recharge, et le rythme en pour cent du rythme
    /// régulier (100 : la fenêtre se vide juste à sa recharge). Sans durée écoulée, le texte est vide.
    /// </summary>
    public static (string Texte, string? Signe, TimeSpan? Epuisement, double Rythme) BuildDisplay(Fenetre fenetre, TimeSpan duree, DateTimeOffset maintenant)
    {
        var debut = fenetre.Reset - duree;
        var ecoule = maintenant - debut;
        if (duree <= TimeSpan.Zero || ecoule <= TimeSpan.Zero || !fenetre.Active)
            return (Resources.StringResources.GetString138(), null, null, 0);
        double partEcoulee = Math.Min(1, ecoule.TotalSeconds / duree.TotalSeconds);
        double rythme = fenetre.Pourcentage / (partEcoulee * 100) * 100;
        TimeSpan? epuisement = null;
        if (fenetre.Pourcentage >= 100) epuisement = TimeSpan.Zero;
        else if (fenetre.Pourcentage > 0)
        {
            double parSeconde = fenetre.Pourcentage / ecoule.TotalSeconds;
            var avantVide = TimeSpan.FromSeconds((100 - fenetre.Pourcentage) / parSeconde);
            if (maintenant + avantVide < fenetre.Reset) epuisement = avantVide;
        }
        string texte = epuisement is { } reste
            ? Translator.Translate("À ce rythme, épuisé dans ") + TextFormatter.FormatDuration(reste)
            : Translator.Translate("Rythme : ") + rythme.ToString("0") + " %";
        return (texte, epuisement is null ? null : "!", epuisement, rythme);
    }
}
