using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using S = Resources.StringResources;

namespace AiSelection;

/// <summary>Met à jour la liste des actions à montrer à l'utilisateur</summary>
internal static partial class JournalParser
{
    private static Regex? ligneHorodateeCache;
    private static Regex LigneHorodatee() => ligneHorodateeCache ??= new Regex(@"^\[(\d{2}:\d{2}:\d{2})\] (.*)$");


    /// <summary>
    /// Nom affiché de l'outil
    /// </summary>
    public static string ToolDisplayName(string outil)
        => outil switch
        {
            _ when outil == S.BTG() => S.jg(),
            _ when outil == S.aBY() || outil == S.aBy() => S.aCV(),
            _ when outil == S.aBx() => S.BTz(),
            _ when outil == S.BTg() => S.BtA(),
            _ when outil == S.BTH() => S.Bta(),
            _ when outil == S.abd() || outil == S.abD() => S.BtB(),
            _ when outil == S.BTZ() => S.Bbx(),
            _ when outil == S.BTx() => S.Btb(),
            _ when outil == S.BTY() => S.BtC(),
            _ when outil == S.BTX() || outil == S.BTy() => S.Btc(),
             _ => outil
        };

    /// <summary>
    /// Ligne dont le premier mot (l'outil) est remplacé par son nom affiché
    /// </summary>
    public static string DescribeCommand(string ligne)
    {
        int i = ligne.IndexOf(' ');
        // Only the first word is translated. The rest of the line is kept as is after the
        // separator.
        return i < 0 ? ToolDisplayName(ligne) : ToolDisplayName(ligne[..i]) + S.GetString197() + ligne[(i + 1)..];
    }

    /// <summary>
    /// Recupere les actions à montrer dans la fenêtre du moniteur
    /// </summary>
    public static System.Collections.Generic.List<SuiviClaude.EntreeJournal> ParseJournal(
        System.Collections.Generic.IEnumerable<string> lignes,
        bool regrouper = true)
    {
        var entrees = new System.Collections.Generic.List<SuiviClaude.EntreeJournal>();
        string? outilCourant = null, heureCourante = null;
        // détail -> nombre d'utilisations (ex: Lecture de Valeur.cs (x4))
        var details = new System.Collections.Generic.List<(string Detail, int Nombre)>();

        foreach (var ligne in lignes) 
        {
            var match = LigneHorodatee().Match(ligne);
            // Handled before the timestamp check, because these lines carry no time. They flush
            // the current group so the order of the list is kept.
            if (ligne.StartsWith(S.BKN()))
            {
                AjouterOutil(ref outilCourant, ref heureCourante, details, entrees);
                entrees.Add(new SuiviClaude.EntreeJournal(null, S.BtD(), ligne.Trim('-', ' ')));
                continue;
            }
            //la structure d'une ligne est [18:33:26] Bash make build -j10 (66s)
            if (!match.Success)
                continue;

            // Only HH:mm is kept. The seconds are dropped from the display.
            var heure = match.Groups[1].Value[..5];
            var texte = match.Groups[2].Value;

            // Lignes particulières affichées à part
            if (texte.StartsWith(S.BTf()))
            {
                // Every special line closes the current group first, so actions are never merged
                // across it.
                AjouterOutil(ref outilCourant, ref heureCourante, details, entrees);
                entrees.Add(new SuiviClaude.EntreeJournal(heure, S.KA(), texte[2..]));
                continue;
            }
            if (texte.StartsWith(S.hU()))
            {
                AjouterOutil(ref outilCourant, ref heureCourante, details, entrees);
                entrees.Add(new SuiviClaude.EntreeJournal(heure, S.gs(), texte[2..].Replace(S.afc(), S.GetString242())));
                continue;
            }
            if (texte.StartsWith(S.aDK()) || texte.StartsWith(S.Btd()))
            {
                AjouterOutil(ref outilCourant, ref heureCourante, details, entrees);
                entrees.Add(new SuiviClaude.EntreeJournal(heure, S.BtE(), texte));
                continue;
            }

            string nom;
            // Séparation de l'outil et de son détail
            int espace = texte.IndexOf(' ');
            nom = espace < 0 ? texte : texte[..espace];
            string detail = espace < 0 ? S.GetString138() : texte[(espace + 1)..];

            // This tool is dropped entirely. It neither closes nor opens a group.
            if (nom == S.BTY())
                continue;
            
            // Regrouper les actions identiques comme :
            // Lecture de Fichier1.cs (x4) effectué séquentiellement, de la même façon on ajoute le nombre d'utilisation.
            if (nom != outilCourant || !regrouper)
            {
                AjouterOutil(ref outilCourant, ref heureCourante, details, entrees);
                outilCourant = nom;
                heureCourante = heure;
            }

            // An action with no detail still opens or extends the group, but adds nothing to
            // count.
            if (detail == S.GetString138())
                continue;// pas de détail à compter

            // Pour chaque détail on augmente le nombre d'utilisation
            // Pour les commandes, on ne regroupe qu'avec la commande identique juste avant

            int index;
            // Commands are merged only with an identical command just before, so the order they
            // ran in stays visible. Other tools merge with any earlier identical detail.
            if (nom == S.abd() || nom == S.abD())
                index = details.Count > 0 && details[^1].Detail == detail ? details.Count - 1 : -1;
            else
                index = details.FindIndex(d => d.Detail == detail);
            if (index >= 0)
                details[index] = new(detail, details[index].Nombre + 1); 
            else
                details.Add(new(detail, 1));
        }

        
        // The last group is only written here, because the loop flushes a group only when the next
        // one starts.
        AjouterOutil(ref outilCourant, ref heureCourante, details, entrees)
                                        ;// ajoute le dernier outil s'il existe
        return entrees;
    }

    /// <summary>On ajoute l'outil courant à entrees s'il existe</summary>
    private static void AjouterOutil(ref string? outilCourant, ref string? heureCourante,
        System.Collections.Generic.List<(string Detail, int Nombre)> details,
        System.Collections.Generic.List<SuiviClaude.EntreeJournal> entrees)
    {
        if (outilCourant is null)
            return;

        // On fait un résumé de chaque détail de l'outil pour pas spammer la fenêtre du moniteur
        // Exemple : Lecture lignes " A.cs (x4), B.cs, C.cs, ... (2 autres fichiers)"
        bool bash = outilCourant == S.abd() || outilCourant == S.abD();
        // Commands show at most 3 details and other tools 8. Details seen more than once get their
        // count appended.
        IEnumerable<string> affiches = details.Take(bash ? 3 : 8).Select(d => d.Nombre > 1 ? $"{d.Detail}{S.bes()}{d.Nombre}" : d.Detail);
        // Example: 11 files read gives 8 shown and autres = 3. When autres is 0 or less, no suffix
        // is added.
        int autres = details.Count - (bash ? 3 : 8);
        string resume = string.Join(bash ? S.GetString242() : S.dB(), affiches) + (autres > 0 ? $"{S.Bte()}{autres}{S.di()}" : S.GetString138());

        entrees.Add(new SuiviClaude.EntreeJournal(heureCourante, S.BtF(), ToolDisplayName(outilCourant) +
             (resume == S.GetString138() ? S.GetString138() : S.GetString197() + resume)));
        // Reset through ref so the caller's state is cleared. A second call then does nothing,
        // which makes the flush safe to repeat.
        outilCourant = null;
        details.Clear();
    }
}
