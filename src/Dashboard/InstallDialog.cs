using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;

namespace Dashboard;

/// <summary>
/// Installation d'une version publiée : numéro et notes, avertissement quand des tâches tournent,
/// puis téléchargement avec sa progression (<see cref="UpdateService"/>) et lancement de la nouvelle
/// version, qui remplacera celle-ci après sa fermeture. Rend <see cref="DialogResult.OK"/> une fois
/// la nouvelle version lancée ; l'appelant ferme alors l'appli. Pendant le téléchargement,
/// <c>bloquer(true)</c> empêche de lancer de nouvelles tâches ; un échec ou une annulation le lève.
/// </summary>
internal sealed class InstallDialog : Form
{
    private readonly UpdateService.Publication publication;
    private readonly Action<bool> bloquer;
    private readonly ProgressBar barre;
    private readonly Label etat;
    private readonly Button installer;
    private readonly Button annuler;
    private CancellationTokenSource? telechargement;

    public InstallDialog(UpdateService.Publication publication, int tachesEnCours, Action<bool> bloquer)
    {
        this.publication = publication;
        this.bloquer = bloquer;
        Text = Translator.Translate("Mise à jour") + " " + publication.Numero.ToString(3);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(520, 360);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        Font = new Font("Segoe UI", 9.5f);

        var titre = new Label
        {
            Dock = DockStyle.Top, Height = 34, Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            Text = UpdateService.NomActuel + "  →  " + publication.Numero.ToString(3),
        };
        var notes = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte,
            Text = publication.Notes.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
        };
        // Running tasks are stopped when the application closes for the install.
        etat = new Label
        {
            Dock = DockStyle.Bottom, Height = 40, ForeColor = tachesEnCours > 0 ? Palette2.Orange : Palette2.TexteDiscret,
            Text = tachesEnCours > 0 ? TextFormatter.Format(tachesEnCours, Translator.Translate("tâche")) + " " + Translator.Translate("en cours sera arrêtée à la fermeture.") : string.Empty,
        };
        // With a maximum of 1000 the bar moves in thousandths of the total.
        barre = new ProgressBar { Dock = DockStyle.Bottom, Height = 14, Visible = false, Maximum = 1000 };
        installer = new Button { Text = Translator.Translate("Installer"), Width = 120, Height = 32, FlatStyle = FlatStyle.Flat, ForeColor = Palette2.Vert };
        annuler = new Button { Text = Translator.Translate("Annuler"), Width = 120, Height = 32, FlatStyle = FlatStyle.Flat };
        // The dialog stays open after Install is clicked. It is closed only by setting
        // DialogResult once the outcome is known.
        installer.Click += async (_, _) => await InstallAsync();
        annuler.Click += (_, _) =>
        {
            // During a download, Cancel only signals the token, and InstallAsync then closes the
            // dialog. With no download running, Cancel closes the dialog directly.
            if (telechargement is { } encours) encours.Cancel();
            else DialogResult = DialogResult.Cancel;
        };
        var boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
        boutons.Controls.AddRange(new Control[] { annuler, installer });
        AcceptButton = installer;

        var corps = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 8) };
        corps.Controls.Add(notes);
        corps.Controls.Add(barre);
        corps.Controls.Add(etat);
        corps.Controls.Add(titre);
        Controls.Add(corps);
        Controls.Add(boutons);
    }

    private async System.Threading.Tasks.Task InstallAsync()
    {
        // Install is disabled so that a second click cannot start a second download.
        installer.Enabled = false;
        barre.Visible = true;
        bloquer(true);
        telechargement = new CancellationTokenSource();
        // Progress<T> is created on the UI thread and posts its callback back there, so the
        // controls can be updated from it.
        var progression = new Progress<(long Recu, long Total)>(p =>
        {
            // A total of 0 or less means the size is unknown, and the bar is left as it is. For
            // example, 3 MiB received of 12 MiB gives 3145728 × 1000 / 12582912 = 250.
            if (p.Total > 0) barre.Value = (int)Math.Clamp(p.Recu * 1000 / p.Total, 0, 1000);
            // 1048576 bytes make one Mo, so 5242880 bytes shows as "5.0".
            etat.Text = (p.Recu / 1048576.0).ToString("0.0") + (p.Total > 0 ? " / " + (p.Total / 1048576.0).ToString("0.0") : string.Empty) + " Mo";
        });
        try
        {
            await UpdateService.DownloadPublicationAsync(publication, progression, telechargement.Token);
            // DialogResult is set only after the restart call returns. If the restart throws one
            // of the exceptions caught below, the dialog stays open and shows the error.
            UpdateService.RestartApplication();
            DialogResult = DialogResult.OK;
        }
        catch (OperationCanceledException)
        {
            bloquer(false);
            // Cancelling discards whatever part of the download was written.
            UpdateService.CleanupDownloads();
            DialogResult = DialogResult.Cancel;
        }
        catch (Exception erreur) when (erreur is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
        {
            bloquer(false);
            ErrorReporter.Report(erreur, false);
            etat.ForeColor = Palette2.Orange;
            etat.Text = erreur.Message;
            barre.Visible = false;
            installer.Enabled = true;
        }
        finally
        {
            // The source is reset to null so that Cancel goes back to closing the dialog. This
            // also lets a new attempt create a fresh source.
            telechargement?.Dispose();
            telechargement = null;
        }
    }
}
