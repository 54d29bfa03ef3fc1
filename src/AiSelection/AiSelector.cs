/*
 * Works out which AI provider each project uses: the resolved main provider comes first, then its
 * numbered relay chain, and the entry that is really working now is marked. ModelRouter resolves
 * the providers and QuotaTracker reports quota trouble; the results become menu entries, panel
 * rows, summary text and colours. The methods that change a project (SelectChoice, AssignIa,
 * ResetProvider) reload settings with AppSettings.LoadSettings, change the project through
 * ModelRouter and raise Change only when something changed. ShowSettings raises Change only when
 * the dialog reports it was modified.
 */
using System.Drawing;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace AiSelection;

/// <summary>L'aiguilleur : pour chaque projet, quelle IA sert de principale, et quelles
/// relais prennent le relais si elle ne peut pas.</summary>
internal static class AiSelector {
    /// <summary>Les choix affichés dans le menu d'un projet : la principale d'abord, puis les relais.</summary>
    public sealed record Choix(string Key, AiProvider Provider, string Label, string Detail, bool Actif);

    /// <summary>Une IA telle que le projet la voit : son rang, son rôle et ce qui l'empêche de travailler.</summary>
    public sealed record IaDuProjet(AiProvider Provider, string Label, string Detail, bool Priorite, bool Permise, int Rang, bool Travaille, string? Souci, bool Absente = false);

    /// <summary>Prévient que l'aiguillage d'un projet a changé.</summary>
    public static event Action<Project>? Change;

    /// <summary>
    /// Raised through the callback that ShowSettings hands to ProjectSettingsForm, so listeners can
    /// open the wider settings from inside the dialog.
    /// </summary>
    public static event Action? ReglerDemande;

    /// <summary>
    /// Entry 0 is always the main provider. Its Detail says whether the project names its own
    /// provider (FournisseurIa non-empty) or falls back to the default. Actif is set on each entry
    /// equal to the provider EffectiveProvider reports as working.
    /// </summary>
    public static List<Choix> BuildChoices(AppSettings config, Project projet) {
        var travaille = ModelRouter.EffectiveProvider(config, projet, null);
        var principale = ModelRouter.ResolveProvider(config, projet);
        var liste = new List<Choix> {
            new(ModelRouter.ProviderKey(principale), principale, ModelRouter.DescribeModel(config, projet, principale),
                Translator.Translate(projet.FournisseurIa is { Length: > 0 } ? StringResources.GetString7620() : StringResources.GetString8153()),
                travaille == principale)
        };
        // i is pre-incremented before use, so relays are labelled 1, 2, 3… in chain order.
        var i = 0;
        foreach (var ia in ModelRouter.ProviderChain(config, projet)) {
            liste.Add(new(ModelRouter.ProviderKey(ia), ia, ModelRouter.DescribeModel(config, projet, ia),
                Translator.Translate(StringResources.GetString4005() + ++i), travaille == ia));
        }
        return liste;
    }

    public static List<IaDuProjet> BuildProjectIas(AppSettings config, Project projet) {
        var principale = ModelRouter.ResolveProvider(config, projet);
        var relais = ModelRouter.ProviderChain(config, projet);
        var travaille = ModelRouter.EffectiveProvider(config, projet, null);
        var ordre = new List<AiProvider> { principale };
        ordre.AddRange(relais);
        // Adds every other usable provider not already listed, so a panel can offer it as a new
        // relay. Because of the IsUsable filter, these extra rows are never Absente.
        ordre.AddRange(ModelRouter.Toutes.Where(candidat => !ordre.Contains(candidat) && ModelRouter.IsUsable(config, candidat)));
        return ordre.Select(ia => {
            var absente = !ModelRouter.IsUsable(config, ia);
            string? souci;
            // One problem per row, by priority: not usable, then quota exhausted, then a threshold
            // reached. Otherwise null.
            if (absente) {
                souci = Translator.Translate(StringResources.GetString3458());
            } else if (QuotaTracker.GetExhaustionReason(config, ia) is { } raison) {
                souci = Translator.Translate(StringResources.GetString11157()) + StringResources.GetString314() + raison;
            } else if ((ia == principale || relais.Contains(ia)) && ia != travaille && QuotaTracker.FindThreshold(config, projet, ia) is { } seuil) {
                var pris = Translator.Translate(StringResources.GetString11155() + seuil.Court + StringResources.GetString4632()
                    + seuil.Pris.ToString(StringResources.GetString236()) + StringResources.GetString383());
                souci = pris + (seuil.Recharge is { } recharge
                    ? Translator.Translate(StringResources.GetString11156() + TextFormatter.FormatDate(recharge))
                    : StringResources.GetString138());
            } else {
                souci = null;
            }
            // Rang is the 1-based relay position. The main provider and the extra providers get 0,
            // because IndexOf returns -1 for them. Permise is true only for the main provider and
            // the relays.
            return new IaDuProjet(ia, ModelRouter.ProviderDisplayName(ia), DescribeModel(config, projet, ia),
                ia == principale, ia == principale || relais.Contains(ia), relais.IndexOf(ia) + 1, ia == travaille, souci, absente);
        }).ToList();
    }

    /// <summary>
    /// Shows a placeholder when the provider has no model for this project. For Claude without
    /// access it shows the short model name plus a note; otherwise it shows the full name. A suffix
    /// is added whenever access exists.
    /// </summary>
    public static string DescribeModel(AppSettings config, Project projet, AiProvider ia) {
        var modele = ModelRouter.ModelForProvider(config, projet, ia);
        var acces = ModelRouter.HasAccess(config, ia);
        return (modele is null
                ? Translator.Translate(StringResources.GetString5461())
                : ia == AiProvider.Claude && !acces
                    ? modele.Court + StringResources.GetString197() + Translator.Translate(StringResources.GetString8154())
                    : modele.Nom)
            + (acces ? StringResources.GetString314() + Translator.Translate(StringResources.GetString3459()) : StringResources.GetString138());
    }

    /// <summary>
    /// The optional prefix appears only when bascule is requested and the project has a provider it
    /// can switch. The name shown is the one from ActiveProviderFor.
    /// </summary>
    public static string DescribeProvider(AppSettings config, Project projet, bool suffixe = true, bool bascule = false) =>
        (bascule && ModelRouter.HasSwitchableProvider(projet) ? StringResources.GetString8155() : StringResources.GetString138())
        + Translator.Translate(StringResources.GetString3427()) + StringResources.GetString235()
        + ModelRouter.ProviderDisplayName(ModelRouter.ActiveProviderFor(config, projet))
        + (suffixe ? StringResources.GetString1257() : StringResources.GetString138());

    public static Color ProjectColor(AppSettings config, Project projet) => ColorOf(ModelRouter.ActiveProviderFor(config, projet));

    /// <summary>
    /// Perso has no benchmark colour, so it gets a fixed neutral grey (176, 180, 190).
    /// </summary>
    public static Color ColorOf(AiProvider ia) =>
        ia != AiProvider.Perso ? BenchmarkData.ProviderColor(ia) : Color.FromArgb(176, 180, 190);

    /// <summary>
    /// If no entry is Actif, the main entry is described instead.
    /// </summary>
    public static string BuildSummary(AppSettings config, Project projet) {
        var liste = BuildChoices(config, projet);
        var actif = liste.FirstOrDefault(c => c.Actif) ?? liste[0];
        var texte = Translator.Translate(StringResources.GetString8156() + projet.Nom + StringResources.GetString8157() + actif.Label
            + StringResources.GetString262() + actif.Detail + StringResources.GetString1096());
        var autres = liste.Where(c => c != liste[0]).Select(c => ModelRouter.ProviderDisplayName(c.Provider)).ToList();
        // When the main provider is not the one working, the text explains why, using
        // SwitchLimitNote or a fallback. Otherwise it lists the relays, if any.
        if (!liste[0].Actif) {
            texte += StringResources.GetString242() + Translator.Translate(ModelRouter.ProviderDisplayName(liste[0].Provider) + StringResources.GetString197()
                + (ModelRouter.SwitchLimitNote(config, projet) ?? StringResources.GetString3988()) + StringResources.GetString8158());
        } else if (autres.Count > 0) {
            texte += StringResources.GetString242() + Translator.Translate(StringResources.GetString8159()
                + string.Join(StringResources.GetString366(), autres) + StringResources.GetString232());
        }
        return texte + StringResources.GetString242() + Translator.Translate(StringResources.GetString8160());
    }

    /// <summary>
    /// Returns true only when the provider actually changed. Two reserved keys stand for the main
    /// provider and the first relay. Choosing the main provider is a no-op.
    /// </summary>
    public static bool SelectChoice(Project projet, string cle) {
        var config = AppSettings.LoadSettings();
        var liste = BuildChoices(config, projet);
        var choix = cle == StringResources.GetString8161() ? liste[0]
            : cle == StringResources.GetString8162() ? liste.Skip(1).FirstOrDefault()
            : liste.FirstOrDefault(c => c.Key == cle);
        if (choix == liste[0]) return false;
        if (choix is null) {
            // A reserved key that finds no entry fails (for example, the first-relay key when
            // there are no relays). Any other unknown key may still name a usable provider outside
            // the list.
            if (cle == StringResources.GetString8161() || cle == StringResources.GetString8162()) return false;
            if (FindByKey(config, cle) is not { } ia) return false;
            ModelRouter.SetProvider(config, projet, ia);
        } else {
            if (!ModelRouter.IsUsable(config, choix.Provider)) return false;
            ModelRouter.SetProvider(config, projet, choix.Provider);
        }
        Change?.Invoke(projet);
        return true;
    }

    /// <summary>
    /// Returns the first usable provider with this key, or null if none matches.
    /// </summary>
    public static AiProvider? FindByKey(AppSettings config, string cle) =>
        ModelRouter.Toutes
            .Where(ia => ModelRouter.ProviderKey(ia) == cle && ModelRouter.IsUsable(config, ia))
            .Select(ia => (AiProvider?)ia)
            .FirstOrDefault();

    /// <summary>
    /// relais true adds the provider as a relay and relais false removes it. Only adding requires
    /// the provider to be usable.
    /// </summary>
    public static bool AssignIa(Project projet, string cle, bool relais) {
        var config = AppSettings.LoadSettings();
        var trouvee = ModelRouter.Toutes
            .Where(candidat => ModelRouter.ProviderKey(candidat) == cle)
            .Select(candidat => (AiProvider?)candidat)
            .FirstOrDefault();
        if (trouvee is not { } ia) return false;
        if (relais && !ModelRouter.IsUsable(config, ia)) return false;
        // Rejects the main provider and any request that changes nothing: Contains == relais is
        // true when adding a relay already present or removing one that is absent.
        if (ia == ModelRouter.ResolveProvider(config, projet) || ModelRouter.ProviderChain(config, projet).Contains(ia) == relais) return false;
        ModelRouter.SetProviderAvailability(config, projet, ia, relais);
        Change?.Invoke(projet);
        return true;
    }

    public static bool ResetProvider(Project projet) {
        // Does nothing and returns false when the project has neither its own provider nor any
        // relay; a null relay list counts as empty.
        if (projet.FournisseurIa is not { Length: > 0 } && (projet.IasRelais?.Count ?? 0) == 0) return false;
        ModelRouter.ResetProvider(projet);
        Change?.Invoke(projet);
        return true;
    }

    public static void ShowSettings(Control parent, AppSettings config, Project projet, Action? apres = null) {
        // The dialog is modal and is disposed by the using block before apres runs. apres runs
        // whether or not anything changed.
        using (var fenetre = new ProjectSettingsForm(projet, null, () => ReglerDemande?.Invoke(), parent)) {
            fenetre.ShowDialog(parent.FindForm());
            if (fenetre.Modifie) Change?.Invoke(projet);
        }
        apres?.Invoke();
    }
}
