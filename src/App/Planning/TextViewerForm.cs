/*
 * Shows a title and a block of read-only text in an 820 by 640 window centred on its parent, with
 * colours and icon taken from Palette2.
 */
namespace App.Planning;

// Fenêtre de texte aux couleurs de l'appli, pour le thème sombre.
internal sealed class TextViewerForm : global::System.Windows.Forms.Form
{
	/// <summary>
	/// texte must not be null, because ReplaceLineEndings is called on it directly.
	/// </summary>
	public TextViewerForm(string titre, string texte)
	{
		this.Text = titre;
		this.Icon = Palette2.Icone;
		this.Size = new global::System.Drawing.Size(820, 640);
		this.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterParent;
		this.BackColor = Palette2.Fond;
		this.Controls.Add(new global::System.Windows.Forms.TextBox
		{
			// Docking to Fill makes the text box fill the form and resize with it.
			Dock = global::System.Windows.Forms.DockStyle.Fill,
			Multiline = true,
			ReadOnly = true,
			ScrollBars = global::System.Windows.Forms.ScrollBars.Vertical,
			BorderStyle = global::System.Windows.Forms.BorderStyle.None,
			BackColor = Palette2.FondBloc,
			ForeColor = Palette2.Texte,
			Font = new global::System.Drawing.Font(global::Resources.StringResources.GetString162(), 10.5f),
			Text = texte.ReplaceLineEndings(global::Resources.StringResources.Fp()),
		});
	}
}
