using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using static Resources.StringResources;

namespace App.Drawing;

/// <summary>
/// Les réglages de la dictée, de la voix et de la conversation que l'assistant vocal peut lire et
/// changer à la demande : leur clé du fichier de configuration et leur valeur actuelle.
/// </summary>
internal static class VoiceSettings
{
    private static (string Cle, Func<AppSettings, object> Valeur)[] Reglages =>
    [
        (GetString1411(), c => c.DicteeBouton),
        (GetString1381(), c => c.DicteeSilence),
        (GetString1422(), c => c.DicteeSeuil),
        (GetString1497(), c => c.DicteePrecision),
        (GetString1520(), c => c.DicteeFiltreBruit),
        (GetString1518(), c => c.ConversationBouton),
        (GetString779(), c => c.ConversationInstantanee),
        (GetString1417(), c => c.ConversationSilence),
        (GetString1525(), c => c.ConversationSansVoix),
        (GetString1522(), c => c.ConversationAutreChose),
        (GetString1391(), c => c.ConversationFinAuto),
        (GetString1512(), c => c.ConversationFermerFin),
        (GetString693(), c => c.ConversationPistes),
        (GetString694(), c => c.ConversationPistesMax),
        (GetString695(), c => c.ConversationPistesImportance),
        (GetString1527(), c => c.ConversationCoupeRapide),
        (GetString1528(), c => c.ConversationInterruption),
        (GetString691(), c => c.ConversationVeille),
        (GetString1529(), c => c.ConversationVeilleSeuil),
        (GetString1459(), c => c.ConversationSons),
        (GetString1431(), c => c.VoixBoutons),
        (GetString1373(), c => c.VoixAuto),
        (GetString1433(), c => c.VoixVitesse),
        (GetString1480(), c => c.EcouteSensibilite),
        (GetString1423(), c => c.EcouteSeuil),
    ];

    private static string Texte(object valeur) => valeur switch
    {
        bool b => b ? bool.TrueString.ToLowerInvariant() : bool.FalseString.ToLowerInvariant(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => valeur?.ToString() ?? GetString138(),
    };

    /// <summary>RÉGLAGES DE L'APPLICATION : une ligne « clé = valeur » par réglage.</summary>
    public static string BuildSettingsText(AppSettings config) =>
        string.Join(Environment.NewLine,
            new[] { VoiceSettingsHeader() }.Concat(Reglages.Select(r => r.Cle + GetString1556() + Texte(r.Valeur(config)))));

    /// <summary>
    /// Applique les réglages demandés par le modèle : seules les clés connues sont écrites dans le
    /// fichier, qui les vérifie à la relecture. Renvoie ce qui a vraiment changé, ou null.
    /// </summary>
    public static string? ApplyChanges(AppSettings config, JsonElement reglages)
    {
        if (reglages.ValueKind != JsonValueKind.Object)
            return null;
        var demandes = new Dictionary<string, string>();
        foreach (var propriete in reglages.EnumerateObject())
        {
            var cle = propriete.Name.Trim().ToLowerInvariant();
            if (Reglages.Any(r => r.Cle == cle))
                demandes[cle] = propriete.Value.ValueKind == JsonValueKind.String ? propriete.Value.GetString()!.Trim() : propriete.Value.GetRawText();
        }
        if (demandes.Count == 0)
            return null;
        AppSettings.SaveOverrides(demandes);
        var apres = AppSettings.LoadSettings();
        var changes = Reglages
            .Where(r => demandes.ContainsKey(r.Cle) && Texte(r.Valeur(config)) != Texte(r.Valeur(apres)))
            .Select(r => r.Cle + GetString1556() + Texte(r.Valeur(apres)))
            .ToList();
        return changes.Count == 0 ? null : VoiceSettingsChanged() + string.Join(GetString197(), changes);
    }
}
