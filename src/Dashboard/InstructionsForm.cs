using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Dashboard;

/// <summary>
/// Fenêtre « à propos » des options : nom et version de l'appli, dossier de ses données (ouvrable
/// d'un clic).
/// </summary>
internal sealed class InstructionsForm : Form
{
    public InstructionsForm()
    {
        Text = StringResources.GetString161();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 210);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        Font = new Font("Segoe UI", 9.5f);

        // With WrapContents off, the labels stay in a single column instead of flowing into a
        // second one.
        var colonne = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(18, 16, 18, 8), WrapContents = false };
        colonne.Controls.Add(new Label { AutoSize = true, Font = new Font("Segoe UI", 13f, FontStyle.Bold), Text = StringResources.GetString161() });
        colonne.Controls.Add(new Label { AutoSize = true, ForeColor = Palette2.TexteDiscret, Margin = new Padding(0, 2, 0, 14), Text = Translator.Translate("Version") + " " + UpdateService.NomActuel });
        colonne.Controls.Add(new Label { AutoSize = true, Text = Translator.Translate("Données") });
        var dossier = new LinkLabel { AutoSize = true, Text = AppPaths.Donnees, LinkColor = Palette2.Bleu, Margin = new Padding(0, 2, 0, 10) };
        dossier.LinkClicked += (_, _) => Open(AppPaths.Donnees);
        colonne.Controls.Add(dossier);

        var fermer = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 100, Height = 30, FlatStyle = FlatStyle.Flat };
        var boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft };
        boutons.Controls.Add(fermer);
        // OK serves as both the accept and the cancel button, so both Enter and Escape close the
        // window.
        AcceptButton = CancelButton = fermer;
        Controls.Add(colonne);
        Controls.Add(boutons);
    }

    private static void Open(string chemin)
    {
        // UseShellExecute is needed to open a folder path. Without it, Process.Start tries to run
        // the path as an executable.
        try { Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { ErrorReporter.Report(ex, false); }
    }
}
