/*
 * Turns a prompt and some content into one text answer, from either the OpenRouter chat API over
 * HTTP or a Claude Code child process. CompleteAsync is the entry point: it appends the
 * interface-language note, tries OpenRouter when both the call and the settings allow it, and on a
 * known kind of failure reports the error and falls back to the subprocess with a model mapped
 * onto the active provider. Three AsyncLocal slots carry a streaming callback, a cancellation
 * token and an activity ping down the async call chain, so callers set them before calling instead
 * of passing them as arguments. At most three subprocesses run at once, each read loop stops after
 * five minutes, and token counts reported by the subprocess are recorded in UsageLimits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Dashboard;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Animation
{
    /// <summary>
    /// L'IA : une consigne, un contexte, une réponse texte. Le moteur — Claude Code ou un
    /// modèle API — est choisi dans les paramètres. Le flux d'une réponse en cours est
    /// porté par <see cref="Partiel"/>.
    /// </summary>
    internal static partial class ClaudeClient
    {
        /// <summary>Ce que l'IA fait, en une phrase.</summary>
        private const string Consigne =
            "Tu es l'assistant de suivi de l'abonnement Claude Max de l'utilisateur. À partir des mesures fournies, rédige en français un point d'étape de 4 lignes maximum, en texte simple sans markdown : où il en est sur la fenêtre de 5 heures et sur la semaine, la projection au rythme actuel, et un conseil concret pour répartir son usage. Tutoie l'utilisateur. N'invente aucun chiffre.";

        /// <summary>
        /// One client shared by every OpenRouter request; its 60-second timeout makes a slow
        /// SendAsync fail with TaskCanceledException, which CompleteAsync counts among the errors
        /// that allow a fallback.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>Au plus trois agents Claude Code en même temps.</summary>
        private static readonly SemaphoreSlim PlacesClaude = new SemaphoreSlim(3);

        /// <summary>
        /// When set, both engines stream and call it with the whole text received so far, not just
        /// the newest piece. Being AsyncLocal, a value set by a caller flows into the awaited calls
        /// below it, but a value set inside a callee does not flow back up.
        /// </summary>
        public static readonly AsyncLocal<Action<string>> Partiel = new AsyncLocal<Action<string>>();

        /// <summary>
        /// Unset means the default token, which never cancels. A cancellation through this token
        /// also stops the fallback from OpenRouter to Claude Code.
        /// </summary>
        public static readonly AsyncLocal<CancellationToken> Arret = new AsyncLocal<CancellationToken>();

        /// <summary>
        /// Called for each output line of the subprocess and for each SSE data line, so a caller
        /// can see that a long call is still alive.
        /// </summary>
        public static readonly AsyncLocal<Action> Activite = new AsyncLocal<Action>();

        public static Func<string> ClaudeIndisponible { get; set; }

        /// <summary>Point d'étape de l'usage, rédigé par l'IA à partir des mesures.</summary>
        public static Task<string> SummarizeUsageAsync(AppSettings config, MonitorState state, bool contexte = true)
            => contexte
                ? ContextResolver.GenerateAsync(config, StringResources.GetString219(), BuildUsageReport(state), 1500, ContextResolver.Affiche, null, false, null, null, true)
                : CompleteAsync(config, StringResources.GetString219(), BuildUsageReport(state), 1500, claude: false);

        /// <summary>
        /// Une consigne, un contenu, une réponse. Avec OpenRouter (demandé par l'appel et réglé dans
        /// les paramètres), le modèle OpenRouter répond ; s'il échoue, Claude Code prend le relais
        /// quand <paramref name="claude"/> le permet. Sinon Claude Code répond, avec le moteur et le
        /// modèle actifs. La mention de langue de l'interface est ajoutée à la consigne, sauf
        /// <paramref name="sansLangue"/>.
        /// </summary>
        public static async Task<string> CompleteAsync(AppSettings config, string consigne, string contenu, int maxTokens,
            string modele = null, IReadOnlyList<string> images = null, bool openRouter = true, bool claude = true,
            bool sansLangue = false, int? reflexion = null)
        {
            // The `is { } langue` pattern matches only a non-null value, so nothing is appended
            // when no language note exists. It is appended before the engine is chosen, so both
            // engines get the same prompt.
            if (!sansLangue && Translator.ConsigneIA is { } langue)
                consigne += langue;
            // OpenRouter is tried only when the call asks for it and the settings enable it;
            // otherwise control goes straight to Claude Code.
            if (openRouter && config.OpenRouter)
            {
                try
                {
                    // With no model given, the model chosen for OpenRouter in the settings is
                    // used.
                    return await SendOpenRouterAsync(config, consigne, contenu, maxTokens, modele ?? config.OpenRouterModele, images);
                }
                catch (Exception ex) when (claude && !Arret.Value.IsCancellationRequested
                    && ex is HttpRequestException or InvalidOperationException or TaskCanceledException or JsonException or KeyNotFoundException)
                {
                    // Reached only when fallback is allowed, the caller has not cancelled, and the
                    // error is one of the five listed types; any other exception, or any error
                    // when claude is false, propagates to the caller. After reporting, control
                    // falls through to Claude Code.
                    ErrorReporter.Report(ex, false);
                }
            }
            // With no model given, the subprocess is asked for the same default family that
            // ModelFamily returns when nothing matches, then mapped onto the active provider.
            return await RunClaudeCodeAsync(config, consigne, contenu, ResolveActiveModel(config, modele ?? StringResources.GetString223()), images, reflexion);
        }

        /// <summary>La famille d'un modèle, d'après son nom.</summary>
        private static string ModelFamily(string modele)
        {
            // Checks run in this order and the first substring match wins, so a name that contains
            // two family markers gets the earlier one; a name matching none gets the default
            // family.
            if (modele.Contains(StringResources.GetString220(), StringComparison.OrdinalIgnoreCase)) return StringResources.GetString220();
            if (modele.Contains(StringResources.GetString221(), StringComparison.OrdinalIgnoreCase)) return StringResources.GetString221();
            if (modele.Contains(StringResources.GetString222(), StringComparison.OrdinalIgnoreCase)) return StringResources.GetString222();
            return StringResources.GetString223();
        }

        /// <summary>Le modèle du moteur actif qui correspond au modèle demandé.</summary>
        private static string ResolveActiveModel(AppSettings config, string modele)
        {
            // The provider comes from the settings, not from the requested model.
            AiProvider provider = ModelRouter.ProviderOf(config);
            // With access for this provider the requested model is ignored and the default-family
            // name is resolved.
            if (ModelRouter.HasAccess(config, provider)) return ModelRouter.ResolveModelName(config, StringResources.GetString223());
            // Only the part after the first slash is kept: "a/b" gives "b", "a/b/c" gives "b/c",
            // and a name without a slash stays as it is.
            string id = modele.Contains('/') ? modele.Substring(modele.IndexOf('/') + 1) : modele;
            // Names with this prefix skip the lookup by id and go straight to the family mapping
            // below.
            if (!modele.StartsWith(StringResources.GetString224(), StringComparison.OrdinalIgnoreCase))
            {
                ModeleIa trouve = ModelRouter.FindModelById(provider, id);
                // A model found by id is used only if it is also in the list the plan makes
                // available for this provider.
                if (trouve != null && PlanResolver.GetAvailableModels(config, provider).Contains(trouve)) return trouve.Id;
            }
            string famille = ModelFamily(modele);
            // Two families map to the default name; the others map to the GetString220 family
            // name.
            bool parDefaut = famille == StringResources.GetString223() || famille == StringResources.GetString222();
            return ModelRouter.ResolveModelName(config, parDefaut ? StringResources.GetString223() : StringResources.GetString220());
        }

        /// <summary>Le libellé du modèle utilisé par un appel.</summary>
        public static string ResolveModelLabel(AppSettings config, string modele = null, bool openRouter = true)
            => !openRouter || !config.OpenRouter
                ? ResolveProviderModel(config, modele, false).Item2
                : (modele ?? config.OpenRouterModele) + StringResources.GetString225();

        /// <summary>
        /// Le mode actif (<see cref="AiProvider"/>) en plus du modèle joint, selon l'origine de
        /// l'appel. Sur un appel OpenRouter, le mode désigne la source du modèle, pas le moteur.
        /// </summary>
        public static (AiProvider Mode, string Modele) ResolveProviderModel(AppSettings config, string modele = null, bool openRouter = true)
        {
            // The OpenRouter model also replaces a null model on the non-OpenRouter path, so
            // ModelFamily then classifies that name.
            modele ??= config.OpenRouterModele;
            if (openRouter && config.OpenRouter)
            {
                // Le préfixe du modèle saisi à la main désigne sa source.
                int source = modele.StartsWith(StringResources.GetString226()) ? 1
                    : modele.StartsWith(StringResources.GetString227()) ? 2
                    : modele.StartsWith(StringResources.GetString228()) ? 3
                    : modele.StartsWith(StringResources.GetString229()) ? 4 : 0;
                // The source number is cast straight to AiProvider, so it relies on the numeric
                // values of its members; a name with no known prefix gives the member with value
                // 0.
                return ((AiProvider)source, ResolveModelName((AiProvider)source, modele));
            }
            AiProvider provider = ModelRouter.ProviderOf(config);
            // Any provider whose fallback is not Claude takes the same mapping that
            // RunClaudeCodeAsync would be given.
            if (ModelRouter.FallbackProvider(config, provider) != AiProvider.Claude)
                return (provider, ResolveModelName(provider, ResolveActiveModel(config, modele)));
            string famille = ModelFamily(modele);
            // Claude without access to the current model gets a label built from the family name
            // itself.
            if (provider == AiProvider.Claude && !ModelRouter.HasAccessToCurrent(config)) return (provider, ResolveModelName(provider, famille));
            bool parDefaut = famille == StringResources.GetString223();
            // Un modèle saisi à la main sous le mode Perso prime.
            string choisi = ModelRouter.HasAccessToCurrent(config) ? ModelRouter.ModelTokensId(config, provider)
                : provider == AiProvider.Perso ? config.ModelePerso
                : ModelRouter.ResolveModelName(config, parDefaut ? StringResources.GetString223() : StringResources.GetString220());
            // Unlike ResolveActiveModel, only the default family maps to the default name here;
            // every other family, including GetString222, maps to the GetString220 name.
            return (provider, ResolveModelName(provider, choisi));
        }

        /// <summary>
        /// Lance Claude Code en sous-processus dans un dossier temporaire, la consigne en
        /// argument et le contenu (texte et images) sur l'entrée standard.
        /// </summary>
        private static async Task<string> RunClaudeCodeAsync(AppSettings config, string consigne, string contenu, string modele,
            IReadOnlyList<string> images, int? reflexion = null)
        {
            // The subprocess runs in its own temporary folder; CreateDirectory does nothing if the
            // folder already exists.
            string dossier = AppPaths.BuildTempPath(Array.Empty<string>());
            Directory.CreateDirectory(dossier);
            // All three streams are redirected: stdin carries the message, stdout carries the JSON
            // event lines, read as UTF-8, and stderr supplies the detail for error messages.
            ProcessStartInfo demarrage = new ProcessStartInfo(config.ResolveClaudeExe())
            {
                WorkingDirectory = dossier, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // ArgumentList passes each item as its own argument and quotes it, so a prompt with
            // spaces or quotes arrives whole; the prompt is the last positional argument. Input
            // and output both use one JSON object per line.
            foreach (string argument in new[]
            {
                 "-p", "--model", modele, "--input-format", "stream-json", "--output-format", "stream-json",
                 "--strict-mcp-config", "--tools", "", "--settings", "{}",
                 "--no-session-persistence", consigne
            })
                demarrage.ArgumentList.Add(argument);
            // Flux : avec --include-partial-messages, le texte progresse en deltas ; le dernier
            // événement reste autoritaire.
            Action<string> partiel = Partiel.Value;
            // Partial messages are asked for only when a caller listens; without the callback the
            // agent sends just its final events.
            if (partiel != null)
                demarrage.ArgumentList.Add("--include-partial-messages");
            // The provider environment is set before the thinking variable is added below.
            ProviderGateway.ConfigureEnvironment(demarrage, config);
            // Le raisonnement des modèles à réflexion est repliable ; 0 n'a d'effet que hors Kimi.
            if (reflexion.HasValue)
            {
                int niveau = reflexion.GetValueOrDefault();
                // Example: reflexion 0 under Kimi sets nothing; 0 under any other provider sets
                // "0"; 2 sets "2" everywhere; null never sets the variable.
                if (niveau != 0 || ModelRouter.ProviderOf(config) != AiProvider.Kimi)
                    demarrage.Environment["CLAUDE_CODE_DISABLE_THINKING"] = niveau.ToString(CultureInfo.InvariantCulture);
            }
            // L'agent lit des images : entrée en blocs mixtes, le texte puis les images.
            var blocs = new List<object> { new { type = "text", text = contenu } };
            foreach (string image in images ?? Array.Empty<string>())
            {
                // Only data URLs with a comma are sent; any other string is dropped.
                // "data:image/png;base64,AAAA" gives media_type "image/png" and data "AAAA".
                int virgule = image.IndexOf(',');
                if (image.StartsWith("data:") && virgule >= 0)
                    blocs.Add(new { type = "image", source = new { type = "base64",
                        media_type = image.Substring(5, virgule - 5).Replace(";base64", ""), data = image.Substring(virgule + 1) } });
            }
            // Text and images go in one user message, serialised to a single JSON line.
            string message = JsonSerializer.Serialize(new { type = "user", message = new { role = "user", content = blocs } });
            CancellationToken arret = Arret.Value;
            // If the wait itself is cancelled, it throws before the try block, so Release is not
            // called for a slot that was never taken.
            await PlacesClaude.WaitAsync(arret);
            try
            {
                Process process;
                try
                {
                    // Process.Start throws Win32Exception when the executable cannot be started;
                    // the catch below turns that into a message that names the resolved path.
                    process = Process.Start(demarrage);
                    if (process == null) throw new InvalidOperationException("Claude Code n'a pas pu être lancé.");
                }
                catch (Win32Exception) { throw new InvalidOperationException("Claude Code est introuvable : « " + config.ResolveClaudeExe() + " » ne se lance pas."); }
                using (process)
                {
                    using CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(arret);
                    // One five-minute budget, linked to the caller's token, covers the stderr
                    // read, the stdout loop and the wait for exit.
                    delai.CancelAfter(TimeSpan.FromMinutes(5.0));
                    // stderr is read in the background from the start, so the child cannot block
                    // on a full stderr pipe while stdout is being read.
                    Task<string> erreurs = process.StandardError.ReadToEndAsync(delai.Token);
                    string reponse = null;
                    bool echec = false;
                    bool interrompu = false;
                    try
                    {
                        // The whole input is one JSON line. Closing stdin tells the agent the
                        // input is complete; without it the agent would keep waiting and the read
                        // loop would hang until the timeout.
                        // The line goes out as UTF-8 without a byte order mark.
                        StreamWriter utf8 = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false));
                        await utf8.WriteLineAsync(message);
                        await utf8.FlushAsync();
                        process.StandardInput.Close();
                        // Gathers the text deltas so the callback always receives the full text so
                        // far.
                        var texte = new StringBuilder();
                        Action activite = Activite.Value;
                        string ligne;
                        // Each line read counts as activity, whether or not it carries text.
                        while ((ligne = await process.StandardOutput.ReadLineAsync(delai.Token)) != null)
                        {
                            activite?.Invoke();
                            // A cheap substring test avoids parsing most lines. A delta line that
                            // fails to parse is skipped, and every delta line skips the result
                            // handling.
                            if (partiel != null && ligne.Contains("\"stream_event\"") && ligne.Contains("text_delta"))
                            {
                                try
                                {
                                    using JsonDocument evenement = JsonDocument.Parse(ligne);
                                    if (evenement.RootElement.TryGetProperty("event", out var evt) && evt.TryGetProperty("delta", out var delta) && delta.TryGetProperty("text", out var morceau) && morceau.ValueKind == JsonValueKind.String)
                                    {
                                        texte.Append(morceau.GetString());
                                        partiel(texte.ToString());
                                    }
                                }
                                catch (JsonException) { }
                                continue;
                            }
                            // Only lines that carry usage are parsed in full, and among them only
                            // the one whose type is "result" sets the answer.
                            if (!ligne.Contains("\"usage\"")) continue;
                            using JsonDocument document = JsonDocument.Parse(ligne);
                            JsonElement racine = document.RootElement;
                            if (!racine.TryGetProperty("type", out var genre) || genre.GetString() != "result") continue;
                            // A missing or non-string result gives an empty answer, which is
                            // treated as a failure below.
                            reponse = racine.TryGetProperty("result", out var resultat) && resultat.ValueKind == JsonValueKind.String ? resultat.GetString().Trim() : "";
                            echec = racine.TryGetProperty("is_error", out var erreur) && erreur.ValueKind == JsonValueKind.True;
                            // Les tokens de l'agent sont comptés dans le même relevé, sous le moteur actif.
                            if (racine.TryGetProperty("usage", out JsonElement usage) && usage.ValueKind == JsonValueKind.Object)
                                UsageLimits.Record(config, ModelRouter.ProviderOf(config), UsageLimits.ComputeTokens(ReadTokens("input_tokens", usage) + ReadTokens("cache_read_input_tokens", usage), ReadTokens("output_tokens", usage), ReadTokens("cache_creation_input_tokens", usage)));
                        }
                        // The exit is awaited under the same budget, so a child that hangs after
                        // its last line still ends in the timeout branch.
                        await process.WaitForExitAsync(delai.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Caller cancellation and the five-minute timeout both land here; the
                        // whole process tree is killed, and the error thrown when the process has
                        // already exited is ignored.
                        try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                        // A cancellation by the caller surfaces as OperationCanceledException;
                        // only the timeout becomes the message below.
                        arret.ThrowIfCancellationRequested();
                        throw new InvalidOperationException("Claude Code n'a pas envoyé de réponse dans le délai imparti.");
                    }
                    catch (IOException) { interrompu = true; }
                    if (interrompu)
                    {
                        string detail = await erreurs;
                        throw new InvalidOperationException(("Claude Code s'est arrêté avant de répondre." + detail.Trim()).Trim());
                    }
                    // The agent's error flag or an empty answer both fail; the message joins any
                    // answer text with stderr, and Trim removes the gaps left by empty parts.
                    if (echec || string.IsNullOrEmpty(reponse))
                    {
                        string detail = await erreurs;
                        throw new InvalidOperationException((reponse + " (signalé par « Claude Code » comme erreur). " + detail.Trim()).Trim());
                    }
                    return reponse;
                }
            }
            finally
            {
                // Releases the slot after every outcome, success or exception, once it has been
                // acquired.
                PlacesClaude.Release();
            }
        }

        /// <summary>
        /// Appel OpenRouter direct, sans repli local.
        /// </summary>
        private static async Task<string> SendOpenRouterAsync(AppSettings config, string consigne, string contenu, int maxTokens,
            string modele, IReadOnlyList<string> images)
        {
            // Sans image, le contenu reste une chaîne.
            object user = images != null && images.Count > 0
                ? new object[] { new { type = "text", text = contenu } }.Concat(
                    images.Select(x => (object)new { type = "image_url", image_url = new { url = x } })).ToArray()
                : contenu;
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "https://openrouter.ai/api/v1/chat/completions");
            // The key from the settings is sent as a bearer token; the status checks below map a
            // rejected key and missing credit to their own messages.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.OpenRouterCle);
            request.Headers.Add("HTTP-Referer", StringResources.GetString161());
            // The body follows the chat format: the prompt as the system message, the content as
            // the user message, plus the model and the token limit.
            request.Content = JsonContent.Create(new
            {
                model = modele,
                max_tokens = maxTokens,
                messages = new object[]
                {
                    new { role = "system", content = consigne },
                    new { role = "user", content = user }
                }
            });
            Action<string> partiel = Partiel.Value;
            // The streaming path receives the request already built and only adds the stream flag.
            if (partiel != null)
                return await StreamOpenRouterAsync(request, modele, partiel);
            using HttpResponseMessage response = await Http.SendAsync(request, Arret.Value);
            string json = await response.Content.ReadAsStringAsync(Arret.Value);
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new InvalidOperationException("La clé OpenRouter est refusée.");
            if (response.StatusCode == HttpStatusCode.PaymentRequired) throw new InvalidOperationException("Crédits OpenRouter insuffisants.");
            // Only the first 300 characters of an error body go into the message.
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Erreur OpenRouter " + (int)response.StatusCode + " : " + json.Substring(0, Math.Min(json.Length, 300)));
            using JsonDocument document = JsonDocument.Parse(json);
            // A missing property throws KeyNotFoundException, which CompleteAsync accepts as a
            // reason to fall back.
            var choix = document.RootElement.GetProperty("choices")[0];
            var reponse = choix.GetProperty("message");
            // A null content becomes an empty string, which leads to the error below.
            string result = reponse.GetProperty("content").GetString()?.Trim() ?? "";
            // The finish_reason is put in the message to show why nothing came back.
            if (result == "") throw new InvalidOperationException($"{modele} n'a rien produit pour cette consigne (finish_reason : {choix.GetProperty("finish_reason")}).");
            return result;
        }

        /// <summary>
        /// Flux OpenRouter (Server-Sent Events) : le texte progresse en deltas — une ligne
        /// « data: {json} » par morceau, la fin de flux marquée par « data: [DONE] » — et
        /// <paramref name="partiel"/> est rappelé à chaque morceau avec le cumul. Un morceau
        /// d'erreur en cours de flux fait échouer l'appel.
        /// </summary>
        private static async Task<string> StreamOpenRouterAsync(HttpRequestMessage requete, string modele, Action<string> partiel)
        {
            // The JSON already in the request is read back, gets "stream": true and replaces the
            // content, so the body is not built twice.
            var corps = JsonNode.Parse(await requete.Content.ReadAsStringAsync()).AsObject();
            corps["stream"] = true;
            requete.Content = new StringContent(corps.ToJsonString(), Encoding.UTF8, "application/json");
            CancellationToken arret = Arret.Value;
            using HttpResponseMessage response = await Http.SendAsync(requete, HttpCompletionOption.ResponseHeadersRead, arret);
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new InvalidOperationException("La clé OpenRouter est refusée.");
            if (response.StatusCode == HttpStatusCode.PaymentRequired) throw new InvalidOperationException("Crédits OpenRouter insuffisants.");
            if (!response.IsSuccessStatusCode)
            {
                string json = await response.Content.ReadAsStringAsync();
                throw new InvalidOperationException("Erreur OpenRouter " + (int)response.StatusCode + " : " + json.Substring(0, Math.Min(json.Length, 300)));
            }
            var result = new StringBuilder();
            Action activite = Activite.Value;
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(arret));
            using CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(arret);
            // The read loop has its own five-minute limit, linked to the caller's token.
            cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(5.0));
            string ligne;
            while ((ligne = await reader.ReadLineAsync(cancellationTokenSource.Token)) != null)
            {
                if (!ligne.StartsWith("data:")) continue; // commentaires SSE keepalive, marqueurs d'événement
                activite?.Invoke();
                // "data: {...}" gives "{...}"; Trim removes the optional space after the colon.
                string donnee = ligne.Substring(5).Trim();
                // [DONE] ends the loop; a stream that closes without it also ends, keeping what
                // arrived.
                if (donnee == "[DONE]") break;
                // A data line that is not JSON throws JsonException, which CompleteAsync accepts
                // as a reason to fall back.
                using var morceau = JsonDocument.Parse(donnee);
                // An error chunk in the middle of the stream fails the whole call, even after text
                // has arrived.
                if (morceau.RootElement.TryGetProperty("error", out JsonElement erreur))
                    throw new InvalidOperationException("Erreur fournisseur : " + (erreur.TryGetProperty("message", out JsonElement message) ? message.GetString() : erreur.ToString()));
                if (!morceau.RootElement.TryGetProperty("choices", out JsonElement choix) || choix.GetArrayLength() == 0 ||
                    !choix[0].TryGetProperty("delta", out JsonElement delta) || !delta.TryGetProperty("content", out JsonElement texte) || texte.ValueKind != JsonValueKind.String)
                    continue; // morceau sans texte
                result.Append(texte.GetString());
                // The callback gets the full text so far, as in the subprocess path.
                partiel(result.ToString());
            }
            string reponse = result.ToString().Trim();
            // A stream that carried no text at all fails in the same way as an empty non-streaming
            // answer.
            if (reponse == "") throw new InvalidOperationException($"{modele} n'a rien produit pour cette consigne.");
            return reponse;
        }

        /// <summary>Les mesures des fenêtres d'usage et la fin de l'historique, en texte.</summary>
        private static string BuildUsageReport(MonitorState state)
        {
            // The first line holds the current local time in the format from the resources.
            var lignes = new List<string>
            {
                StringResources.GetString230() + DateTime.Now.ToString(StringResources.GetString231(), TextFormatter.Fr) + StringResources.GetString232()
            };
            Mesure derniere = state.Derniere;
            // One line per usage window of the latest measurement; a window that is missing or
            // inactive gets a short line without figures.
            foreach ((string nom, Fenetre fenetre, TimeSpan duree) in UsageWindows.GetWindowRows(derniere))
            {
                if (derniere == null || fenetre == null || !fenetre.Active)
                    lignes.Add(StringResources.GetString233() + nom + StringResources.GetString234());
                else
                    lignes.Add(StringResources.GetString233() + nom + StringResources.GetString235()
                        + fenetre.Pourcentage.ToString(StringResources.GetString236()) + StringResources.GetString237()
                        + TextFormatter.FormatTimestamp(derniere.Timestamp) + StringResources.GetString238() + StringResources.GetString239()
                        + TextFormatter.FormatTimestamp(fenetre.Reset) + StringResources.GetString240()
                        + UsageCalculator.BuildDisplay(fenetre, duree, derniere.Timestamp).Item1 + StringResources.GetString232());
            }
            // The history is read lazily and only its last 40 lines are kept, after a blank
            // separator line.
            if (File.Exists(AppPaths.Historique))
            {
                lignes.Add("");
                lignes.Add(StringResources.GetString241());
                lignes.AddRange(File.ReadLines(AppPaths.Historique).TakeLast(40));
            }
            // Lines are joined with the separator from the resources.
            return string.Join(StringResources.GetString242(), lignes);
        }

        /// <summary>
        /// Le libellé du moteur pour une provenance. Sans modèle, c'est le nom du moteur.
        /// </summary>
        internal static string ResolveModelName(AiProvider provider, string modele)
            => modele == "" ? ModelRouter.ProviderDisplayName(provider) : ModelRouter.FindModelById(provider, modele)?.Nom ?? AiProvidersForm.FormatModelName(modele);

        /// <summary>Tokens d'un relevé d'usage ; absent ou non numérique — 0.</summary>
        private static long ReadTokens(string nom, JsonElement usage)
            => usage.TryGetProperty(nom, out var valeur) && valeur.ValueKind == JsonValueKind.Number ? valeur.GetInt64() : 0L;
    }
}
