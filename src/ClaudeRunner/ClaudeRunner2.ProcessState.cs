/*
 * Small state holders for driving an external process. PromptSender and JournalState each push one
 * text payload into a child's standard input, and AgentState sends one encoded first line, then
 * either closes input or hands it to an InputSession. JournalState and AgentState also write
 * timestamped lines to a shared log writer while reporting progress. Their Remove methods take
 * their own entries out of the outer class's keyed collections ecrivains and enMarche.
 * ProcessTerminator gives a process a grace delay before running an external command against its
 * Id.
 */
using System.Diagnostics;
using System.Text.Json;
using App.Planning;
using Resources;

namespace ClaudeRunner;

internal static partial class ClaudeRunner2
{
    private sealed class PromptSender
    {
        public string dossierImages = null!;
        public Process processus = null!;
        public string consigne = null!;
        public string contenu = null!;
        internal void CleanupImages() => DeleteDirectoryIfExists(dossierImages);
        internal void KillProcess() => KillProcessTree(processus);
        internal async Task SendPromptAsync()
        {
            // UTF8Encoding(false) writes no byte-order mark, so the child's input starts directly
            // with the prompt text.
            var entree = new StreamWriter(processus.StandardInput.BaseStream, new System.Text.UTF8Encoding(false));
            // The payload is consigne, then a resource separator, then contenu. Write failures
            // from a closed pipe or an exited process are swallowed, and the finally block always
            // closes the writer, which closes stdin so the child sees end of input.
            try { await entree.WriteAsync(consigne + StringResources.CHO() + contenu).ConfigureAwait(false); await entree.FlushAsync().ConfigureAwait(false); } catch (Exception aa) when (aa is IOException or ObjectDisposedException or InvalidOperationException) { }
            finally { try { entree.Close(); } catch (Exception ab) when (ab is IOException or ObjectDisposedException) { } }
        }
    }
    private sealed class JournalState
    {
        public string journal = null!;
        public StreamWriter ecrivain = null!;
        public Process processus = null!;
        public IProgress<SuiviClaude.Avancement> progression = null!;
        public StreamWriter entree = null!;
        public string message = null!;
        /// <summary>
        /// Removes the exact (journal, ecrivain) pair through the pair-collection interface, so an
        /// entry under the same journal key that holds a different writer stays in place.
        /// </summary>
        internal void RemoveWriter() => ((ICollection<KeyValuePair<string, StreamWriter>>)ecrivains).Remove(new KeyValuePair<string, StreamWriter>(journal, ecrivain));
        internal void KillProcess() => KillProcessTree(processus);
        /// <summary>
        /// Same pair-exact removal, applied to the running-process entry.
        /// </summary>
        internal void RemoveProcess() => ((ICollection<KeyValuePair<string, Process>>)enMarche).Remove(new KeyValuePair<string, Process>(journal, processus));
        internal void LogLine(string aa)
        {
            // The lock serializes all writers sharing ecrivain. Each line is a resource prefix,
            // the local time in a resource format, a separator, then the text. The same text is
            // then reported as progress with every other field null.
            lock (ecrivain) { ecrivain.WriteLine($"{StringResources.QV()}{DateTime.Now.ToString(StringResources.aWB())}{StringResources.GetString320()}{aa}"); }
            progression.Report(new SuiviClaude.Avancement(aa, null, null, null, null));
        }
        /// <summary>
        /// Flattens line endings to a resource separator and truncates to 2000 characters, so a
        /// multi-line payload stays one log line. Unlike LogLine, it reports no progress.
        /// </summary>
        internal void WriteLogLine(string aa)
        { lock (ecrivain) { ecrivain.WriteLine(StringResources.blE() + TextFormatter.Truncate(aa.ReplaceLineEndings(StringResources.GetString197()), 2000)); } }
        internal async Task WriteAndFlushAsync()
        {
            // Same write, flush and close sequence as PromptSender, but using the existing entree
            // writer and a single message.
            try { await entree.WriteAsync(message).ConfigureAwait(false); await entree.FlushAsync().ConfigureAwait(false); }
            catch (Exception aa) when (aa is IOException or ObjectDisposedException or InvalidOperationException) { }
            finally { try { entree.Close(); } catch (Exception ab) when (ab is IOException or ObjectDisposedException) { } }
        }
    }
    private sealed class AgentState
    {
        public string journal = null!;
        public StreamWriter ecrivain = null!;
        public Process processus = null!;
        public IProgress<SuiviClaude.Avancement> progression = null!;
        public StreamWriter entree = null!;
        public string consigne = null!;
        /// <summary>
        /// When set, stdin stays open and is handed over after the first line.
        /// </summary>
        public InputSession? canal;
        internal void RemoveWriter() => ((ICollection<KeyValuePair<string, StreamWriter>>)ecrivains).Remove(new KeyValuePair<string, StreamWriter>(journal, ecrivain));
        internal void KillProcess() => KillProcessTree(processus);
        internal void RemoveProcess() => ((ICollection<KeyValuePair<string, Process>>)enMarche).Remove(new KeyValuePair<string, Process>(journal, processus));
        internal void LogLine(string aa)
        {
            lock (ecrivain) { ecrivain.WriteLine($"{StringResources.QV()}{DateTime.Now.ToString(StringResources.aWB())}{StringResources.GetString320()}{aa}"); }
            progression.Report(new SuiviClaude.Avancement(aa, null, null, null, null));
        }
        /// <summary>
        /// Sends consigne as one encoded line. Without canal the writer is closed at once;
        /// otherwise canal receives the writer and LogLine as its logging callback.
        /// </summary>
        internal async Task ForwardInputAsync()
        { try { await entree.WriteLineAsync(InputSession.EncodeLine(consigne)).ConfigureAwait(false); await entree.FlushAsync().ConfigureAwait(false); if (canal is null) { entree.Close(); } else { canal.Attach(entree, LogLine); } } catch (Exception aa) when (aa is IOException or ObjectDisposedException or InvalidOperationException) { } }
    }
    private sealed class UsageTracker
    {
        public string nomOutil = null!;
        public JsonElement usageCompte;
        /// <summary>
        /// Ordinal prefix test for nomOutil followed by a resource separator, so a name that merely
        /// shares the leading letters without the separator does not match.
        /// </summary>
        internal bool StartsWithTool(string aa) => aa.StartsWith(nomOutil + StringResources.BVQ(), StringComparison.Ordinal);
        /// <summary>
        /// Returns 0 when the property is missing or is not a JSON number.
        /// </summary>
        internal long GetUsageCount(string aa) => usageCompte.TryGetProperty(aa, out JsonElement ab) && ab.ValueKind == JsonValueKind.Number ? ab.GetInt64() : 0;
    }
    private sealed class TextSearch
    {
        public string texte = null!;
        internal bool ContainsText(string aa) => texte.Contains(aa, StringComparison.OrdinalIgnoreCase);
    }
    private sealed class ProcessTerminator
    {
        public Process processus = null!;
        /// <summary>
        /// Waits 3 seconds and, if the process is still running, starts an external command whose
        /// arguments embed the process Id, with no window, then waits up to 5 seconds for it. A
        /// process that cannot be queried or a command that cannot start is ignored.
        /// </summary>
        internal async Task WaitThenKillAsync()
        { await Task.Delay(3000).ConfigureAwait(false); try { if (!processus.HasExited) { using Process? qi = Process.Start(new ProcessStartInfo(StringResources.CHo(), StringResources.CHP() + processus.Id + StringResources.CHp()) { CreateNoWindow = true, UseShellExecute = false }); qi?.WaitForExit(5000); } } catch (Exception aa) when (aa is InvalidOperationException or System.ComponentModel.Win32Exception) { } }
    }
    private sealed partial class JournalContext
    {
        public string journal = null!;
        public StreamWriter ecrivain = null!;
        public IProgress<SuiviClaude.Avancement>? progression;
        public string? SeenId;
    }
}
