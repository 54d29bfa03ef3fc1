using System;
using System.Drawing;
using System.Windows.Forms;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace App.Planning;

/// <summary>
/// Le menu posé sous le bouton « réunir » : réunir les tâches qui peuvent l'être, ou défaire la
/// réunion de la tâche choisie ; puis, après une réunion, son bilan avec de quoi la défaire.
/// </summary>
internal static class SeatActionPopup
{
    /// <summary>Combien de tâches peuvent être réunies, combien l'ont déjà été, et le titre de la réunion à défaire.</summary>
    internal sealed record Etat(int Candidates, int DejaReunies, string? Annulable);

    /// <summary>Ce que font les deux entrées : réunir, et défaire la réunion choisie.</summary>
    internal sealed record Gestes(Action Reunir, Action Defaire);

    /// <summary>Secondes pendant lesquelles le bilan d'une réunion reste affiché.</summary>
    private const int DureeBilan = 8;

    public static void ShowSeatMenu(Control bouton, Etat etat, Gestes gestes)
    {
        ContextMenuStrip menu = new() { ShowImageMargin = false };
        // Merging needs at least two candidates, the same rule as the button's own click.
        menu.Items.Add(new ToolStripMenuItem(Translator.Translate(StringResources.SeatMergeItem()) + etat.Candidates, null, (_, _) => gestes.Reunir())
        {
            Enabled = etat.Candidates >= 2
        });
        if (etat.Annulable != null)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem(Translator.Translate(StringResources.SeatUndoItem()) + TextFormatter.Truncate(etat.Annulable, 60), null, (_, _) => gestes.Defaire()));
        }
        menu.Closed += (_, _) => bouton.BeginInvoke(new Action(menu.Dispose));
        Placement.ShowDropDownRelative(menu, bouton, new Point(0, bouton.Height), false, false);
    }

    /// <summary>Montre le bilan sous le bouton, avec un lien pour défaire ; il se ferme seul après quelques secondes.</summary>
    public static void ShowCountdown(Control bouton, string message, Action defaire)
    {
        ContextMenuStrip bilan = new() { ShowImageMargin = false };
        bilan.Items.Add(new ToolStripLabel(message) { ForeColor = Palette2.Texte });
        ToolStripMenuItem lien = new(Translator.Translate(StringResources.SeatUndoLink()) + DureeBilan, null, (_, _) => defaire());
        bilan.Items.Add(lien);
        int reste = DureeBilan;
        System.Windows.Forms.Timer minuterie = new() { Interval = 1000 };
        minuterie.Tick += (_, _) =>
        {
            reste--;
            lien.Text = Translator.Translate(StringResources.SeatUndoLink()) + reste;
            if (reste <= 0)
                bilan.Close();
        };
        bilan.Closed += (_, _) =>
        {
            minuterie.Dispose();
            bouton.BeginInvoke(new Action(bilan.Dispose));
        };
        minuterie.Start();
        Placement.ShowDropDownRelative(bilan, bouton, new Point(0, bouton.Height), false, false);
    }
}
