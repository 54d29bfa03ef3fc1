using App.Planning;
using IdeaBoard2;
using Resources;

namespace Dashboard;

/// <summary>
/// The free instruction sheet opened from the modules menu when no module is chosen: the text
/// written here is handed on through <see cref="Pret"/>, to be sent to the assistant.
/// </summary>
internal sealed class PromptForm : Form
{
    private readonly TextBox texte;

    public event Action<string>? Pret;

    public PromptForm()
    {
        Text = Translator.Translate(StringResources.GetString4544());
        Icon = Palette2.Icone;
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        Font = new Font(StringResources.GetString162(), 10f);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 260);
        MinimumSize = new Size(360, 200);
        texte = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte, BorderStyle = BorderStyle.FixedSingle };
        var boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var envoyer = NewProjectForm.CreateButton(StringResources.Wu(), Envoyer);
        boutons.Controls.Add(envoyer);
        Controls.Add(texte);
        Controls.Add(boutons);
        // Ctrl+Enter sends; a plain Enter writes a new line.
        texte.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && e.Control)
            {
                e.SuppressKeyPress = true;
                Envoyer();
            }
        };
    }

    private void Envoyer()
    {
        string consigne = texte.Text.Trim();
        if (consigne.Length == 0) return;
        Close();
        Pret?.Invoke(consigne);
    }
}
