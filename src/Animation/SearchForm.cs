/*
 * Shows a given MindMapView as a themed, DPI-scaled dialog, centred on its parent, with a title
 * label above the view. Escape closes the dialog unless the view's search is open, and Ctrl+F
 * opens that search.
 */
using System.Windows.Forms;
using System.Drawing;
using IdeaBoard2;
using App.Planning;
using Domain;
using App.Canvas;
using Resources;

namespace Animation;

internal sealed class SearchForm : Form
{
    public SearchForm(MindMapView vue)
    {
        this.Text = Translator.Translate(StringResources.GetString356()); Icon=Palette2.Icone;
        BackColor=Palette2.Fond; ForeColor=Palette2.Texte; Font=new Font(StringResources.GetString162(),10);
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(760, 820); MinimumSize = new Size(420, 400);
        StartPosition = FormStartPosition.CenterParent;
        var titre = new Label { Text=Translator.Translate(StringResources.GetString357()), ForeColor = Palette2.TexteDiscret, Dock = DockStyle.Top, Height = 40, Padding=new Padding(14,10,14,0) };
        var corps = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10,4,10,10), BackColor = Palette2.Fond };
        corps.Controls.Add(vue);
        // The fill panel is added before the top-docked label so the label is docked first and the
        // panel takes the remaining space.
        Controls.Add(corps); Controls.Add(titre);
        // KeyPreview lets the form see keys before the focused child does.
        KeyPreview=true; KeyDown += (_,ku)=> { if (ku.KeyCode==Keys.Escape && !vue.RechercheOuverte) Close(); else if (ku.KeyData==(Keys.Control|Keys.F)) vue.ShowSearch(null); };
    }
}
