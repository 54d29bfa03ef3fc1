using System.Collections.Generic;
using System.Threading.Tasks;
using Animation;
using App.Drawing;
using Resources;

namespace App.Planning;

/// <summary>
/// La relecture et la traduction d'une saisie par l'IA : sans consigne le texte est corrigé, avec
/// une langue (ou une consigne libre) il est réécrit vers elle.
/// </summary>
internal static class Proofreader
{
    /// <summary>Les langues proposées : le nom montré (et retenu dans les réglages) et celui donné à l'IA.</summary>
    public static readonly IReadOnlyList<(string, string)> Langues =
    [
        (StringResources.ProofreadLanguageEnglish(), StringResources.ProofreadLanguageEnglishAi()),
        (StringResources.ProofreadLanguageFrench(), StringResources.ProofreadLanguageFrenchAi()),
        (StringResources.ProofreadLanguageSpanish(), StringResources.ProofreadLanguageSpanishAi()),
        (StringResources.ProofreadLanguageGerman(), StringResources.ProofreadLanguageGermanAi()),
        (StringResources.ProofreadLanguageItalian(), StringResources.ProofreadLanguageItalianAi()),
    ];

    public static async Task<string> ProofreadAsync(AppSettings config, string texte, string? vers = null)
    {
        string consigne = vers == null
            ? StringResources.ProofreadInstruction()
            : StringResources.TranslateInstruction() + vers;
        // The reply replaces the text, so it is trimmed of the blank lines models add around it.
        string reponse = await ContextResolver.GenerateAsync(config, consigne, texte, 4000);
        return reponse.Trim();
    }
}
