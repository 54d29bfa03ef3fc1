/*
 * Decides which AI provider and model answer for a project, and turns that choice into an
 * AppSettings the runners can use. A project stores a principal provider key and an ordered list
 * of relay keys. ResolveProvider first moves the older secondary-provider fields into that list,
 * so every chain read goes through it and may write to the Project. EffectiveProvider walks the
 * principal-then-relays chain, asking QuotaTracker about exhaustion and thresholds and IsUsable
 * about setup; ConfigFor or ResolveConfigAsync then apply the winner through
 * AppSettings.WithProvider. The rest maps providers to model tables, stored keys, display texts,
 * executables, status probes and quick requests, with one static cache of the Gemini model list
 * read from the Gemini tool.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using Resources;
using SuiviClaude;

namespace IdeaBoard2;

/// <summary>
/// Choix des fournisseurs IA pour un projet, et la chaîne de bascules décidée à l'usage.
/// </summary>
internal static class ModelRouter
{
    /// <summary>La liste des modèles proposés par Antigravity pour le compte, lue une fois.</summary>
    private static List<string> modelesGemini;

    /// <summary>Les abonnements proposés, par fournisseur.</summary>
    public static readonly Abonnement[] Abonnements =
    [
        new(
            StringResources.GetString5496(),
            AiProvider.Claude,
            StringResources.GetString5497(),
            StringResources.GetString5498(),
            StringResources.GetString5499(),
            StringResources.GetString5500(),
            StringResources.GetString138()
        ),
        new(
            StringResources.GetString5501(),
            AiProvider.Claude,
            StringResources.GetString5502(),
            StringResources.GetString5503(),
            StringResources.GetString5504(),
            StringResources.GetString5505(),
            StringResources.GetString138()
        ),
        new(
            StringResources.GetString5506(),
            AiProvider.ChatGpt,
            StringResources.GetString5507(),
            StringResources.GetString5508(),
            StringResources.GetString5509(),
            StringResources.GetString5510(),
            StringResources.GetString138()
        ),
        new(
            StringResources.GetString5511(),
            AiProvider.ChatGpt,
            StringResources.GetString5512(),
            StringResources.GetString5513(),
            StringResources.GetString5514(),
            StringResources.GetString5515(),
            StringResources.GetString5516()
        ),
        new(
            StringResources.GetString5517(),
            AiProvider.Gemini,
            StringResources.GetString5518(),
            StringResources.GetString5519(),
            StringResources.GetString5520(),
            StringResources.GetString5521(),
            StringResources.GetString5522()
        ),
        new(
            StringResources.GetString5523(),
            AiProvider.Gemini,
            StringResources.GetString5524(),
            StringResources.GetString5525(),
            StringResources.GetString5526(),
            StringResources.GetString5527(),
            StringResources.GetString5528()
        ),
        new(
            StringResources.GetString5529(),
            AiProvider.Glm,
            StringResources.GetString5530(),
            StringResources.GetString5531(),
            StringResources.GetString5532(),
            StringResources.GetString5533(),
            StringResources.GetString138()
        ),
        new(
            StringResources.GetString5534(),
            AiProvider.Glm,
            StringResources.GetString5535(),
            StringResources.GetString5536(),
            StringResources.GetString5532(),
            StringResources.GetString5537(),
            StringResources.GetString138()
        ),
        new(
            StringResources.GetString5538(),
            AiProvider.Kimi,
            StringResources.GetString5539(),
            StringResources.GetString3917(),
            StringResources.GetString5540(),
            StringResources.GetString5541(),
            StringResources.GetString138()
        ),
        new(
            StringResources.GetString1533(),
            AiProvider.Perso,
            StringResources.GetString2345(),
            StringResources.GetString5542(),
            StringResources.GetString5543(),
            StringResources.GetString5544(),
            StringResources.GetString138()
        ),
    ];

    /// <summary>Les modèles de Claude, du plus riche au plus léger.</summary>
    private static readonly ModeleIa[] ModelesClaude =
    [
        new(StringResources.GetString220(), StringResources.GetString220(), StringResources.GetString5545(), StringResources.GetString5546(), StringResources.GetString5547(), 4.0, 20.0),
        new(StringResources.GetString221(), StringResources.GetString221(), StringResources.GetString5548(), StringResources.GetString5549(), StringResources.GetString5550(), 8.0, 40.0),
        new(StringResources.GetString222(), StringResources.GetString222(), StringResources.GetString5551(), StringResources.GetString5552(), StringResources.GetString679(), 2.0, 10.0),
        new(StringResources.GetString223(), StringResources.GetString223(), StringResources.GetString5553(), StringResources.GetString5554(), StringResources.GetString1561(), 0.10, 0.50),
    ];

    /// <summary>Les modèles de ChatGPT, du plus riche au plus léger.</summary>
    private static readonly ModeleIa[] ModelesChatGpt =
    [
        new(StringResources.GetString5555(), StringResources.GetString5516(), StringResources.GetString5556(), StringResources.GetString5557(), StringResources.GetString5558(), 8.0, 40.0),
        new(StringResources.GetString5559(), StringResources.GetString5560(), StringResources.GetString5561(), StringResources.GetString5562(), StringResources.GetString5563(), 2.0, 10.0),
        new(StringResources.GetString5564(), StringResources.GetString5565(), StringResources.GetString5566(), StringResources.GetString5567(), StringResources.GetString5568(), 1.0, 5.0),
        new(StringResources.GetString5569(), StringResources.GetString5570(), StringResources.GetString5571(), StringResources.GetString5572(), StringResources.GetString1562(), 0.10, 0.50),
    ];

    /// <summary>
    /// Les modèles de Gemini. Ils ne servent qu'à défaut de la liste d'Antigravity, ou quand
    /// l'interroger échoue.
    /// </summary>
    private static readonly ModeleIa[] ModelesGemini =
    [
        new(
            StringResources.GetString5573(),
            StringResources.GetString5528(),
            StringResources.GetString5574(),
            StringResources.GetString5575(),
            StringResources.GetString5576(),
            4.0,
            20.0
        ),
        new(
            StringResources.GetString5577(),
            StringResources.GetString5522(),
            StringResources.GetString5520(),
            StringResources.GetString5578(),
            StringResources.GetString5579(),
            3.0,
            15.0
        ),
        new(StringResources.GetString5580(), StringResources.GetString5581(), StringResources.GetString5582(), StringResources.GetString5583(), StringResources.GetString5584(), 1.5, 7.5),
        new(StringResources.GetString5585(), StringResources.GetString5586(), StringResources.GetString5587(), StringResources.GetString5572(), StringResources.GetString1563(), 0.30, 2.50),
    ];

    /// <summary>Les modèles de GLM.</summary>
    private static readonly ModeleIa[] ModelesGlm =
    [
        new(StringResources.GetString1564(), StringResources.GetString1564(), StringResources.GetString5588(), StringResources.GetString5589(), StringResources.GetString5590(), 1.4, 4.4),
        new(StringResources.GetString1565(), StringResources.GetString5591(), StringResources.GetString5592(), StringResources.GetString5593(), StringResources.GetString1567(), 0.15, 0.50),
    ];

    /// <summary>Les modèles de Kimi.</summary>
    private static readonly ModeleIa[] ModelesKimi =
    [
        new(StringResources.GetString1566(), StringResources.GetString1566(), StringResources.GetString5594(), StringResources.GetString5595(), StringResources.GetString1568(), 2.0, 10.0),
    ];

    /// <summary>Toutes les IA.</summary>
    public static readonly AiProvider[] Toutes =
    [
        AiProvider.Claude,
        AiProvider.ChatGpt,
        AiProvider.Gemini,
        AiProvider.Glm,
        AiProvider.Kimi,
        AiProvider.Perso,
    ];

    /// <summary>
    /// Les modèles qu'un fournisseur a à son usage, du plus riche au plus léger.
    ///
    /// Perso n'en a aucun : sa liste est celle de votre compte OpenRouter.
    /// </summary>
    public static IReadOnlyList<ModeleIa> ModelsFor(AiProvider provider) =>
        provider switch
        {
            AiProvider.ChatGpt => ModelesChatGpt,
            AiProvider.Gemini => ModelesGemini,
            AiProvider.Glm => ModelesGlm,
            AiProvider.Kimi => ModelesKimi,
            AiProvider.Perso => [],
            _ => ModelesClaude,
        };

    /// <summary>Un fournisseur sans liste à lui : GLM, Kimi ou « Perso ».</summary>
    public static bool IsApiKeyProvider(AiProvider provider) =>
        provider is AiProvider.Glm
        or AiProvider.Kimi
        or AiProvider.Perso;

    /// <summary>Le modèle d'un fournisseur d'après son identifiant, sinon rien.</summary>
    public static ModeleIa FindModelById(AiProvider provider, string id)
    {
        // A null or empty id matches nothing, so Perso in CurrentModel, whose id is null, and any
        // unset model setting yield null here.
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        // Makes two passes over the provider's table. The first wants an exact case-insensitive
        // match on Id or IdJetons. The second takes the first model whose Court appears anywhere
        // inside id, so when id contains the Court of several models, the earliest in the table
        // wins. Perso's table is empty, so Perso always gets null.
        return ModelsFor(provider).FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase)
            || m.IdJetons.Equals(id, StringComparison.OrdinalIgnoreCase))
            ?? ModelsFor(provider).FirstOrDefault(m =>
                id.Contains(m.Court, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Le fournisseur de premier choix de la configuration.</summary>
    public static AiProvider ProviderOf(AppSettings config) => ProviderFromName(config.FournisseurIa);

    /// <summary>Le fournisseur nommé par une valeur enregistrée, Claude par défaut.</summary>
    public static AiProvider ProviderFromName(string name)
    {
        // These are exact, case-sensitive comparisons against the same resource texts ProviderKey
        // writes, so ProviderFromName(ProviderKey(x)) returns x for every provider. A differently
        // cased name or a null value falls through to Claude.
        if (name == StringResources.GetString1210())
        {
            return AiProvider.ChatGpt;
        }

        if (name == StringResources.GetString1211())
        {
            return AiProvider.Gemini;
        }

        if (name == StringResources.GetString1212())
        {
            return AiProvider.Glm;
        }

        if (name == StringResources.GetString1213())
        {
            return AiProvider.Kimi;
        }

        if (name == StringResources.GetString1533())
        {
            return AiProvider.Perso;
        }

        // Claude's own key is not tested and lands here with every unrecognised value, so a
        // corrupted relay entry turns into Claude.
        return AiProvider.Claude;
    }

    /// <summary>L'IA qui répond pour le projet, ou celle de la configuration sans projet.</summary>
    public static AiProvider ActiveProviderFor(AppSettings config, Project projet) => projet != null
        ? EffectiveProvider(config, projet)
        : ProviderOf(config);

    /// <summary>L'IA principale du projet, celle de la configuration à défaut.</summary>
    public static AiProvider ResolveProvider(AppSettings config, Project projet)
    {
        // The migration runs before FournisseurIa is read because it can replace FournisseurIa
        // with the old secondary. This call therefore writes to the Project the first time it
        // meets old data.
        MigrateLegacySecondary(projet);
        string principale = projet.FournisseurIa;
        // A null or empty stored value means the project follows the configuration's provider, so
        // changing the global setting moves such projects too.
        return principale == null || principale.Length <= 0
            ? ProviderOf(config)
            : ProviderFromName(principale);
    }

    /// <summary>Reprend l'ancienne IA secondaire d'un projet comme relais.</summary>
    private static void MigrateLegacySecondary(Project projet)
    {
        // A non-null IasRelais marks the project as already migrated. Both migrating branches
        // below set it, so the conversion happens at most once per project.
        if (projet.IasRelais != null)
        {
            return;
        }

        string secondaire = projet.IaSecondaire;
        // With no legacy secondary there is nothing to move and the stale switched flag is
        // cleared. IasRelais stays null, so this cheap check repeats on each call.
        if (secondaire == null || secondaire.Length <= 0)
        {
            projet.SurSecondaire = false;
            return;
        }

        // The project was running on its secondary: the secondary becomes the principal and the
        // former principal becomes the only relay. Example: FournisseurIa X, IaSecondaire Y and
        // SurSecondaire true give FournisseurIa Y and IasRelais [X].
        if (projet.SurSecondaire)
        {
            // With no explicit principal, the settings are reloaded from disk to learn the
            // configuration's provider, since no AppSettings reaches this method. That key is then
            // pinned as the relay.
            string text = projet.FournisseurIa ?? ProviderKey(ProviderOf(AppSettings.LoadSettings()));
            projet.FournisseurIa = secondaire;
            projet.ModeleFournisseur = null;
            // When the old principal and the secondary are the same key, the relay list is empty
            // rather than repeating the principal.
            projet.IasRelais = text != secondaire
                ? [text]
                : [];
        }
        else
        {
            // Not switched: the principal stays and the secondary becomes the single relay unless
            // it equals the principal. Example: X and Y give IasRelais [Y]; X and X give [].
            projet.IasRelais = projet.FournisseurIa != secondaire
                ? [secondaire]
                : [];
        }

        // Cleared after migration so the legacy flag cannot trigger the swap again.
        projet.SurSecondaire = false;
    }

    /// <summary>
    /// Les IA de relais du projet (sans la principale), dans l’ordre de la liste, dédoublonnées.
    /// </summary>
    public static List<AiProvider> ProviderChain(AppSettings config, Project projet)
    {
        // Resolving first both migrates legacy data and gives the principal that must be excluded.
        AiProvider principale = ResolveProvider(config, projet);
        // Stored keys go through ProviderFromName, so unknown keys become Claude. The principal is
        // dropped wherever it appears, duplicates collapse, and a null list gives an empty chain.
        // Example: principal ChatGpt with relays [ChatGpt, Gemini, Gemini] yields [Gemini].
        return [.. (projet.IasRelais ?? [])
            .Select(ProviderFromName)
            .Where(x => x != principale)
            .Distinct()];
    }

    /// <summary>L'IA principale suivie des relais du projet.</summary>
    public static List<AiProvider> FullProviderChain(AppSettings config, Project projet)
    {
        // The principal always comes first and never repeats among the relays, so index 0 of the
        // result is the principal that EffectiveProvider treats specially.
        AiProvider tete = ResolveProvider(config, projet);
        List<AiProvider> relais = ProviderChain(config, projet);
        List<AiProvider> ordre = [tete, .. relais];
        return ordre;
    }

    /// <summary>
    /// L'IA effective du projet : la préférée si elle est dans la chaîne et non épuisée,
    /// sinon la première utilisable de la chaîne.
    /// Si aucune n'est disponible, retourne la première de la chaîne.
    /// </summary>
    public static AiProvider EffectiveProvider(
        AppSettings config,
        Project projet,
        AiProvider? prefere = default
    )
    {
        // The chain order is the fallback order: the principal, then the relays as stored.
        List<AiProvider> list = FullProviderChain(config, projet);
        // With no relays the principal answers regardless of quota or usability, since there is
        // nothing to switch to.
        if (list.Count == 1)
        {
            return list[0];
        }

        // A preferred provider wins only if it belongs to the chain and QuotaTracker does not
        // report it exhausted. Its usability and thresholds are not checked.
        if (prefere.HasValue)
        {
            AiProvider valueOrDefault = prefere.GetValueOrDefault();
            if (list.Contains(valueOrDefault) && !QuotaTracker.IsExhausted(config, valueOrDefault))
            {
                return valueOrDefault;
            }
        }

        // The first pass wants a provider that is neither exhausted nor past a project threshold.
        // The principal is exempt from IsUsable; relays must be usable. Example: in chain [Claude,
        // ChatGpt, Gemini], Claude is exhausted and ChatGpt is usable with no threshold, so
        // ChatGpt answers.
        foreach (AiProvider text in list)
        {
            if (!QuotaTracker.IsExhausted(config, text) && QuotaTracker.FindThreshold(config, projet, text) == null && (text == list[0] || IsUsable(config, text)))
            {
                return text;
            }
        }

        // The second pass ignores thresholds, so a provider over its threshold is still taken
        // before giving up, as long as it is not exhausted.
        foreach (AiProvider text2 in list)
        {
            if (!QuotaTracker.IsExhausted(config, text2) && (text2 == list[0] || IsUsable(config, text2)))
            {
                return text2;
            }
        }

        // When every provider is exhausted or unusable, the principal is returned anyway, so
        // callers always get a provider.
        return list[0];
    }

    /// <summary>
    /// Phrase de contexte expliquant pourquoi une autre IA que la principale répond.
    /// Retourne null si l’IA qui répond est déjà la principale.
    /// </summary>
    public static string DescribeFallbackReason(AppSettings config, Project projet, AiProvider? prefere = null)
    {
        // Compares the principal with the provider that answers: the caller's choice if given,
        // otherwise the one EffectiveProvider picks.
        AiProvider de_quelle_IA = ResolveProvider(config, projet);
        AiProvider au_final = prefere ?? EffectiveProvider(config, projet);

        if (au_final == de_quelle_IA)
        {
            return null;
        }

        // A threshold explains the switch only while the principal is not exhausted. Exhaustion
        // takes precedence and is described by the recharge sentence.
        if (!QuotaTracker.IsExhausted(config, de_quelle_IA))
        {
            QuotaTracker.Seuil sv = QuotaTracker.FindThreshold(config, projet, de_quelle_IA);
            if (sv is not null)
            {
                // The threshold's own phrase for the principal is joined with the display name of
                // the provider that answers.
                return sv.Phrase(de_quelle_IA) + StringResources.GetString235() + ProviderDisplayName(au_final) + StringResources.GetString255();
            }
        }

        return DescribeRetryWindow(config, de_quelle_IA, au_final);
    }

    /// <summary>Phrase de contexte sur le seuil de bascule du projet.</summary>
    public static string SwitchLimitNote(AppSettings config, Project projet)
    {
        // Makes the same decision as DescribeFallbackReason, but reports the threshold's limit and
        // window instead of a sentence built from Seuil.Phrase.
        AiProvider principale = ResolveProvider(config, projet);
        if (EffectiveProvider(config, projet) == principale)
        {
            return null;
        }

        if (!QuotaTracker.IsExhausted(config, principale))
        {
            QuotaTracker.Seuil seuil = QuotaTracker.FindThreshold(config, projet, principale);
            if (seuil != null)
            {
                // Limite is formatted with the GetString236 format text and followed by the
                // threshold's Fenetre.
                return StringResources.GetString5453()
                    + seuil.Limite.ToString(StringResources.GetString236())
                    + StringResources.GetString5454()
                    + seuil.Fenetre;
            }
        }

        // A switch for any reason other than a threshold, such as exhaustion or an unusable
        // principal, gets this fixed text.
        return StringResources.GetString3988();
    }

    /// <summary>Phrase d'attente : l'IA épuisée, sa recharge et l'IA qui répond en attendant.</summary>
    public static string DescribeRetryWindow(AppSettings config, AiProvider ia, AiProvider relais)
    {
        // The recharge time may be unknown; the middle part is then the GetString138 text rather
        // than a timestamp.
        DateTimeOffset? recharge = QuotaTracker.GetRechargeTime(config, ia);
        string text2 = recharge.HasValue
            ? StringResources.GetString5455() + TextFormatter.FormatTimestamp(recharge.GetValueOrDefault())
            : StringResources.GetString138();
        return ProviderDisplayName(ia)
            + StringResources.GetString5456()
            + text2
            + StringResources.GetString235()
            + ProviderDisplayName(relais)
            + StringResources.GetString255();
    }

    /// <summary>Le premier relais du projet et son modèle, sinon rien.</summary>
    public static (AiProvider, ModeleIa)? FirstProviderModel(Project projet)
    {
        // Settings are loaded from disk rather than passed in, so the relay and its model follow
        // the saved configuration.
        AppSettings config = AppSettings.LoadSettings();
        List<AiProvider> relais = ProviderChain(config, projet);
        // ProviderChain never returns null; the Count test is what yields null for a project with
        // no relays.
        if (relais == null || relais.Count < 1)
        {
            return null;
        }

        AiProvider ia = relais[0];
        // The model comes from CurrentModel, which reads the configuration's setting for that
        // provider, not any project-specific model.
        return (ia, CurrentModel(config, ia));
    }

    /// <summary>Vrai quand le projet tourne sur une autre IA que sa principale.</summary>
    public static bool HasSwitchableProvider(Project projet)
    {
        // A null project has no chain, so there is nothing to switch.
        if (projet == null)
        {
            return false;
        }

        AppSettings config = AppSettings.LoadSettings();
        // True when EffectiveProvider picked a relay, for example after the principal's quota was
        // exhausted.
        return EffectiveProvider(config, projet) != ResolveProvider(config, projet);
    }

    /// <summary>Fait du premier relais l'IA principale du projet, s'il y en a un.</summary>
    public static bool TrySwitchToFallback(Project projet, bool basculer)
    {
        AppSettings config = AppSettings.LoadSettings();
        // With basculer false the project is left untouched and false is returned.
        if (basculer)
        {
            List<AiProvider> relais = ProviderChain(config, projet);
            if (relais != null && relais.Count >= 1)
            {
                // SetProvider moves the old principal to the head of the relays, so the principal
                // and the first relay swap places.
                SetProvider(config, projet, relais[0]);
                return true;
            }
        }

        return false;
    }

    /// <summary>Fait d'une IA la principale du projet ; l'ancienne passe en tête des relais.</summary>
    public static void SetProvider(AppSettings config, Project projet, AiProvider ia)
    {
        // Resolving first also migrates legacy fields before the relay list is rebuilt.
        AiProvider principale = ResolveProvider(config, projet);
        // There is nothing to do only when the provider is already the principal and explicitly
        // stored. A principal inherited from the configuration gets written to the project below,
        // which pins it.
        if (principale == ia)
        {
            string fournisseur = projet.FournisseurIa;
            if (fournisseur != null && fournisseur.Length > 0)
            {
                return;
            }
        }

        // The new principal is removed from the relays so it is never listed twice.
        List<AiProvider> relais = ProviderChain(config, projet).Where(x => x != ia).ToList();
        if (principale != ia)
        {
            // Example: principal Claude with relays [ChatGpt, Gemini]; choosing Gemini gives
            // principal Gemini and relays [Claude, ChatGpt].
            relais.Insert(0, principale);
        }

        projet.FournisseurIa = ProviderKey(ia);
        // The stored model belonged to the previous principal, so it is cleared and the new
        // principal carries no project model.
        projet.ModeleFournisseur = null;
        projet.IasRelais = relais.Select(ProviderKey).ToList();
    }

    /// <summary>Ajoute ou retire une IA des relais du projet.</summary>
    public static void SetProviderAvailability(AppSettings config, Project projet, AiProvider ia, bool actif)
    {
        // The principal cannot be toggled as a relay; it is always part of the chain.
        if (ia == ResolveProvider(config, projet))
        {
            return;
        }

        List<AiProvider> relais = ProviderChain(config, projet);
        // Enabling appends at the end, so a newly enabled relay is tried last. Enabling one
        // already present keeps its place.
        if (actif && !relais.Contains(ia))
        {
            relais.Add(ia);
        }

        // Removing a provider that is not in the list leaves the list unchanged.
        if (!actif)
        {
            relais.Remove(ia);
        }

        // Written back as keys, which also drops any unknown or duplicate stored entries the chain
        // had already discarded.
        projet.IasRelais = relais.Select(ProviderKey).ToList();
    }

    /// <summary>Rend au projet les choix d'IA par défaut.</summary>
    public static void ResetProvider(Project projet)
    {
        // Clears both the current and the legacy secondary fields. IasRelais becomes an empty list
        // rather than null, so the legacy migration does not run again. BasculeSession,
        // BasculeSemaine and ContinuerAuSeuil are reset too.
        projet.FournisseurIa = null;
        projet.ModeleFournisseur = null;
        projet.IasRelais = [];
        projet.IaSecondaire = projet.ModeleSecondaire = null;
        projet.SurSecondaire = false;
        projet.BasculeSession = projet.BasculeSemaine = null;
        projet.ContinuerAuSeuil = false;
    }

    /// <summary>Le modèle réglé pour un fournisseur dans la configuration.</summary>
    public static ModeleIa CurrentModel(AppSettings config, AiProvider ia)
    {
        // Under a subscription the model comes from the token-model setting; otherwise it comes
        // from the provider's own model setting, with Claude using ModeleTaches.
        if (HasAccess(config, ia))
        {
            return FindModelById(ia, ModelTokensId(config, ia));
        }

        string modele = ia switch
        {
            AiProvider.ChatGpt => config.ModeleChatGpt,
            AiProvider.Gemini => config.ModeleGemini,
            AiProvider.Glm => config.ModeleGlm,
            AiProvider.Kimi => config.ModeleKimi,
            AiProvider.Perso => null,
            _ => config.ModeleTaches,
        };
        // Perso gets a null id here and therefore always a null model.
        return FindModelById(ia, modele);
    }

    /// <summary>La clé de tarif et l'identifiant sous lesquels un modèle est décompté.</summary>
    public static (string, string)? ModelCredentials(AppSettings config, AiProvider ia, ModeleIa modele)
    {
        // Perso has no entry in these tables and returns null.
        if (ia == AiProvider.Perso)
        {
            return null;
        }

        if (HasAccess(config, ia))
        {
            // With subscription access the key is GetString5457 plus the provider key, paired with
            // IdJetons. Otherwise Claude uses the GetString1400 key and the others use
            // GetString5458 plus their key, paired with Id. modele is dereferenced, so it must not
            // be null.
            return (StringResources.GetString5457() + ProviderKey(ia), modele.IdJetons);
        }

        return ia == AiProvider.Claude
            ? (StringResources.GetString1400(), modele.Id)
            : (StringResources.GetString5458() + ProviderKey(ia), modele.Id);
    }

    /// <summary>Le modèle par défaut d'un fournisseur : le troisième de sa liste, ou le dernier.</summary>
    public static ModeleIa DefaultModelFor(AiProvider ia)
    {
        // ModelsFor never returns null; the Count test covers Perso's empty table.
        IReadOnlyList<ModeleIa> modeles = ModelsFor(ia);
        if (modeles == null || modeles.Count <= 0)
        {
            return null;
        }

        // Takes index 2 when the table has at least three models, otherwise the last one. Example:
        // the Claude, ChatGpt and Gemini tables have four models, giving index 2; GLM has two,
        // giving index 1; Kimi has one, giving index 0.
        return modeles[Math.Min(2, modeles.Count - 1)];
    }

    /// <summary>Le fournisseur et le modèle enregistrés pour l'IA qui répond.</summary>
    private static (string, string) ProviderAndModelFor(AppSettings config, Project projet, AiProvider? prefere = default)
    {
        // A relay answering gets only its provider key and no model, as in ApplyProviderConfig.
        // The principal returns the project's stored provider and model as they are, and both may
        // be null.
        AiProvider ia = EffectiveProvider(config, projet, prefere);
        if (ia != ResolveProvider(config, projet))
        {
            return (ProviderKey(ia), null);
        }

        return (projet.FournisseurIa, projet.ModeleFournisseur);
    }

    public static string NoModelNote(Project projet)
    {
        return null;
    }

    /// <summary>Vrai quand le projet tourne sur Claude sans abonnement.</summary>
    public static bool IsClaudeFallback(AppSettings config, Project projet)
    {
        // Uses the active provider, which for a project is the effective one. A project whose
        // relay is answering is therefore not reported even if its principal is Claude.
        return ActiveProviderFor(config, projet) == AiProvider.Claude && !HasAccess(config, AiProvider.Claude);
    }

    /// <summary>La configuration réglée pour l'IA qui répond au projet.</summary>
    public static AppSettings ConfigFor(AppSettings config, Project projet, AiProvider? prefere = default)
    {
        // The effective provider is chosen first, then the settings are shaped for it.
        return ApplyProviderConfig(config, projet, EffectiveProvider(config, projet, prefere));
    }

    /// <summary>
    /// Builds the settings for one provider of the project. A relay receives only its provider key,
    /// with no model ids. A principal stored on the project receives its project model, with Claude
    /// passing it only as the token id. A principal inherited from the configuration leaves the
    /// settings unchanged.
    /// </summary>
    private static AppSettings ApplyProviderConfig(AppSettings config, Project projet, AiProvider ia)
    {
        if (ia != ResolveProvider(config, projet))
        {
            return config.WithProvider(ProviderKey(ia), null, null);
        }

        string fournisseur = projet.FournisseurIa;
        if (fournisseur == null || fournisseur.Length <= 0)
        {
            return config;
        }

        // Claude keeps its project model in ModeleIa and the others in ModeleFournisseur. An
        // unknown or unset id gives a null model, so WithProvider then receives null ids.
        ModeleIa modele = FindModelById(ia, ia == AiProvider.Claude ? projet.ModeleIa : projet.ModeleFournisseur);
        return config.WithProvider(
            ProviderKey(ia),
            ia != AiProvider.Claude ? modele?.Id : null,
            modele?.IdJetons);
    }

    /// <summary>
    /// La configuration réglée pour l'IA qui répond, le modèle Gemini pris dans la liste
    /// d'Antigravity quand elle le connaît sous un autre nom.
    /// </summary>
    public static async Task<AppSettings> ResolveConfigAsync(AppSettings config, Project projet, AiProvider? prefere = default)
    {
        // Only Gemini without a subscription needs the account list. Any other provider, or Gemini
        // under a subscription, returns the shaped settings directly.
        AppSettings reglee = ConfigFor(config, projet, prefere);
        if (ProviderOf(reglee) != AiProvider.Gemini || HasAccessToCurrent(reglee))
        {
            return reglee;
        }

        // When the principal answers, the project's stored model wins; a relay has none, so the
        // configured Gemini model is used. If neither matches a Gemini table entry, nothing is
        // adjusted.
        ModeleIa choisi = FindModelById(AiProvider.Gemini, ProviderAndModelFor(config, projet, prefere).Item2 ?? reglee.ModeleGemini);
        if (choisi == null)
        {
            return reglee;
        }

        // Fills the shared static list lazily. If the tool is not found or the list comes back
        // null, the next call tries again. Once filled, the list is kept, and nothing here clears
        // it.
        if (modelesGemini == null)
        {
            string exe = FindExecutable(reglee, AiProvider.Gemini);
            if (exe != null)
            {
                modelesGemini = await ClaudeRunner2.ListSessionFilesAsync(exe).ConfigureAwait(false);
            }
        }

        // Tries an exact case-insensitive match on the table Id first, then any account name
        // containing the table's Court.
        string id = modelesGemini?.FirstOrDefault(m => m.Equals(choisi.Id, StringComparison.OrdinalIgnoreCase))
            ?? modelesGemini?.FirstOrDefault(m => m.Contains(choisi.Court, StringComparison.OrdinalIgnoreCase));
        // The settings change only when the account knows the model under a different name. That
        // name is then set as the Gemini model with no token id.
        return id == null || id == choisi.Id
            ? reglee
            : reglee.WithProvider(ProviderKey(AiProvider.Gemini), id, null);
    }

    /// <summary>La configuration réglée pour une IA donnée du projet.</summary>
    public static AppSettings ConfigForProvider(AppSettings config, Project projet, AiProvider ia)
    {
        return ApplyProviderConfig(config, projet, ia);
    }

    /// <summary>Le modèle Gemini à passer à l'agent, d'après la liste du compte quand on l'a.</summary>
    public static async Task<string> ResolveGeminiModelAsync(AppSettings config, string modele, string effort)
    {
        // The GetString138 value passes through unchanged, before any tool lookup.
        if (modele == StringResources.GetString138())
        {
            return modele;
        }

        if (modelesGemini == null)
        {
            string exe = FindExecutable(config, AiProvider.Gemini);
            if (exe != null)
            {
                modelesGemini = await ClaudeRunner2.ListSessionFilesAsync(exe).ConfigureAwait(false);
            }
        }

        // Shares the same cache as ResolveConfigAsync; a null or empty list makes PickGeminiModel
        // build the name itself.
        return PickGeminiModel(modelesGemini, modele, effort);
    }

    /// <summary>Le niveau de raisonnement porté en suffixe par le nom d'un modèle, sinon rien.</summary>
    internal static string ExtractEffortSuffix(string modele)
    {
        // The pattern comes from resources, and group 1 is the suffix, lower-cased so it can be
        // found in EffortsAgy. Callers strip the suffix length plus one character to get the
        // family name.
        Match match = Regex.Match(modele, StringResources.GetString3167(), RegexOptions.IgnoreCase);
        // A failed match means the name carries no level suffix.
        if (match == null || !match.Success)
        {
            return null;
        }

        return match.Groups[1].Value.ToLowerInvariant();
    }

    /// <summary>
    /// Le modèle à passer à l'agent, pris dans la liste d'Antigravity quand elle est là :
    /// la même famille, au niveau de raisonnement le plus proche du niveau voulu sans le dépasser.
    /// Sans liste, le niveau voulu est ajouté au nom.
    /// </summary>
    internal static string PickGeminiModel(IReadOnlyList<string> duCompte, string modele, string effort)
    {
        if (modele == StringResources.GetString138())
        {
            return modele;
        }

        // Without the account list, a level is appended only to Gemini table names that start with
        // the GetString5459 text and have no level yet. Any other name is returned as given.
        if (duCompte == null || duCompte.Count <= 0)
        {
            if (ExtractEffortSuffix(modele) != null
                || !modele.StartsWith(StringResources.GetString5459(), StringComparison.OrdinalIgnoreCase)
                || FindModelById(AiProvider.Gemini, modele) == null)
            {
                return modele;
            }

            string text = effort.ToLowerInvariant();
            string text2 = modele;
            // The appended level is effort itself when it is one of the first three EffortsAgy
            // entries, the second entry when effort equals GetString138, and the third entry for
            // anything else. Effort is lower-cased first, so its case does not matter.
            return text2 + StringResources.GetString5460() + ((text == StringResources.GetString446() || text == StringResources.GetString447() || text == StringResources.GetString448())
                ? text
                : ((text == StringResources.GetString138()) ? StringResources.GetString447() : StringResources.GetString448()));
        }

        // With the list, the family is the model name without its level suffix and separator. The
        // table's Court is looked up to allow a second, looser match.
        string text3 = ExtractEffortSuffix(modele);
        string famille = text3 != null
            ? modele[..^(text3.Length + 1)]
            : modele;
        string court = FindModelById(AiProvider.Gemini, famille)?.Court;

        // Candidates are account names whose own family, suffix removed, equals the requested
        // family case-insensitively.
        List<string> list = [.. duCompte.Where(m => (ExtractEffortSuffix(m) is string chaine
                ? m[..^(chaine.Length + 1)]
                : m).Equals(famille, StringComparison.OrdinalIgnoreCase))];
        // Fallback when the exact family is absent: names that start with GetString9961 and whose
        // family ends with GetString5460 plus the table's Court.
        if (list.Count == 0 && court != null)
        {
            list = [.. duCompte.Where(m => m.StartsWith(StringResources.GetString9961(), StringComparison.OrdinalIgnoreCase)
                && (ExtractEffortSuffix(m) is string chaine2
                    ? m[..^(chaine2.Length + 1)]
                    : m).EndsWith(StringResources.GetString5460() + court, StringComparison.OrdinalIgnoreCase))];
        }
        if (list.Count == 0)
        {
            // With no candidate at all, the requested name is returned unchanged.
            return modele;
        }

        // The wanted level is the caller's effort. When effort equals GetString138, the level
        // already in the name is used, or failing that the second EffortsAgy entry.
        string text4 = effort != StringResources.GetString138()
            ? effort
            : (text3 ?? StringResources.GetString447());
        // The position in EffortsAgy is the level; an effort not in the array counts as the third
        // entry.
        int voulu = Array.IndexOf(EffortsAgy, text4.ToLowerInvariant());
        if (voulu < 0)
        {
            voulu = Array.IndexOf(EffortsAgy, StringResources.GetString448());
        }

        // Each candidate gets its suffix's position, or -1 when it has no suffix or an unknown
        // one.
        List<(string m, int niveau)> niveaux = [.. list
            .Select(m => (m, ExtractEffortSuffix(m) is string f ? Array.IndexOf(EffortsAgy, f) : -1))];
        // Levels cannot be compared when no candidate has one, so the first candidate is used.
        // This check also guarantees that the First() below finds an element.
        if (niveaux.All(f => f.niveau < 0))
        {
            return niveaux[0].m;
        }

        // Picks the highest level not above the wanted one. FirstOrDefault on an empty sequence
        // yields a default tuple whose m is null, so ?? then takes the lowest available level.
        // Example: levels 0, 2 and 4 with wanted 3 pick 2; levels 3 and 4 with wanted 1 pick 3. A
        // candidate without a level is never picked here.
        return niveaux
            .Where(f => f.niveau >= 0 && f.niveau <= voulu)
            .OrderByDescending(f => f.niveau)
            .FirstOrDefault()
            .m
            ?? niveaux
                .Where(f => f.niveau >= 0)
                .OrderBy(f => f.niveau)
                .First()
                .m;
    }

    /// <summary>Le modèle de l'IA qui répond au projet.</summary>
    public static ModeleIa CurrentModelOf(AppSettings config, Project projet)
    {
        return ModelForProvider(config, projet, EffectiveProvider(config, projet));
    }

    /// <summary>Le modèle réglé pour une IA donnée du projet.</summary>
    public static ModeleIa ModelForProvider(AppSettings config, Project projet, AiProvider ia)
    {
        // The settings are shaped for this provider first, so the subscription check and model
        // fields below read the project-adjusted values.
        AppSettings reglee = ApplyProviderConfig(config, projet, ia);
        if (ia == AiProvider.Perso)
        {
            // Perso's model is built from the settings rather than looked up, since its table is
            // empty.
            return ClaudeProbe.BuildModel(reglee);
        }

        if (HasAccess(reglee, ia))
        {
            return FindModelById(ia, ModelTokensId(reglee, ia));
        }

        // Claude without a subscription asks the project to resolve its model against the shaped
        // settings.
        return ia switch
        {
            AiProvider.ChatGpt => FindModelById(ia, reglee.ModeleChatGpt),
            AiProvider.Gemini => FindModelById(ia, reglee.ModeleGemini),
            AiProvider.Glm => FindModelById(ia, reglee.ModeleGlm),
            AiProvider.Kimi => FindModelById(ia, reglee.ModeleKimi),
            _ => FindModelById(ia, projet.ResolveModel(reglee)),
        };
    }

    /// <summary>Le libellé de l'IA principale, ou du premier relais.</summary>
    public static string DescribeCurrentModel(AppSettings config, Project projet, bool relais)
    {
        // With relais false the label is the principal's. Otherwise it is the first relay's, or
        // the GetString138 text when the chain has no relays.
        if (!relais)
        {
            return DescribeModel(config, projet, ResolveProvider(config, projet));
        }

        return (ProviderChain(config, projet) is { Count: >= 1 } list)
            ? DescribeModel(config, projet, list[0])
            : StringResources.GetString138();
    }

    /// <summary>Le libellé d'une IA et de son modèle.</summary>
    public static string DescribeModel(AppSettings config, Project projet, AiProvider ia)
    {
        // Claude without a subscription shows the short Court label; every other case shows the
        // full Nom. A missing model shows GetString5461, and subscription access appends
        // GetString5462.
        ModeleIa val = ModelForProvider(config, projet, ia);
        return ProviderDisplayName(ia)
            + StringResources.GetString314()
            + (val == null
                ? StringResources.GetString5461()
                : (ia == AiProvider.Claude && !HasAccess(config, ia)) ? val.Court : val.Nom)
            + (HasAccess(config, ia)
                ? StringResources.GetString5462()
                : StringResources.GetString138());
    }

    /// <summary>
    /// Le prix du modèle principal relativement au premier relais, quand il lui est
    /// supérieur de plus de 5 % ; sinon rien.
    /// </summary>
    public static double? PriceRatio(AppSettings config, Project projet)
    {
        // The relay's model comes from the saved settings through FirstProviderModel, while the
        // principal's comes from the passed config shaped for the project.
        ModeleIa relais = FirstProviderModel(projet)?.Item2;
        if (relais is null)
        {
            return null;
        }

        ModeleIa principal = ModelForProvider(config, projet, ResolveProvider(config, projet));

        double prixRelais = relais.PrixLu + relais.PrixEcrit;
        // A relay whose prices sum to zero or less cannot serve as a divisor, so nothing is
        // returned.
        if (principal is null || prixRelais <= 0)
        {
            return null;
        }

        // Compares the sums of both prices of each model. Example: 8+40 against 2+10 gives 48/12 =
        // 4.0, which is returned; 24 against 24 gives 1.0, not above 1.05, so the result is null.
        double ecart = (principal.PrixLu + principal.PrixEcrit) / prixRelais;

        return ecart > 1.05 ? ecart : null;
    }

    /// <summary>Le libellé de l'IA qui répond au projet et de son modèle.</summary>
    public static string ModelLabel(AppSettings config, Project projet)
    {
        return DescribeModel(config, projet, EffectiveProvider(config, projet));
    }

    /// <summary>Vrai quand le moteur de cette IA est en place.</summary>
    public static bool HasCredentials(AppSettings config, AiProvider ia)
    {
        // Checks the engine that runs the provider, so GLM, Kimi and Perso need the Claude tool,
        // and Gemini under a subscription needs the ChatGPT tool.
        AiProvider moteur = FallbackProvider(config, ia);
        // For a Claude engine, a file at the ResolveClaudeExe path also counts when the search
        // finds nothing.
        return FindExecutable(config, moteur) != null
            || (moteur == AiProvider.Claude && File.Exists(config.ResolveClaudeExe()));
    }

    /// <summary>Vrai quand le moteur et la connexion de cette IA sont tous deux en place.</summary>
    public static bool IsConfigured(AppSettings config, AiProvider ia)
    {
        if (!HasCredentials(config, ia))
        {
            return false;
        }

        // Under a subscription, every provider except Perso needs OpenRouterCle to differ from the
        // GetString138 text.
        if (HasAccess(config, ia) && ia != AiProvider.Perso)
        {
            return config.OpenRouterCle != StringResources.GetString138();
        }

        // GLM and Kimi need their stored key and Perso needs AdressePerso. Claude, ChatGpt and
        // Gemini without a subscription need nothing beyond the tool.
        return ia switch
        {
            AiProvider.Glm or AiProvider.Kimi =>
                ProviderApiKey(config, ia) != StringResources.GetString138(),
            AiProvider.Perso =>
                config.AdressePerso != StringResources.GetString138(),
            _ => true,
        };
    }

    /// <summary>Vrai quand cette IA peut servir maintenant.</summary>
    public static bool IsUsable(AppSettings config, AiProvider ia)
    {
        if (!IsConfigured(config, ia))
        {
            return false;
        }

        // Perso also needs ModelePerso to be set.
        if (ia == AiProvider.Perso)
        {
            return config.ModelePerso != StringResources.GetString138();
        }

        // Claude without a subscription is blocked when WriteGate reports no subscription, or
        // reports a disconnection that is not being ignored; && binds tighter than ||.
        if (ia == AiProvider.Claude
            && !HasAccess(config, ia)
            && (WriteGate.SansAbonnement || WriteGate.Deconnecte && !WriteGate.IgnorerDeconnexion))
        {
            return false;
        }

        // Last, any provider WriteGate reports as absent is unusable.
        return !WriteGate.IsAbsent(ia);
    }

    /// <summary>Les fournisseurs utilisables, dans l'ordre de la liste.</summary>
    public static List<AiProvider> AvailableProviders(AppSettings config)
    {
        // Follows the order of Toutes, which SelectDefaultProvider relies on to take the first
        // entry.
        return Toutes.Where(ia => IsUsable(config, ia)).ToList();
    }

    /// <summary>
    /// Donne au projet sans IA principale la première IA utilisable quand celle de la
    /// configuration ne l'est pas.
    /// </summary>
    public static void SelectDefaultProvider(AppSettings config, Project projet)
    {
        string principale = projet.FournisseurIa;
        // Acts only on a project that follows the configuration, and only when the configuration's
        // provider is unusable; otherwise the project is left alone.
        if ((principale == null || principale.Length <= 0) && !IsUsable(config, ProviderOf(config)))
        {
            List<AiProvider> list = AvailableProviders(config);
            // With no usable provider at all, the project keeps following the configuration.
            if (list != null && list.Count >= 1)
            {
                AiProvider primaire = list[0];
                projet.FournisseurIa = ProviderKey(primaire);
                projet.ModeleFournisseur = null;
                // The chosen provider is pinned and the relay list emptied, so the project starts
                // with a single-provider chain.
                projet.IasRelais = [];
            }
        }
    }

    /// <summary>La valeur enregistrée pour un fournisseur.</summary>
    public static string ProviderKey(AiProvider ia) =>
        ia switch
        {
            AiProvider.ChatGpt => StringResources.GetString1210(),
            AiProvider.Gemini => StringResources.GetString1211(),
            AiProvider.Glm => StringResources.GetString1212(),
            AiProvider.Kimi => StringResources.GetString1213(),
            AiProvider.Perso => StringResources.GetString1533(),
            _ => StringResources.GetString1209(),
        };

    /// <summary>L'abonnement configuré, sinon rien.</summary>
    public static Abonnement ActiveSubscription(AppSettings config)
    {
        // Null when the configured key matches no entry in Abonnements.
        return Abonnements.FirstOrDefault(a => a.Cle == config.Abonnement);
    }

    /// <summary>L'offre d'un fournisseur, par son abonnement ou la première proposée.</summary>
    public static Abonnement SubscriptionFor(AppSettings config, AiProvider ia)
    {
        // The First fallback cannot fail for providers in Toutes, because Abonnements has two
        // entries each for Claude, ChatGpt, Gemini and Glm and one each for Kimi and Perso. The
        // earliest matching entry is taken.
        return PlanResolver.ResolveSubscription(config, ia).Item1 ?? Abonnements.First(a => a.Fournisseur == ia);
    }

    /// <summary>
    /// Si l'on utilise son abonnement pour cette IA plutôt que l'accès par API.
    /// « Perso » passe par l'abonnement quand il utilise OpenRouter.
    /// </summary>
    public static bool HasAccess(AppSettings config, AiProvider ia)
    {
        // Each provider's access setting is compared with the GetString1535 text. Perso has no
        // such setting and counts as subscribed exactly when ClaudeProbe.UsesOpenRouter returns
        // true.
        string text;
        switch (ia)
        {
            case AiProvider.ChatGpt:
                text = config.AccesChatGpt;
                break;
            case AiProvider.Gemini:
                text = config.AccesGemini;
                break;
            case AiProvider.Glm:
                text = config.AccesGlm;
                break;
            case AiProvider.Kimi:
                text = config.AccesKimi;
                break;
            case AiProvider.Perso:
                text = ClaudeProbe.UsesOpenRouter(config)
                    ? StringResources.GetString1535()
                    : StringResources.GetString138();
                break;
            default:
                text = config.AccesClaude;
                break;
        }

        return text == StringResources.GetString1535();
    }

    /// <summary>Vrai quand l'IA de la configuration passe par son abonnement.</summary>
    public static bool HasAccessToCurrent(AppSettings config)
    {
        // Uses the configuration's own provider, never a project's.
        return HasAccess(config, ProviderOf(config));
    }

    /// <summary>Vrai quand la configuration est sur Claude sans abonnement.</summary>
    public static bool IsClaudeUnavailable(AppSettings config)
    {
        return ProviderOf(config) == AiProvider.Claude && !HasAccessToCurrent(config);
    }

    /// <summary>
    /// Le moteur qui exécute réellement une IA : ChatGPT pour Gemini sous abonnement,
    /// Claude pour les fournisseurs sans outil à eux.
    /// </summary>
    public static AiProvider FallbackProvider(AppSettings config, AiProvider ia)
    {
        // Examples: Gemini with a subscription runs on ChatGpt and without one on Gemini; GLM,
        // Kimi and Perso run on Claude; Claude and ChatGpt run on themselves.
        return (ia == AiProvider.Gemini && HasAccess(config, ia))
            ? AiProvider.ChatGpt
            : !IsApiKeyProvider(ia) ? ia : AiProvider.Claude;
    }

    /// <summary>L'identifiant de modèle sous abonnement.</summary>
    public static string ModelTokensId(AppSettings config, AiProvider ia)
    {
        // Perso reads ModelePerso, so its model name is the same whether or not HasAccess reports
        // a subscription.
        return ia switch
        {
            AiProvider.ChatGpt => config.ModeleJetonsChatGpt,
            AiProvider.Gemini => config.ModeleJetonsGemini,
            AiProvider.Glm => config.ModeleJetonsGlm,
            AiProvider.Kimi => config.ModeleJetonsKimi,
            AiProvider.Perso => config.ModelePerso,
            _ => config.ModeleJetonsClaude,
        };
    }

    /// <summary>Le libellé de l'IA, tel qu'il paraît à l'interface.</summary>
    public static string ProviderDisplayName(AiProvider ia) =>
        ia switch
        {
            AiProvider.ChatGpt => StringResources.GetString2338(),
            AiProvider.Gemini => StringResources.GetString2340(),
            AiProvider.Glm => StringResources.GetString2341(),
            AiProvider.Kimi => StringResources.GetString2344(),
            AiProvider.Perso => ClaudeProbe.ResolveName(AppSettings.LoadSettings()),
            _ => StringResources.GetString465(),
        };

    /// <summary>
    /// Le libellé de l'IA qui a produit une note, reconnue au début de la note ; sinon celui
    /// de l'IA principale du projet.
    /// </summary>
    public static string MatchNoteProvider(AppSettings config, Project projet, Config2 noteSource)
    {
        // A null provider text on the note becomes the GetString138 value, which skips matching
        // entirely.
        string note = noteSource.Ia ?? StringResources.GetString138();
        if (note != StringResources.GetString138())
        {
            // Non-Claude providers are tried first, by display name or by a model Nom at the start
            // of the note. Claude is checked last, by Court or Nom. Perso matches only by display
            // name, since its table is empty, and each of its checks reloads the settings through
            // ProviderDisplayName.
            foreach (AiProvider site in Toutes.Where(x => x != AiProvider.Claude))
            {
                if (note.StartsWith(ProviderDisplayName(site), StringComparison.OrdinalIgnoreCase)
                    || ModelsFor(site).Any(
                        m => note.StartsWith(m.Nom, StringComparison.OrdinalIgnoreCase)))
                {
                    return ProviderDisplayName(site);
                }
            }

            if (ModelesClaude.Any(m => note.StartsWith(m.Court, StringComparison.OrdinalIgnoreCase)
                    || note.StartsWith(m.Nom, StringComparison.OrdinalIgnoreCase)))
            {
                return ProviderDisplayName(AiProvider.Claude);
            }
        }

        // An unmatched note falls back to the project's stored principal, read directly without
        // the legacy migration, or else to the configuration's provider.
        string fournisseur = projet.FournisseurIa;
        return ProviderDisplayName((fournisseur != null && fournisseur.Length > 0)
            ? ProviderFromName(fournisseur)
            : ProviderOf(config));
    }

    /// <summary>
    /// ChatGpt and Gemini have their own text and all other providers share GetString5465. The text
    /// also prefixes the tool-missing messages in this class.
    /// </summary>
    public static string ProviderTagline(AiProvider ia) =>
        ia switch
        {
            AiProvider.ChatGpt => StringResources.GetString5463(),
            AiProvider.Gemini => StringResources.GetString5464(),
            _ => StringResources.GetString5465(),
        };

    /// <summary>
    /// Only GLM and Kimi have a (Fenetre, Message) pair; every other provider gets null.
    /// </summary>
    public static (string Fenetre, string Message)? ProviderDocs(AiProvider ia) =>
        ia switch
        {
            AiProvider.Glm => (StringResources.GetString5466(), StringResources.GetString5467()),
            AiProvider.Kimi => (StringResources.GetString5468(), StringResources.GetString5469()),
            _ => null,
        };

    /// <summary>La clé API enregistrée pour un fournisseur.</summary>
    public static string ProviderApiKey(AppSettings config, AiProvider ia) =>
        ia switch
        {
            AiProvider.Glm => config.CleGlm,
            AiProvider.Kimi => config.CleKimi,
            AiProvider.Perso => config.ClePerso,
            _ => StringResources.GetString138(),
        };

    public static string ProviderKeyHint(AiProvider ia) =>
        ia switch
        {
            AiProvider.Glm => StringResources.GetString5470(),
            AiProvider.Kimi => StringResources.GetString5471(),
            _ => StringResources.GetString5472(),
        };

    /// <summary>
    /// ChatGpt and Gemini have their own texts and every other provider shares the default, as in
    /// ProviderSignupUrl below.
    /// </summary>
    public static string ProviderUrl(AiProvider ia) =>
        ia switch
        {
            AiProvider.ChatGpt => StringResources.GetString5473(),
            AiProvider.Gemini => StringResources.GetString5474(),
            _ => StringResources.GetString5475(),
        };

    public static string ProviderSignupUrl(AiProvider ia) =>
        ia switch
        {
            AiProvider.ChatGpt => StringResources.GetString5476(),
            AiProvider.Gemini => StringResources.GetString5477(),
            _ => StringResources.GetString5478(),
        };

    /// <summary>Les noms de fichier possibles de l'outil d'un fournisseur.</summary>
    private static string[] ExecutableNames(AiProvider ia) =>
        ia switch
        {
            AiProvider.ChatGpt => [StringResources.GetString5479(), StringResources.GetString5480()],
            AiProvider.Gemini => [StringResources.GetString5481(), StringResources.GetString5482()],
            _ => [StringResources.GetString1560(), StringResources.GetString5483()],
        };

    /// <summary>
    /// Le chemin de l’outil de ce fournisseur : celui de la configuration s'il est réglé,
    /// sinon le premier trouvé dans le PATH et les dossiers d'installation habituels.
    /// </summary>
    public static string FindExecutable(AppSettings config, AiProvider ia)
    {
        // Only ChatGpt and Gemini have their own path setting; every other provider, including the
        // API-key ones, reads ClaudeExe.
        string os;
        switch (ia)
        {
            case AiProvider.ChatGpt:
                os = config.CodexExe;
                break;
            case AiProvider.Gemini:
                os = config.AgyExe;
                break;
            default:
                os = config.ClaudeExe;
                break;
        }

        string value = os;
        // A configured path is final: if the file does not exist, the result is null and no search
        // is made.
        if (value != StringResources.GetString138())
        {
            return File.Exists(value) ? value : null;
        }

        string d = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string d2 = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string d3 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The search covers the entries of the environment variable named by GetString3087, split
        // on semicolons, and then fixed folders under the user profile, local application data and
        // roaming application data.
        IEnumerable<string> dossiers = (Environment.GetEnvironmentVariable(StringResources.GetString3087()) ?? StringResources.GetString138())
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Concat([
                Path.Combine(d, StringResources.GetString1558(), StringResources.GetString1559()),
                Path.Combine(d, StringResources.GetString3130(), StringResources.GetString1559()),
                Path.Combine(d2, StringResources.GetString5484(), StringResources.GetString5485()),
                Path.Combine(d2, StringResources.GetString5484(), StringResources.GetString5486()),
                Path.Combine(d2, StringResources.GetString5484(), StringResources.GetString5487()),
                Path.Combine(d2, StringResources.GetString5487(), StringResources.GetString1559()),
                Path.Combine(d2, StringResources.GetString5488(), StringResources.GetString5489(), StringResources.GetString5490()),
                Path.Combine(d3, StringResources.GetString5491()),
            ]);

        // File names form the outer loop, so the first name is looked for in every folder before
        // the second name is tried anywhere.
        foreach (string nom in ExecutableNames(ia))
        {
            foreach (string dossier in dossiers)
            {
                // An entry that makes path building throw ArgumentException is skipped rather than
                // ending the search.
                try
                {
                    // Entries may carry quotes, padding or environment variables; they are trimmed
                    // and expanded before combining.
                    string text2 = Path.Combine(
                        Environment.ExpandEnvironmentVariables(
                            dossier.Trim().Trim('"')
                        ),
                        nom
                    );
                    if (File.Exists(text2))
                    {
                        return text2;
                    }
                }
                catch (ArgumentException)
                {
                }
            }
        }

        // Null when no name exists in any folder.
        return null;
    }

    /// <summary>
    /// Le modèle réglé pour une demande, d’après la configuration et, pour une demande
    /// rapide, le modèle léger du fournisseur.
    /// </summary>
    public static string ResolveModelName(AppSettings config, string modele)
    {
        // Under a subscription the token-model setting wins and modele is ignored.
        if (HasAccessToCurrent(config))
        {
            return ModelTokensId(config, ProviderOf(config));
        }

        // A quick request is recognised when modele contains the Id of the last Claude table entry
        // (GetString223). It selects each provider's quick model setting.
        bool flag = modele.Contains(
            StringResources.GetString223(),
            StringComparison.OrdinalIgnoreCase
        );
        string text;
        switch (ProviderOf(config))
        {
            case AiProvider.ChatGpt:
                text = (flag ? config.ModeleChatGptRapide : config.ModeleChatGpt);
                break;
            case AiProvider.Gemini:
                text = (flag ? config.ModeleGeminiRapide : config.ModeleGemini);
                break;
            case AiProvider.Glm:
                text = (flag ? config.ModeleGlmRapide : config.ModeleGlm);
                break;
            case AiProvider.Kimi:
                text = (flag ? config.ModeleKimiRapide : config.ModeleKimi);
                break;
            case AiProvider.Perso:
                text = config.ModelePerso;
                break;
            default:
                // Claude uses the caller's name as given.
                text = modele;
                break;
        }

        string text2 = text;

        // For normal ChatGpt and Gemini requests, a modele that names a table model replaces the
        // configured value with that model's Id.
        if (!flag && ProviderOf(config) is AiProvider.ChatGpt or AiProvider.Gemini)
        {
            ModeleIa val = FindModelById(ProviderOf(config), modele);
            if (val != null)
            {
                text2 = val.Id;
            }
        }

        // If there is still no name for a provider other than Claude or Perso, RankingEngine
        // supplies the light pick for quick requests or the ranked default otherwise. A null pick
        // leaves the GetString138 value.
        if (text2 == StringResources.GetString138() && ProviderOf(config) is not AiProvider.Claude and not AiProvider.Perso)
        {
            ModeleIa defaut = flag
                ? RankingEngine.PickLight(config, ProviderOf(config))
                : RankingEngine.RankModels(config, ProviderOf(config)).Defaut;
            text2 = defaut?.Id ?? (StringResources.GetString138());
        }

        // PlanResolver.FindDefaultModel supplies a name when none was found; the result is the
        // input to the light-mode lookup that follows.
        string result = (text2 == StringResources.GetString138()) ? PlanResolver.FindDefaultModel(ProviderOf(config))?.Id : text2;
        // With ModeLeger set, normal requests to providers other than Claude and Perso return
        // PlanResolver's resolved model when it finds one.
        if (!flag && config.ModeLeger && ProviderOf(config) is not AiProvider.Claude and not AiProvider.Perso)
        {
            ModeleIa val2 = PlanResolver.ResolveModel(config, ProviderOf(config), result);
            if (val2 != null)
            {
                return val2.Id;
            }
        }

        return text2;
    }

    /// <summary>L'état d'un fournisseur : outil présent, compte connecté, et ce qui manque.</summary>
    public static async Task<EtatIa> GetProviderStatusAsync(AppSettings config, AiProvider fournisseur)
    {
        // On the subscription path (all but Perso), the tool checked is the engine's.
        // ProviderGateway.ProbeConnectionAsync then reports the connection, and its text becomes
        // the label on success and the message on failure.
        if (HasAccess(config, fournisseur) && fournisseur != AiProvider.Perso)
        {
            AiProvider moteur = FallbackProvider(config, fournisseur);
            bool present = moteur == AiProvider.Claude
                ? FindExecutable(config, moteur) != null || File.Exists(config.ResolveClaudeExe())
                : FindExecutable(config, moteur) != null;
            if (!present)
            {
                // EtatIa is filled positionally: tool found, connected, label, message. Here the
                // tool is missing.
                return new EtatIa(
                    false,
                    false,
                    null,
                    ProviderTagline(moteur) + StringResources.GetString5493());
            }

            (bool item, string item2) = await ProviderGateway.ProbeConnectionAsync(config);
            return new EtatIa(true, item, item ? item2 : null, item ? null : item2);
        }

        EtatIa result;
        if (fournisseur == AiProvider.Claude)
        {
            if (FindExecutable(config, AiProvider.Claude) == null && !File.Exists(config.ResolveClaudeExe()))
            {
                result = new EtatIa(
                    false,
                    false,
                    null,
                    StringResources.GetString9964()
                );
            }
            else
            {
                // Claude without a subscription asks ClaudeCli for the account status.
                EtatCompte compte = await ClaudeCli.GetAccountStatusAsync(config);
                result = new EtatIa(
                    true,
                    compte.Connecte,
                    compte.Connecte ? compte.Libelle : null,
                    compte.Erreur
                );
            }
        }
        else if (fournisseur == AiProvider.Perso)
        {
            // Perso runs on the Claude tool, so the Claude executable must exist before
            // ClaudeProbe builds the status.
            if (FindExecutable(config, AiProvider.Claude) == null && !File.Exists(config.ResolveClaudeExe()))
            {
                result = new EtatIa(
                    false,
                    false,
                    null,
                    StringResources.GetString9964()
                );
            }
            else
            {
                result = ClaudeProbe.GetStatus(config);
            }
        }
        else if (IsApiKeyProvider(fournisseur))
        {
            // GLM and Kimi also run on the Claude tool. After that check, a missing key is
            // reported before any network query.
            if (FindExecutable(config, AiProvider.Claude) == null && !File.Exists(config.ResolveClaudeExe()))
            {
                result = new EtatIa(
                    false,
                    false,
                    null,
                    StringResources.GetString9964()
                );
            }
            else if (ProviderApiKey(config, fournisseur) == StringResources.GetString138())
            {
                result = new EtatIa(
                    true,
                    false,
                    null,
                    StringResources.GetString3938()
                    + ProviderDisplayName(fournisseur)
                    + StringResources.GetString232()
                );
            }
            else
            {
                // The key is checked by fetching the quota. A Source equal to GetString1743 counts
                // as failure and shows its Message; otherwise the label is the provider's
                // subscription name.
                QuotaIa quota = await QuotaService.FetchProviderAsync(config, fournisseur);
                result = (quota.Source == StringResources.GetString1743())
                    ? new EtatIa(true, false, null, quota.Message)
                    : new EtatIa(
                        true,
                        true,
                        SubscriptionFor(config, fournisseur).Nom,
                        null);
            }
        }
        else
        {
            // ChatGpt and Gemini without a subscription use their own tool: ChatGpt is probed with
            // AppCore, Gemini with GetAgentState.
            string path = FindExecutable(config, fournisseur);
            result = (path == null)
                ? new EtatIa(
                    false,
                    false,
                    null,
                    ProviderTagline(fournisseur)
                    + StringResources.GetString5493())
                : await (fournisseur == AiProvider.ChatGpt
                    ? ClaudeRunner2.AppCore(path)
                    : ClaudeRunner2.GetAgentState(path));
        }

        return result;
    }

    /// <summary>Lance la procédure de connexion du compte d'un fournisseur.</summary>
    public static Task OpenProviderSession(AppSettings config, AiProvider ia)
    {
        // Claude's login goes through ClaudeCli with a null second argument.
        if (ia == AiProvider.Claude)
        {
            return ClaudeCli.LoginAsync(config, null);
        }

        // API-key providers have no account login, so the request is an error.
        if (IsApiKeyProvider(ia))
        {
            throw new InvalidOperationException(
                ProviderDisplayName(ia) + StringResources.GetString5492());
        }

        string path = FindExecutable(config, ia)
            ?? throw new InvalidOperationException(ProviderTagline(ia) + StringResources.GetString5493());

        // Only ChatGpt and Gemini reach this point: ChatGpt uses ProcessPathAsync and Gemini uses
        // StopAgentAsync.
        return (ia != AiProvider.ChatGpt)
            ? ClaudeRunner2.StopAgentAsync(path)
            : ClaudeRunner2.ProcessPathAsync(path);
    }

    /// <summary>
    /// Envoie une demande rapide, hors projet, à l'outil de ChatGPT ou de Gemini.
    /// </summary>
    public static Task<string> AskQuickAsync(
        AppSettings config,
        string consigne,
        string prompt,
        TimeSpan delai,
        CancellationToken jeton = default,
        DemandeRapide demande = null)
    {
        // The engine follows the configuration's provider, so GLM, Kimi and Perso map to Claude
        // and end in the exception below.
        AiProvider moteur = FallbackProvider(config, ProviderOf(config));
        string path = FindExecutable(config, moteur)
            ?? throw new InvalidOperationException(ProviderTagline(moteur) + StringResources.GetString5494());

        // Builds the request from the caller's, or from an empty one. The caller's Modele is kept;
        // otherwise ResolveModelName supplies the quick model, because its light-Claude-id
        // argument selects the quick setting.
        DemandeRapide dd = demande ?? new DemandeRapide(null, null, null, null);
        demande = dd with
        {
            Modele = demande?.Modele
                ?? ResolveModelName(config, StringResources.GetString223()),
        };

        // Only the ChatGpt and Gemini engines are handled; a Claude engine throws
        // InvalidOperationException.
        return moteur switch
        {
            AiProvider.ChatGpt => ClaudeRunner2.AskClaudeAsync(
                path,
                consigne,
                prompt,
                delai,
                jeton,
                demande),
            AiProvider.Gemini => ClaudeRunner2.SendQuickRequestAsync(path, consigne, prompt, delai, jeton, demande),
            _ => throw new InvalidOperationException(
                StringResources.GetString5495()),
        };
    }

    /// <summary>
    /// The effort levels PickGeminiModel compares: each value's array position is its level, and a
    /// later position counts as a higher level.
    /// </summary>
    private static readonly string[] EffortsAgy =
    [
        StringResources.GetString446(),
        StringResources.GetString447(),
        StringResources.GetString448(),
        StringResources.GetString450(),
        StringResources.GetString449(),
    ];

    /// <summary>
    /// Envoie une courte demande de test à l'IA choisie et mesure le temps de réponse.
    /// </summary>
    public static async Task<(bool Reussie, string Message, TimeSpan Duree)> TestConnectionAsync(
        AppSettings config,
        AiProvider? ia = null)
    {
        // Started before any settings resolution, so Duree covers the whole test.
        Stopwatch stopwatch = Stopwatch.StartNew();

        if (ia.HasValue)
        {
            AiProvider valueOrDefault = ia.GetValueOrDefault();
            // With an explicit provider, settings are resolved for it through ContextResolver with
            // no project.
            config = ContextResolver.ResolveConfig(config, null, valueOrDefault);
        }
        try
        {
            // Providers whose engine is Claude are tested through ClaudeClient directly, because
            // AskQuickAsync cannot run them.
            if (FallbackProvider(config, ProviderOf(config)) == AiProvider.Claude)
            {
                string text = await ClaudeClient.CompleteAsync(
                    config,
                    StringResources.GetString9962(),
                    StringResources.GetString9963(),
                    50,
                    null,
                    null,
                    false,
                    true,
                    false,
                    null
                );
                // Success means the trimmed reply differs from the GetString138 value; the trimmed
                // text becomes the message.
                return (
                    Reussie: text.Trim() != StringResources.GetString138(),
                    Message: text.Trim(),
                    Duree: stopwatch.Elapsed
                );
            }

            // Other engines get a quick request with a two-minute delay.
            string text2 = await AskQuickAsync(
                config,
                StringResources.GetString9962(),
                StringResources.GetString9963(),
                TimeSpan.FromMinutes(2.0)
            );
            return (
                Reussie: text2.Trim() != StringResources.GetString138(),
                Message: text2.Trim(),
                Duree: stopwatch.Elapsed
            );
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or OperationCanceledException or Win32Exception or IOException)
        {
            // Only the four listed exception types are reported and turned into a failed result.
            // Cancellation gets a fixed message, the others keep their own, and any other
            // exception type propagates to the caller.
            ErrorReporter.Report(ex, true);
            return (
                Reussie: false,
                Message: ex is OperationCanceledException
                    ? StringResources.GetString9484()
                    : ex.Message,
                Duree: stopwatch.Elapsed
            );
        }
    }
}
