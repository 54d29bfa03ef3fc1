/*
 * Works out, for each AI provider, the account's tier and subscription plan, which models the
 * account may use, which model a project actually runs, and a summary card for a model. Tiers and
 * model lists seen per provider are kept in one dictionary. It is read from a JSON file in the app
 * data folder on first use and written back whole after every SetTier or SetModels, all under one
 * lock. GetTier is the hub: it blends that cache with quota and auth data, and its result drives
 * plan labels, subscription lookup, model exclusions and the equivalent-model name on cards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using AiSelection;
using Animation;
using App.Drawing;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;
using SuiviClaude;

namespace App.Planning;

/// <summary>Palier, forfait et choix du modèle des fournisseurs.</summary>
internal static class PlanResolver
{
    /// <summary>D’où vient le forfait montré pour un fournisseur.</summary>
    public enum SubscriptionSource
    {
        /// <summary>
        /// No subscription could be found by any of the three lookups in ResolveSubscription.
        /// </summary>
        Aucune,
        /// <summary>
        /// Found from the tier returned by GetTier.
        /// </summary>
        Detecte,
        /// <summary>
        /// Found from the per-provider key stored in the settings' AbonnementsPrecises.
        /// </summary>
        Precise,
        /// <summary>
        /// Taken from the settings' active subscription, accepted only when it belongs to the same
        /// provider.
        /// </summary>
        Reglages
    }
    /// <summary>
    /// Guards both the in-memory dictionary and the file. LoadCache and SaveCache take no lock
    /// themselves, so callers must hold this one.
    /// </summary>
    private static readonly object verrou = new object();

    /// <summary>
    /// One entry per provider key in the JSON file. The timestamp is written under the JSON name
    /// "Le".
    /// </summary>
    private sealed class CachedPlan
    {
        public string? Palier { get; set; }

        public List<string>? Modeles { get; set; }

        [JsonPropertyName("Le")]
        public DateTimeOffset UpdatedAt { get; set; }
    }
    /// <summary>
    /// Null until the first LoadCache. After that the same instance is reused and changed in place,
    /// so the file is read at most once per process.
    /// </summary>
    private static Dictionary<string, CachedPlan>? lus;

    /// <summary>
    /// Recomputed on each access from the data folder and a file name held in the string resources.
    /// </summary>
    private static string Fichier => Path.Combine(AppPaths.Donnees, StringResources.BHH());

    /// <summary>
    /// Returns the loaded dictionary, or starts an empty one when the file is missing. IO,
    /// permission and JSON errors are reported without throwing, and the empty dictionary is then
    /// kept, so the next save overwrites the unreadable file.
    /// </summary>
    private static Dictionary<string, CachedPlan> LoadCache()
    {
        if (lus != null)
        {
            return lus;
        }
        try
        {
            if (File.Exists(Fichier))
            {
                lus = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, CachedPlan>>(File.ReadAllText(Fichier));
            }
        }
        catch (Exception aa) when (aa is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            ErrorReporter.Report(aa, false);
        }
        // Covers both an absent file and a file whose content deserializes to null.
        return lus ?? (lus = []);
    }

    /// <summary>
    /// Serializes the whole dictionary. Write failures are reported and swallowed, so memory can
    /// hold newer values than disk until a later save succeeds.
    /// </summary>
    private static void SaveCache()
    {
        try
        {
            // Needed on the first save, when the data folder may not exist yet.
            Directory.CreateDirectory(AppPaths.Donnees);
            File.WriteAllText(Fichier, System.Text.Json.JsonSerializer.Serialize(lus));
        }
        catch (Exception aa) when (aa is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(aa, false);
        }
    }

    /// <summary>Retient les modèles vus pour un fournisseur.</summary>
    public static void SetModels(AiProvider aa, IReadOnlyList<string> ab)
    {
        // An empty report is ignored, so models seen earlier are not erased.
        if (ab.Count == 0)
        {
            return;
        }
        lock (verrou)
        {
            // Reuses the existing entry so a stored tier survives a model update. ToList copies
            // the caller's list so later changes to it do not reach the cache.
            CachedPlan ac = LoadCache().GetValueOrDefault(ModelRouter.ProviderKey(aa)) ?? new CachedPlan();
            ac.Modeles = ab.ToList();
            ac.UpdatedAt = DateTimeOffset.Now;
            // The write-back matters when the entry was just created.
            LoadCache()[ModelRouter.ProviderKey(aa)] = ac;
            SaveCache();
        }
    }

    /// <summary>Retient le palier rapporté pour un fournisseur.</summary>
    public static void SetTier(AiProvider aa, string ab)
    {
        // Blank tiers are ignored, keeping any earlier value.
        if (string.IsNullOrWhiteSpace(ab))
        {
            return;
        }
        lock (verrou)
        {
            CachedPlan ac = LoadCache().GetValueOrDefault(ModelRouter.ProviderKey(aa)) ?? new CachedPlan();
            // Stored trimmed and lower-cased, e.g. " Pro " becomes "pro"; the comparisons in
            // GetTier and elsewhere expect that form.
            ac.Palier = ab.Trim().ToLowerInvariant();
            ac.UpdatedAt = DateTimeOffset.Now;
            LoadCache()[ModelRouter.ProviderKey(aa)] = ac;
            SaveCache();
        }
    }

    /// <summary>
    /// Returns null when nothing was ever recorded for this provider.
    /// </summary>
    private static CachedPlan? ReadCached(AiProvider aa)
    {
        lock (verrou)
        {
            return LoadCache().GetValueOrDefault(ModelRouter.ProviderKey(aa));
        }
    }

    /// <summary>
    /// Case-insensitive substring test, so a marker matches any model id that contains it.
    /// </summary>
    private static bool HasModel(List<string> modeles, string mot)
    {
        return modeles.Any((string m) => m.Contains(mot, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the provider's tier in lower case, or null when unknown. Claude takes the key of the
    /// current formula. Kimi and all other providers fall back to the cached tier.
    /// </summary>
    public static string? GetTier(AiProvider aa)
    {
        // ChatGpt prefers a non-empty plan from the stored quota unless the quota's source is one
        // particular value, then the normalized plan from the auth reader, then the cached tier.
        // Kimi with no cached tier gets a fixed tier when the quota source matches. Gemini ignores
        // its cached tier whenever models are cached and derives the tier from which marker names
        // appear in them.
        return aa switch
        {
            AiProvider.Claude => Autonomy.CurrentFormula()?.Cle,
            AiProvider.ChatGpt => QuotaService.GetStoredQuota(aa) is { Plan: { Length: > 0 } pl } quota && quota.Source != StringResources.BHh()
                ? pl.ToLowerInvariant()
                : QuotaService.NormalizeModelName(AiAuthReader.GetCachedChatGptPlan())?.ToLowerInvariant() ?? ReadCached(aa)?.Palier,
            AiProvider.Glm => ReadCached(aa)?.Palier,
            AiProvider.Kimi => ReadCached(aa)?.Palier ?? (QuotaService.GetStoredQuota(aa)?.Source == StringResources.BHI() ? StringResources.GetString110() : null),
            AiProvider.Gemini => ReadCached(aa) is { Modeles: { Count: > 0 } modeles }
                ? (HasModel(modeles, StringResources.BBI()) ? StringResources.BHi() : (HasModel(modeles, StringResources.BBF()) ? StringResources.eU() : StringResources.mA()))
                : ReadCached(aa)?.Palier,
            _ => ReadCached(aa)?.Palier,
        };
    }

    /// <summary>
    /// Only ChatGpt and Gemini have a default here. Gemini has none when its tier is the same value
    /// GetTier uses as the Gemini fallback. A missing short name also yields null.
    /// </summary>
    public static SuiviClaude.ModeleIa? FindDefaultModel(AiProvider aa)
    {
        return aa switch
        {
            AiProvider.ChatGpt => ModelRouter.ModelsFor(aa).FirstOrDefault((SuiviClaude.ModeleIa m) => m.Court == StringResources.BBY()),
            AiProvider.Gemini => (GetTier(aa) != StringResources.mA() ? ModelRouter.ModelsFor(aa).FirstOrDefault((SuiviClaude.ModeleIa m) => m.Court == StringResources.BBF()) : null),
            _ => null,
        };
    }

    /// <summary>Formule telle que l’éditeur la nomme, d’après le palier.</summary>
    public static string? ResolvePlanLabel(AiProvider aa, string? palier)
    {
        // Arms are tried in order: an empty tier gives null so ResolvePlan can fall back to a
        // subscription name, and two tiers map to fixed labels for every provider. Any other tier
        // is title-cased with underscores turned into spaces, e.g. "team_plus" becomes "Team
        // Plus".
        return palier switch
        {
            null or "" => null,
            var p when p == StringResources.eV() => StringResources.ev(),
            var p when p == StringResources.eW() => StringResources.ew(),
            var p when p == StringResources.GetString110() && aa == AiProvider.Kimi => StringResources.BBn(),
            _ when aa == AiProvider.Claude && Autonomy.Formules.FirstOrDefault((SuiviClaude.Formule f) => f.Cle == palier) is { } formule => formule.Nom,
            var p => System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(p.Replace('_', ' ')),
        };
    }

    /// <summary>Forfait correspondant au palier d’un fournisseur.</summary>
    public static SuiviClaude.Abonnement? FindSubscription(AiProvider aa, string? cle)
    {
        // Maps the tier to a subscription key per provider. For Kimi, any non-null tier maps to
        // the same key; unknown tiers and other providers give null.
        string? ac = aa switch
        {
            AiProvider.Claude => ((cle == StringResources.eU()) ? StringResources.BaS() : ((cle == StringResources.eV() || cle == StringResources.eW() || cle == StringResources.Eq()) ? StringResources.Bau() : null)),
            AiProvider.ChatGpt => ((cle == StringResources.Bcd()) ? StringResources.BaX() : ((cle == StringResources.eU()) ? StringResources.Baz() : null)),
            AiProvider.Gemini => ((cle == StringResources.eU()) ? StringResources.BBc() : ((cle == StringResources.BHi()) ? StringResources.BBf() : null)),
            AiProvider.Glm => ((cle == StringResources.BHJ()) ? StringResources.BBi() : ((cle == StringResources.eU() || cle == StringResources.Eq()) ? StringResources.BBL() : null)),
            AiProvider.Kimi => ((cle == null) ? null : StringResources.BBN()),
            _ => null,
        };
        // The lookup matches on the key alone and gives null when the key is not listed.
        return ac is null ? null : ModelRouter.Abonnements.FirstOrDefault((SuiviClaude.Abonnement a) => a.Cle == ac);
    }

    /// <summary>Forfait retenu pour un fournisseur, et d’où il vient.</summary>
    public static (SuiviClaude.Abonnement? Abonnement, PlanResolver.SubscriptionSource Origine) ResolveSubscription(AppSettings aa, AiProvider ab)
    {
        // A tier detected from the account takes priority over anything in the settings.
        SuiviClaude.Abonnement? abonnement = FindSubscription(ab, GetTier(ab));
        if (abonnement != null)
        {
            return (abonnement, PlanResolver.SubscriptionSource.Detecte);
        }

        // The settings are keyed by ProviderKey; an empty value counts as unset.
        string? cle = aa.AbonnementsPrecises.GetValueOrDefault(ModelRouter.ProviderKey(ab))!;
        if (cle != null && cle.Length > 0)
        {
            // The chosen subscription must also belong to this provider, or the search moves on to
            // the active subscription.
            SuiviClaude.Abonnement? precis = ModelRouter.Abonnements.FirstOrDefault((SuiviClaude.Abonnement a) => a.Cle == cle && a.Fournisseur == ab);
            if (precis != null)
            {
                return (precis, PlanResolver.SubscriptionSource.Precise);
            }
        }

        // The active subscription is used only when it is the same provider's, so one provider
        // never shows another's plan.
        SuiviClaude.Abonnement? abonnement2 = ModelRouter.ActiveSubscription(aa);
        if (abonnement2 is not null && abonnement2.Fournisseur == ab)
        {
            return (abonnement2, PlanResolver.SubscriptionSource.Reglages);
        }

        return (null, PlanResolver.SubscriptionSource.Aucune);
    }

    /// <summary>Nom du forfait montré pour un fournisseur.</summary>
    public static string? ResolvePlan(AppSettings aa, AiProvider ab)
    {
        // A known tier always wins, even one only title-cased by ResolvePlanLabel. The
        // subscription name is used only when no label comes back.
        return ResolvePlanLabel(ab, GetTier(ab)) ?? ResolveSubscription(aa, ab).Abonnement?.Nom;
    }

    /// <summary>Le palier du fournisseur n’est pas connu alors que plusieurs forfaits sont possibles.</summary>
    public static bool IsPlanAmbiguous(AppSettings aa, AiProvider ab)
    {
        // True only for ChatGpt or Gemini when HasAccess is false, no tier is known and more than
        // one subscription is listed for that provider.
        return ab is AiProvider.ChatGpt or AiProvider.Gemini && !ModelRouter.HasAccess(aa, ab) && GetTier(ab) == null && ModelRouter.Abonnements.Count((SuiviClaude.Abonnement a) => a.Fournisseur == ab) > 1;
    }

    /// <summary>
    /// Returns the full list when it is empty or HasAccess is true. Otherwise, for Gemini, it first
    /// keeps only models matching the cached account list, by equal id or by containing the short
    /// name. If that yields nothing, it removes the short names excluded for the tier.
    /// </summary>
    public static IReadOnlyList<SuiviClaude.ModeleIa> GetAvailableModels(AppSettings aa, AiProvider ab)
    {
        IReadOnlyList<SuiviClaude.ModeleIa> list = ModelRouter.ModelsFor(ab);
        if (list.Count == 0 || ModelRouter.HasAccess(aa, ab))
        {
            return list;
        }

        if (ab == AiProvider.Gemini)
        {
            List<string>? duCompte = ReadCached(ab)?.Modeles;
            if (duCompte is not null && duCompte.Count > 0 && list.Where((SuiviClaude.ModeleIa m) => duCompte.Any((string x) => x.Equals(m.Id, StringComparison.OrdinalIgnoreCase) || x.Contains(m.Court, StringComparison.OrdinalIgnoreCase))).ToList() is { Count: > 0 } du_compte)
            {
                return du_compte;
            }
        }

        // A null tier excludes nothing for ChatGpt, but Gemini always loses at least one model
        // through the catch-all arm.
        var exclus = ExcludedModels(ab, GetTier(ab));
        return list.Where(m => !exclus.Contains(m.Court)).ToList().AsReadOnly();
    }

    /// <summary>Court des modèles dont le compte ne dispose pas, selon le forfait.</summary>
    private static string[] ExcludedModels(AiProvider aa, string? palier)
    {
        // Matches on short names. The specific Gemini tiers must stay above the Gemini catch-all
        // arm.
        return (aa, palier) switch {
            (AiProvider.ChatGpt, var p) when p == StringResources.MY() || p == StringResources.ts() => [StringResources.BBC(), StringResources.BBY(), StringResources.Bba()],
            (AiProvider.Gemini, var p) when p == StringResources.mA() => [StringResources.BBI(), StringResources.BBF(), StringResources.Bbi(), StringResources.BbL()],
            (AiProvider.Gemini, var p) when p == StringResources.eU() => [StringResources.BBI(), StringResources.BbL()],
            (AiProvider.Gemini, _) => [StringResources.BbL()],
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Returns a lighter model to run in place of model ab, or null when no substitution applies.
    /// The light model comes from the ranking for non-Claude providers, and otherwise from the
    /// router default.
    /// </summary>
    public static SuiviClaude.ModeleIa? ResolveModel(AppSettings config, AiProvider aa, string? ab)
    {
        if (string.IsNullOrEmpty(ab) || ModelRouter.FindModelById(aa, ab!) is not { } m)
            return null;
        List<SuiviClaude.ModeleIa> leger_du_guide = ModelRouter.ModelsFor(aa).ToList();

        SuiviClaude.ModeleIa? leger;
        if (aa != AiProvider.Claude)
        {
            RangsModeles? rangs = RankingEngine.RankModels(config, aa);
            // The ranking's light model is trusted only when the ranking also has a default. A
            // missing light model falls back to DefaultModelFor.
            leger = rangs?.Defaut is not null ? rangs.Leger ?? ModelRouter.DefaultModelFor(aa) : ModelRouter.DefaultModelFor(aa);
        }
        else
        {
            leger = ModelRouter.DefaultModelFor(aa);
        }

        // With the list [A, B, C] and light model B: C priced no higher than B gives null, while A
        // at the same price still substitutes because it sits earlier. The requested model itself
        // never substitutes for itself, since price and index are equal.
        if (leger is null || leger_du_guide.IndexOf(m) < 0 || (RankingEngine.WeightedPrice(m) <= RankingEngine.WeightedPrice(leger) && leger_du_guide.IndexOf(m) >= leger_du_guide.IndexOf(leger)))
            return null;

        // The substitute is returned only when the account can use it.
        return GetAvailableModels(config, aa).Contains(leger) ? leger : null;
    }

    /// <summary>Choix du modèle d’un fournisseur dans le projet.</summary>
    public static (SuiviClaude.ModeleIa Choisi, SuiviClaude.ModeleIa Effectif, string? Ecart) ResolveModelChoice(AppSettings aa, AiProvider ab, Project? projet)
    {
        SuiviClaude.ModeleIa? m = ModelRouter.CurrentModel(aa, ab);
        // Perso, or full access, means no substitution and no reason.
        if (ab == AiProvider.Perso || ModelRouter.HasAccess(aa, ab))
            return (m, m, null);

        m ??= (ab == AiProvider.Claude ? FindDefaultModel(ab) : RankingEngine.PickDefault(aa, ab));
        // Without a project, the light-mode flag comes from the settings; with one, it is decided
        // per project.
        bool pin_leger = projet is null ? aa.ModeLeger : Autonomy.IsLedgerMode(projet, aa);

        if (ab == AiProvider.Claude)
        {
            if (projet is null)
            {
                if (pin_leger && ResolveModel(aa, ab, m?.Id) is { } leger)
                {
                    return (m, leger, StringResources.BHj());
                }

                return (m, m, null);
            }

            // For Claude, the wanted model comes from the project's model name.
            SuiviClaude.ModeleIa? voulu = ModelRouter.FindModelById(ab, Autonomy.ModelNameFor(projet, aa, null));
            Cran cran = Autonomy.AutonomyLevelOf(projet);
            // No reason when the ids match. If the autonomy level's model resolves to the wanted
            // model, the reason names that level, prefixed by translated text in automatic
            // autonomy. Otherwise light mode on one specific short name gives the light-mode
            // reason, and anything else gives the generic reason.
            string? ecart = (voulu?.Id != m?.Id) ? (((cran.Modele != null && ModelRouter.FindModelById(ab, cran.Modele)?.Id == voulu?.Id) ? (Autonomy.IsAutoAutonomy(projet) ? (Translator.Translate(StringResources.EW()) + StringResources.GetString314() + Translator.Translate(cran.Nom)) : cran.Nom) : ((pin_leger && voulu?.Court == StringResources.GetString222()) ? StringResources.BHj() : StringResources.aMI()))) : null;

            // When the wanted model is not found, the current model counts as effective.
            return (m, voulu ?? m, ecart);
        }

        // Other providers use the project's model for this provider, falling back to the current
        // one.
        SuiviClaude.ModeleIa? voulu2 = ((projet is not null) ? ModelRouter.ModelForProvider(aa, projet, ab) ?? m : m);
        string? ecart2 = voulu2?.Id != m?.Id ? StringResources.aMI() : null;
        // A light-model substitution replaces any project divergence reason.
        if (pin_leger && ResolveModel(aa, ab, voulu2?.Id) is { } leger2)
        {
            return (m, leger2, StringResources.BHj());
        }

        return (m, voulu2, ecart2);
    }

    /// <summary>
    /// An exact case-insensitive name match wins. Otherwise the first entry whose name contains the
    /// short name is taken, so the data's order matters.
    /// </summary>
    internal static BenchmarkData.ModelEntry? FindModelData(BenchmarkData.DataSet aa, AiProvider ab, SuiviClaude.ModeleIa m)
    {
        return aa.Modeles.FirstOrDefault((BenchmarkData.ModelEntry m1) => m1.Fournisseur == ab && m1.Name.Equals(m.Nom, StringComparison.OrdinalIgnoreCase))
            ?? aa.Modeles.FirstOrDefault((BenchmarkData.ModelEntry m2) => m2.Fournisseur == ab && m2.Name.Contains(m.Court, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Nom technique du modèle équivalent, selon le palier courant.</summary>
    private static string? MaxModelName(AiProvider ia, SuiviClaude.ModeleIa m, string? palier)
    {
        // For Claude, the first short name's result depends on whether the tier equals one value.
        // An unmapped short name gives null, and the card then shows no equivalent.
        return ia switch{
            AiProvider.Claude =>
                (m.Court == StringResources.GetString221() ? (palier == StringResources.eU() ? StringResources.BHM() : StringResources.BHm())
                : m.Court == StringResources.GetString222() ? StringResources.BHN()
                : m.Court == StringResources.GetString223() ? StringResources.BHn()
                : null),
            AiProvider.ChatGpt =>
                (m.Court == StringResources.BBC() ? StringResources.BHK()
                : m.Court == StringResources.BBY() ? StringResources.BHk()
                : m.Court == StringResources.Bba() ? StringResources.BHL()
                : m.Court == StringResources.BbD() ? StringResources.BHl()
                : null),
            AiProvider.Gemini =>
                (m.Court == StringResources.BBF() ? StringResources.BHO() : null),
            _ => null,
        };
    }

    /// <summary>Fiche d’un modèle. Indice et vitesse sont rapportés au meilleur du fournisseur.</summary>
    public static SuiviClaude.FicheModele BuildModelCard(AiProvider ia, SuiviClaude.ModeleIa m, IReadOnlyList<SuiviClaude.ModeleIa>? voisins = null)
    {
        // Index and speed are divided by the best values in the pool: all the provider's entries,
        // or only those matching the given neighbours. Unmatched neighbours are dropped and
        // duplicates removed.
        BenchmarkData.DataSet? donnees = BenchmarkData.GetData();
        BenchmarkData.ModelEntry? fiche = donnees is null ? null : FindModelData(donnees, ia, m);
        List<BenchmarkData.ModelEntry> pool = donnees is null ? [] : voisins is null
            ? donnees.Modeles.Where(a => a.Fournisseur == ia).ToList()
            : voisins.Select(v => FindModelData(donnees, ia, v)).OfType<BenchmarkData.ModelEntry>().Distinct().ToList();
        // Missing values count as 0. A ratio stays null when the pool maximum is 0 or the entry
        // lacks the value; e.g. index 45 against 60 gives 0.75, which does not trigger the
        // low-index note.
        double maxIndice = pool.Select(a => a.Indice ?? 0).DefaultIfEmpty(0).Max();
        double maxVitesse = pool.Select(a => a.Vitesse ?? 0).DefaultIfEmpty(0).Max();
        double? indicePond = fiche?.Indice is { } ind && maxIndice > 0 ? ind / maxIndice : null;
        double? vitessePond = fiche?.Vitesse is { } vit && maxVitesse > 0 ? vit / maxVitesse : null;

        var forces = new List<string>();
        var vigilances = new List<string>();
        if (donnees is not null)
            foreach (BenchmarkData.Domain2 domaine in donnees.Domaines)
            {
                // One domain id is always skipped. A domain counts only when its entry for the
                // provider has a raw value and names this model.
                if (domaine.Id == StringResources.Lt()) continue;
                BenchmarkData.ModelScore? dm = domaine.FindValue(ia);
                if (dm?.Brute is null || !dm.Modele.Contains(m.Court, StringComparison.OrdinalIgnoreCase)) continue;
                if (domaine.ComputeRating(ia) is { } p)
                {
                    // A rating of 97 or more is a strength, below 92 a caution, and values in
                    // between add nothing.
                    if (p >= 97) forces.Add(BenchmarkData.DomainLabel(domaine).ToLowerInvariant());
                    else if (p < 92) vigilances.Add(BenchmarkData.DomainLabel(domaine).ToLowerInvariant());
                }
            }

        var notesPondérées = new List<string>();
        // The fast note needs more than one positive speed in the pool, so a lone model is never
        // called fastest. The slow note applies below half the best speed.
        if (vitessePond is >= 0.95 && pool.Count(a => a.Vitesse is > 0) > 1) notesPondérées.Add(Translator.Translate(StringResources.BHo()));
        else if (vitessePond is < 0.5) notesPondérées.Add(Translator.Translate(StringResources.BHP()));
        if (indicePond is < 0.75) notesPondérées.Add(Translator.Translate(StringResources.BHp()));

        string role = fiche != null ? BenchmarkData.FormatRange(fiche) : Translator.Translate(m.Role);
        double? vitesse = fiche?.Vitesse;
        // The speed is formatted with a resource format string and suffix before translation.
        string? enThese = vitesse is { } vit2 ? Translator.Translate(vit2.ToString(StringResources.GetString236()) + StringResources.BHQ()) : null;
        // With no strengths, the role text is used instead. At most three distinct strengths are
        // listed.
        string forcesPhrase = forces.Count == 0
            ? Translator.Translate(m.Role)
            : Translator.Translate(StringResources.BHq() + string.Join(StringResources.dB(), forces.Distinct().Take(3)));
        if (notesPondérées.Count > 0) forcesPhrase += (forces.Count == 0 ? StringResources.dB() : StringResources.GetString314()) + string.Join(StringResources.dB(), notesPondérées);

        return new FicheModele(
            m,
            role,
            indicePond,
            vitessePond,
            enThese,
            forcesPhrase,
            vigilances.Count == 0 ? StringResources.GetString138()
                : Translator.Translate(StringResources.BHR() + string.Join(StringResources.dB(), vigilances.Distinct().Take(3))),
            MaxModelName(ia, m, GetTier(ia)) is { } p2 ? Translator.Translate(p2) : null);
    }
}
