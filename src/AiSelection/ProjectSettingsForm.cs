using System.Drawing;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace AiSelection;

/// <summary>
/// L'aiguillage d'un projet, à la main : pour chaque IA, la prendre comme principale ou comme
/// relais, avec ce qui l'empêche de travailler ; revenir au choix par défaut ; ouvrir le réglage
/// des IA. Chaque changement passe par <see cref="AiSelector"/> et se voit aussitôt.
/// </summary>
internal sealed class ProjectSettingsForm : Form
{
    private readonly Project projet;
    private readonly Action? changement;
    private readonly FlowLayoutPanel lignes = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = Padding.Empty };
    private readonly ToolTip bulles = new();

    /// <summary>Vrai dès qu'un choix a changé l'aiguillage du projet.</summary>
    public bool Modifie { get; private set; }

    /// <param name="changement">Appelé après chaque changement de l'aiguillage.</param>
    /// <param name="regler">Ouvre le réglage des IA ; sans lui, le bouton n'est pas montré.</param>
    /// <param name="parent">La fenêtre s'ouvre sous ce contrôle, sinon au centre de son propriétaire.</param>
    public ProjectSettingsForm(Project projet, Action? changement, Action? regler, Control? parent)
    {
        this.projet = projet;
        this.changement = changement;
        Text = Translator.Translate(StringResources.ProjectAiTitle()) + StringResources.GetString235() + projet.Nom;
        Icon = Palette2.Icone;
        Font = new Font(StringResources.GetString162(), 10);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        if (parent is { IsHandleCreated: true })
        {
            StartPosition = FormStartPosition.Manual;
            Location = parent.PointToScreen(new Point(0, parent.Height));
        }
        else
        {
            StartPosition = FormStartPosition.CenterParent;
        }

        var boutons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        boutons.Controls.Add(Palette2.CreateBarButton(Translator.Translate(StringResources.ProjectAiReset()), 0, (_, _) => Appliquer(AiSelector.ResetProvider(projet))));
        if (regler != null)
            boutons.Controls.Add(Palette2.CreateBarButton(Translator.Translate(StringResources.ProjectAiSettings()), 0, (_, _) => { regler(); Remplir(); }));
        var fermer = Palette2.CreateBarButton(StringResources.PY(), 110, (_, _) => DialogResult = DialogResult.OK);
        boutons.Controls.Add(fermer);
        foreach (Control bouton in boutons.Controls)
            if (bouton is Button b && b != fermer)
                b.AutoSize = true;

        var carte = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(16) };
        carte.Controls.Add(lignes);
        carte.Controls.Add(boutons);
        Controls.Add(carte);
        AcceptButton = fermer;
        CancelButton = fermer;
        Remplir();
    }

    /// <summary>Une ligne par IA : principale (bouton radio), relais (case), nom, modèle et souci.</summary>
    private void Remplir()
    {
        AppSettings config = AppSettings.LoadSettings();
        lignes.SuspendLayout();
        foreach (Control ancien in lignes.Controls.Cast<Control>().ToList())
            ancien.Dispose();
        lignes.Controls.Clear();
        foreach (AiSelector.IaDuProjet ia in AiSelector.BuildProjectIas(config, projet))
        {
            string cle = ModelRouter.ProviderKey(ia.Provider);
            var ligne = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
            var principale = new RadioButton
            {
                Text = Translator.Translate(StringResources.ProjectAiMain()), Checked = ia.Priorite, AutoSize = true,
                Enabled = !ia.Absente || ia.Priorite, ForeColor = Palette2.Texte,
            };
            principale.CheckedChanged += (_, _) => { if (principale.Checked && !ia.Priorite) Appliquer(AiSelector.SelectChoice(projet, cle)); };
            var relais = new CheckBox
            {
                Text = Translator.Translate(StringResources.ProjectAiRelay()) + (ia.Rang > 0 ? StringResources.GetString197() + ia.Rang : StringResources.GetString138()),
                Checked = ia.Permise && !ia.Priorite, Enabled = !ia.Priorite && (!ia.Absente || ia.Permise), AutoSize = true, ForeColor = Palette2.Texte,
            };
            relais.CheckedChanged += (_, _) => Appliquer(AiSelector.AssignIa(projet, cle, relais.Checked));
            var nom = new Label
            {
                Text = ia.Label + StringResources.GetString314() + ia.Detail, AutoSize = true, Margin = new Padding(8, 6, 0, 0),
                ForeColor = ia.Absente ? Palette2.TexteDiscret : ia.Travaille ? Palette2.Vert : Palette2.Texte,
            };
            if (ia.Souci != null)
            {
                nom.Text += StringResources.GetString314() + ia.Souci;
                bulles.SetToolTip(nom, ia.Souci);
            }
            ligne.Controls.Add(principale);
            ligne.Controls.Add(relais);
            ligne.Controls.Add(nom);
            lignes.Controls.Add(ligne);
        }
        lignes.ResumeLayout();
    }

    /// <summary>Après un choix : s'il a changé l'aiguillage, on le dit et la liste est refaite.</summary>
    private void Appliquer(bool change)
    {
        if (change)
        {
            Modifie = true;
            changement?.Invoke();
        }
        // Rebuilt after the events have run, so a radio button is never replaced inside its own
        // CheckedChanged handler.
        BeginInvoke(new Action(Remplir));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            bulles.Dispose();
        base.Dispose(disposing);
    }
}
