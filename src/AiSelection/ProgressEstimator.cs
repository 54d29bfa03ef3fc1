using App.Planning;
using IdeaBoard2;

namespace AiSelection;

/// <summary>
/// Estimation de l'avancement d'une recherche, étape par étape, à partir des durées moyennes connues.
/// </summary>
internal sealed class ProgressEstimator
{
    private const double DansEstimation = 0.85;
    private const double Plafond = 0.99;

    public static readonly IReadOnlyDictionary<AnalysisStage, double> Defauts = new Dictionary<AnalysisStage, double>
    {
        [AnalysisStage.Fichiers] = 1.0,
        [AnalysisStage.Historique] = 1.0,
        [AnalysisStage.Analyse] = 6.0,
        [AnalysisStage.Approfondie] = 15.0,
        [AnalysisStage.Internet] = 6.0,
        [AnalysisStage.Reponse] = 5.0,
    };

    private readonly Dictionary<AnalysisStage, double> moyennes;
    private readonly DateTime debut;
    private readonly object verrou = new();
    private readonly Dictionary<AnalysisStage, double> durees = new();

    private DateTime debutEtape;
    private DateTime dernierCalcul;
    private DateTime finPrevue;
    private double fraction;
    private string? ia;
    private DateTime avancee;

    public ProgressEstimator(IReadOnlyDictionary<AnalysisStage, double> base_, DateTime depart)
    {
        moyennes = Defauts.ToDictionary(p => p.Key, p => p.Value);
        // A null base falls back to the defaults, and negative averages are clamped to 0 so the
        // remaining time cannot shrink.
        foreach (var (etape, s) in base_ ?? new Dictionary<AnalysisStage, double>())
            moyennes[etape] = Math.Max(0, s);
        debut = debutEtape = dernierCalcul = avancee = depart;
        Etape = Lieu = AnalysisStage.Fichiers;
        finPrevue = depart + Reste(depart);
    }

    public AnalysisStage Etape { get; private set; }
    public AnalysisStage Lieu { get; private set; }
    public bool Finie { get; private set; }

    /// <summary>Moment du dernier signe d'avancement : étape franchie ou action reçue.</summary>
    public DateTime Avancee
    { get { lock (verrou) return avancee; } }

    private double Moyenne(AnalysisStage etape)
        => moyennes.TryGetValue(etape, out var s) ? s : 0;

    /// <summary>Détail ajouté au libellé pendant l'analyse.</summary>
    public void SetLabel(string? indices)
    { lock (verrou) ia = indices; }

    /// <summary>Vrai quand la recherche s'est arrêtée sans produire de réponse.</summary>
    public bool Abandonnee { get; private set; }

    /// <summary>Estimation de la fin, figée jusqu'à ce qu'une étape s'achève.</summary>
    public DateTime FinPrevue
    { get { lock (verrou) return finPrevue; } }

    /// <summary>
    /// Marque le passage à l'étape suivante et recalcule la fin.
    /// Une confirmation double ou tardive d'une étape déjà dépassée ne peut pas revenir plus bas.
    /// </summary>
    public void AdvanceTo(AnalysisStage etape, DateTime horodatage)
    {
        lock (verrou)
        {
            // Only forward moves are taken, so a repeated or late signal for a passed stage is
            // ignored, and nothing changes once the search is finished or abandoned.
            if (Finie || Abandonnee || etape <= Etape) return;
            durees[Etape] = (horodatage - debutEtape).TotalSeconds;
            // Stages jumped over are recorded as taking 0 s, so the returned durations still cover
            // them.
            for (var e = Etape + 1; e < etape; e++) durees[e] = 0;
            Etape = etape;
            // The deep-analysis stage leaves the displayed place unchanged, keeping the last
            // action shown.
            if (etape != AnalysisStage.Approfondie) Lieu = etape;
            debutEtape = avancee = horodatage;
            // The estimate is recomputed only here and in the constructor, which keeps FinPrevue
            // fixed between stages.
            finPrevue = horodatage + Reste(horodatage);
        }
    }

    /// <summary>Affiche l'action reçue sans ouvrir ni interrompre la sous-étape en cours.</summary>
    public void SetPlace(AnalysisStage lieu)
    {
        lock (verrou)
            if (!Finie && !Abandonnee)
            {
                Lieu = lieu;
                avancee = DateTime.Now;
            }
    }

    /// <summary>
    /// Time left in the current stage is clamped at zero once it overruns its average, and the
    /// averages of every later stage are added. At the start with the defaults this is 1+1+6+15+6+5
    /// = 34 s.
    /// </summary>
    private TimeSpan Reste(DateTime maintenant)
    {
        var secondes = Math.Max(0, Moyenne(Etape) - (maintenant - debutEtape).TotalSeconds);
        for (var e = Etape + 1; e <= AnalysisStage.Reponse; e++) secondes += Moyenne(e);
        return TimeSpan.FromSeconds(secondes);
    }

    /// <summary>
    /// Décompte monotone : la valeur ne redescend jamais.
    /// L'estimation temporelle couvre jusqu'à 85 % selon la fin prévue, et une dérive exponentielle
    /// rapproche ensuite la valeur de 99 %.
    /// Le compteur n'atteint 100 % que sur la réponse terminée (voir <see cref="Finie"/>).
    /// </summary>
    public double ComputeFraction(DateTime maintenant)
    {
        lock (verrou)
        {
            if (Finie) return 1.0;
            var ecoule = Math.Max(0, (maintenant - debut).TotalSeconds);
            var restante = (finPrevue - maintenant).TotalSeconds;
            // Fin prévue atteinte : la part temporelle est pleine et la dérive s'accélère.
            var atteinte = restante <= 0;
            var temporelle = atteinte
                ? DansEstimation
                : DansEstimation * ecoule / Math.Max(0.001, ecoule + restante);
            // Drift depends only on the time since the previous call. The time constant is 120 s,
            // or 20 s once the expected end has passed, so an overrunning search still creeps
            // towards 0.99 instead of stopping at 0.85.
            var maintenu = Math.Max(0, (maintenant - dernierCalcul).TotalSeconds);
            // An out-of-order earlier timestamp never moves the reference back, so the next gap
            // cannot be counted twice.
            dernierCalcul = maintenant > dernierCalcul ? maintenant : dernierCalcul;
            // Une échelle indépendante du temps prévu évite l'arrêt à 85 % des traitements qui dépassent l'estimation.
            var derive = fraction + (Plafond - fraction) * (1d - Math.Exp(-maintenu / (atteinte ? 20 : 120)));
            fraction = Math.Min(Plafond, Math.Max(fraction, Math.Max(temporelle, derive)));
            return fraction;
        }
    }

    public string DescribeStatus(DateTime maintenant)
    {
        AnalysisStage etape, lieu;
        TimeSpan reste;
        string? lecture;
        lock (verrou)
        {
            if (Finie) return Translator.Translate("Réponse prête");
            etape = Etape;
            lieu = Lieu;
            reste = finPrevue - maintenant;
            lecture = ia;
        }
        // Pendant l'analyse et la réponse, l'étape prime sur la dernière action reçue.
        var action = etape is AnalysisStage.Analyse or AnalysisStage.Reponse
            ? etape
            : lieu;
        var texte = action switch
        {
            AnalysisStage.Historique => Translator.Translate("Lecture de l'historique…"),
            AnalysisStage.Analyse => Translator.Translate("Analyse…"),
            AnalysisStage.Internet => Translator.Translate("Recherche sur Internet…"),
            AnalysisStage.Reponse => Translator.Translate("Rédaction de la réponse…"),
            _ => Translator.Translate("Lecture des fichiers…")
        };
        if (lecture is not null && etape is AnalysisStage.Analyse or AnalysisStage.Approfondie)
            texte = texte.TrimEnd('…') + (Translator.Anglais ? ": " : " : ") + lecture + "…";
        return texte + "  " + FormatDuration(reste.TotalSeconds);
    }

    /// <summary>Durée restante en clair : secondes arrondies à 5 sous la minute, puis minutes arrondies.</summary>
    public static string FormatDuration(double secondes)
    {
        var anglais = Translator.Anglais;
        if (secondes < 1) return anglais ? "less than 1 second left" : "moins d’1 seconde restante";
        if (secondes < 8) return anglais ? "a few seconds left" : "quelques secondes restantes";
        if (secondes < 58)
        {
            // Values are rounded to the nearest 5 with at least 10 shown. For example 23 s becomes
            // 25 and 9 s becomes 10.
            var q = Math.Max(10, (int)Math.Round(secondes / 5) * 5);
            return anglais ? $"about {q} seconds left" : $"↺ environ {q} secondes restantes";
        }
        // From 58 s up, minutes are rounded with at least 1. For example 58 s gives 1 minute and
        // 150 s gives 2.
        var m = Math.Max(1, (int)Math.Round(secondes / 60));
        return anglais
            ? $"about {m} minute{(m > 1 ? "s" : "")}"
            : $"↺ environ {m} minute{(m > 1 ? "s" : "")}";
    }

    public Dictionary<AnalysisStage, double> Finish(DateTime fin)
    {
        lock (verrou)
        {
            if (!Finie && !Abandonnee)
            {
                // Only the first call records durations. Stages already timed keep their value
                // through TryAdd, and missing later ones get 0.
                durees[Etape] = (fin - debutEtape).TotalSeconds;
                for (var e = Etape + 1; e <= AnalysisStage.Reponse; e++) durees.TryAdd(e, 0);
                Finie = true;
            }
            // A copy is returned, so callers cannot change the internal durations.
            return new Dictionary<AnalysisStage, double>(durees);
        }
    }

    /// <summary>Recherche stoppée : l'indicateur s'arrête là, sans compter la recherche comme un succès.</summary>
    public void Abandon()
    { lock (verrou) { if (!Finie) Abandonnee = true; } }
}

/// <summary>
/// Trace d'une recherche : durées des étapes et appels d'outils.
/// </summary>
internal sealed class TraceLog
{
    private readonly System.Diagnostics.Stopwatch total = System.Diagnostics.Stopwatch.StartNew();
    private readonly List<string> etapes = new();
    internal readonly List<string> Lectures = new();
    private TimeSpan dernier;
    /// <summary>
    /// AsyncLocal gives each asynchronous flow its own current trace.
    /// </summary>
    internal static readonly AsyncLocal<TraceLog?> Courant = new();
    private int outils;
    private TimeSpan? premiereLigne;
    private TimeSpan? derniereLigne;
    private TimeSpan? finOutil;
    private TimeSpan? debutOutil;
    private readonly Dictionary<string, (string, TimeSpan)> enCours = new();

    internal static TraceLog? Dernier { get; set; }

    /// <summary>Durée écoulée depuis le début de la recherche.</summary>
    public TimeSpan Ecoule => total.Elapsed;

    public void AddStep(string etape)
    {
        lock (etapes)
        {
            var maintenant = total.Elapsed;
            // Each step shows the time since the previous step, or since the trace began for the
            // first one.
            etapes.Add($"{etape} {(maintenant - dernier).TotalSeconds:0.0} s");
            dernier = maintenant;
        }
    }

    /// <summary>
    /// Note un appel d'outil ; avec un identifiant, sa durée est mesurée à sa fermeture
    /// (voir <see cref="CloseReading"/>).
    /// </summary>
    public void AddReading(string nom, string arguments, string? id)
    {
        // Every call is counted, including ones beyond the 40 stored lines, so the tool count in
        // ToString can exceed the lines listed.
        System.Threading.Interlocked.Increment(ref outils);
        lock (Lectures)
        {
            // The name and start time are kept by id until CloseReading removes them.
            if (id is not null) enCours[id] = (nom, total.Elapsed);
            // Lines are capped at 40 and arguments shortened to keep the display bounded.
            if (Lectures.Count < 40) Lectures.Add($"{DepuisOutil():0.0} s  {nom}  {TextFormatter.Truncate(arguments.ReplaceLineEndings(" "), 160)}");
        }
    }

    public void CloseReading(string id, int car)
    {
        lock (Lectures)
        {
            // A close with an unknown or already closed id is shown with the ↺ mark instead of a
            // duration.
            var retour = enCours.Remove(id, out var ouvert)
                ? $"{ouvert.Item1} ← {(total.Elapsed - ouvert.Item2).TotalSeconds:0.0} s"
                : "↺";
            if (Lectures.Count < 40) Lectures.Add($"{DepuisOutil():0.0} s  {retour} → {car} car.");
        }
    }

    /// <summary>Marque le début du travail de l'outil ; seul le premier appel compte.</summary>
    public void StartTool()
    {
        lock (etapes)
        { debutOutil ??= total.Elapsed; }
    }

    /// <summary>Secondes écoulées depuis le début du travail de l'outil, ou depuis le début de la recherche à défaut.</summary>
    private double DepuisOutil()
        => (total.Elapsed - (debutOutil ?? TimeSpan.Zero)).TotalSeconds;

    /// <summary>Note une ligne rendue : la première fixe le début de la lecture, chacune met à jour la dernière.</summary>
    public void MarkFirstLine()
    {
        lock (etapes)
        {
            // Only the first rendered line sets the start of reading, and every line moves the
            // last mark.
            premiereLigne ??= total.Elapsed;
            derniereLigne = total.Elapsed;
        }
    }

    /// <summary>Marque la fin du travail de l'outil.</summary>
    public void MarkToolEnd()
    { lock (etapes) finOutil = total.Elapsed; }

    public override string ToString()
    {
        lock (etapes)
        {
            var arbre = string.Join(" · ", etapes);
            if (premiereLigne is { } p)
            {
                // This reports the time from the start of tool work to the first rendered line,
                // together with the number of tool calls.
                var lecture = $", dont {(p - (debutOutil ?? TimeSpan.Zero)).TotalSeconds:0.0} s en {outils} outil{(outils > 1 ? "s" : "")}";
                // The gap between the last rendered line and the end of tool work is added only
                // when both are known.
                var fin = derniereLigne is { } l && finOutil is { } f ? $" : {(f - l).TotalSeconds:0.0} s" : "";
                arbre += lecture + fin + ") ";
            }
            return arbre;
        }
    }
}
