/*
 * Runs one agent task in a folder and returns a FinClaude that sums up the outcome. When the
 * fallback provider is Gemini or ChatGpt, the work goes to that provider's own loop and the result
 * passes through QuotaService.ApplyRefreshResult. Otherwise it starts a child process with
 * arguments and environment built from the config and parameters, writes the instruction to its
 * stdin, and reads stdout line by line as JSON events. Each event updates local state (session,
 * final text, status, error and limit flags, cost, tokens, tool labels), goes to the caller
 * through progression, and is written to an append-only journal. After stdout ends it waits for
 * the input task and the process, then sorts the outcome into refused mode, stderr failure, usage
 * limit, or connection or network cause.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AiSelection;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace ClaudeRunner
{
    /// <summary>Lanceur de tâches.</summary>
    internal static partial class ClaudeRunner2
    {
        /// <summary>
        /// Optional parameters left null add no argument. Cancellation kills the process tree, but
        /// the method still drains stdout, waits for exit and throws OperationCanceledException
        /// only after that cleanup.
        /// </summary>
        public static async Task<FinClaude> ExecuterAsync(string dossier, string consigne, AppSettings config,
            string modele, string effort, IProgress<Avancement>? progression, string journal,
            CancellationToken annulation, IReadOnlyList<string>? dossiers = null, string? sessionAReprendre = null,
            string? agents = null, string? contexte = null, string? espaces = null, InputSession? canal = null, double? budget = null)
        {
            // Fournisseur non Claude Code : sa propre boucle, même contrat pour l'appelant.
            switch (ModelRouter.FallbackProvider(config, ModelRouter.ProviderOf(config)))
            {
                // The Gemini model name is resolved asynchronously from the requested name and
                // effort. The context string is built with the same prefix rule used in the
                // argument list below.
                case AiProvider.Gemini:
                {
                    string modeleRetenu = await ModelRouter.ResolveGeminiModelAsync(config,
                        ModelRouter.ResolveModelName(config, modele), effort).ConfigureAwait(false);
                    FinClaude brute = await RunAgentWithProvider(config, modeleRetenu, effort, dossier, consigne, sessionAReprendre,
                        contexte is null ? StringResources.bmk() : StringResources.bmK() + contexte, dossiers, journal, progression, annulation, canal)
                        .ConfigureAwait(false);
                    return QuotaService.ApplyRefreshResult(config, brute);
                }
                case AiProvider.ChatGpt:
                {
                    string modeleRetenu = ModelRouter.ResolveModelName(config, modele);
                    // StartClaudeAsync needs non-null values, so a Progress that reports nowhere
                    // and an empty folder list replace missing arguments.
                    FinClaude brute = await StartClaudeAsync(journal, progression ?? new Progress<Avancement>(), canal, config, sessionAReprendre, dossier, dossiers ?? Array.Empty<string>(),
                        modeleRetenu, effort, consigne, contexte is null ? StringResources.bmk() : StringResources.bmK() + contexte, annulation)
                        .ConfigureAwait(false);
                    return QuotaService.ApplyRefreshResult(config, brute);
                }
            }

            // All three streams are redirected: stdin carries the instruction, stdout is parsed as
            // events, and stderr is kept as the failure text when no result message arrives.
            ProcessStartInfo infos = new(config.ResolveClaudeExe())
            {
                WorkingDirectory = dossier,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };

            // Fixed arguments. The permission mode passed here is config.PermissionsTaches, which
            // is compared later with the mode the child reports at startup.
            List<string> args =
            [
                StringResources.BFY(), StringResources.BXA(),
                StringResources.BFZ(), StringResources.BFy(),
                StringResources.BFZ(), StringResources.BFz(),
                StringResources.BXa(), config.PermissionsTaches,
                StringResources.BXb(), StringResources.BXC(),
                StringResources.bmL(), contexte is null ? StringResources.bmk() : StringResources.bmK() + contexte,
            ];
            // Each extra folder adds its own option and value pair, so two folders add four
            // arguments.
            foreach (string dossierAdditionnel in dossiers ?? Array.Empty<string>())
                args.AddRange([StringResources.BXc(), dossierAdditionnel]);

            if (modele != StringResources.GetString138())
                args.AddRange([StringResources.BEJ(), modele]);
            // Un modèle nommé par un alias porte déjà son niveau d'effort et le flag serait refusé.
            if (effort != StringResources.GetString138() && !modele.Contains(StringResources.GetString223(), StringComparison.OrdinalIgnoreCase))
                args.AddRange([StringResources.BEj(), effort]);
            if (sessionAReprendre is not null)
                args.AddRange([StringResources.bml(), sessionAReprendre]);
            // The invariant culture keeps the decimal point under any locale, so a budget of 2.5
            // is passed as "2.5", never as "2,5".
            if (budget is not null)
                args.AddRange([StringResources.MaxBudgetOption(), budget.Value.ToString(CultureInfo.InvariantCulture)]);

            List<string> profils = new();
            if (config.ModeLeger && agents is null)
                profils.AddRange([StringResources.BTy(), StringResources.BTX()]);
            // Un profil déjà choisi par l'utilisateur ou par la routine reste prioritaire.
            if (agents is not null)
                args.AddRange([StringResources.bmM(), agents]);
            if (config.SkillsInterdits) profils.Add(StringResources.BXW());
            // With no profile values, the option itself is left out.
            if (profils.Count > 0)
                args.AddRange([StringResources.BXD(), .. profils]);

            // The file at espaces yields extra arguments. I/O and access errors are reported
            // without stopping the run, which then goes on without those arguments. Any other
            // exception propagates.
            if (espaces is not null && File.Exists(espaces))
            {
                try { args.AddRange(CloudPaths.WriteConfigFiles(espaces)); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    ErrorReporter.Report(exception, false);
                }
            }
            if (TextBuffer.Actif)
            {
                args.Add(StringResources.bDy());
            }

            foreach (string valeur in args)
                infos.ArgumentList.Add(valeur);
            // Puts the directory of GitClient.Chemin in front of the inherited value of that
            // variable, joined by the separator from adH().
            infos.Environment[StringResources.adj()] = Path.GetDirectoryName(GitClient.Chemin) + StringResources.adH()
                + System.Environment.GetEnvironmentVariable(StringResources.adj());
            // Set only when the SDK folder exists on disk.
            if (Directory.Exists(config.DossierSdk))
                infos.Environment[StringResources.bMn()] = config.DossierSdk + StringResources.aan();
            ProviderGateway.ConfigureEnvironment(infos, config);
            string? plafondIntentionnel = ResolveCreditBanner(config, modele);
            // The variable is set only when ResolveCreditBanner returns a value.
            if (plafondIntentionnel is not null) infos.Environment[StringResources.aEs()] = plafondIntentionnel;

            // Creates the journal folder if it is missing. The null-forgiving operator means
            // journal must contain a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(journal)!);
            // AutoFlush : sans lui les blocs restent bufferisés et on perd l'historique au crash.
            using StreamWriter ecrivain = new(journal, append: true) { AutoFlush = true };
            // The writer is registered under the journal path for as long as the run lasts. The
            // ActionDisposable removes it when the method exits, even on exceptions.
            ecrivains[journal] = ecrivain;
            using ActionDisposable retraitEcrivain = new(() => ecrivains.TryRemove(journal, out _));

            using Process processus = Process.Start(infos)
                ?? throw new InvalidOperationException(StringResources.bda());

            using CancellationTokenRegistration enregistrementAnnulation =
                annulation.Register(() => KillProcessTree(processus));
            // Référence enregistrée tout de suite, même si l'annulation survient pendant le démarrage.
            enMarche[journal] = processus;
            using ActionDisposable retraitProcessus = new(() => enMarche.TryRemove(journal, out _));

            // stderr is drained in parallel from the start so the child cannot stall on a full
            // stderr pipe. This task is awaited only when the run fails with no result text.
            Task<string> stderrTask = processus.StandardError.ReadToEndAsync(CancellationToken.None);
            string texte = StringResources.GetString138();
            string? session = null;
            string? modeRefuse = null;
            string? statut = null;
            bool erreur = false;
            bool limite = false;
            Dictionary<string, string> outilsVus = new();
            DateTimeOffset? reprise = null;
            double cout = 0d;
            long tokens = 0L;
            // A UTF-8 encoder without BOM, so no BOM bytes go before the first line of the
            // instruction.
            StreamWriter entree = new(processus.StandardInput.BaseStream, new UTF8Encoding(false));
            // The instruction is sent in parallel with reading stdout, so a long instruction
            // cannot deadlock against output that nobody is reading.
            Task envoi = Task.Run(TransmettreConsigneAsync);

            while (true)
            {
                // A null line means stdout has closed, which happens when the child exits or is
                // killed. No token is passed, so cancellation ends the loop only through the kill.
                string? ligne = await processus.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false);
                if (ligne is null) break;

                JsonDocument document;
                // Lines that are not valid JSON are skipped silently.
                try { document = JsonDocument.Parse(ligne); }
                catch (JsonException) { continue; }

                using (document)
                {
                    JsonElement racine = document.RootElement;
                    string? type = GetStringProperty(racine, StringResources.jx());
                    if (type == StringResources.bdH())
                    {
                        if (GetStringProperty(racine, StringResources.bmn()) == StringResources.bLo())
                        {
                            // A missing session id keeps the previous one. It is reported at once
                            // so the caller knows the session before the run ends.
                            session = GetStringProperty(racine, StringResources.bLZ()) ?? session;
                            progression?.Report(new Avancement(null, null, session, null, null));
                            string? mode = GetStringProperty(racine, StringResources.bmO());
                            if (mode is not null && !mode.Equals(config.PermissionsTaches, StringComparison.OrdinalIgnoreCase))
                            {
                                modeRefuse = mode;
                                KillProcessTree(processus);
                            }
                        }
                        else if (GetStringProperty(racine, StringResources.bmn()) == StringResources.bmo())
                        {
                            // The tool name is logged with one of two message pairs, picked by
                            // whether the configured mode equals aQw().
                            if (config.PermissionsTaches == StringResources.aQw())
                                Journaliser(StringResources.bmP() + GetStringProperty(racine, StringResources.acg()) + StringResources.bmp());
                            else
                                Journaliser(StringResources.bmQ() + GetStringProperty(racine, StringResources.acg()) + StringResources.bmq());
                            string nomOutil = GetStringProperty(racine, StringResources.acg()) ?? StringResources.GetString138();
                            string? idOutil = GetStringProperty(racine, StringResources.bmR());
                            // Label choice, in order: the label already stored for this tool id;
                            // else the name plus a detail excerpt capped at 1500 by
                            // ExtractDetailText; else the most recent stored label that starts
                            // with the name; else the bare name.
                            string libelle = idOutil is not null && outilsVus.TryGetValue(idOutil, out string? dejaVu)
                                ? dejaVu
                                : racine.TryGetProperty(StringResources.acH(), out JsonElement detail)
                                    ? nomOutil + StringResources.GetString235() + ExtractDetailText(detail, 1500)
                                    : outilsVus.Values.LastOrDefault(vu => vu.StartsWith(nomOutil, StringComparison.Ordinal)) ?? nomOutil;
                            progression?.Report(new Avancement(null, null, null, null, libelle));
                        }
                    }
                    else if (type == StringResources.bmm())
                    {
                        // Limit events are read only for providers that are not API-key based. The
                        // parsed Mesure is always reported.
                        if (!ModelRouter.IsApiKeyProvider(ModelRouter.ProviderOf(config)))
                        {
                            JsonElement infoLimite = racine.GetProperty(StringResources.bmr());
                            Mesure mesure = ClaudeUsageReader.ParseUsage(infoLimite, false);
                            progression?.Report(new Avancement(null, mesure, null, null, null));
                            // The limite guard means only the first blocked measure sets the flag,
                            // reads the resume time from a Unix-seconds number and logs the
                            // message.
                            if (mesure.Bloque && !limite)
                            {
                                limite = true;
                                if (infoLimite.TryGetProperty(StringResources.Bfd(), out JsonElement finFenetre)
                                    && finFenetre.ValueKind == JsonValueKind.Number)
                                    reprise = DateTimeOffset.FromUnixTimeSeconds(finFenetre.GetInt64());
                                Journaliser(StringResources.bMA());
                            }
                        }
                    }
                    else if (type == StringResources.arK())
                    {
                        // A complete message has arrived, so any partial text buffered for this
                        // journal is dropped.
                        TextBuffer.ClearText(journal);
                        bool usageFacture = false;
                        if (ModelRouter.HasAccessToCurrent(config) && racine.TryGetProperty(StringResources.KA(), out JsonElement message))
                        {
                            string? modeleMessage = GetStringProperty(message, StringResources.jw());
                            if (modeleMessage is not null && message.TryGetProperty(StringResources.BER(), out JsonElement usageCompte)
                                && usageCompte.ValueKind == JsonValueKind.Object)
                            {
                                ProviderGateway.RecordUsage(journal, modeleMessage,
                                    LireCompteur(usageCompte, StringResources.BEs()) + LireCompteur(usageCompte, StringResources.BfP()),
                                    LireCompteur(usageCompte, StringResources.Bfo()), LireCompteur(usageCompte, StringResources.BEt()));
                                usageFacture = true;
                            }
                        }
                        if (!usageFacture && racine.TryGetProperty(StringResources.KA(), out JsonElement messageLimite))
                        {
                            string? modeleLimite = GetStringProperty(messageLimite, StringResources.jw());
                            if (modeleLimite is not null && messageLimite.TryGetProperty(StringResources.BER(), out JsonElement usageLimite)
                                && usageLimite.ValueKind == JsonValueKind.Object)
                            {
                                UsageLimits.RecordPeak(config, ModelRouter.ProviderOf(config), modeleLimite,
                                    UsageLimits.ComputeTokens(
                                        LireCompteur(usageLimite, StringResources.BEs()) + LireCompteur(usageLimite, StringResources.BfP()),
                                        LireCompteur(usageLimite, StringResources.Bfo()), LireCompteur(usageLimite, StringResources.BEt())));
                            }
                        }

                        // Events with a string value under bmS() are skipped. The total replaces
                        // tokens rather than adding to it, so the last non-zero total wins:
                        // counters 1200, 300 and 500 give 2000.
                        if (!(racine.TryGetProperty(StringResources.bmS(), out JsonElement parent) && parent.ValueKind == JsonValueKind.String)
                            && racine.TryGetProperty(StringResources.KA(), out JsonElement messageUsage)
                            && messageUsage.TryGetProperty(StringResources.BER(), out JsonElement usage))
                        {
                            long total = LireCompteur(usage, StringResources.BEs()) + LireCompteur(usage, StringResources.Bfo())
                                + LireCompteur(usage, StringResources.BfP());
                            if (total > 0L)
                                tokens = total;
                        }

                        foreach (string texteAssistant in EnumerateTextValues(racine))
                            Journaliser(texteAssistant);
                        foreach ((string idVu, string libelleVu) in EnumerateNamedValues(racine))
                            outilsVus[idVu] = libelleVu;
                        // Step lists are reported only when the event contains them.
                        List<EtapeTodo>? etapes = ParseTodoSteps(racine);
                        if (etapes is not null)
                            progression?.Report(new Avancement(null, null, null, etapes, null));
                    }
                    else if (type == StringResources.bmN())
                    {
                        string? morceau = TextBuffer.ExtractResponseText(racine);
                        if (morceau is not null)
                            TextBuffer.AppendText(journal, morceau);
                    }
                    else if (type == StringResources.adA())
                    {
                        // Final result event: its text, status and cost are kept, and the error
                        // flag is set only for a JSON true. The text is also written to the
                        // journal under a heading, and the input session is detached so no more
                        // lines are sent.
                        texte = GetStringProperty(racine, StringResources.adA()) ?? StringResources.GetString138();
                        statut = GetStringProperty(racine, StringResources.bmn());
                        erreur = racine.TryGetProperty(StringResources.bdd(), out JsonElement estErreur)
                            && estErreur.ValueKind == JsonValueKind.True;
                        if (racine.TryGetProperty(StringResources.bms(), out JsonElement coutTotal) && coutTotal.ValueKind == JsonValueKind.Number)
                            cout = coutTotal.GetDouble();
                        session = GetStringProperty(racine, StringResources.bLZ()) ?? session;
                        lock (ecrivain)
                            ecrivain.WriteLine(StringResources.ble() + System.Environment.NewLine + texte);
                        canal?.Detach();
                    }
                }
            }

            // Detaching again covers runs that ended without a result event.
            canal?.Detach();
            TextBuffer.ClearText(journal);
            // Waiting on the input task before the exit surfaces any exception from sending the
            // instruction.
            await envoi.ConfigureAwait(false);
            await processus.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            // Cancellation is raised only here, after the process has exited and the journal is
            // complete, so a canceled run never returns a result.
            annulation.ThrowIfCancellationRequested();

            // A refused mode returns an error result with the explanation text, zero cost and zero
            // tokens, whatever else the stream reported.
            if (modeRefuse is not null)
            {
                string nomModele = modele == StringResources.GetString138()
                    ? StringResources.bmt()
                    : StringResources.bmT() + modele + StringResources.fV();
                string explication = StringResources.bmU() + config.PermissionsTaches + StringResources.bmu() + nomModele
                    + StringResources.bmV() + modeRefuse + StringResources.bmv() + StringResources.bmW();
                return new FinClaude(explication, true, false, null, 0d, session, null, false, 0L, false);
            }

            // Code de sortie non nul sans message d'erreur : on signale quand même un échec.
            if (texte == StringResources.GetString138() && processus.ExitCode != 0)
            {
                // A non-zero exit code with no result text takes the trimmed stderr as the message
                // and counts as an error.
                texte = (await stderrTask.ConfigureAwait(false)).Trim();
                erreur = true;
            }

            // An error whose text contains either of two markers, ignoring case, also counts as a
            // limit.
            limite |= erreur && (texte.Contains(StringResources.pR(), StringComparison.OrdinalIgnoreCase)
                || texte.Contains(StringResources.pr(), StringComparison.OrdinalIgnoreCase));
            // For API-key providers without access, quota detection reads the error text. The
            // resume time it finds is used only if no limit event already set one.
            bool parCle = ModelRouter.IsApiKeyProvider(ModelRouter.ProviderOf(config)) && !ModelRouter.HasAccessToCurrent(config);
            if (parCle && erreur)
            {
                (bool quotaAtteint, DateTimeOffset? finQuota) = DetectQuotaLimit(texte);
                if (quotaAtteint)
                {
                    limite = true;
                    reprise ??= finQuota;
                }
            }

            string? cause = null;
            // A cause is chosen only for errors that are not limits and whose status does not
            // start with bmw(). Connection signs are checked before network signs, so the first
            // match wins.
            if (erreur && !limite && !(statut?.StartsWith(StringResources.bmw(), StringComparison.Ordinal) ?? false))
            {
                if (MatchesAnySign(texte, SignesConnexion))
                    cause = StringResources.ado();
                else if (MatchesAnySign(texte, SignesReseau))
                    cause = StringResources.adY();
            }

            // The eighth argument is true only when the status equals bmX() exactly.
            FinClaude fin = new(texte, erreur, limite, reprise, cout, session, cause,
                statut == StringResources.bmX(), tokens, false);
            // Only the API-key path goes through the quota refresh step.
            return parCle ? QuotaService.ApplyRefreshResult(config, fin) : fin;

            // The lock is needed because lines come from the reader loop and, through the input
            // session, possibly from another thread.
            void Journaliser(string ligneJournal)
            {
                lock (ecrivain)
                    ecrivain.WriteLine(ligneJournal);
            }

            // When an input session is given, stdin stays open and is handed to it along with the
            // journal writer so it can send more lines later and note them. Without one, stdin is closed right
            // after the instruction so the child sees end of input.
            async Task TransmettreConsigneAsync()
            {
                // The instruction is encoded by InputSession.EncodeLine and flushed before the
                // session attaches, so it always reaches the child before any later line.
                await entree.WriteLineAsync(InputSession.EncodeLine(consigne)).ConfigureAwait(false);
                await entree.FlushAsync().ConfigureAwait(false);
                if (canal is not null)
                    canal.Attach(entree, Journaliser);
                else
                    entree.Close();
            }

            // A counter that is missing or not a JSON number reads as 0, so absent fields add
            // nothing to the sums above.
            static long LireCompteur(JsonElement compteurs, string cle)
                => compteurs.TryGetProperty(cle, out JsonElement valeur) && valeur.ValueKind == JsonValueKind.Number
                    ? valeur.GetInt64()
                    : 0L;
        }
    }
}
