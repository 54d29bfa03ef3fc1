/*
 * Keeps the usage-monitoring state as indented JSON at AppPaths.Etat: the latest measurement,
 * per-window alert memory, and per-account snapshots. Load falls back to a fresh state on IO or
 * JSON errors, and Save writes the whole object through FileWriter.WriteAtomic. Record replaces
 * Derniere and appends a history line only when a window changed. CheckThresholds reads Derniere,
 * so Record or RestoreAccount must have set it first. StoreAccount and RestoreAccount swap
 * Derniere and Alertes in and out of Comptes when the account changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using App.Planning;
using Resources;

namespace ClaudeRunner
{
    /// <summary>
    /// Memory for one usage window: Reset marks the cycle, and Niveaux holds the thresholds already
    /// announced in that cycle.
    /// </summary>
    sealed class AlertState
    {
        public DateTimeOffset Reset { get; set; }
        public List<int> Niveaux { get; set; } = new();                  // seuils déjà annoncés
    }

    /// <summary>
    /// Saved copy of one account's measurement and alerts, kept in MonitorState.Comptes along with
    /// the time it was stored.
    /// </summary>
    sealed class AccountSnapshot
    {
        public SuiviClaude.Mesure? Derniere { get; set; }
        public DateTimeOffset RangeeLe { get; set; }
        public Dictionary<string, AlertState> Alertes { get; set; } = new();
    }

    /// <summary>
    /// État de la surveillance : dernière mesure, seuils annoncés et mesures rangées par compte,
    /// dans un fichier local.
    /// </summary>
    sealed class MonitorState
    {
        public string? Compte { get; set; }
        public SuiviClaude.Mesure? Derniere { get; set; }
        public string? Analyse { get; set; }
        public DateTimeOffset? AnalyseLe { get; set; }
        public bool Actif { get; set; } = true;
        public Dictionary<string, AccountSnapshot> Comptes { get; set; } = new();
        public Dictionary<string, AlertState> Alertes { get; set; } = new();
        /// <summary>
        /// The same options serve Load and Save, so a saved file reads back in the same format.
        /// </summary>
        static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        public void StoreAccount(string? cle)
        {
            // With no key or no measurement, nothing is stored, and the account's earlier snapshot
            // stays as it was.
            if (cle is null || Derniere is null) return;
            // The snapshot holds a reference to the current Alertes dictionary, not a copy, until
            // the state is saved and reloaded.
            Comptes[cle] = new AccountSnapshot { Derniere = Derniere, Alertes = Alertes, RangeeLe = DateTimeOffset.Now };
        }

        public void RestoreAccount(string? cle)
        {
            // An unknown or null key clears the measurement and starts fresh alerts, so thresholds
            // from the previous account are not carried over.
            if (cle != null && Comptes.TryGetValue(cle, out var memo)) { Derniere = memo.Derniere; Alertes = memo.Alertes; }
            else { Derniere = null; Alertes = new(); }
        }

        public static MonitorState Load()
        {
            // A missing file raises an IOException and gives a new state, as does a file that
            // deserializes to null.
            try { return JsonSerializer.Deserialize<MonitorState>(File.ReadAllText(AppPaths.Etat), Options) ?? new(); }
            catch (Exception ex) when (ex is IOException or JsonException) { return new(); }
        }

        public void Save() => FileWriter.WriteAtomic(AppPaths.Etat, JsonSerializer.Serialize(this, Options));

        /// <summary>Retient la mesure et l'ajoute à l'historique quand elle change.</summary>
        public void Record(SuiviClaude.Mesure mesure)
        {
            // Only the two windows are compared; a new Timestamp with identical windows updates
            // Derniere but writes no history line.
            var changee = Derniere is null || Derniere.CinqHeures != mesure.CinqHeures
                                           || Derniere.SeptJours != mesure.SeptJours;
            Derniere = mesure;
            if (!changee) return;
            Directory.CreateDirectory(AppPaths.Donnees);
            // Existence is checked before opening because the StreamWriter creates the file, and
            // the header line must be written only once.
            var nouveau = !File.Exists(AppPaths.Historique);
            using var sortie = new StreamWriter(AppPaths.Historique, append: true);
            if (nouveau) sortie.WriteLine(StringResources.GetString3081());
            sortie.WriteLine(
                $"{mesure.Timestamp.ToLocalTime().ToString(StringResources.GetString1282())}{StringResources.GetString3082()}{FormatWindow(mesure.CinqHeures)}{StringResources.GetString3082()}{FormatWindow(mesure.SeptJours)}");
        }

        /// <summary>
        /// A missing window writes just a separator so the columns stay aligned; otherwise it
        /// writes the percentage in French format, a separator, and the local reset time.
        /// </summary>
        static string FormatWindow(SuiviClaude.Fenetre? fenetre) => fenetre is null ? StringResources.GetString3082()
            : $"{fenetre.Pourcentage.ToString(TextFormatter.Fr)}{StringResources.GetString3082()}{fenetre.Reset.ToLocalTime().ToString(StringResources.GetString3083())}";

        /// <summary>Annonce les seuils franchis dans le cycle en cours, une seule fois par cycle.</summary>
        public List<string> CheckThresholds(int[] seuils)
        {
            var annonces = new List<string>();
            // The null-forgiving operator means Derniere must be set before this call.
            foreach (var (nom, fenetre, _) in IdeaBoard2.UsageWindows.GetWindowRows(Derniere!))
            {
                // The first time a window name appears, it gets a blank memory, which the reset
                // comparison below treats as a new cycle.
                if (!Alertes.TryGetValue(nom, out var memo)) Alertes[nom] = memo = new();
                var active = fenetre is {Active:true} ? fenetre : null;
                // Nouveau cycle : les seuils déjà atteints redeviennent à annoncer, une seule fois.
                if (active is null || Math.Abs((active.Reset - memo.Reset).TotalSeconds) > 120)
                {
                    // End-of-cycle is announced only when the ended cycle had announced at least
                    // one threshold.
                    if (memo.Niveaux.Count > 0)
                        annonces.Add($"{StringResources.GetString233()}{nom}{StringResources.GetString3084()}");   // le cycle est bouclé
                    // An inactive window is stored with the default Reset, so when it becomes
                    // active again it starts a new cycle.
                    memo.Reset = active?.Reset ?? default; memo.Niveaux.Clear();
                }
                if (active is null) continue;
                // With thresholds {50, 80, 90}, usage at 85 and {50} already announced, nouveaux
                // is {80}.
                var nouveaux = seuils.Where(s => active.Pourcentage >= s && !memo.Niveaux.Contains(s)).ToList();
                if (nouveaux.Count == 0) continue;
                memo.Niveaux.AddRange(nouveaux);
                // One message per window, naming only the highest newly crossed threshold and the
                // reset time.
                annonces.Add($"{nom}{StringResources.GetString235()}{active.Pourcentage.ToString(StringResources.GetString236())}{StringResources.GetString3085()}" +
                             $"{nouveaux.Max()}{StringResources.GetString3086()}{TextFormatter.FormatTime(active.Reset)}{StringResources.GetString232()}");
            }
            return annonces;
        }
    }
}
