using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

/// <summary>
/// Le choix, à l'endroit du clic, des tâches après lesquelles une tâche part : chaque autre tâche
/// ouverte du projet, cochée si elle est déjà attendue ; un clic l'ajoute ou la retire.
/// </summary>
internal static class TaskPickerForm
{
    public static void ShowAt(IWin32Window? proprietaire, Point ecran, TaskOrchestrator orchestrateur, Project projet, Config2 tache)
    {
        ContextMenuStrip menu = new();
        List<string> attendues = TaskOrchestrator.ParsePrerequisiteIds(tache);
        menu.Items.Add(new ToolStripLabel(TaskListing.BuildProjectSummary(projet, tache, 30)) { ForeColor = Palette2.TexteDiscret });
        menu.Items.Add(new ToolStripSeparator());
        foreach (Config2 autre in projet.TachesVisibles.Where(t => t != tache && !TaskOrchestrator.IsDone(t)))
        {
            bool attendue = attendues.Contains(autre.Id);
            // A task that would close a loop cannot be chosen, so it is shown disabled.
            menu.Items.Add(new ToolStripMenuItem(TextFormatter.Truncate(autre.Titre, 60), null, (_, _) => Basculer(autre, attendue))
            {
                Checked = attendue,
                Enabled = attendue || !TaskOrchestrator.WouldCreateCycle(projet, tache, autre),
            });
        }
        if (attendues.Count > 0)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Translator.Translate(StringResources.PickerNoPrerequisite()), null, (_, _) => Appliquer(null));
        }
        menu.Closed += (_, _) => menu.BeginInvoke(new Action(menu.Dispose));
        menu.Show(ecran);

        void Basculer(Config2 autre, bool attendue)
        {
            List<string> ids = attendue ? attendues.Where(id => id != autre.Id).ToList() : [.. attendues, autre.Id];
            Appliquer(ids.Count == 0 ? null : string.Join(StringResources.GetString1580(), ids));
        }

        void Appliquer(string? valeur)
        {
            // A refusal leaves the prerequisites as they were and says why.
            if (orchestrateur.SetPrerequisites(projet, tache, valeur) is { } refus)
                MessageDialog.Ask(proprietaire!, refus, StringResources.GetString161());
        }
    }
}
