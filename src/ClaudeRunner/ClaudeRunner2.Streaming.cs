using System.Diagnostics;
using System.Text;
using System.Text.Json;
using App.Drawing;
using AiSelection;
using App.Planning;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace ClaudeRunner;

/// <summary>
/// Les agents en flux (Gemini par Antigravity) et les demandes rapides à Codex : lancement, lecture
/// du flux, état du compte et connexion.
/// </summary>
internal static partial class ClaudeRunner2
{
    /// <summary>
    /// Lance un agent qui écrit son flux en lignes JSON et en remplit le résultat. Sans canal, la
    /// demande part telle quelle et l'entrée se ferme ; avec un canal, elle part en ligne JSON et
    /// l'entrée reste ouverte pour les messages suivants.
    /// </summary>
    private static async Task<AgentRunResult> RunStreamingAgent(string chemin, string dossier, IEnumerable<string> arguments,
        string? requete, string? journal, Action<string>? noter, Action<string>? idVu, InputSession? canal,
        CancellationToken annulation, bool arreterSiConversationPerdue, Action<string>? partiel)
    {
        AgentRunResult passage = new();
        ProcessStartInfo infos = BuildClaudeStartInfo(chemin, dossier, arguments);
        ApplyEnvironment(infos);
        ProcessPump pompe = new()
        {
            journal = journal!,
            passage = passage,
            arreterSiConversationPerdue = arreterSiConversationPerdue,
            noter = noter!,
            lecteur = new StreamEventParser(passage, noter ?? (_ => { }), idVu, partiel),
        };
        using (pompe.processus = Process.Start(infos) ?? throw new InvalidOperationException(StringResources.blf()))
        {
            using CancellationTokenRegistration arret = annulation.Register(pompe.KillProcess);
            if (journal is not null)
                enMarche[journal] = pompe.processus;
            using ActionDisposable retrait = new(pompe.RemoveRunningProcess);

            // Both pipes are read before any input is written, so a child that fills its output
            // while reading input cannot stall the write.
            Task erreurs = Task.Run(pompe.PumpErrorsAsync);
            Task sortie = Task.Run(pompe.PumpOutputAsync);
            // No byte-order mark is written, so the first bytes the agent reads are the request
            // itself.
            StreamWriter entree = new(pompe.processus.StandardInput.BaseStream, new UTF8Encoding(false));
            try
            {
                if (canal is null)
                {
                    await entree.WriteAsync(requete ?? StringResources.GetString138()).ConfigureAwait(false);
                    // Closing the input ends a one-shot request. With a channel, the input stays
                    // open and the channel writes to it until Detach.
                    entree.Close();
                }
                else
                {
                    await entree.WriteLineAsync(InputSession.EncodeLine(requete ?? StringResources.GetString138())).ConfigureAwait(false);
                    // Flushing makes the first line reach the agent before the channel takes over
                    // the writer.
                    await entree.FlushAsync().ConfigureAwait(false);
                    canal.Attach(entree, noter ?? (_ => { }));
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }

            await Task.WhenAll(sortie, erreurs).ConfigureAwait(false);
            // Detach happens only after both streams ended, so no later message goes to a finished
            // process.
            canal?.Detach();
            // The wait ignores cancellation, so ExitCode is read even after a kill.
            await pompe.processus.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            passage.Code = pompe.processus.ExitCode;
            // A stream that ends without a result still reports the text it carried.
            if (!passage.ResultatVu)
                pompe.lecteur.FlushAll();
            return passage;
        }
    }

    /// <summary>Lance l'agent Gemini sur une tâche, avec son journal ; même contrat que les autres agents.</summary>
    private static async Task<FinClaude> StartClaudeAsync(AppSettings config, string? executable, string modele, string effort,
        string dossier, string consigne, string? sessionAReprendre, string? consignesApp, IReadOnlyList<string>? dossiers,
        string journal, IProgress<Avancement>? progression, CancellationToken annulation, InputSession? canal)
    {
        if (executable is null)
            return new FinClaude(ModelRouter.ProviderTagline(AiProvider.Gemini) + StringResources.GetString5493(), true, false, null, 0, sessionAReprendre!);

        List<string> arguments =
        [
            StringResources.GetString7800(), StringResources.GetString5978(), StringResources.GetString5977(),
            StringResources.GetString5978(), StringResources.GetString9345(), StringResources.GetString9466(),
        ];
        // Model and effort flags are added only when they differ from GetString138. Effort is also
        // left out when IsMatchIgnoreCase(modele) holds.
        if (modele != StringResources.GetString138())
            arguments.AddRange([StringResources.GetString5842(), modele]);
        if (effort != StringResources.GetString138() && !IsMatchIgnoreCase(modele))
            arguments.AddRange([StringResources.GetString5843(), effort]);
        foreach (string acces in dossiers ?? [])
            arguments.AddRange([StringResources.BXc(), acces]);
        if (sessionAReprendre is not null)
            arguments.AddRange([StringResources.bml(), sessionAReprendre]);

        // A new session gets the application's instructions in front of the task, as for Codex.
        string requete = sessionAReprendre is null && consignesApp is not null
            ? StringResources.bMN() + consignesApp + StringResources.blv() + consigne
            : consigne;

        Directory.CreateDirectory(Path.GetDirectoryName(journal)!);
        JournalContext contexte = new()
        {
            journal = journal,
            ecrivain = new StreamWriter(journal, append: true) { AutoFlush = true },
            progression = progression ?? new Progress<Avancement>(),
        };
        using (contexte.ecrivain)
        {
            // The writer is registered under the journal path. ReleaseWriter runs before the
            // writer is disposed, on every exit.
            ecrivains[journal] = contexte.ecrivain;
            using ActionDisposable retrait = new(contexte.ReleaseWriter);
            AgentRunResult resultat = await RunStreamingAgent(executable, dossier, arguments, requete, journal,
                contexte.WriteEntry, contexte.ReportConversationId, canal, annulation, true, null).ConfigureAwait(false);
            // Cancellation throws here even if the agent produced text.
            annulation.ThrowIfCancellationRequested();

            // When the stream reported no id, the resumed session id is kept.
            string conversation = resultat.Id ?? sessionAReprendre!;
            string texte = resultat.Texte != StringResources.GetString138() ? resultat.Texte : resultat.DernierMessage ?? StringResources.GetString138();
            // When a result event was seen, only its status counts; otherwise the exit code
            // decides. Text is also required below.
            bool reussi = !resultat.PasConnecte && (resultat.ResultatVu
                ? resultat.Statut == null || resultat.Statut.Equals(StringResources.GetString9354(), StringComparison.OrdinalIgnoreCase)
                : resultat.Code == 0);
            if (reussi && texte != StringResources.GetString138())
                return contexte.Complete(texte, false, conversation: conversation, total: resultat.Contexte);

            string erreurs = string.Join(StringResources.GetString314(),
                new[] { resultat.Erreur, NormalizeLines(resultat.GetErrorsText()) }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // The connection check takes precedence. A limit is considered only without a
            // connection problem, and only then is a reset time parsed.
            bool connexion = resultat.PasConnecte || MatchesAnySign(erreurs, SignesConnexionGemini);
            bool limite = !connexion && MatchesAnySign(erreurs, SignesLimiteGemini);
            DateTimeOffset? reprise = limite ? ParseResetTime(erreurs) : null;
            if (limite)
                QuotaService.MarkLimitReached(AiProvider.Gemini, reprise);
            string? coupure = connexion ? StringResources.ado() : MatchesAnySign(erreurs, SignesReseauGemini) ? StringResources.adY() : null;
            // The message priority is connection, then limit, then collected errors, then status
            // with the exit code.
            string message = connexion ? StringResources.GetString9478()
                : limite ? StringResources.GetString9477()
                : erreurs != StringResources.GetString138() ? erreurs
                : StringResources.GetString9474() + (resultat.Statut ?? StringResources.GetString382()) + StringResources.GetString9357() + resultat.Code;
            return contexte.Complete(message, true, limite, reprise, conversation, coupure, resultat.Contexte);
        }
    }

    /// <summary>
    /// Demande rapide à Codex, hors projet : la consigne et le contenu partent sur l'entrée, la
    /// réponse est le dernier message de l'agent.
    /// </summary>
    internal static async Task<string> AskClaudeAsync(string chemin, string? consigne, string? contenu, TimeSpan delai,
        CancellationToken jeton, DemandeRapide demande)
    {
        // With images, each request gets its own Guid-named folder, so concurrent requests never
        // share attachments.
        string dossier = demande.Images is { Count: > 0 }
            ? AppPaths.BuildTempPath(new[] { StringResources.GetString9467(), Guid.NewGuid().ToString(StringResources.GetString2765()) })
            : AppPaths.BuildTempPath(new[] { StringResources.GetString1211() });
        Directory.CreateDirectory(dossier);
        using var nettoyage = new ActionDisposable(new ImageFolderContext { demande = demande, dossier = dossier }.CreateImageFolderIfNeeded);
        List<string> images = demande.Images is { Count: > 0 } ? WriteAttachments(demande.Images, dossier) : [];

        List<string> arguments = [StringResources.bMG(), StringResources.bMg(), StringResources.bMH(), StringResources.bMh(), StringResources.bMI(), StringResources.bMi(), dossier];
        if (demande.Modele is { Length: > 0 } modele)
            arguments.AddRange([StringResources.bMM(), modele]);
        string? raisonnement = ChooseEffortForBudget(demande.Reflexion, null) is { } effort ? NormalizeEffort(effort) : null;
        if (raisonnement is not null)
            arguments.AddRange([StringResources.bMj(), StringResources.bMm() + raisonnement]);
        arguments.Add(StringResources.BaA());
        // The attached images sit in the working folder; the request names them, as for Gemini.
        if (images.Count > 0)
        {
            string pluriel = images.Count > 1 ? StringResources.GetString527() : "";
            contenu = (contenu ?? StringResources.GetString138()) + StringResources.GetString274() + StringResources.GetString9468() + pluriel
                + StringResources.GetString5236() + pluriel + StringResources.GetString9469()
                + string.Join(StringResources.GetString366(), images.Select(Path.GetFileName)) + StringResources.GetString240() + StringResources.GetString9470();
        }

        // Either the caller's token or the timeout kills the process.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        limite.CancelAfter(delai);
        ProcessStartInfo infos = BuildClaudeStartInfo(chemin, dossier, arguments);
        ApplyEnvironment(infos);
        PromptSender envoi = new() { dossierImages = dossier, consigne = consigne ?? StringResources.GetString138(), contenu = contenu ?? StringResources.GetString138() };
        using (envoi.processus = Process.Start(infos) ?? throw new InvalidOperationException(StringResources.blf()))
        {
            using CancellationTokenRegistration arret = limite.Token.Register(envoi.KillProcess);
            // Standard error is drained concurrently, so a full error pipe cannot stall reading
            // the output.
            Task<string> erreurTask = envoi.processus.StandardError.ReadToEndAsync(CancellationToken.None);
            Task ecriture = Task.Run(envoi.SendPromptAsync);
            string message = StringResources.GetString138();
            string? erreur = null;
            while (await envoi.processus.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is { } ligne)
            {
                JsonDocument document;
                // Lines that are not JSON are skipped.
                try { document = JsonDocument.Parse(ligne); }
                catch (JsonException) { continue; }
                using (document)
                {
                    JsonElement racine = document.RootElement;
                    string? type = GetStringProperty(racine, StringResources.jx());
                    if ((type == StringResources.bMP() || type == StringResources.bMQ() || type == StringResources.bMq())
                        && racine.TryGetProperty(StringResources.bMS(), out JsonElement item)
                        && GetStringProperty(item, StringResources.jx()) == StringResources.bMT()
                        && GetStringProperty(item, StringResources.Sv()) is { } texte)
                    {
                        // The last matching message wins. Each one is also passed to Partiel.
                        message = texte;
                        demande.Partiel?.Invoke(message);
                    }
                    else if (type == StringResources.bMR() || type == StringResources.aDa())
                    {
                        // An error object gives its text or its raw JSON. Otherwise the root is
                        // tried, and the previous error is kept when neither gives one.
                        erreur = racine.TryGetProperty(StringResources.aDa(), out JsonElement detail) && detail.ValueKind == JsonValueKind.Object
                            ? GetStringProperty(detail, StringResources.KA()) ?? detail.GetRawText()
                            : GetStringProperty(racine, StringResources.KA()) ?? erreur;
                    }
                }
            }
            await ecriture.ConfigureAwait(false);
            await envoi.processus.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            // This is checked after exit. A caller cancellation is reported as such; otherwise the
            // timeout token is.
            if (limite.IsCancellationRequested)
                throw new OperationCanceledException(jeton.IsCancellationRequested ? jeton : limite.Token);
            string sortieErreur = (await erreurTask.ConfigureAwait(false)).Trim();
            if (erreur is null && message != StringResources.GetString138())
                return message;

            // The reason comes from the error event, then the last lines of standard error, then
            // the exit code.
            string motif = erreur ?? LastLines(sortieErreur) ?? StringResources.bmi() + envoi.processus.ExitCode + StringResources.kC();
            var (indisponible, reprise, _, affichage) = ClassifyFailure(motif, demande.Modele ?? StringResources.GetString138());
            if (indisponible)
                QuotaService.MarkLimitReached(AiProvider.ChatGpt, reprise);
            throw new InvalidOperationException(affichage);
        }
    }

    /// <summary>L'état du compte Codex : l'outil répond et sa sortie ne montre aucun signe de connexion manquante.</summary>
    internal static async Task<EtatIa> AppCore(string chemin)
    {
        var (code, sortie, erreurs, pasConnecte, expire) = await RunProcessAsync(chemin, TimeSpan.FromSeconds(30), StringResources.Bei(), "status").ConfigureAwait(false);
        TextSearch recherche = new() { texte = sortie + Environment.NewLine + erreurs };
        bool connecte = code == 0 && !expire && !pasConnecte && !SignesConnexionCodex.Any(recherche.ContainsText);
        string? detail = LastLines(recherche.texte);
        return new EtatIa(true, connecte, connecte ? detail : null, connecte ? null : detail);
    }

    /// <summary>
    /// L'état de l'agent Gemini : sa version doit atteindre la version minimale, et sa sortie ne
    /// montrer aucun signe de connexion manquante.
    /// </summary>
    internal static async Task<EtatIa> GetAgentState(string chemin)
    {
        var (code, sortie, erreurs, pasConnecte, expire) = await RunProcessAsync(chemin, TimeSpan.FromSeconds(30), "--version").ConfigureAwait(false);
        TextSearch recherche = new() { texte = sortie + Environment.NewLine + erreurs };
        System.Text.RegularExpressions.Match numero = System.Text.RegularExpressions.Regex.Match(sortie, @"\d+\.\d+(\.\d+)?");
        // A version that is too old is reported without checking the login. When no version is
        // found in the output, the check is skipped.
        if (numero.Success && System.Version.TryParse(numero.Value, out System.Version? version) && version < VersionAgyMinimale)
            return new EtatIa(true, false, null, version + " < " + VersionAgyMinimale);
        bool connecte = code == 0 && !expire && !pasConnecte && !SignesConnexionGemini.Any(recherche.ContainsText);
        return new EtatIa(true, connecte, connecte ? numero.Value : null, connecte ? null : LastLines(recherche.texte));
    }

    /// <summary>Ouvre la connexion de l'agent Gemini dans une fenêtre visible et attend sa fin.</summary>
    internal static async Task StopAgentAsync(string chemin)
    {
        // The window is shown for the login, and there is no timeout, so this waits until the user
        // closes it.
        ProcessStartInfo lancement = new(chemin) { UseShellExecute = false, CreateNoWindow = false };
        ApplyEnvironment(lancement);
        using Process processus = Process.Start(lancement) ?? throw new InvalidOperationException(StringResources.blG());
        await processus.WaitForExitAsync().ConfigureAwait(false);
    }

    /// <summary>Les modèles que le compte Gemini propose, lus dans la sortie de l'agent ; vide s'il ne répond pas.</summary>
    internal static async Task<List<string>> ListSessionFilesAsync(string chemin)
    {
        try
        {
            var (code, sortie, _, pasConnecte, expire) = await RunProcessAsync(chemin, TimeSpan.FromSeconds(30), "models").ConfigureAwait(false);
            // A failure or timeout yields an empty list rather than an error.
            return code != 0 || expire || pasConnecte ? [] : ParseDistinctItems(sortie);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            return [];
        }
    }
}
