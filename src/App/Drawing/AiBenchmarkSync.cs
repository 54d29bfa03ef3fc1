using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Animation;
using App.Planning;
using Resources;

namespace App.Drawing;

/// <summary>
/// Mise à jour du comparatif des IA : téléchargement du JSON publié, copie locale mise en cache,
/// historique des versions reçues et annonce des nouveautés. Une indisponibilité de l'amont ne
/// provoque jamais d'erreur côté utilisateur : la dernière copie connue reste en place.
/// </summary>
internal static partial class AiBenchmarkSync
{
    public const string Chemin = "/media/comparatif/benchmarks-ia-v2.json";

    /// <summary>Nom distinctif de la tâche planifiée (filet de sécurité de la vérification au démarrage).</summary>
    public const string TachePlanifiee = "Crew Workbench - Comparatif des IA";

    /// <summary>Message remonté à l'utilisateur dès qu'un comparatif plus récent est disponible.</summary>
    public static event Action<BenchmarkReport>? Nouvelle;

    private static readonly HttpClient Http = Creer();
    private static readonly object Verrou = new();
    private static System.Threading.Timer? minuterie;
    private static System.Threading.SynchronizationContext? interfaceGraphique;
    private static int enCours;

    private static HttpClient Creer()
    {
        HttpClient client = new() { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CrewWorkbench/" + UpdateService.Actuelle.ToString(3));
        return client;
    }

    private static string Dossier => Path.Combine(AppPaths.Donnees, "comparatif");
    private static string Cache => Path.Combine(Dossier, "benchmarks-ia-v2.json");
    private static string FichierEtat => Path.Combine(Dossier, "etat.json");
    private static string Journal => Path.Combine(Dossier, "mise-a-jour.log");

    /// <summary>Dossier où chaque version reçue est conservée séparément.</summary>
    public static string Historique => Path.Combine(Dossier, "historique");

    /// <summary>
    /// Priorité à la variable d'environnement (outillage et essais), puis à l'adresse du site publié.
    /// </summary>
    private static string? Essai
    {
        get
        {
            string? valeur = Environment.GetEnvironmentVariable("CREWMON_COMPARATIF_URL");
            return string.IsNullOrEmpty(valeur) ? null : valeur;
        }
    }

    public static string? Adresse
    {
        get
        {
            string? essai = Essai;
            if (essai == null)
            {
                string? site = LicenseGate.Site;
                // Without a site and without an override, there is no address and no check.
                return !string.IsNullOrEmpty(site) ? site + Chemin : null;
            }
            // An override equal to this resource string turns checking off: Adresse is null and
            // UpdateAsync returns false.
            return essai.Equals(StringResources.GetString139(), StringComparison.OrdinalIgnoreCase) ? null : essai;
        }
    }

    /// <summary>
    /// Branché au démarrage : une fois installée, l'application entretient sa propre mise à jour.
    /// Le premier contrôle arrive après un court délai pour ne jamais retarder l'ouverture.
    /// </summary>
    public static void StartScheduler()
    {
        // This must be called from the interface thread for announcements to reach it.
        interfaceGraphique = System.Threading.SynchronizationContext.Current;
        // Repeated calls keep the first timer. It first fires after 20 s, then hourly, and
        // VerifierDuJour limits real checks to one per day.
        minuterie ??= new System.Threading.Timer(
            _ => _ = VerifierDuJour(), null, TimeSpan.FromSeconds(20), TimeSpan.FromHours(1));

        // Filet de sécurité : lance la vérification externe si la vérification hebdomadaire n'a pas eu lieu.
        Task.Run(VerifierHebdo);
    }

    public sealed class BenchmarkReport
    {
        public int Version { get; init; }
        public DateTime Date { get; init; }
        public IReadOnlyList<string> Lignes { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Dernière annonce connue, ou null si aucune n'est en attente ou si elle est illisible.
    /// </summary>
    public static BenchmarkReport? ParseReport()
    {
        JsonNode? noeud = Etat()?["majeure"];
        if (noeud == null) return null;
        try
        {
            // GetValue throws InvalidOperationException or FormatException on a wrongly typed
            // value, and the announcement is then treated as unreadable.
            BenchmarkReport annonce = new()
            {
                Version = noeud["version"]?.GetValue<int>() ?? 0,
                Date = DateTime.TryParse(noeud["date"]?.GetValue<string>(),
                    System.Globalization.CultureInfo.InvariantCulture, out DateTime d) ? d : DateTime.Today,
                Lignes = noeud["resume"] is JsonArray resume
                    ? resume.Select(l => l?.GetValue<string>() ?? "").Where(l => l != "").ToArray()
                    : Array.Empty<string>(),
            };
            return annonce;
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Efface l'annonce (l'utilisateur l'a écartée).</summary>
    public static void ResetLastCheck()
    {
        Modifier(e => e.Remove("majeure"));
    }

    /// <summary>Copie locale du comparatif mise en cache, ou null si elle est absente ou illisible.</summary>
    public static BenchmarkData.DataSet? LoadCache()
    {
        try
        {
            if (!File.Exists(Cache)) return null;
            BenchmarkData.DataSet? cm = BenchmarkData.ParseData(File.ReadAllText(Cache, Encoding.UTF8), out string? ecart);
            if (cm == null) Tracer("Copie locale du comparatif ignorée : " + ecart);
            return cm;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Tracer("Lecture de la copie locale : " + ex.Message);
            return null;
        }
    }

    /// <summary>Vérification de fond déclenchée par la minuterie : ignorée si une vérification a déjà eu lieu aujourd'hui.</summary>
    private static async Task VerifierDuJour()
    {
        try
        {
            // The date is parsed from the "yyyy-MM-dd HH:mm" text written by Journaliser. An
            // absent or unreadable value lets the check run.
            if (DateTime.TryParse(Etat()?["derniereVerif"]?.GetValue<string>(),
                    System.Globalization.CultureInfo.InvariantCulture, out DateTime vu) && vu.Date >= DateTime.Today) return;

            await UpdateAsync(Adresse);
        }
        catch (Exception ex)
        {
            Tracer("Vérification : " + ex.Message);
        }
    }

    /// <summary>
    /// Télécharge le fichier pour en vérifier la version. Ni le vérificateur ni la fenêtre ne sont
    /// pollués par un échec réseau transitoire.
    /// </summary>
    /// <returns>
    /// <c>true</c> seulement si la copie locale a effectivement changé et doit être relue.
    /// </returns>
    public static async Task<bool> UpdateAsync(string? adresse)
    {
        // Un seul passage à la fois : la minuterie ne doit jamais se doubler d'une vérification
        // concurrente qui jugerait le fichier « déjà vu » pendant qu'il s'installe.
        if (adresse == null || Interlocked.Exchange(ref enCours, 1) == 1) return false;
        try
        {
            string contenu;
            try
            { contenu = await Telecharger(adresse); }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException
                                           or UnauthorizedAccessException or InvalidDataException or UriFormatException)
            { return false; }

            // The timestamp is written as soon as the download succeeds. A file that is invalid or
            // already applied still counts as today's check, and the timer skips the rest of the
            // day.
            Modifier(Journaliser);

            BenchmarkData.DataSet? recue = BenchmarkData.ParseData(contenu, out string? ecartRecue);
            if (recue == null) { Tracer("Fichier reçu ignoré : " + ecartRecue); return false; }

            BenchmarkData.DataSet? actuelle = BenchmarkData.GetData();
            // A received version equal to or lower than the one in memory causes no write,
            // announcement or history entry.
            if (actuelle != null && recue.Version <= actuelle.Version)
                return false; // déjà appliqué : aucune écriture inutile, ni remontée d'erreur

            Directory.CreateDirectory(Dossier);
            // The download is written beside the cache first. The old cache stays readable for
            // archiving until the move.
            string temp = Cache + ".nouveau";
            await File.WriteAllTextAsync(temp, contenu, new UTF8Encoding(false));

            // Archivage du résultat RÉELLEMENT appliqué : version courante + version reçue, pour
            // conserver une trace.
            try
            {
                Directory.CreateDirectory(Historique);
                if (File.Exists(Cache))
                {
                    // This reads the cache that is about to be replaced, so the history keeps the
                    // version being superseded.
                    BenchmarkData.DataSet? courante = LoadCache();
                    if (courante != null)
                        File.Copy(Cache, Path.Combine(Historique, $"benchmarks-ia-v{courante.Version}.json"), true);
                }
                File.Copy(temp, Path.Combine(Historique, $"benchmarks-ia-v{recue.Version}.json"), true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Tracer("Historique non enregistré : " + ex.Message);
            }
            // The move overwrites the existing cache, and only after archiving has finished.
            File.Move(temp, Cache, true);

            // L'annonce n'est déclenchée que par un changement RÉEL de version : ce drapeau
            // vit à part du curseur de vérification, il ne peut donc jamais rester bloqué dessus.
            BenchmarkReport annonce = new()
            {
                Version = recue.Version,
                Date = recue.MisAJour > DateTime.MinValue ? recue.MisAJour : DateTime.Today,
                Lignes = BenchmarkData.CompareReports(actuelle, recue),
            };
            Modifier(e => e["majeure"] = new JsonObject
            {
                ["version"] = annonce.Version,
                ["date"] = annonce.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                ["resume"] = new JsonArray(annonce.Lignes.Select(l => (JsonNode)l).ToArray()),
            });

            Tracer($"Comparatif v{recue.Version} appliqué (remplace v{actuelle?.Version.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "absente"}) : {string.Join(" · ", annonce.Lignes)}");

            // Data is swapped and Nouvelle is raised on the context captured in StartScheduler.
            // Without a captured context, both run on the thread pool thread of the check.
            SynchronizationContext? io = interfaceGraphique;
            if (io != null) io.Post(_ => ToutLire(annonce, recue), null);
            else ToutLire(annonce, recue);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Tracer("Mise à jour locale : " + ex.Message);
            return false;
        }
        finally { Interlocked.Exchange(ref enCours, 0); }
    }

    private static void ToutLire(BenchmarkReport annonce, BenchmarkData.DataSet recue)
    {
        BenchmarkData.SetData(recue);
        Nouvelle?.Invoke(annonce);
    }

    /// <summary>
    /// Filet de sécurité : si l'état hebdomadaire ne montre aucune vérification depuis le dernier mardi 7 h
    /// ni aujourd'hui, lance la vérification externe et note son code de sortie.
    /// </summary>
    private static void VerifierHebdo()
    {
        try
        {
            // An address override also turns off the external weekly check.
            if (Essai != null) return;

            string chemin = Path.Combine(AppPaths.ComparatifHebdo, "etat.json");
            if (!File.Exists(chemin)) return;

            JsonObject? etat = JsonNode.Parse(File.ReadAllText(chemin, Encoding.UTF8)) as JsonObject;

            DateTime Date(string cle)
            {
                return DateTime.TryParse(etat?[cle]?.GetValue<string>(),
                    System.Globalization.CultureInfo.InvariantCulture, out DateTime d) ? d : DateTime.MinValue;
            }

            // The external check is skipped if its last run is after this week's Tuesday 7 h or if
            // it was checked today. Missing keys read as DateTime.MinValue.
            if (Date(StringResources.GetString1276()) >= GetMondayMorning(DateTime.Now)
                || Date(StringResources.GetString1277()).Date >= DateTime.Today) return;

            using Process? processus = Process.Start(new ProcessStartInfo(StringResources.GetString175(), StringResources.GetString1278())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // After 15 s the wait gives up. Reading ExitCode on a process still running throws
            // InvalidOperationException, which the catch below logs.
            processus?.WaitForExit(15000);
            Tracer(StringResources.GetString1279()
                + (processus?.ExitCode.ToString(CultureInfo.InvariantCulture) ?? "?")
                + StringResources.GetString381());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                       or InvalidOperationException or Win32Exception or FormatException)
        {
            Tracer(StringResources.GetString1280() + ex.Message);
        }
    }

    /// <summary>Début de la semaine de vérification : le dernier mardi à 7 h, au plus tard maintenant.</summary>
    public static DateTime GetMondayMorning(DateTime maintenant)
    {
        // From any day, step back to the most recent Tuesday and add 7 h. For Thursday 10:00, (4 -
        // 2 + 7) % 7 = 2, which gives Tuesday 07:00 two days earlier. For Sunday the offset is 5.
        DateTime debut = maintenant.Date
            .AddDays(-(((int)maintenant.DayOfWeek - (int)DayOfWeek.Tuesday + 7) % 7))
            .AddHours(7);
        // On a Tuesday before 7 h the computed start is still ahead. For Tuesday 06:00, that is
        // 07:00 the same day, so it falls back to the previous Tuesday 07:00.
        return debut > maintenant ? debut.AddDays(-7) : debut;
    }

    /// <summary>Mémorise l'heure de la dernière vérification.</summary>
    private static void Journaliser(JsonObject e)
    {
        e["derniereVerif"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Lit le comparatif : requête HTTP bornée à 20 s et 1 Mo, sinon lecture d'un fichier local.</summary>
    private static async Task<string> Telecharger(string adresse)
    {
        // Any address that is not HTTP is read as a local file path, with no size limit.
        if (!adresse.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !adresse.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return await File.ReadAllTextAsync(adresse, Encoding.UTF8);
        }

        // The date parameter changes the URL once per day, so a response cached on an earlier day
        // is not reused.
        string cible = adresse + (adresse.Contains('?') ? "&" : "?")
            + "cw=" + DateTime.Today.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        using CancellationTokenSource delai = new(TimeSpan.FromSeconds(20));
        using HttpResponseMessage reponse = await Http.GetAsync(cible, HttpCompletionOption.ResponseHeadersRead, delai.Token);
        if (!reponse.IsSuccessStatusCode)
            throw new HttpRequestException($"réponse HTTP {(int)reponse.StatusCode}");
        // When no length is announced, this test is false. The check after reading still applies,
        // on characters rather than bytes.
        if (reponse.Content.Headers.ContentLength > 1_000_000)
            throw new InvalidDataException("fichier trop lourd");

        string texte = await reponse.Content.ReadAsStringAsync(delai.Token);
        if (texte.Length > 1_000_000)
            throw new InvalidDataException("fichier trop lourd");
        return texte;
    }
}
