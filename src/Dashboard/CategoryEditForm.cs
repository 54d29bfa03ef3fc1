using Animation;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Dashboard;

/// <summary>
/// The sheet of a project category (a group of the tab bar): its name, whether it holds game
/// mods, the instruction and guide given to its projects, its colour, and whether its projects
/// are linked. <see cref="ShowEditor"/> returns the values entered, or null when cancelled.
/// </summary>
internal sealed class CategoryEditForm : Form
{
    private readonly TextBox nom;
    private readonly CheckBox estMod;
    private readonly TextBox consigne;
    private readonly TextBox guide;
    private readonly ComboBox couleur;
    private readonly CheckBox lier;
    private readonly List<string?> cles = [];

    public CategoryEditForm(ModEntry categorie, int pages)
    {
        Text = Translator.Translate(StringResources.asx());
        Icon = Palette2.Icone;
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        Font = new Font(StringResources.GetString162(), 9.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 400);

        var onglets = new TabControl { Dock = DockStyle.Fill };
        TableLayoutPanel grille = NewProjectForm.AddTab(onglets, Translator.Translate(StringResources.asx()));
        nom = NewProjectForm.AddText(grille, "Nom", categorie.Nom);
        estMod = NewProjectForm.AddCheck(grille, "Mod de jeu", categorie.ModRdr2);
        // A change of kind rebuilds the pages of the category's projects, so their number is shown.
        if (pages > 0) estMod.Text += " (" + pages + ")";
        consigne = NewProjectForm.AddText(grille, "Consigne", categorie.Consigne ?? StringResources.GetString138(), 70);
        guide = NewProjectForm.AddText(grille, "Guide", categorie.Guide ?? StringResources.GetString138());
        couleur = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte };
        // The first entry, with no key, means no colour, as in the category menu.
        cles.Add(null);
        couleur.Items.Add(StringResources.hR());
        foreach (var (cle, libelle, _) in LanguageIcons.Palette)
        {
            cles.Add(cle);
            couleur.Items.Add(libelle);
        }
        couleur.SelectedIndex = Math.Max(0, cles.FindIndex(c => string.Equals(c, categorie.Couleur, StringComparison.OrdinalIgnoreCase)));
        NewProjectForm.AddRow(grille, StringResources.aTR(), couleur);
        lier = NewProjectForm.AddCheck(grille, StringResources.aTr(), categorie.LierProjets);

        var boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var annuler = NewProjectForm.CreateButton(Translator.Translate("Annuler"), () => DialogResult = DialogResult.Cancel);
        var valider = NewProjectForm.CreateButton("OK", Valider);
        boutons.Controls.Add(annuler);
        boutons.Controls.Add(valider);
        AcceptButton = valider;
        CancelButton = annuler;
        Controls.Add(onglets);
        Controls.Add(boutons);
    }

    private void Valider()
    {
        // A category needs a name; an empty one keeps the sheet open.
        if (nom.Text.Trim().Length == 0)
        {
            nom.Focus();
            return;
        }
        DialogResult = DialogResult.OK;
    }

    private static string? Texte(TextBox champ) => champ.Text.Trim() is { Length: > 0 } texte ? texte : null;

    public (string Nom, bool ModRdr2, string? Consigne, string? Guide, string? Couleur, bool LierProjets)? ShowEditor(IWin32Window proprietaire)
    {
        using (this)
        {
            if (ShowDialog(proprietaire) != DialogResult.OK) return null;
            return (nom.Text.Trim(), estMod.Checked, Texte(consigne), Texte(guide), cles[Math.Max(0, couleur.SelectedIndex)], lier.Checked);
        }
    }
}
