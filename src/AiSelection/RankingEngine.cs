using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace AiSelection;

/// <summary>Quel modèle conseiller pour chaque IA, d’après le palmarès et le prix des modèles.</summary>
internal static class RankingEngine
{
    public const double PartDefaut = 0.9;
    public const double PartLeger = 0.6;

    /// <summary>Le prix moyen d’un modèle : la lecture compte trois fois, l’écriture une fois.</summary>
    public static double WeightedPrice(ModeleIa modele) => (3 * modele.PrixLu + modele.PrixEcrit) / 4;

    /// <summary>Les modèles conseillés pour cette IA d’après le palmarès ; tout manque si le palmarès n’est pas chargé ou si moins de deux modèles sont notés.</summary>
    public static RangsModeles RankModels(AppSettings parametres, AiProvider ia)
    {
        return ComputeRanking(ia, PlanResolver.GetAvailableModels(parametres, ia), BenchmarkData.GetData());
    }

    /// <summary>Le défaut est, parmi les modèles à ≥ 90 % du meilleur indice (le plus cher mis à part dès trois modèles notés), celui qui a le meilleur rapport indice/prix. Le léger est le moins cher à ≥ 60 % du défaut ; le haut de gamme, les modèles plus chers que le défaut. Moins de deux modèles notés → rien.</summary>
    internal static RangsModeles ComputeRanking(AiProvider ia, IReadOnlyList<ModeleIa> modeles, BenchmarkData.DataSet? donnees)
    {
        // A date equal to DateTime.MinValue is treated as no date, so the status line falls back
        // to the source name.
        DateTime? date = donnees?.MisAJour is { } dd && dd > DateTime.MinValue ? dd : null;
        if (ia == AiProvider.Perso || donnees is null || modeles.Count < 2) return new RangsModeles(null, null, [], date);
        // A model counts only with a positive benchmark index and a positive weighted price, so a
        // free or unscored model never enters, and the later index/price ratios never divide by
        // zero.
        List<(ModeleIa m, double indice)> cotes = [.. modeles.Select(m => (Modele: m, Indice: PlanResolver.FindModelData(donnees, ia, m)?.Indice ?? 0)).Where(static x => x.Indice > 0 && WeightedPrice(x.Modele) > 0)];
        if (cotes.Count < 2) return new RangsModeles(null, null, [], date);
        // With three or more scored models the most expensive one is set aside before the default
        // is chosen, so a premium model cannot become the default; it can still appear in the top
        // tier, which is built from all scored models.
        ModeleIa? plusCher = cotes.Count >= 3 ? cotes.MaxBy(static x => WeightedPrice(x.m)).m : null;
        List<(ModeleIa m, double indice)> connus = [.. cotes.Where(x => x.m != plusCher)];
        // connus is never empty here: cotes has at least two entries and at most one is removed.
        double meilleure = connus.Max(static x => x.indice);
        (ModeleIa m, double indice) defaut = connus.Where(x => x.indice >= PartDefaut * meilleure).OrderByDescending(static x => x.indice / WeightedPrice(x.m)).ThenByDescending(static x => x.indice).First();
        // The light model must be strictly cheaper than the default and reach 60 % of its index;
        // the cheapest such model wins. Example: with a default indexed 90, a model indexed 54
        // qualifies and one indexed 53 does not.
        ModeleIa? leger = connus.Where(x => WeightedPrice(x.m) < WeightedPrice(defaut.m) && x.indice >= PartLeger * defaut.indice).OrderBy(static x => WeightedPrice(x.m)).Select(static x => x.m).FirstOrDefault();
        List<ModeleIa> haut = [.. cotes.Where(x => WeightedPrice(x.m) > WeightedPrice(defaut.m)).OrderByDescending(static x => WeightedPrice(x.m)).Select(static x => x.m)];
        return new RangsModeles(leger, defaut.m, haut, date);
    }

    /// <summary>Le modèle conseillé pour ce fournisseur ; sans palmarès, son modèle par défaut.</summary>
    public static ModeleIa? PickDefault(AppSettings parametres, AiProvider ia)
    {
        return RankModels(parametres, ia).Defaut ?? PlanResolver.FindDefaultModel(ia);
    }

    public static ModeleIa? PickLight(AppSettings parametres, AiProvider ia)
    {
        RangsModeles m = RankModels(parametres, ia);
        // Without a default, no light choice is offered; otherwise the light model falls back to
        // the default.
        return m.Defaut is null ? null : m.Leger ?? m.Defaut;
    }

    public static ModeleIa? PickTopRange(AppSettings parametres, AiProvider ia)
    {
        RangsModeles m = RankModels(parametres, ia);
        // Top tier is ordered by price, descending, so the first entry is the most expensive.
        return m.Defaut is null ? null : m.HautDeGamme.FirstOrDefault() ?? m.Defaut;
    }

    public static bool IsTopRange(AppSettings parametres, AiProvider ia, ModeleIa? modele)
    {
        return modele is not null && RankModels(parametres, ia).HautDeGamme.Any(m => m.Id == modele.Id);
    }

    /// <summary>Le début de la phrase sur les repères de coût, selon qu’on a un défaut et un modèle léger ou non.</summary>
    public static string DescribeStatus(AppSettings parametres, AiProvider ia)
    {
        RangsModeles m = RankModels(parametres, ia);
        if (m is null || m.Defaut is null || m.Leger is null)
            return "Repères d’après le palmarès (Claude Code, GitHub Copilot CLI). Les coûts restent des ordres de grandeur : ils supposent ";
        return "Repères d’après les modèles effectivement utilisés sur le terrain (Claude Code ou GitHub Copilot CLI). Les coûts restent des ordres de grandeur : ils supposent ";
    }

    /// <summary>La ligne affichée pour ce fournisseur : le choix retenu et la date du palmarès, le modèle léger, les plus forts à demander et le dernier changement de conseil ; sans palmarès, l’offre à l’usage et le modèle de secours.</summary>
    public static string BuildSummary(AppSettings parametres, AiProvider ia)
    {
        string se = ModelRouter.ProviderDisplayName(ia);
        if (ia == AiProvider.Perso) return Translator.Translate("Mon API · au compteur, selon vos lectures");
        RangsModeles m = RankModels(parametres, ia);
        // Called on each summary so that a change of the recommended default is recorded before
        // RecentChange reads it below.
        RememberChoice(ia, m);
        IReadOnlyList<ModeleIa> modeles = PlanResolver.GetAvailableModels(parametres, ia);
        // For Claude the current model is only read in the branch below, not when there is no
        // default.
        ModeleIa? courant = ia == AiProvider.Claude ? null : ModelRouter.CurrentModel(parametres, ia);
        if (m.Defaut is null)
        {
            ModeleIa? pa = ModelRouter.CurrentModel(parametres, ia) ?? PlanResolver.FindDefaultModel(ia);
            if (modeles.Count == 1) return string.Format(Translator.Translate("{0} · les repères en dessous valent pour lui"), modeles[0].Nom);
            if (pa is not null) return string.Format(Translator.Translate("{0} · l’offre à l’usage, {1} au secours"), se, pa.Nom);
            return string.Format(Translator.Translate("{0} · l’offre à l’usage ; les chiffres façon OpenRouter restent la seule référence"), se);
        }
        string date;
        if (m.Comparatif is { } dv) date = dv.ToString("dd/MM/yyyy", Translator.Culture); else date = "palmarès d’après LMArena";
        List<string> seg = [];
        ModeleIa? reglage = ia == AiProvider.Claude ? ModelRouter.CurrentModel(parametres, ia) : courant;
        bool autreChoix = reglage is not null && reglage.Id != m.Defaut.Id;
        if (autreChoix)
            seg.Add(string.Format(Translator.Translate("Votre choix : {0} · conseillé : {1} · {2}"), ShortName(reglage!), ShortName(m.Defaut), date));
        else
            seg.Add(string.Format(Translator.Translate("Choix retenu : {0}, au sommet des modèles qui coûtent, conforme à votre réflexe (défaut, ≥ 90 % du plus fort) · {1}"), ShortName(m.Defaut), date));
        if (m.Leger is not null) seg.Add(string.Format(Translator.Translate("pour la conversation légère (≥ 60 % du bon raisonnement) : {0}"), ShortName(m.Leger)));
        // When the user picked another model, that model is left out of the top tier since it is
        // already named in the first segment.
        List<ModeleIa> retenus = [.. m.HautDeGamme.Where(x => !autreChoix || x.Id != reglage!.Id)];
        bool aRequis = ia != AiProvider.Claude || retenus.Any(x => x.Court == StringResources.GetString220());
        if (retenus.Count > 0) seg.Add(string.Format(Translator.Translate(aRequis ? "plafond Business / Enterprise : {0}" : "plus fort à demander : {0}"), string.Join(StringResources.GetString197() + Translator.Translate("ou") + StringResources.GetString197(), retenus.Select(ShortName))));
        if (RecentChange(ia) is { } pr)
            seg.Add(string.Format(Translator.Translate("délaissé depuis le {0} au profit de {1}"), pr.quand.ToString("dd/MM/yyyy", Translator.Culture), pr.avant));
        return string.Join(StringResources.GetString197(), seg);
    }

    /// <summary>Le mot du nom qui porte le nom court : « GPT-5.4 Mini » devient « Mini ». Sinon, le nom entier.</summary>
    private static string ShortName(ModeleIa modele)
        => modele.Nom.Split(' ').FirstOrDefault(mot => mot.Equals(modele.Court, StringComparison.OrdinalIgnoreCase) || mot.Contains(modele.Court, StringComparison.OrdinalIgnoreCase)) ?? modele.Nom;

    /// <summary>Les choix déjà retenus, dans un fichier à part. Un fichier absent ou illisible ne retient rien.</summary>
    private static string Fichier => Path.Combine(AppPaths.Donnees, "choix-modeles.json");

    private static Dictionary<string, CachedChoice>? retenus;

    private static Dictionary<string, CachedChoice> LoadChoices()
    {
        // The file is read at most once per process; later calls reuse the dictionary in memory,
        // even when the read failed.
        if (retenus is { }) return retenus;
        try
        {
            if (File.Exists(Fichier)) retenus = JsonSerializer.Deserialize<Dictionary<string, CachedChoice>>(File.ReadAllText(Fichier));
        }
        catch (Exception ex_erreur) when (ex_erreur is IOException || ex_erreur is UnauthorizedAccessException || ex_erreur is JsonException) { ErrorReporter.Report(ex_erreur, false); }
        // A missing, unreadable or null-deserialized file becomes an empty dictionary, so callers
        // never get null.
        return retenus ??= new();
    }

    private static readonly object verrou = new();

    /// <summary>Retient le défaut conseillé pour cette IA quand il change, avec le nom de celui qu’il remplace.</summary>
    private static void RememberChoice(AiProvider ia, RangsModeles m)
    {
        ModeleIa? eu = m.Defaut;
        if (eu is null) return;
        // The lock guards both the shared dictionary and the file write, since LoadChoices fills
        // it lazily.
        lock (verrou)
        {
            string cle = ModelRouter.ProviderKey(ia);
            CachedChoice? avant = LoadChoices().GetValueOrDefault(cle);
            // An unchanged default writes nothing, so ChosenAt keeps the time of the last real
            // change.
            if (avant?.Defaut == eu.Id) return;
            // Avant stores the display name of the replaced model when it can be found, or its id
            // otherwise; on the first record it stays null, so no change is reported.
            LoadChoices()[cle] = new CachedChoice { Defaut = eu.Id, ChosenAt = DateTime.Now, Avant = avant is null ? null : ModelRouter.FindModelById(ia, avant.Defaut)?.Nom ?? avant.Defaut };
            try
            {
                Directory.CreateDirectory(AppPaths.Donnees);
                // retenus is non-null here because LoadChoices was just called.
                File.WriteAllText(Fichier, JsonSerializer.Serialize(retenus));
            }
            catch (Exception ex_erreur) when (ex_erreur is IOException || ex_erreur is UnauthorizedAccessException) { ErrorReporter.Report(ex_erreur, false); }
        }
    }

    /// <summary>Le dernier changement de conseil s’il date de moins de 14 jours, avec le modèle remplacé. <c>null</c> si rien.</summary>
    private static (DateTime quand, string? avant)? RecentChange(AiProvider ia)
    {
        lock (verrou)
        {
            CachedChoice? c = LoadChoices().GetValueOrDefault(ModelRouter.ProviderKey(ia));
            // Only a change with a non-empty previous model, recorded less than 14 days ago, is
            // reported.
            return c?.Avant is string av && av.Length > 0 && DateTime.Now - c.ChosenAt < TimeSpan.FromDays(14) ? (c.ChosenAt, av) : null;
        }
    }

    /// <summary>Le défaut retenu pour une IA, quand il l’a été, et le modèle qu’il a remplacé.</summary>
    private sealed class CachedChoice
    {
        public string Defaut { get; set; } = "";
        /// <summary>
        /// Stored under the key "Le" in the JSON file; renaming it would stop older files from
        /// reading ChosenAt.
        /// </summary>
        [JsonPropertyName("Le")]
        public DateTime ChosenAt { get; set; }
        public string? Avant
        {
            get
            {
                return field;
            }
            set
            {
                field = value;
            }
        }
    }
}
