/*
 * Shows a fixed-size modal window that runs FolderRelocator.MoveElements on a worker thread once
 * it is visible, drives a progress bar from its reports, and closes itself when the move ends. On
 * a caught failure the message is kept in Erreur, so the caller reads Erreur after ShowDialog
 * returns to tell success from failure.
 */
using Resources;
using IdeaBoard2;
using App.Planning;

namespace ClaudeRunner;

/// <summary>
/// La fenêtre d'avancement du déplacement du dossier de données.
/// </summary>
internal sealed class ProgressDialog : System.Windows.Forms.Form
{
    /// <summary>Le message de l'échec, renseigné seulement si la copie a échoué.</summary>
    public string? Erreur { get; private set; }

    /// <summary>
    /// Les éléments sont copiés puis contrôlés avant que le dossier d'origine ne soit touché.
    /// </summary>
    public ProgressDialog(string source, string destination) {
        Text = StringResources.GetString161();
        Icon = Palette2.Icone;
        Font = new System.Drawing.Font(StringResources.GetString162(), 10f);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        // With no control box there is no close button; the window ends through the Close call
        // after the move.
        ControlBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(560, 150);
        var texte = new System.Windows.Forms.Label {
            Text = Translator.Translate(StringResources.Xx() + destination + StringResources.XY()),
            AutoSize = false,
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = 70,
            Padding = new System.Windows.Forms.Padding(18, 16, 18, 0),
        };
        // The bar spans 0 to 1000 so that the reported fraction maps to a finer scale: 0.4567
        // becomes 456.
        var barre = new System.Windows.Forms.ProgressBar {
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = 22,
            Maximum = 1000,
            Margin = new System.Windows.Forms.Padding(18),
        };
        var panneau = new System.Windows.Forms.Panel {
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = 40,
            Padding = new System.Windows.Forms.Padding(18, 6, 18, 6),
        };
        panneau.Controls.Add(barre);
        Controls.Add(panneau);
        // The label is added after the panel, and top-docked controls added later are laid out
        // first, so the text sits above the bar.
        Controls.Add(texte);
        Shown += async (_, _) => {
            try {
                // Progress is created on the UI thread, so its callback sets the bar's value on
                // that thread even though reports come from the worker.
                var avancement = new System.Progress<double>(value => barre.Value = (int)(value * 1000));
                await System.Threading.Tasks.Task.Run(() => FolderRelocator.MoveElements(source, destination, avancement));
            } catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException or System.NotSupportedException) {
                ErrorReporter.Report(error, false);
                Erreur = error.Message;
            }
            // Close runs after both success and a caught failure, which ends ShowDialog.
            Close();
        };
    }
}
