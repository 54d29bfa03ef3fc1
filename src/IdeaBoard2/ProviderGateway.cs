/*
 * Prepares the environment of child processes so they reach OpenRouter or another configured
 * provider with the right key and model names, and tracks what a session costs while it runs.
 * ConfigureCodexEnvironment writes a fixed config file into DossierCodex; ConfigureEnvironment,
 * ConfigureProvider and ApplyModels fill a ProcessStartInfo before launch. SpendTracker.StartAsync
 * reads a starting OpenRouter usage total and the model's per-token price, then polls every five
 * seconds. With a price it reads token counts from the session log (ReadCodexUsage to RecordUsage
 * to ComputeSessionCost); without one it uses the growth of the OpenRouter total. The static
 * dictionaries comptes and sessionsCodex are keyed by journal path, ignoring case, and are shared
 * by every tracker.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using Resources;

namespace IdeaBoard2;

/// <summary>
/// Prise en charge du programme Codex par OpenRouter : fichier de configuration enregistré
/// avec la clé de la variable d'environnement OPENROUTER_API_KEY, variables de processus pour Claude Code,
/// suivi du nombre de jetons dans le journal de Codex, pour que le coût
/// soit affiché comme pour les autres moteurs.
/// </summary>
internal static class ProviderGateway
{
    /// <summary>
    /// Relative paths such as "credits", "key" and "models" are appended by plain concatenation, so
    /// the trailing slash is needed.
    /// </summary>
    private const string Api = "https://openrouter.ai/api/v1/";
    /// <summary>
    /// Lines are joined with CRLF here and normalised again before the text is compared or written.
    /// </summary>
    private const string ConfigCodex = "# Écrit par Crew Workbench (mode « au token ») : Codex passe par OpenRouter avec la clé de la variable OPENROUTER_API_KEY.\r\nmodel_provider = \"openrouter\"\r\n\r\n[model_providers.openrouter]\r\nname = \"OpenRouter\"\r\nbase_url = \"https://openrouter.ai/api/v1\"\r\nenv_key = \"OPENROUTER_API_KEY\"";

    /// <summary>Prix par jeton, en dollars : entrée, relecture du cache, écriture du cache.</summary>
    public sealed record Prix(double InputPrice, double Relu, double Ecrit);

    /// <summary>
    /// One client serves every request; a request exceeding the 15 second timeout surfaces as
    /// TaskCanceledException, which each caller catches and turns into null or false.
    /// </summary>
    private static readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Filled by FetchPriceAsync with every model in the listing, not only the one asked for, and
    /// never emptied.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Prix> prixConnus = new(StringComparer.OrdinalIgnoreCase);
    // Jetons cumulés par journal de session, puis par requête (par conversation, pour plusieurs conversations parallèles).
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, (long lus, long relus, long ecrits)>> comptes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a journal to its conversation id, which ReadCodexUsage needs to find the session file
    /// by name.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> sessionsCodex = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Dossier de configuration propre à Codex.</summary>
    public static string DossierCodex => Path.Combine(AppPaths.Donnees, StringResources.BEc());

    /// <summary>Codex se sert de la clé OpenRouter pour ses propres connexions.</summary>
    public static void ConfigureCodexEnvironment(System.Diagnostics.ProcessStartInfo demarrage, AppSettings reglages)
    {
        // Nothing is changed unless the current provider has token access and its fallback
        // resolves to AiProvider.ChatGpt.
        if (!ModelRouter.HasAccessToCurrent(reglages) || ModelRouter.FallbackProvider(reglages, ModelRouter.ProviderOf(reglages)) != AiProvider.ChatGpt)
        {
            return;
        }
        Directory.CreateDirectory(DossierCodex);
        string fichier = Path.Combine(DossierCodex, StringResources.BED());
        // The text gets one extra line terminator after normalisation; the comparison below uses
        // this exact text, so the file is rewritten only when its content differs.
        string config = String.Concat(ConfigCodex.ReplaceLineEndings(StringResources.GetString242()), StringResources.GetString242());
        if (!File.Exists(fichier) || File.ReadAllText(fichier) != config)
        {
            File.WriteAllText(fichier, config);
        }
        // Both variables go into the child's environment only; the parent process environment is
        // not modified.
        demarrage.Environment[StringResources.aEe()] = DossierCodex;
        demarrage.Environment[StringResources.BEE()] = reglages.OpenRouterCle;
    }

    /// <summary>Variables d'environnement de Claude Code selon le fournisseur choisi.</summary>
    public static void ConfigureEnvironment(System.Diagnostics.ProcessStartInfo demarrage, AppSettings reglages)
    {
        AiProvider mode = ModelRouter.ProviderOf(reglages);
        bool auJeton = ModelRouter.HasAccessToCurrent(reglages);
        // API-key providers always go through ConfigureProvider, whatever auJeton is, and so also
        // receive the extra variables it sets at its end.
        if (ModelRouter.IsApiKeyProvider(mode))
        {
            ConfigureProvider(demarrage, reglages, mode, auJeton);
            return;
        }
        // Any other combination leaves the inherited environment untouched; only AiProvider.Claude
        // with token access is rerouted.
        if (mode != AiProvider.Claude || !auJeton) /* Mode « au token » — comptage par OpenRouter */
        {
            return;
        }
        string route = reglages.ModeleJetonsClaude;
        demarrage.Environment[StringResources.BEe()] = StringResources.BEF();
        demarrage.Environment[StringResources.Bad()] = reglages.OpenRouterCle;
        // Set to an empty string rather than removed, so a value inherited from the parent
        // environment is overridden.
        demarrage.Environment[StringResources.Bae()] = "";
        // The same route serves as both primary and secondary model.
        ApplyModels(demarrage, route, route);
    }

    /// <summary>Impose les modèles à Claude Code, par ses variables et par l'argument de modèle de la ligne de commande.</summary>
    private static void ApplyModels(System.Diagnostics.ProcessStartInfo demarrage, string modele, string modeleSecondaire)
    {
        // Six variables receive the primary model and the two below receive the secondary one.
        foreach (string variable in new[] { StringResources.BEf(), StringResources.BEG(), StringResources.BEg(), StringResources.BEH(), StringResources.BEh(), StringResources.aEs() })
        {
            demarrage.Environment[variable] = modele;
        }
        foreach (string variable in new[] { StringResources.BEI(), StringResources.BEi() })
        {
            demarrage.Environment[variable] = modeleSecondaire;
        }
        var arguments = demarrage.ArgumentList;
        // When the option is present and followed by a value, that value is replaced. If it
        // contains the GetString223 text, ignoring case, it gets modeleSecondaire, otherwise
        // modele. An option in last position with no value is left alone, and only its first
        // occurrence is handled.
        int indexModele = arguments.IndexOf(StringResources.BEJ());
        if (indexModele >= 0 && indexModele + 1 < arguments.Count)
        {
            arguments[indexModele + 1] = arguments[indexModele + 1].Contains(StringResources.GetString223(), StringComparison.OrdinalIgnoreCase) ? modeleSecondaire : modele;
        }
        int indexRetire = arguments.IndexOf(StringResources.BEj());
        if (indexRetire >= 0 && indexRetire + 1 < arguments.Count)
        {
            // The value at index + 1 is removed before the option itself, so both indexes stay
            // valid.
            arguments.RemoveAt(indexRetire + 1);
            arguments.RemoveAt(indexRetire);
        }
    }

    /// <summary>
    /// There are three branches: token mode routed through OpenRouter, the Perso mode using
    /// ClaudeProbe's address and key, and otherwise the provider's documented server. If
    /// ProviderDocs returns null, that last branch sets nothing. The two variables after the
    /// branches are set for every mode, and two more for all modes except Perso.
    /// </summary>
    private static void ConfigureProvider(System.Diagnostics.ProcessStartInfo demarrage, AppSettings reglages, AiProvider mode, bool auJeton)
    {
        if (auJeton) /* Mode « au token » — comptage par OpenRouter */
        {
            demarrage.Environment[StringResources.BEe()] = StringResources.BEF();
            demarrage.Environment[StringResources.Bad()] = reglages.OpenRouterCle;
            demarrage.Environment[StringResources.Bae()] = "";
            // The route comes from ModelTokensId for this mode and is passed to ApplyModels as
            // both primary and secondary model.
            string route = ModelRouter.ModelTokensId(reglages, mode);
            ApplyModels(demarrage, route, route);
        }
        else if (mode == AiProvider.Perso) /* Mode « personnalisé » */
        {
            demarrage.Environment[StringResources.BEe()] = ClaudeProbe.ResolveAddress(reglages);
            demarrage.Environment[StringResources.Bad()] = ClaudeProbe.ResolveKey(reglages);
            demarrage.Environment[StringResources.Bae()] = "";
            demarrage.Environment[StringResources.BEK()] = StringResources.BEk();
            // ModelePerso is used as both primary and secondary model.
            ApplyModels(demarrage, reglages.ModelePerso, reglages.ModelePerso);
        }
        else
        {
            // Yields the base address and the name of the variable that should carry the key.
            Nullable<(string Url, string Cle)> serveurs = ModelRouter.ProviderDocs(mode);
            if (serveurs is not null)
            {
                (string url, string cle) = serveurs.GetValueOrDefault();
                demarrage.Environment[StringResources.BEe()] = url;
                // The key goes only into the variable whose name equals cle and the other one is
                // emptied; if cle matches neither, both are empty.
                demarrage.Environment[StringResources.Bad()] = cle == StringResources.Bad() ? ModelRouter.ProviderApiKey(reglages, mode) : "";
                demarrage.Environment[StringResources.Bae()] = cle == StringResources.Bae() ? ModelRouter.ProviderApiKey(reglages, mode) : "";
                if (mode == AiProvider.Glm)
                {
                    demarrage.Environment[StringResources.BEK()] = StringResources.BEk();
                }
                // Primary and secondary names are resolved separately from two resource names
                // through ResolveModelName.
                ApplyModels(demarrage, ModelRouter.ResolveModelName(reglages, StringResources.GetString220()), ModelRouter.ResolveModelName(reglages, StringResources.GetString223()));
            }
        }
        demarrage.Environment[StringResources.BEL()] = StringResources.WU();
        demarrage.Environment[StringResources.BEl()] = StringResources.WU();
        // Perso returns here, so the two settings below are applied to every other mode.
        if (mode == AiProvider.Perso)
        {
            return;
        }
        demarrage.Environment[StringResources.BEM()] = StringResources.BEm();
        demarrage.Environment[StringResources.BEN()] = StringResources.BEm();
    }

    /// <summary>Requête à l'API OpenRouter, authentifiée par la clé enregistrée.</summary>
    private static HttpRequestMessage CreateRequest(AppSettings reglages, string chemin) => new(HttpMethod.Get, Api + chemin)
    {
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", reglages.OpenRouterCle) }
    };

    /// <summary>Consommation totale de la clé OpenRouter, ou null si la clé manque ou si OpenRouter ne répond pas.</summary>
    public static async Task<double?> FetchCreditsAsync(AppSettings config, CancellationToken jeton = default)
    {
        // An empty key returns null at once, with no network call.
        if (config.OpenRouterCle == "")
        {
            return null;
        }
        try
        {
            using var reponse = await client.SendAsync(CreateRequest(config, "credits"), jeton).ConfigureAwait(false);
            if (!reponse.IsSuccessStatusCode)
            {
                return null;
            }
            using var document = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync(jeton).ConfigureAwait(false));
            JsonElement racine = document.RootElement;
            // Only a numeric data.total_usage counts; a missing or non-numeric value gives null.
            // TryGetProperty on a non-object root throws InvalidOperationException, which is among
            // the caught types.
            return racine.TryGetProperty("data", out JsonElement data) && data.TryGetProperty("total_usage", out JsonElement utilise) && utilise.ValueKind == JsonValueKind.Number
                ? utilise.GetDouble()
                : null;
        }
        catch (Exception erreur) when (erreur is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Éprouve la clé OpenRouter : vrai avec le nom de la clé quand OpenRouter la reconnaît, sinon
    /// faux avec la raison.
    /// </summary>
    public static async Task<(bool Connecte, string Detail)> ProbeConnectionAsync(AppSettings config, CancellationToken jeton = default)
    {
        if (config.OpenRouterCle == "")
        {
            // No request is made; the reason names the current provider by its display name.
            return (false, StringResources.GetString3938() + ModelRouter.ProviderDisplayName(ModelRouter.ProviderOf(config)) + StringResources.GetString232());
        }
        try
        {
            using var reponse = await client.SendAsync(CreateRequest(config, "key"), jeton).ConfigureAwait(false);
            if (!reponse.IsSuccessStatusCode)
            {
                // The detail carries the status code and reason phrase, for example "OpenRouter
                // 401 Unauthorized".
                return (false, "OpenRouter " + (int)reponse.StatusCode + " " + reponse.ReasonPhrase);
            }
            using var document = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync(jeton).ConfigureAwait(false));
            // Any successful status counts as connected; a missing or non-string label falls back
            // to "OpenRouter".
            return (true, document.RootElement.TryGetProperty("data", out JsonElement data) && data.TryGetProperty("label", out JsonElement nom) && nom.ValueKind == JsonValueKind.String
                ? nom.GetString() ?? "OpenRouter"
                : "OpenRouter");
        }
        catch (Exception erreur) when (erreur is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return (false, erreur.Message);
        }
    }

    /// <summary>Prix par jeton du modèle, tel qu'annoncé par OpenRouter (gardé en mémoire une fois lu).</summary>
    public static async Task<Prix?> FetchPriceAsync(string modele)
    {
        // A hit returns without a request; misses are not cached, so an unknown model costs a full
        // listing fetch on every call.
        if (prixConnus.TryGetValue(modele, out Prix? connu))
        {
            return connu;
        }
        try
        {
            // Sent without the key and without a cancellation token, so only the client timeout
            // bounds it.
            using var reponse = await client.GetAsync(Api + "models").ConfigureAwait(false);
            if (!reponse.IsSuccessStatusCode)
            {
                return null;
            }
            using var document = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync().ConfigureAwait(false));
            // A missing "data" throws KeyNotFoundException and a non-array value throws
            // InvalidOperationException; both are caught below and give null.
            foreach (JsonElement element in document.RootElement.GetProperty("data").EnumerateArray())
            {
                if (element.TryGetProperty("id", out JsonElement idElement) && idElement.GetString() is string identifiant && element.TryGetProperty("pricing", out JsonElement tarif))
                {
                    double lu = ReadDoubleProperty(tarif, "prompt");
                    double relu = ReadDoubleProperty(tarif, "input_cache_read");
                    // Cache-read price falls back to the prompt price when it is zero or absent.
                    // For example, prompt "0.000003" with no input_cache_read gives Relu 0.000003.
                    // A missing cache-write price stays 0, and a repeated id keeps its last entry.
                    prixConnus[identifiant] = new Prix(lu, relu > 0 ? relu : lu, ReadDoubleProperty(tarif, "input_cache_write"));
                }
            }
            // Still null when the model is not in the listing.
            _ = prixConnus.TryGetValue(modele, out Prix? prix);
            return prix;
        }
        catch (Exception erreur) when (erreur is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Prices are expected as JSON strings and parsed with invariant culture, so "0.0000015" gives
    /// 1.5E-06; a missing or unparsable value gives 0.
    /// </summary>
    internal static double ReadDoubleProperty(JsonElement tarif, string cle)
    {
        return tarif.TryGetProperty(cle, out JsonElement element) && double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double valeur)
            ? valeur
            : 0;
    }

    /// <summary>
    /// Garde, par requête, la valeur la plus grande de chaque compteur : une requête ne fait que monter.
    /// </summary>
    public static void RecordUsage(string journal, string requete, long lus, long relus, long ecrits)
    {
        // Each counter keeps its own maximum. For example, a stored (100, 20, 5) updated with (80,
        // 30, 5) becomes (100, 30, 5). Re-reading the same cumulative log lines therefore never
        // adds tokens twice.
        var valeurs = (lus, relus, ecrits);
        comptes.GetOrAdd(journal, _ => new())
               .AddOrUpdate(requete, valeurs, (_, avant) => (Math.Max(avant.lus, valeurs.lus), Math.Max(avant.relus, valeurs.relus), Math.Max(avant.ecrits, valeurs.ecrits)));
    }

    /// <summary>
    /// Returns 0 when the price is null or the journal has no counts. Entries keyed other than
    /// "codex" are summed; only when none exist is the "codex" entry used alone. For example, 1000
    /// input and 500 re-read tokens at 3E-06 and 3E-07 cost 0.003 + 0.00015 = 0.00315.
    /// </summary>
    private static double ComputeSessionCost(string journal, Prix? prix)
    {
        if (prix == null || !comptes.TryGetValue(journal, out ConcurrentDictionary<string, (long lus, long relus, long ecrits)>? requetes))
        {
            return 0;
        }
        List<KeyValuePair<string, (long lus, long relus, long ecrits)>> liste = requetes.Where(entree => entree.Key != "codex").ToList();
        if (liste.Count > 0)
        {
            return liste.Sum(entree => entree.Value.lus * prix.InputPrice + entree.Value.relus * prix.Relu + entree.Value.ecrits * prix.Ecrit);
        }
        return requetes.TryGetValue("codex", out (long lus, long relus, long ecrits) valeur) ? valeur.lus * prix.InputPrice + valeur.relus * prix.Relu + valeur.ecrits * prix.Ecrit : 0;
    }

    /// <summary>Associe la conversation Codex au journal, pour en relire les jetons.</summary>
    public static void RegisterSession(string journal, string? conversation)
    {
        // A null or empty id is ignored and keeps any earlier mapping; a new id replaces the old
        // one.
        if (!String.IsNullOrEmpty(conversation))
        {
            sessionsCodex[journal] = conversation;
        }
    }

    /// <summary>Relit dans le journal de session Codex les jetons consommés depuis <paramref name="debut"/>.</summary>
    private static void ReadCodexUsage(string journal, DateTimeOffset debut)
    {
        // Declared outside the loop so the local function Lire reads the usage object of the line
        // being processed.
        JsonElement usage;
        if (!sessionsCodex.TryGetValue(journal, out string? conversation))
        {
            return;
        }
        try
        {
            string dossier = Path.Combine(DossierCodex, StringResources.BEo());
            string? fichier;
            // The search is recursive and takes the first file whose name matches the pattern
            // built around the conversation id.
            if (!Directory.Exists(dossier) || (fichier = Directory.EnumerateFiles(dossier, StringResources.wy() + conversation + StringResources.BEP(), SearchOption.AllDirectories).FirstOrDefault()) == null)
            {
                return;
            }
            /* FileShare.ReadWrite|Delete : Codex a le fichier ouvert pendant qu'il travaille. */
            using FileStream flux = new(fichier, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using StreamReader lecteur = new(flux);
            string? ligne;
            while ((ligne = lecteur.ReadLine()) != null)
            {
                // A cheap substring test skips most lines before any JSON parsing.
                if (!ligne.Contains(StringResources.BEp(), StringComparison.Ordinal))
                {
                    continue;
                }
                try
                {
                    using JsonDocument document = JsonDocument.Parse(ligne);
                    JsonElement racine = document.RootElement;
                    DateTimeOffset horodatage = racine.TryGetProperty(StringResources.BEQ(), out JsonElement dateElement) && dateElement.TryGetDateTimeOffset(out DateTimeOffset date) ? date : DateTimeOffset.MaxValue;
                    // Lines stamped before debut, or lacking the info object or its total_usage,
                    // are skipped.
                    if (horodatage < debut || !racine.TryGetProperty(StringResources.BEq(), out JsonElement info) || !info.TryGetProperty("total_usage", out usage))
                    {
                        continue;
                    }
                    /* Sans horodatage, la ligne vaut MaxValue et est toujours conservée. */
                    string identifiant = info.TryGetProperty(StringResources.BEr(), out JsonElement idElement) && idElement.GetString() is string texte ? texte : horodatage.ToString(StringResources.GetString143());
                    // The value stored as relus is subtracted from the first before storing lus,
                    // floored at zero. For example, 1200 and 1000 give lus 200 and relus 1000.
                    RecordUsage(journal, StringResources.BES() + identifiant, Math.Max(0L, Lire(StringResources.BEs()) - Lire(StringResources.BET())), Lire(StringResources.BET()), Lire(StringResources.BEt()));
                }
                catch (JsonException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            /* Fichier disparu (session achevée) ou écrit pendant la lecture : le prochain battement reprend. */
        }

        // A missing or non-numeric property reads as 0.
        long Lire(string nom) => usage.TryGetProperty(nom, out JsonElement valeur) && valeur.ValueKind == JsonValueKind.Number ? valeur.GetInt64() : 0L;
    }

    /// <summary>Montant formaté pour l'affichage : en dessous de 0,1, résolution plus fine.</summary>
    public static string FormatCost(double usd) => (usd < 0.1 && usd > 0 ? usd.ToString(StringResources.UF(), Translator.Culture) : usd.ToString(StringResources.lf(), Translator.Culture)) + StringResources.lG();

    /// <summary>Suivi du coût d'une session : arrête la conversation au-delà du plafond fixé (garde-fou).</summary>
    public sealed class SpendTracker : IDisposable
    {
        private readonly AppSettings config;
        private readonly string journal;
        /// <summary>
        /// Usage total at start; null when OpenRouter gave no figure, which rules out the fallback
        /// measure.
        /// </summary>
        private readonly double? depart;
        /// <summary>
        /// Cancelling this ends MonitorAsync's loop and releases the delay in StopAsync's caller
        /// path.
        /// </summary>
        private readonly CancellationTokenSource fin = new();
        /// <summary>
        /// Null means cost comes from the growth of the usage total instead of token counts.
        /// </summary>
        private readonly Prix? prix;
        private readonly DateTimeOffset debut;
        public bool Arrete { get; private set; }
        /// <summary>
        /// Only ever raised, since every update goes through Math.Max.
        /// </summary>
        public double Cout { get; private set; }
        /// <summary>
        /// Read live from the settings, so a change applies to a running session; 0 or less
        /// disables the cap.
        /// </summary>
        private double Limite => config.LimiteEssaiUsd;

        /// <summary>
        /// Clears leftover counts and the conversation mapping for this journal, so RegisterSession
        /// must be called after the tracker is created. The loop is started without being awaited.
        /// debut is back-dated two seconds so log lines stamped just before creation still count.
        /// </summary>
        private SpendTracker(AppSettings config, string journal, double? depart, Prix? prix)
        {
            DateTimeOffset maintenant = DateTimeOffset.UtcNow;
            this.debut = maintenant.AddSeconds(-2);
            this.config = config;
            this.journal = journal;
            this.depart = depart;
            this.prix = prix;
            comptes.TryRemove(journal, out _);
            sessionsCodex.TryRemove(journal, out _);
            _ = this.MonitorAsync();
        }

        public static async Task<SpendTracker> StartAsync(AppSettings config, string journal)
        {
            // Credits and price are fetched in parallel; both methods return null instead of
            // throwing on the caught failures, so reading Result after WhenAll does not block.
            string chemin = ModelRouter.ModelTokensId(config, ModelRouter.ProviderOf(config));
            Task<double?> credits = FetchCreditsAsync(config);
            Task<Prix?> tarif = FetchPriceAsync(chemin);
            await Task.WhenAll(credits, tarif).ConfigureAwait(false);
            double? dep = credits.Result;
            Prix? prix = tarif.Result;
            var session = new SpendTracker(config, journal, dep, prix);
            string clause = config.LimiteEssaiUsd > 0 ? StringResources.aHt() + FormatCost(config.LimiteEssaiUsd) + StringResources.ChK() : StringResources.Chj();
            // With neither a baseline nor a price, one message says no tracking is possible;
            // otherwise the route and the cap clause are logged.
            session.Log(dep is null && prix is null
                ? StringResources.ChL()
                : StringResources.Chk() + chemin + StringResources.aCw() + clause);
            return session;
        }

        /// <summary>Consigne datée au journal ([HH:mm:ss] texte).</summary>
        private void Log(string texte)
        {
            try
            {
                // Write failures are reported as non-fatal and not rethrown, so logging never
                // stops tracking.
                ClaudeRunner2.WriteJournalLine(this.journal, $"[{DateTime.Now:HH:mm:ss}] {texte}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorReporter.Report(ex, false);
            }
        }

        /// <summary>
        /// Runs until fin is cancelled: the delay then throws OperationCanceledException, which
        /// ends the loop quietly.
        /// </summary>
        private async Task MonitorAsync()
        {
            try
            {
                // One pass every 5 seconds until the session ends.
                while (true)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), this.fin.Token).ConfigureAwait(false);
                    await this.RefreshAsync(this.fin.Token).ConfigureAwait(false);
                    // Arrete makes the stop happen once; refreshing continues afterwards. For
                    // example, a 0.50 cap and a cost of 0.52 stop the process.
                    if (this.Limite > 0 && !this.Arrete && this.Cout >= this.Limite)
                    {
                        this.Arrete = true;
                        Log(StringResources.Cho() + FormatCost(this.Cout) + StringResources.ChP() + FormatCost(this.Limite) + StringResources.Chp());
                        ClaudeRunner2.StopRunningProcess(this.journal);
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
        }

        /// <summary>Met à jour le coût de la session, par les jetons comptés ou, à défaut, par l'écart de consommation OpenRouter.</summary>
        private async Task RefreshAsync(CancellationToken jeton)
        {
            // Token counts are preferred when a price is known; the usage difference needs both
            // depart and a fresh total.
            if (this.prix != null)
            {
                ReadCodexUsage(this.journal, this.debut);
                this.Cout = Math.Max(this.Cout, ComputeSessionCost(this.journal, this.prix));
            }
            else if (this.depart is double avant && await FetchCreditsAsync(this.config, jeton).ConfigureAwait(false) is double apres)
            {
                this.Cout = Math.Max(this.Cout, apres - avant);
            }
        }

        /// <summary>
        /// Removes this journal's shared entries, then cancels and disposes fin, which ends the
        /// monitor loop.
        /// </summary>
        public void Dispose()
        {
            comptes.TryRemove(this.journal, out _);
            sessionsCodex.TryRemove(this.journal, out _);
            this.fin.Cancel();
            this.fin.Dispose();
        }

        /// <summary>
        /// Arrête le suivi, laisse deux secondes aux derniers jetons, relit une dernière fois le coût, l'inscrit au journal
        /// et le reporte sur le résultat du tour. Un tour interrompu au plafond est signalé comme tel.
        /// </summary>
        public async Task<SuiviClaude.FinClaude> StopAsync(SuiviClaude.FinClaude resultat)
        {
            // Stops polling before the final read; the two second delay below cannot be cancelled.
            this.fin.Cancel();
            await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            // CancellationToken.None is needed because fin is already cancelled.
            await this.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
            comptes.TryRemove(this.journal, out _);
            sessionsCodex.TryRemove(this.journal, out _);
            // With nothing measurable, the result is returned unchanged and no cost is logged.
            if (this.depart is null && this.prix == null)
            {
                return resultat;
            }
            Log(this.Limite > 0
                ? StringResources.Chl() + FormatCost(this.Cout) + StringResources.KN() + FormatCost(this.Limite) + StringResources.ChM()
                : StringResources.Chl() + FormatCost(this.Cout));
            if (!this.Arrete)
            {
                // A normal end keeps the original result and adds the cost and the AuJeton flag.
                return resultat with { CoutUsd = this.Cout, AuJeton = true };
            }
            // A capped turn gets a new result whose text reports cost and cap and which carries
            // this.Cout and the original SessionId; the other fields of resultat are not carried
            // over.
            return new SuiviClaude.FinClaude(
                StringResources.Chm() + FormatCost(this.Cout) + StringResources.ChN() + FormatCost(this.Limite) + StringResources.Chn() + StringResources.ChO(),
                true, false, null, this.Cout, resultat.SessionId, null, false, 0L, true);
        }
    }
}
