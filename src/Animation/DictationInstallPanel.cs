using System.Drawing;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Animation;

/// <summary>
/// La carte qui propose, dans la conversation, de préparer la dictée et la voix locales : elle lance
/// le téléchargement (<see cref="VoiceModelManager.StartDownload"/>), en montre l'avancement, et
/// signale par <see cref="Fini"/> si la dictée est prête (vrai) ou laissée pour plus tard (faux).
/// </summary>
internal sealed class DictationInstallPanel : Panel
{
    private readonly Label message = new() { AutoSize = false, Dock = DockStyle.Top, Height = 90, ForeColor = Palette2.Texte };
    private readonly Label avancement = new() { AutoSize = false, Dock = DockStyle.Top, Height = 26, ForeColor = Palette2.TexteDiscret };
    private readonly FlowLayoutPanel boutons = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
    private readonly Button installer;
    private readonly Button plusTard;
    private readonly Button jamais;
    private readonly System.Windows.Forms.Timer suivi = new() { Interval = 250 };

    /// <summary>Vrai quand la préparation a abouti, faux quand l'utilisateur la remet à plus tard.</summary>
    public event Action<bool>? Fini;

    public DictationInstallPanel()
    {
        Padding = new Padding(16);
        BackColor = BubblePainter.Fond;
        Font = new Font(StringResources.GetString162(), 10f);
        installer = Palette2.CreateBarButton(StringResources.DictationPackageInstall(), 0, (_, _) => Installer());
        plusTard = Palette2.CreateBarButton(StringResources.DictationPackageLater(), 0, (_, _) => Fini?.Invoke(false));
        jamais = Palette2.CreateBarButton(StringResources.DictationPackageNever(), 0, (_, _) => Refuser());
        foreach (Button bouton in new[] { installer, plusTard, jamais })
        {
            bouton.AutoSize = true;
            bouton.Margin = new Padding(0, 0, 8, 0);
            boutons.Controls.Add(bouton);
        }
        // Docked controls are added in reverse order: the message ends up on top.
        Controls.Add(avancement);
        Controls.Add(boutons);
        Controls.Add(message);
        suivi.Tick += (_, _) => Actualiser();
    }

    /// <summary>Met la carte à jour : le texte, les boutons, et l'avancement d'une préparation en cours.</summary>
    public void Actualiser()
    {
        message.Text = Translator.Translate(StringResources.DictationPackageText());
        bool enCours = VoiceModelManager.EnCours;
        installer.Enabled = !enCours;
        jamais.Enabled = !enCours;
        avancement.Text = enCours && VoiceModelManager.Avancement is double part
            ? Translator.Translate(StringResources.DictationPackageProgress()) + StringResources.GetString197() + part.ToString("P0")
            : StringResources.GetString138();
        suivi.Enabled = enCours && !IsDisposed;
    }

    private async void Installer()
    {
        Task preparation = VoiceModelManager.StartDownload();
        Actualiser();
        try
        {
            await preparation;
        }
        catch (Exception erreur) when (erreur is not OutOfMemoryException)
        {
            suivi.Enabled = false;
            if (IsDisposed)
                return;
            Actualiser();
            // A cancelled preparation leaves the card as it was; any other failure is explained.
            if (!VoiceModelManager.Annulee)
                avancement.Text = VoiceModelManager.ClassifyError(erreur).Item2;
            return;
        }
        suivi.Enabled = false;
        if (!IsDisposed)
            Fini?.Invoke(true);
    }

    /// <summary>« Jamais » : la carte ne sera plus proposée.</summary>
    private void Refuser()
    {
        AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString1485()] = bool.TrueString });
        Fini?.Invoke(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            suivi.Dispose();
        base.Dispose(disposing);
    }
}
