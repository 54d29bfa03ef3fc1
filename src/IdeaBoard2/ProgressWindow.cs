/*
 * Titre and Genre must be given at creation, Fenetre is optional, Debut is fixed at construction,
 * and Etape stays changeable.
 */
using System.Windows.Forms;
using Resources;

namespace IdeaBoard2;

internal sealed class ProgressWindow
{
    public required string Titre { get; init; }
    public required string Genre { get; init; }

    public Form? Fenetre { get; init; }
    public DateTime Debut { get; } = DateTime.Now;
    public string Etape { get; set; } = StringResources.GetString138();
}
