/*
 * State of a versioned improvement cycle: target score, round limit, scored attempts, current
 * step, and stop, pause and correction data. The JsonIgnore members derive display text and the
 * latest or best scored version from that list.
 */
using System.Text.Json.Serialization;
using App.Planning;
using Resources;
namespace Domain;

/// <summary>Un cycle d'amélioration par versions notées.</summary>
internal sealed class Improvement
{
    public string Reference { get; set; } = StringResources.GetString138();
    public int Seuil { get; set; } = 90;
    public int ToursMax { get; set; } = 10;
    public List<Attempt> Versions { get; set; } = [];
    public List<string>? Fichiers { get; set; }
    public ReviewStep Etape { get; set; }
    public bool EtapeCommencee { get; set; }
    public bool RelanceNote { get; set; }
    public int SansProgres { get; set; }
    public int? Active { get; set; }

    public string? Fin { get; set; }
    public bool Stop { get; set; }
    public string? Pause { get; set; }

    public string? RaisonArret { get; set; }
    public bool Automatique { get; set; }
    public double Budget { get; set; } = 60d;
    public List<string> EnCorrection { get; set; } = [];

    [JsonIgnore] public string MotifArret => RaisonArret ?? StringResources.GetString8232();
    /// <summary>
    /// Rounds count from 1, so an empty version list still reads as round 1.
    /// </summary>
    [JsonIgnore] public int Tour => Math.Max(1, Versions.Count);
    [JsonIgnore] public Attempt? DerniereNotee => Versions.LastOrDefault(v => v.Score is not null);
    /// <summary>
    /// The highest score wins and ties go to the higher number: versions 2 and 3 both at 80 give
    /// version 3.
    /// </summary>
    [JsonIgnore] public Attempt? Meilleure => Versions.Where(v => v.Score is not null).OrderBy(v => v.Score).ThenBy(v => v.Numero).LastOrDefault();
    [JsonIgnore] public bool SansLimite => ToursMax <= 0;
    /// <summary>
    /// A ToursMax of 0 or less means no limit. With the default of 10, round 11 gets the third,
    /// fixed text instead of the round-of-total form.
    /// </summary>
    [JsonIgnore] public string TexteTour => SansLimite ? StringResources.GetString8233() + Tour : Tour <= ToursMax ? StringResources.GetString8233() + Tour + StringResources.GetString846() + ToursMax : StringResources.GetString8234();
    [JsonIgnore] public string TexteScore => DerniereNotee?.Score is int score ? score + StringResources.GetString8236() : "—/100";
    /// <summary>
    /// Stop takes precedence, and a set Pause shows a fixed text. Otherwise a non-dormant step
    /// lists the correction items, each shortened to 60 characters, and a dormant one shows the
    /// last version number, or 0.
    /// </summary>
    [JsonIgnore] public string TexteEnCours => Stop ? StringResources.GetString8239() : Pause is null ? Etape != ReviewStep.Dormant ? "Mise en correction : " + string.Join("ação", EnCorrection.Select(texte => StringResources.GetString2176() + TextFormatter.Abbreviate(texte, 60) + StringResources.GetString614())) : "Version " + (Versions.LastOrDefault()?.Numero ?? 0) : StringResources.GetString398();
}
