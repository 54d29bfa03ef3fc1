/*
 * Runs an external program as a child process and interprets its output. RunProcessAsync starts it
 * in a per-request temporary folder with stdin closed, reads stdout whole while ErrorScanner scans
 * stderr, and kills the process tree once a deadline passes. ProcessPump is the streaming
 * counterpart: it feeds each stdout line to a StreamEventParser and records stderr in a shared
 * AgentRunResult. JournalContext writes timestamped log lines and forwards them as progress
 * reports, and EnumerateTextValues turns the content array of a parsed JSON message into short
 * one-line descriptions.
 */
namespace ClaudeRunner;

using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Planning;
using SuiviClaude;


internal static partial class ClaudeRunner2 {
/// <summary>Exécute une requête : ferme stdin pour lancer le traitement, arrête le processus après delai.</summary>
internal static async Task<(int Code, string Sortie, string Erreurs, bool PasConnecte, bool Expire)> RunProcessAsync(
        string chemin, TimeSpan delai, params string[] arguments) {
    // The scanner receives the process below, and its fields are set before its task starts,
    // because ScanErrorsAsync appends to erreurs from the first line it reads.
    var passage = new ErrorScanner();
    var dossierRequete = AppPaths.BuildTempPath(new[] { Resources.StringResources.lh() });
    _ = Directory.CreateDirectory(dossierRequete);

    var lancement = new ProcessStartInfo(chemin) {
        WorkingDirectory = dossierRequete, UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
    };
    foreach (var argument in arguments) {
        lancement.ArgumentList.Add(argument);
    }

    ApplyEnvironment(lancement);
    // The assignment chain stores the same Process in the scanner and in the using variable, so
    // the scanner can kill it while the process is disposed here.
    using var processus = passage.processus = Process.Start(lancement) ?? throw new InvalidOperationException(Resources.StringResources.blf());
    // On ferme stdin tout de suite, stdout et stderr se lisent en parallèle.
    processus.StandardInput.Close();
    passage.pasConnecte = false;
    passage.erreurs = new StringBuilder();
    // Stderr and stdout are drained concurrently; reading one to the end before touching the other
    // could stall the child once the unread pipe fills.
    var lectureErreurs = Task.Run(passage.ScanErrorsAsync, CancellationToken.None);
    var lectureSortie = processus.StandardOutput.ReadToEndAsync(CancellationToken.None);
    using var minuteur = new CancellationTokenSource(delai);
    var expire = false;
    try {
        // The timer token cancels only the wait; the process keeps running, which is why a timeout
        // is followed by an explicit kill.
        await processus.WaitForExitAsync(minuteur.Token).ConfigureAwait(false);
    }
    catch (OperationCanceledException) { expire = true; }
    if (expire) {
        KillProcessTree(processus); // délai dépassé : on arrête le processus pour débloquer les lectures.
        // The second wait has no token, so ExitCode below is read only after the killed process
        // has actually exited.
        await processus.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
    }
    // Reads get at most 3 seconds after exit; a grandchild still holding the pipes could otherwise
    // keep them open indefinitely.
    _ = await Task.WhenAny(Task.WhenAll(lectureSortie, lectureErreurs), Task.Delay(3000)).ConfigureAwait(false);
    string texteErreurs;
    // The scan task may still be appending if the 3-second delay won, so the snapshot takes the
    // same lock it uses.
    lock (passage.erreurs) {
        texteErreurs = passage.erreurs.ToString();
    }
    // If stdout did not finish reading in time, a resource string replaces its text rather than
    // waiting on or faulting from the task.
    return (processus.ExitCode, lectureSortie.Status == TaskStatus.RanToCompletion ? lectureSortie.Result : Resources.StringResources.GetString138(), texteErreurs, passage.pasConnecte, expire);
}

/// <summary>Lance le programme avec son argument dans une fenêtre visible et attend sa fin.</summary>
internal static async Task ProcessPathAsync(string chemin) {
    // Unlike RunProcessAsync, nothing is redirected and a window is shown, so the user interacts
    // with the program directly.
    var lancement = new ProcessStartInfo(chemin) { UseShellExecute = false, CreateNoWindow = false };
    lancement.ArgumentList.Add(Resources.StringResources.Bei());
    using var processus = Process.Start(lancement) ?? throw new InvalidOperationException(Resources.StringResources.blG());
    await processus.WaitForExitAsync();
}

/// <summary>Décrit chaque élément du contenu d'un message : outil appelé avec son détail, ou texte nettoyé.</summary>
private static IEnumerable<string> EnumerateTextValues(JsonElement racine) {
    // A root without the expected message object, or with a non-array content property, yields no
    // descriptions at all.
    if (!racine.TryGetProperty(Resources.StringResources.KA(), out var message) ||
        !message.TryGetProperty(Resources.StringResources.SW(), out var contenu) ||
        contenu.ValueKind != JsonValueKind.Array) {
        yield break;
    }
    foreach (var element in contenu.EnumerateArray()) {
        var type = GetStringProperty(element, Resources.StringResources.jx());
        if (type == Resources.StringResources.aEW()) {
            var detail = Resources.StringResources.GetString138();
            // When the input property is missing, entree stays a default JsonElement whose
            // ValueKind is Undefined, so the object branch below is skipped as well.
            if (element.TryGetProperty(Resources.StringResources.aEw(), out var entree) &&
                entree.TryGetProperty(Resources.StringResources.aEX(), out var taches) &&
                taches.ValueKind == JsonValueKind.Array) {
                // The detail becomes a done/total count; for example, 2 finished items out of 5
                // yields 2 and 5 joined by the resource separators.
                var faites = taches.EnumerateArray().Count(DelegateCache.Instance.IsDone);
                detail = $"{faites}{Resources.StringResources.IH()}{taches.GetArrayLength()}{Resources.StringResources.blF()}";
            }
            else if (entree.ValueKind == JsonValueKind.Object) {
                // Keys are tried in ClesDetail order and only the first non-empty value is used.
                foreach (var cle in ClesDetail) {
                    var valeur = GetStringProperty(entree, cle);
                    if (!string.IsNullOrEmpty(valeur)) {
                        var estChemin = cle == Resources.StringResources.aBz() || cle == Resources.StringResources.aba();
                        detail = estChemin
                            ? Path.GetFileName(valeur.TrimEnd('\\', '/'))
                            : valeur.ReplaceLineEndings(Resources.StringResources.GetString197());
                        break;
                    }
                }
            }
            yield return string.Concat(GetStringProperty(element, Resources.StringResources.St()), Resources.StringResources.GetString197(), TextFormatter.Truncate(detail, 100)).Trim();
        }
        else if (type == Resources.StringResources.Sv()) {
            var texte = GetStringProperty(element, Resources.StringResources.Sv());
            var nettoye = texte == null
                ? null
                : ExtractNumberedList(ExtractBulletList(Diagnostics(ExtractFlags(texte).Item1).Item1).Item1).Item1.Trim();
            if (!string.IsNullOrEmpty(nettoye)) {
                yield return string.Concat(Resources.StringResources.BTf(), TextFormatter.Truncate(nettoye.ReplaceLineEndings(Resources.StringResources.GetString197()), 4000));
            }
        }
    }
}

private sealed partial class JournalContext {

public void ReleaseWriter() {
    // The collection form of Remove matches key and value together, so the entry is removed only
    // while this journal still maps to this writer.
    _ = ((ICollection<KeyValuePair<string, StreamWriter>>)ecrivains).Remove(new KeyValuePair<string, StreamWriter>(this.journal, this.ecrivain));
}

public void WriteEntry(string texte) {
    // Writes go under the writer's lock because other methods of this context write to the same
    // StreamWriter.
    lock (this.ecrivain) {
        this.ecrivain.WriteLine(Resources.StringResources.QV() + DateTime.Now.ToString(Resources.StringResources.aWB()) + Resources.StringResources.GetString320() + texte);
    }
    this.progression.Report(new Avancement(texte, null, null, null, null));
}

public FinClaude Complete(string texte, bool reussi, bool limite = false, DateTimeOffset? reprise = null,
                          string conversation = null, string coupure = null, long total = 0L) {
    lock (this.ecrivain) {
        this.ecrivain.WriteLine(Resources.StringResources.ble() + Environment.NewLine + texte);
    }
    // Only the text, success, limit, resume time, conversation, cutoff and total come from the
    // caller; the numeric field is always 0 and both other flags false.
    return new FinClaude(texte, reussi, limite, reprise, 0d, conversation, coupure, false, total, false);
}

public void ReportConversationId(string id) {
    // Only a change of id is reported; repeating the current id produces no progress event.
    if (id == this.SeenId) {
        return;
    }
    this.SeenId = id;
    this.progression.Report(new Avancement(null, null, id, null, null));
}
}

private sealed class ProcessPump {

public Process processus;
public string journal;
public AgentRunResult passage;
public bool arreterSiConversationPerdue;
public Action<string> noter;
public StreamEventParser lecteur;

public void KillProcess() {
    KillProcessTree(this.processus);
}

public void RemoveRunningProcess() {
    if (this.journal != null) {
        // As with the writers, the process entry is removed only if the journal still maps to this
        // same process.
        _ = ((ICollection<KeyValuePair<string, Process>>)enMarche).Remove(new KeyValuePair<string, Process>(this.journal, this.processus));
    }
}

/// <summary>Les erreurs se lisent au fur et à mesure.</summary>
public async Task PumpErrorsAsync() {
    while (await this.processus.StandardError.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is
        { } erreur) {
        lock (this.passage.Erreurs) {
            // The length check happens before appending, so the buffer stops growing once it
            // reaches 20,000 characters but may end slightly above that.
            if (this.passage.Erreurs.Length < 20_000) {
                this.passage.Erreurs.AppendLine(erreur);
            }
        }
        // The checks are exclusive and ordered: a line matching the first condition is never
        // tested for the lost-conversation or notification patterns.
        if (!this.passage.PasConnecte && (erreur.Contains(Resources.StringResources.CHQ(),
                                                          StringComparison.OrdinalIgnoreCase) || erreur.Contains(Resources.StringResources.CHq(), StringComparison.OrdinalIgnoreCase))) {
            this.passage.PasConnecte = true;
            KillProcessTree(this.processus);
        }
        else if (!this.passage.ConversationPerdue &&
                 Regex.IsMatch(erreur, Resources.StringResources.CHR(), RegexOptions.IgnoreCase)) {
            this.passage.ConversationPerdue = true;
            // A lost conversation is always recorded, but the process is killed only when the pump
            // was configured to stop in that case.
            if (this.arreterSiConversationPerdue) {
                KillProcessTree(this.processus);
            }
        }
        else if (this.noter != null &&
                 Regex.IsMatch(erreur, Resources.StringResources.CHr(), RegexOptions.IgnoreCase)) {
            this.noter(Resources.StringResources.CHS() + TextFormatter.Truncate(erreur.Trim(), 300) + Resources.StringResources.CHs());
        }
    }
}

/// <summary>La sortie standard se lit ligne par ligne et passe au lecteur d'événements.</summary>
public async Task PumpOutputAsync() {
    // Reading ends when ReadLineAsync returns null at end of stream, which also happens after the
    // process tree is killed.
    while (await this.processus.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is
        { } ligne) {
        this.lecteur.ProcessEvent(ligne);
    }
}
}

private sealed class ErrorScanner {

public Process processus;
public StringBuilder erreurs;
public bool pasConnecte;

/// <summary>Les erreurs se lisent au fur et à mesure ; sans connexion, le processus est arrêté.</summary>
public async Task ScanErrorsAsync() {
    while (await this.processus.StandardError.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is
        { } erreur) {
        lock (this.erreurs) {
            this.erreurs.AppendLine(erreur);
        }
        // Unlike PumpErrorsAsync, there is no size limit here, and only the first matching line
        // triggers the kill.
        if (erreur.Contains(Resources.StringResources.CHQ(), StringComparison.OrdinalIgnoreCase) && !this.pasConnecte) {
            this.pasConnecte = true;
            KillProcessTree(this.processus);
        }
    }
}
}

private sealed class ImageFolderContext {

public DemandeRapide demande;
public string dossier;

public void CreateImageFolderIfNeeded() {
    var images = this.demande.Images;
    // The folder is acted on only when the request carries at least one image; a null or empty
    // list leaves it untouched.
    if (images != null && images.Count > 0) {
        DeleteDirectoryIfExists(this.dossier);
    }
}
}
}
