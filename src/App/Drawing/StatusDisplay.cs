using System.Windows.Forms;
using Animation;
using App.Planning;
using IdeaBoard2;

namespace App.Drawing;

/// <summary>
/// Libellés, aides et couleurs du moteur de dictée, et prise en compte d'un nouveau moteur choisi.
/// </summary>
internal static class StatusDisplay
{
    /// <summary>
    /// Last engine shown in this process; it is set only after the settings save has been asked
    /// for.
    /// </summary>
    internal static string? DernierMontre { get; private set; }

    /// <summary>Vrai si le moteur de dictée choisi n'a pas encore été montré.</summary>
    public static bool HasPendingChange(AppSettings reglages) => reglages.DicteeConfidentialiteVue != reglages.DicteeMoteur;

    /// <summary>
    /// Enregistre le moteur de dictée comme vu, puis l'affiche dans le panneau de discussion parent ou, à défaut, dans un bandeau.
    /// </summary>
    public static void ApplyDictation(Control controle, AppSettings reglages)
    {
        // Does nothing when the chosen engine has already been shown or the control is disposed.
        if (!HasPendingChange(reglages) || controle.IsDisposed) return;
        var moteur = reglages.DicteeMoteur;
        // The engine is saved as seen before it is displayed, so it is not shown again on the next
        // call.
        AppSettings.SaveOverrides(new Dictionary<string, string> { [Resources.StringResources.GetString1350()] = moteur });
        DernierMontre = moteur;
        // The chat panel closest up the parent chain shows the engine; the banner is used only
        // when no parent is a chat panel.
        for (Control? parent = controle; parent != null; parent = parent.Parent)
        {
            if (parent is ChatPanel panneau) { panneau.ShowEngine(moteur); return; }
        }
        BannerForm.ShowNear(controle, moteur);
    }

    /// <summary>Libellé traduit du moteur.</summary>
    public static string LocalizedLabel(string moteur) => Translator.Translate(moteur == Resources.StringResources.GetString1343() ? Resources.StringResources.GetString1344() : moteur == Resources.StringResources.GetString670() ? Resources.StringResources.GetString1345() : Resources.StringResources.GetString1346());
    public static string LocalizedHint(string moteur) => Translator.Translate(moteur == Resources.StringResources.GetString1343() ? Resources.StringResources.GetString1347() : moteur == Resources.StringResources.GetString670() ? Resources.StringResources.GetString1348() : Resources.StringResources.GetString1349());
    /// <summary>
    /// Any engine other than the two known ones gets the fixed green colour.
    /// </summary>
    public static System.Drawing.Color AccentColor(string moteur) => moteur == Resources.StringResources.GetString1343() ? Palette2.Orange : moteur == Resources.StringResources.GetString670() ? Palette2.Bleu : System.Drawing.Color.FromArgb(95, 208, 104);
}
