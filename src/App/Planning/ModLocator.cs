using App.Drawing;
using Domain;

namespace App.Planning;

/// <summary>
/// Où se trouvent les livraisons d'un mod : son dossier de livraison tient un sous-dossier par
/// version (v1, v2…), le plus haut numéro étant la dernière livrée.
/// </summary>
internal static class ModLocator
{
    private static IEnumerable<(string Nom, int Numero)> Versions(string? dossierLivraison)
    {
        if (string.IsNullOrWhiteSpace(dossierLivraison) || !Directory.Exists(dossierLivraison)) yield break;
        foreach (string dossier in Directory.EnumerateDirectories(dossierLivraison))
        {
            string nom = Path.GetFileName(dossier);
            if (nom.Length > 1 && (nom[0] == 'v' || nom[0] == 'V') && int.TryParse(nom.Substring(1), out int numero))
                yield return (nom, numero);
        }
    }

    /// <summary>Le nom du dossier de la dernière version livrée, ou <see langword="null"/> s'il n'y en a aucune.</summary>
    public static string? GetLatestVersion(string? dossierLivraison) =>
        Versions(dossierLivraison).OrderByDescending(v => v.Numero).Select(v => v.Nom).FirstOrDefault();

    /// <summary>Le nom de la prochaine version à livrer (v1 s'il n'y en a aucune).</summary>
    public static string GetNextVersionName(string? dossierLivraison) =>
        "v" + (Versions(dossierLivraison).Select(v => v.Numero).DefaultIfEmpty(0).Max() + 1);

    /// <summary>Cette version a déjà un dossier de livraison.</summary>
    public static bool HasVersion(Project projet, string version) =>
        !string.IsNullOrWhiteSpace(projet.DossierLivraison) && Directory.Exists(Path.Combine(projet.DossierLivraison, version));

    /// <summary>
    /// Le mod ne livre que ses sources : sa dernière version ne contient aucun module compilé
    /// (.asi ou .dll), ou il n'a encore rien livré.
    /// </summary>
    public static bool IsSourceOnlyProject(Project projet)
    {
        if (GetLatestVersion(projet.DossierLivraison) is not { } version) return true;
        try
        {
            return !Directory.EnumerateFiles(Path.Combine(projet.DossierLivraison!, version), "*.*", SearchOption.AllDirectories)
                .Any(f => f.EndsWith(".asi", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>Le fichier de configuration de la base de travail des mods.</summary>
    public static string GetConfigFilePath(AppSettings reglages) => Path.Combine(reglages.DossierBaseMods, "config.json");

    /// <summary>Les dossiers du mod qui existent : sa livraison, le SDK et la base de travail.</summary>
    public static string[] GetExistingFolders(Project projet, AppSettings reglages) =>
        new[] { projet.DossierLivraison, reglages.DossierSdk, reglages.DossierBaseMods }
            .Where(d => !string.IsNullOrWhiteSpace(d) && Directory.Exists(d)).Select(d => d!).ToArray();

    /// <summary>Où en sont les livraisons du mod, pour la consigne d'une tâche.</summary>
    public static string BuildSummaryText(Project projet, Config2 tache, AppSettings reglages)
    {
        string? derniere = GetLatestVersion(projet.DossierLivraison);
        string prochaine = tache.Version ?? GetNextVersionName(projet.DossierLivraison);
        var texte = new System.Text.StringBuilder();
        texte.Append($"Mod « {projet.NomMod} » : livraisons dans {projet.DossierLivraison}, un sous-dossier par version ; ");
        texte.Append(derniere is null ? "aucune version livrée pour l'instant" : $"dernière version livrée « {derniere} »");
        texte.Append($", cette tâche livre « {prochaine} ».");
        if (reglages.DossierSdk.Length > 0 && Directory.Exists(reglages.DossierSdk)) texte.Append($" SDK : {reglages.DossierSdk}.");
        if (reglages.DossierBaseMods.Length > 0 && Directory.Exists(reglages.DossierBaseMods)) texte.Append($" Base de travail des mods : {reglages.DossierBaseMods}.");
        return texte.ToString();
    }
}
