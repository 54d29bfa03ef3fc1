/*
 * Searches the visible tasks of every project for a term, comparing texts only after passing both
 * through PanelBase.Sans. For each matching text it builds a short excerpt around the first hit,
 * then returns the hits newest first, capped at maximum.
 */
using System.Text.Json;
using App.Planning;
using Domain;
using SuiviClaude;

namespace AiSelection
{
    // Recherche dans toutes les tâches visibles des projets.
    internal static class PassageFinder
    {
        public static List<PassageTrouve> FindPassages(IEnumerable<Project> projets, string termes, int maximum = 300)
        {
            string cle = PanelBase.Sans(termes.Trim());
            var trouves = new List<PassageTrouve>();
            // Terms shorter than two characters after trimming yield an empty list.
            if (cle.Length < 2) return trouves;

            foreach (var projet in projets)
            foreach (var tache in projet.TachesVisibles)
            {
                void Examiner(string? texte, int? passage, DateTimeOffset le, string part)
                {
                    if (string.IsNullOrEmpty(texte)) return;
                    string nettoye = texte.Replace("\r\n", " ").Replace("\n", " ");
                    int position = PanelBase.Sans(nettoye).IndexOf(cle, StringComparison.Ordinal);
                    if (position < 0) return;
                    int debut = Math.Max(0, position - 70);
                    int fin = Math.Min(nettoye.Length, position + cle.Length + 110);
                    // With position 100 and a five-character term, the excerpt spans 30 to 215,
                    // gains a leading ellipsis, and the highlight offset becomes 71.
                    string extrait = (debut > 0 ? "…" : "") + nettoye[debut..fin] + (fin < nettoye.Length ? "…" : "");
                    trouves.Add(new PassageTrouve(projet, tache, passage, le, part, extrait,
                        position - debut + (debut > 0 ? 1 : 0), cle.Length));
                }

                // The instruction is tagged -1, exchange i is tagged i - 1, and the final result
                // is tagged null.
                Examiner(tache.Consigne, -1, tache.CreeeLe, "Consigne");
                for (int i = 0; i < tache.Echanges.Count; i++)
                {
                    var echange = tache.Echanges[i];
                    Examiner(echange.CompteRenduAvant, i - 1, echange.Timestamp, "Compte-rendu");
                    Examiner(echange.Message, i - 1, echange.Timestamp, "Demande de correction");
                }
                Examiner(tache.Resultat, null, tache.FinLe ?? tache.CreeeLe, "Compte-rendu");
            }

            // Sorting newest first before Take keeps the most recent maximum passages.
            return trouves.OrderByDescending(p => p.Le).Take(maximum).ToList();
        }
    }
}
