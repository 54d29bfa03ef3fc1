/*
 * Plain data holders for a parsed reply. Each TaskPart carries a text, two flags and optional
 * minutes, and WorkEstimate groups the parts with a reason and an optional pair of numbers.
 */
namespace App.Planning;

internal sealed record TaskPart
{
    public string Texte { get; }
    public bool Apres { get; }
    public bool Suite { get; }
    public System.Nullable<int> Minutes { get; }

    public TaskPart(string t, bool apres0, bool suite0, System.Nullable<int> minutes = null)
    {
        this.Texte = t;
        this.Apres = apres0;
        this.Suite = suite0;
        this.Minutes = minutes;
    }
}

internal sealed class WorkEstimate
{
    public string Pourquoi { get; }
    public System.Collections.Generic.List<TaskPart> Parties { get; }
    public System.Nullable<(double A, double Remaining)> Estimation { get; }

    /// <summary>
    /// Builds a new list on every read, keeping only the parts whose Apres is false.
    /// </summary>
    public System.Collections.Generic.List<TaskPart> Ensemble => System.Linq.Enumerable.ToList<TaskPart>(System.Linq.Enumerable.Where<TaskPart>(this.Parties, p => !p.Apres));

    public WorkEstimate(string pou, System.Collections.Generic.List<TaskPart> parts, (double A, double Remaining)? estimation = null)
    {
        this.Pourquoi = pou;
        this.Parties = parts;
        this.Estimation = estimation;
    }
}
