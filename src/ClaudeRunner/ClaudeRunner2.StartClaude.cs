/*
 * Launches the command-line program that ModelRouter finds for the ChatGpt provider, sends it a
 * prompt on standard input, and turns the JSON lines it prints on standard output into journal
 * lines, progress reports and a final FinClaude. StartClaudeAsync builds the arguments from the
 * settings, model, effort and an optional session to resume, then opens the journal writer and
 * starts the process. While the method runs, both are registered in the shared ecrivain and
 * enMarche dictionaries under the journal path. A per-call JournalState carries the journal path,
 * writer, process and prompt between the read loop and its callbacks. When output ends, the method
 * either returns success or classifies a failure from the error event, the last error signal,
 * stderr or the exit code.
 */
using System.Diagnostics;
using System.Text.Json;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace ClaudeRunner;

internal static partial class ClaudeRunner2
{

    /// <summary>
    /// If no executable is found, it returns a failed FinClaude that keeps sessionAReprendre.
    /// Cancellation kills the process through a registration, and the method throws
    /// OperationCanceledException only after output has ended, the input task has finished and the
    /// process has exited.
    /// </summary>
    public static async Task<FinClaude> StartClaudeAsync(
        string journal,
        IProgress<Avancement> progression,
        InputSession? canal,
        AppSettings config,
        string? sessionAReprendre,
        string dossier,
        IReadOnlyList<string> dossiers,
        string modele,
        string effort,
        string consigne,
        string consignesApp,
        CancellationToken annulation)
    {
        // The callbacks KillProcess, RemoveWriter, RemoveProcess and WriteAndFlushAsync are bound
        // to etat, so they act on the same writer, process and message that this method sets.
        JournalState etat = new() { journal = journal, progression = progression };
        canal?.Detach();
        string? codex = ModelRouter.FindExecutable(config, AiProvider.ChatGpt);
        if (codex is null)
            return new FinClaude(StringResources.bMf(), true, false, null, 0, sessionAReprendre);

        List<string> arguments = [StringResources.bMG(), StringResources.bMg(), StringResources.bMH(), StringResources.bMh(), StringResources.bMI(), StringResources.bMi(), dossier];
        // Because && binds tighter than ||, the Windows check applies only to the second
        // comparison. The first value selects the single argument on every platform.
        if (config.PermissionsTaches == StringResources.aQw() || OperatingSystem.IsWindows() && config.PermissionsTaches == StringResources.fZ())
            arguments.Add(StringResources.bMJ());
        else
        {
            // The else branch adds three pairs, each led by bMj, plus a fourth pair on Windows.
            // Each folder in dossiers then adds BXc followed by its path.
            arguments.AddRange([StringResources.bMj(), StringResources.bMK(), StringResources.bMj(), StringResources.bMk(), StringResources.bMj(), StringResources.bML()]);
            if (OperatingSystem.IsWindows()) arguments.AddRange([StringResources.bMj(), StringResources.bMl()]);
            foreach (string acces in dossiers)
                arguments.AddRange([StringResources.BXc(), acces]);
        }
        // When modele equals GetString138, the same value used below as the initial message and
        // signal, no model argument is passed.
        if (modele != StringResources.GetString138())
            arguments.AddRange([StringResources.bMM(), modele]);
        // A null result from NormalizeEffort leaves out the reasoning option entirely.
        string? raisonnement = NormalizeEffort(effort);
        if (raisonnement is not null)
            arguments.AddRange([StringResources.bMj(), StringResources.bMm() + raisonnement]);
        // A resumed session gets only consigne. A new one gets consignesApp before consigne. BaA
        // is the last argument in both cases.
        if (sessionAReprendre is not null)
        {
            arguments.AddRange([StringResources.GetString327(), sessionAReprendre, StringResources.BaA()]);
            etat.message = consigne;
        }
        else
        {
            arguments.Add(StringResources.BaA());
            etat.message = StringResources.bMN() + consignesApp + StringResources.blv() + consigne;
        }
        var copie = BuildClaudeStartInfo(codex, dossier, arguments);
        ProviderGateway.ConfigureCodexEnvironment(copie, config);
        // The SDK variable is set only when the folder exists on disk.
        if (Directory.Exists(config.DossierSdk))
            copie.Environment[StringResources.bMn()] = config.DossierSdk + StringResources.aan();
        // The null-forgiving operator assumes journal has a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(etat.journal)!);
        // Append mode keeps earlier runs in the journal. AutoFlush makes each line visible while
        // the process is still running.
        etat.ecrivain = new StreamWriter(etat.journal, append: true) { AutoFlush = true };
        using (etat.ecrivain)
        {
            // The using declaration below removes this entry when the block ends. That happens
            // before the writer itself is disposed, because using scopes close in reverse order.
            ecrivains[etat.journal] = etat.ecrivain;
            using ActionDisposable retraitEcrivain = new(etat.RemoveWriter);
            // A null from Process.Start is turned into an exception, so etat.processus is never
            // null below.
            etat.processus = Process.Start(copie) ?? throw new InvalidOperationException(StringResources.bMO());
            // Inside this block, cancelling calls etat.KillProcess. The registration and the
            // enMarche entry are released before the process object is disposed.
            using (etat.processus)
            {
                using CancellationTokenRegistration arret = annulation.Register(etat.KillProcess);
                enMarche[etat.journal] = etat.processus;
                using ActionDisposable retraitProcessus = new(etat.RemoveProcess);
                // Standard error is drained at the same time as standard output, so a full stderr
                // pipe cannot stall the child while this loop waits on stdout.
                var erreurTask = etat.processus.StandardError.ReadToEndAsync(CancellationToken.None);
                // The encoding has no byte order mark, so the prompt starts with its first
                // character.
                etat.entree = new StreamWriter(etat.processus.StandardInput.BaseStream, new System.Text.UTF8Encoding(false));
                // The prompt is written on the thread pool in parallel with the read loop below.
                var readerTask = Task.Run(new Func<Task>(etat.WriteAndFlushAsync));

                string messageCodex = StringResources.GetString138();
                string dernierSignal = StringResources.GetString138();
                string? sessionCodex = sessionAReprendre;
                string? erreur = null;
                // limiteRecue is set by the turn-end event and later decides between success and
                // failure.
                bool limiteRecue = false;
                bool connexionManquante = false;
                bool limiteNotifiee = false;
                // Keys in etapesRecues combine an item's etatItem with a per-kind suffix, so each
                // kind of step is logged at most once per item.
                HashSet<string> etapesRecues = [];
                string? dernierPlan = null;
                // The loop ends only when standard output closes. Killing the process ends it too,
                // since the read itself is never cancelled.
                while (await etat.processus.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is { } ligne)
                {
                    JsonDocument document;
                    // Lines that are not JSON are skipped without logging.
                    try { document = JsonDocument.Parse(ligne); }
                    catch (JsonException) { continue; }
                    using (document)
                    {
                        var racine = document.RootElement;
                        string? type = GetStringProperty(racine, StringResources.jx());
                        if (type is null)
                            continue;
                        if (type == StringResources.bMo())
                        {
                            // If the event carries no id, the previous session id is kept, and
                            // that id is registered and reported again.
                            sessionCodex = GetStringProperty(racine, StringResources.bMr()) ?? sessionCodex;
                            ProviderGateway.RegisterSession(etat.journal, sessionCodex);
                            progression.Report(new Avancement(SessionId: sessionCodex));
                        }
                        else if (type == StringResources.bMP() || type == StringResources.bMQ() || type == StringResources.bMq())
                        {
                            // All three item event types need an object under bMS. Otherwise the
                            // line is ignored.
                            if (!racine.TryGetProperty(StringResources.bMS(), out JsonElement item) || item.ValueKind != JsonValueKind.Object)
                                continue;
                            // modeItem is the event type with the first bMs.Length characters
                            // removed. The null-forgiving operator is safe because type was
                            // already checked.
                            string modeItem = GetStringProperty(racine, StringResources.jx())!.Substring(StringResources.bMs().Length);
                            // A missing etatItem falls back to GetString138, so such items share a
                            // dedup key per kind.
                            string etatItem = GetStringProperty(item, StringResources.jw()) ?? StringResources.GetString138();
                            string? typeItem = GetStringProperty(item, StringResources.jx());
                            if (typeItem is null)
                                continue;
                            if (typeItem == StringResources.bMT())
                            {
                                // Only the mode adL records a message. Other modes of this item
                                // type are ignored.
                                if (modeItem != StringResources.adL())
                                    continue;
                                messageCodex = GetStringProperty(item, StringResources.Sv()) ?? messageCodex;
                                // Each extractor receives Item1 of the previous one: flags, then
                                // diagnostics, bullets and numbered lists. The text that remains
                                // is logged on one line, up to 4000 characters.
                                string texte = ExtractNumberedList(ExtractBulletList(Diagnostics(ExtractFlags(messageCodex).Item1).Item1).Item1).Item1.Trim();
                                if (texte != StringResources.GetString138())
                                    etat.LogLine(StringResources.BTf() + TextFormatter.Truncate(texte.ReplaceLineEndings(StringResources.bu()), 4000));
                            }
                            else if (typeItem == StringResources.bMt())
                            {
                                // HashSet.Add returns false for a key already seen, so a repeated
                                // event for the same item is dropped.
                                if (!etapesRecues.Add(etatItem + StringResources.bmB()))
                                    continue;
                                // When the aDJ property is absent, the detail is GetString138.
                                string detail = item.TryGetProperty(StringResources.aDJ(), out var detailCodex) ? ExtractDetailText(detailCodex, 100) : StringResources.GetString138();
                                etat.LogLine((StringResources.bmb() + GetStringProperty(item, StringResources.bmC()) + StringResources.bmc() + GetStringProperty(item, StringResources.bLS()) + StringResources.bu() + detail).Trim());
                            }
                            else if (typeItem == StringResources.bMU())
                            {
                                // A different suffix from the one above lets the same etatItem be
                                // logged once for each kind.
                                if (etapesRecues.Add(etatItem + StringResources.bMw()))
                                    etat.LogLine((StringResources.bMX() + TextFormatter.Truncate(ReadResultText(item), 100)).Trim());
                            }
                            else if (typeItem == StringResources.bMu())
                            {
                                // File changes are logged only in mode adL and only when bMx is an
                                // array.
                                if (modeItem != StringResources.adL() || !item.TryGetProperty(StringResources.bMx(), out var chemins) || chemins.ValueKind != JsonValueKind.Array)
                                    continue;
                                foreach (var chemin in chemins.EnumerateArray())
                                {
                                    // Trailing separators are trimmed so that a path such as
                                    // "a/b/" yields "b" rather than an empty name.
                                    string nom = Path.GetFileName((GetStringProperty(chemin, StringResources.aba()) ?? StringResources.GetString138()).TrimEnd('\\', '/'));
                                    string? genre = GetStringProperty(chemin, StringResources.bMY());
                                    // Two known kinds get their own prefix. Any other kind, or a
                                    // missing one, gets bma.
                                    etat.LogLine((genre == StringResources.bMy() ? StringResources.bMz() : genre == StringResources.bMZ() ? StringResources.bmA() : StringResources.bma()) + nom);
                                }
                            }
                            else if (typeItem == StringResources.bMV())
                            {
                                // The text is flattened to one line and truncated to 100
                                // characters.
                                if (modeItem == StringResources.adL())
                                    etat.LogLine((StringResources.bmD() + TextFormatter.Truncate((GetStringProperty(item, StringResources.bmd()) ?? StringResources.GetString138()).ReplaceLineEndings(StringResources.bu()), 100)).Trim());
                            }
                            else if (typeItem == StringResources.bMv())
                            {
                                if (etapesRecues.Add(etatItem + StringResources.bmE()))
                                    etat.LogLine((StringResources.bme() + GetStringProperty(item, StringResources.bLS())).Trim());
                            }
                            else if (typeItem == StringResources.bMW())
                            {
                                // If ReadTodoSteps returns null, the step list is not reported.
                                List<EtapeTodo>? etapes = ReadTodoSteps(item);
                                if (etapes is null)
                                    continue;
                                // For 3 steps with 1 still open, the summary is "1" + IH + "3" +
                                // blF.
                                string resumeEtapes = etapes.Count(DelegateCache.Instance.IsOpenStep) + StringResources.IH() + etapes.Count + StringResources.blF();
                                string cleEtapes = string.Join(StringResources.GetString296(), etapes.Select(DelegateCache.Instance.StepSummary));
                                // The key joins every step summary. A plan identical to the last
                                // one is neither reported nor logged again.
                                if (cleEtapes == dernierPlan)
                                    continue;
                                dernierPlan = cleEtapes;
                                progression.Report(new Avancement(Todos: etapes));
                                etat.LogLine(StringResources.bmF() + resumeEtapes);
                            }
                            else if (typeItem == StringResources.aDa())
                            {
                                // Item errors are written with WriteLogLine, not LogLine.
                                etat.WriteLogLine(StringResources.bmf() + GetStringProperty(item, StringResources.KA()));
                            }
                        }
                        else if (type == StringResources.bMp())
                        {
                            // The turn counts as finished even when no usage object follows.
                            limiteRecue = true;
                            UsageEnvelope compteurs = default;
                            if (racine.TryGetProperty(StringResources.BER(), out compteurs.usage) && compteurs.usage.ValueKind == JsonValueKind.Object)
                            {
                                // ReadUsageCounter returns 0 for a missing or non-numeric counter,
                                // so a partial usage object still logs.
                                etat.WriteLogLine(StringResources.bmG() + ReadUsageCounter(StringResources.BEs(), ref compteurs) + StringResources.bmg() + ReadUsageCounter(StringResources.BET(), ref compteurs) + StringResources.bmH() + ReadUsageCounter(StringResources.BEt(), ref compteurs));
                                // The first count is BEs minus BET, floored at 0. For example,
                                // 1000 and 400 give 600.
                                ProviderGateway.RecordUsage(etat.journal, StringResources.Bam(), Math.Max(0, ReadUsageCounter(StringResources.BEs(), ref compteurs) - ReadUsageCounter(StringResources.BET(), ref compteurs)), ReadUsageCounter(StringResources.BET(), ref compteurs), ReadUsageCounter(StringResources.BEt(), ref compteurs));
                                // The peak is keyed by the session id, or by the journal path if
                                // no session id was received.
                                UsageLimits.RecordPeak(config, AiProvider.ChatGpt, StringResources.BES() + (sessionCodex ?? etat.journal), UsageLimits.ComputeTokens(ReadUsageCounter(StringResources.BEs(), ref compteurs) - ReadUsageCounter(StringResources.BET(), ref compteurs), ReadUsageCounter(StringResources.BET(), ref compteurs), ReadUsageCounter(StringResources.BEt(), ref compteurs)));
                            }
                            // The latest agent message is appended after ble, under a lock on the
                            // shared writer.
                            lock (etat.ecrivain) etat.ecrivain.WriteLine(StringResources.ble() + Environment.NewLine + messageCodex);
                        }
                        else if (type == StringResources.bMR())
                        {
                            // The message is the error's KA text, else the raw error JSON, else
                            // the string bMR itself.
                            erreur = racine.TryGetProperty(StringResources.aDa(), out var erreurCodex) ? (GetStringProperty(erreurCodex, StringResources.KA()) ?? erreurCodex.GetRawText()) : StringResources.bMR();
                        }
                        else if (type == StringResources.aDa())
                        {
                            // Every error event updates dernierSignal, which later serves as a
                            // fallback failure reason.
                            string text = GetStringProperty(racine, StringResources.KA()) ?? StringResources.GetString138();
                            dernierSignal = text;
                            etat.WriteLogLine(text);
                            // A connection sign kills the process tree once. The loop then ends
                            // when stdout closes, and the failure is classified as bmJ.
                            if (!connexionManquante && MatchesAnySign(text, SignesConnexionCodex))
                            {
                                connexionManquante = true;
                                etat.LogLine(StringResources.bmh());
                                KillProcessTree(etat.processus);
                            }
                            else if (!limiteNotifiee && MatchesAnySign(text, SignesLimiteCodex) && !text.StartsWith(StringResources.bmI(), StringComparison.OrdinalIgnoreCase))
                            {
                                // The limit notice is written at most once per run, and never for
                                // texts that start with bmI, in any case.
                                limiteNotifiee = true;
                                etat.LogLine(StringResources.bMA());
                            }
                        }
                    }
                }

                // Input and process exit are awaited before the cancellation check. Standard error
                // is read last, after it has been drained in full.
                await readerTask.ConfigureAwait(false);
                await etat.processus.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                annulation.ThrowIfCancellationRequested();
                string sortieErreur = (await erreurTask.ConfigureAwait(false)).Trim();
                // Success requires a turn-end event with no failure event and no connection loss.
                if (limiteRecue && erreur is null && !connexionManquante)
                    return new FinClaude(messageCodex, false, false, null, 0, sessionCodex);
                string? motifErreur = erreur;
                // The fallbacks run in order: failure event, last error signal, then the last
                // lines of stderr. If LastLines returns null, the exit code is used.
                motifErreur ??= dernierSignal != StringResources.GetString138() ? dernierSignal : LastLines(sortieErreur);
                motifErreur ??= StringResources.bmi() + etat.processus.ExitCode + StringResources.kC();
                // A reason taken from the failure event or the last signal was already seen. Only
                // a stderr or exit-code reason is written here.
                if (motifErreur != erreur && motifErreur != dernierSignal)
                    etat.WriteLogLine(motifErreur);
                var (indisponible, relanceA, motif, affichage) = ClassifyFailure(connexionManquante ? StringResources.bmJ() : motifErreur, modele);
                // Unavailability is logged here only if the limit notice was not already written.
                // A retry time, when present, is shown in local time.
                if (indisponible && !limiteNotifiee)
                    etat.LogLine(StringResources.bMA() + (relanceA is { } relance ? StringResources.bmj() + relance.ToLocalTime().ToString(StringResources.FZ()) + StringResources.di() : StringResources.GetString138()));
                lock (etat.ecrivain) etat.ecrivain.WriteLine(StringResources.ble() + Environment.NewLine + affichage);
                // A failure always returns 0 and keeps the last known session id, so the caller
                // can resume.
                return new FinClaude(affichage, true, indisponible, relanceA, 0, sessionCodex, motif);
            }
        }
    }

    /// <summary>Les compteurs d'usage d'un événement de fin de tour.</summary>
    private struct UsageEnvelope
    {
        /// <summary>
        /// usage is a field, so TryGetProperty can write into it directly through out.
        /// </summary>
        public JsonElement usage;
    }

    /// <summary>Un compteur d'usage ; absent ou non numérique, il vaut 0.</summary>
    private static long ReadUsageCounter(string cle, ref UsageEnvelope compteurs)
        => compteurs.usage.TryGetProperty(cle, out JsonElement valeur) && valeur.ValueKind == JsonValueKind.Number ? valeur.GetInt64() : 0;
}
