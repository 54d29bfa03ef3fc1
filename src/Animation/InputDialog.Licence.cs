using System.Windows.Forms;
using Animation;
using App.Planning;
using Resources;

namespace App.Drawing;

/// <summary>
/// La fenêtre de la clé de licence : l'opérateur saisit sa clé, elle est vérifiée auprès du site
/// (<see cref="LicenseGate.CheckKeyAsync"/>) et gardée seulement si le site l'accepte.
/// </summary>
internal sealed partial class InputDialog : Form
{
    private readonly TextBox saisie;
    private readonly Label erreur;
    private readonly Button ok;
    private readonly bool verifier;

    /// <summary>La clé saisie, au format d'affichage.</summary>
    public string Cle => LicenseGate.FormatKeyForDisplay(saisie.Text);

    /// <param name="cleInitiale">La clé déjà connue, proposée dans le champ.</param>
    /// <param name="messageErreur">La raison du dernier refus, montrée sous le champ.</param>
    /// <param name="verifier">Vrai : OK ne ferme la fenêtre qu'une fois la clé acceptée par le site et gardée.</param>
    public InputDialog(string cleInitiale, string? messageErreur, bool verifier)
    {
        this.verifier = verifier;
        Text = StringResources.LicenceDialogTitle();
        Icon = Palette2.Icone;
        Font = new Font(StringResources.GetString162(), 10);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        const int largeur = 420;
        saisie = new TextBox
        {
            Text = cleInitiale, Width = largeur, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte,
            BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 4, 0, 4), CharacterCasing = CharacterCasing.Upper,
        };
        erreur = new Label
        {
            Text = messageErreur ?? StringResources.GetString138(), AutoSize = true, MaximumSize = new Size(largeur, 0),
            ForeColor = Color.IndianRed, Margin = new Padding(0, 0, 0, 12), Visible = !string.IsNullOrEmpty(messageErreur),
        };

        ok = Palette2.CreateBarButton(StringResources.PY(), 110, async (s, e) => await ValiderAsync());
        var annuler = Palette2.CreateBarButton(StringResources.GetString210(), 110, (s, e) => DialogResult = DialogResult.Cancel);
        var boutons = new FlowLayoutPanel { AutoSize = true, Margin = Padding.Empty };
        boutons.Controls.AddRange(new Control[] { ok, annuler });

        var carte = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(16),
        };
        carte.Controls.AddRange(new Control[]
        {
            new Label { Text = StringResources.LicenceDialogPrompt(), AutoSize = true, MaximumSize = new Size(largeur, 0) },
            saisie, erreur, boutons,
        });
        Controls.Add(carte);
        AcceptButton = ok;
        CancelButton = annuler;
        Shown += (s, e) => { saisie.Focus(); saisie.SelectionStart = saisie.TextLength; };
    }

    /// <summary>
    /// Une clé mal formée est refusée sans appeler le site. Sinon le site décide : acceptée, elle est
    /// gardée et la fenêtre se ferme sur OK ; refusée ou site injoignable, la raison s'affiche et la
    /// fenêtre reste ouverte.
    /// </summary>
    private async Task ValiderAsync()
    {
        if (!LicenseGate.IsValidKeyFormat(saisie.Text))
        {
            ShowError(LicenseGate.DescribeResult(new LicenseGate.Resultat(LicenseGate.ResponseCode.CleInconnue)));
            return;
        }

        if (!verifier)
        {
            DialogResult = DialogResult.OK;
            return;
        }

        ok.Enabled = false;
        try
        {
            string cle = saisie.Text;
            LicenseGate.Resultat resultat = await LicenseGate.CheckKeyAsync(cle);
            if (resultat.Reponse == LicenseGate.ResponseCode.Acceptee)
            {
                LicenseGate.SaveValidatedKey(cle, resultat);
                DialogResult = DialogResult.OK;
                return;
            }
            ShowError(LicenseGate.DescribeResult(resultat));
        }
        finally
        {
            if (!IsDisposed)
                ok.Enabled = true;
        }
    }

    private void ShowError(string message)
    {
        erreur.Text = message;
        erreur.Visible = true;
    }
}
