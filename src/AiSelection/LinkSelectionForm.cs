/*
 * Modal dialog listing the other open projects, grouped by NomGroupe, as ToggleSwitch cards. choix
 * tracks each card's state from its starting value through every click. On OK, the states are
 * written through ProjectLinker.SetLink when appliquer is true; otherwise the caller reads them
 * from Lies. Cancel writes nothing.
 */
namespace AiSelection;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

/// <summary>
/// Choix des projets à lier : les autres projets ouverts, groupés,
/// présentés en cartes à bascule ; les liens sont appliqués à la
/// validation.
/// </summary>
internal sealed class LinkSelectionForm : Form
{
    private readonly Project projet;
    /// <summary>
    /// Holds every card shown, whether on or off, so that OK can also remove links the user
    /// switched off. Entries are added only in the group loop.
    /// </summary>
    private readonly Dictionary<Project, bool> choix = [];

    /// <summary>
    /// With depart null, cards start from the links the projects already have. Otherwise they start
    /// from depart, a list of folders matched by PathsEqual, which ignores case and trailing
    /// separators. With appliquer false, nothing is written.
    /// </summary>
    public LinkSelectionForm(Project projet, IReadOnlyList<Project> projets, IReadOnlyCollection<string> depart = null, bool appliquer = true)
    {
        this.projet = projet;
        Text = Translator.Translate(StringResources.Btg());
        Icon = Palette2.Icone;
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        Font = new Font(StringResources.GetString162(), 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(560, 480);

        Label titre = new()
        {
            Text = Translator.Translate(StringResources.BtH() + projet.Nom + StringResources.fV()),
            Font = new Font(StringResources.GetString164(), 14F),
            AutoSize = true,
            Location = new Point(22, 18)
        };
        Label sousTitre = new()
        {
            Text = Translator.Translate(StringResources.Bth()),
            ForeColor = Palette2.TexteDiscret,
            AutoSize = true,
            MaximumSize = new Size(516, 0),
            Location = new Point(23, 52)
        };
        // The note is appended only when the project's group was loaded as linkable by
        // ProjectLinker.LoadLinkedCategories.
        if (ProjectLinker.IsCategoryLinked(projet))
            sousTitre.Text += StringResources.GetString197() + Translator.Translate(StringResources.aTV() + projet.NomGroupe + StringResources.BtI());
        FlowLayoutPanel flux = new()
        {
            Location = new Point(22, 96),
            Size = new Size(516, 316),
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Palette2.Fond
        };
        // The project itself and projects with a closed tab are left out. If none are left, a
        // message label is shown and the group loop adds nothing.
        List<Project> autres = [.. projets.Where(p => p != projet && !p.OngletFerme)];
        if (autres.Count == 0)
            flux.Controls.Add(new Label
            {
                Text = Translator.Translate(StringResources.Bti()),
                ForeColor = Palette2.TexteDiscret,
                AutoSize = true,
                Margin = new Padding(2, 10, 0, 0)
            });
        // Grouping ignores case and the header is upper-cased, so names that differ only by case
        // share one header.
        foreach (IGrouping<string, Project> groupe in autres
            .GroupBy(p => p.NomGroupe, StringComparer.OrdinalIgnoreCase))
        {
            flux.Controls.Add(new Label
            {
                Text = groupe.Key.ToUpperInvariant(),
                ForeColor = Palette2.TexteDiscret,
                Font = new Font(StringResources.GetString164(), 8.5F),
                AutoSize = true,
                Margin = new Padding(2, 8, 0, 4)
            });
            // Cards wrap inside this 494-pixel grid, which is narrower than the 516-pixel
            // scrolling panel that holds it.
            FlowLayoutPanel grid = new()
            {
                AutoSize = true,
                MaximumSize = new Size(494, 0),
                WrapContents = true,
                Margin = Padding.Empty,
                BackColor = Palette2.Fond
            };
            foreach (Project autre in groupe)
            {
                choix[autre] = depart == null
                    ? ProjectLinker.AreLinked(this.projet, autre)
                    : depart.Any(l => ProjectLinker.PathsEqual(l, autre.Dossier));
                ToggleSwitch carte = new(autre.Nom,
                              LanguageIcons.FindColor(autre) ?? Palette2.Gris,
                              choix[autre]);
                // ToggleSwitch flips IsOn before raising Click, so this handler reads the new
                // state.
                carte.Click += (_, _) => choix[autre] = carte.IsOn;
                grid.Controls.Add(carte);
            }
            flux.Controls.Add(grid);
        }
        Button ok = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString209()), 130, (_, _) =>
        {
            // Every entry is written, unchanged ones too. SetLink removes both directions and then
            // re-adds both, so a pair linked from one side only becomes linked from both sides
            // once OK is pressed with its card on.
            if (appliquer)
                foreach ((Project autre, bool lie) in choix)
                    ProjectLinker.SetLink(this.projet, autre, lie);
            DialogResult = DialogResult.OK;
        });
        ok.BackColor = Palette2.Bleu;
        ok.FlatAppearance.BorderColor = Palette2.Bleu;
        ok.Location = new Point(408, 428);
        Button annuler = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString210()), 110,
            (_, _) => DialogResult = DialogResult.Cancel);
        annuler.Location = new Point(290, 428);
        Controls.AddRange([titre, sousTitre, flux, ok, annuler]);
        AcceptButton = ok;
        CancelButton = annuler;
    }

    /// <summary>
    /// La sélection courante (utile quand l'application directe est
    /// coupée).
    /// </summary>
    public IEnumerable<Project> Lies => choix.Where(c => c.Value).Select(c => c.Key);
}
