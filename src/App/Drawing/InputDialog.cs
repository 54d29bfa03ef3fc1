namespace App.Drawing;

/// <summary>Boîte de saisie simple.</summary>
internal sealed partial class InputDialog : System.Windows.Forms.Form
{
    /// <summary>
    /// Affiche une petite fenêtre de saisie. Retourne le texte, ou <c>null</c> si annulé
    /// (ou si le texte est vide et que le vide n'est pas accepté).
    /// </summary>
    /// <param name="multiligne">
    /// Affiche une zone de texte multiligne (plus grande, défilement, retours à la ligne
    /// conservés) au lieu d'une zone d'une seule ligne, pour un texte qui peut être long.
    /// <c>Entrée</c> ouvre alors un saut de ligne au lieu de valider.
    /// </param>
    public static string? ShowInputDialog(System.Windows.Forms.IWin32Window? proprietaire, string titre, string invite, string texteInitial = "", bool multiligne = false, bool videAccepte = false)
    {
        // AutoSize with GrowAndShrink lets the window follow the card panel, so no fixed size is
        // set.
        System.Windows.Forms.Form fenetre = new()
        {
            Text = titre, Icon = global::App.Planning.Palette2.Icone, Font = new Font(global::Resources.StringResources.GetString162(), 10), BackColor = global::App.Planning.Palette2.Fond, ForeColor = global::App.Planning.Palette2.Texte,
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent, AutoScaleDimensions = new SizeF(96f, 96f), AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi, AutoSize = true,
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink
        };
        try
        {
            // The label's MaximumSize reuses this width, so a long prompt wraps instead of
            // widening the auto-sized window.
            int largeur = multiligne ? 680 : 420;   // le champ le plus large de la fenêtre — on la cale dessus
            var saisie = new System.Windows.Forms.TextBox
            {
                Text = texteInitial.ReplaceLineEndings(global::Resources.StringResources.Fp()), Width = largeur, BackColor = global::App.Planning.Palette2.FondBloc, ForeColor = global::App.Planning.Palette2.Texte,
                BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle, Margin = new System.Windows.Forms.Padding(0, 4, 0, 12),
                Multiline = multiligne, AcceptsReturn = multiligne, ScrollBars = multiligne ? System.Windows.Forms.ScrollBars.Vertical : System.Windows.Forms.ScrollBars.None
            };
            if (multiligne)
            {
                saisie.Height = 300;
            }

            // Each button sets DialogResult, which closes the modal window and ends ShowDialog.
            var ok = global::App.Planning.Palette2.CreateBarButton(global::Resources.StringResources.PY(), 110, (s, e) => fenetre.DialogResult = System.Windows.Forms.DialogResult.OK);
            var annuler = global::App.Planning.Palette2.CreateBarButton(global::Resources.StringResources.GetString210(), 110, (s, e) => fenetre.DialogResult = System.Windows.Forms.DialogResult.Cancel);
            var boutons = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, Margin = System.Windows.Forms.Padding.Empty };
            boutons.Controls.AddRange(new System.Windows.Forms.Control[] { ok, annuler });

            var carte = new System.Windows.Forms.FlowLayoutPanel
            {
                FlowDirection = System.Windows.Forms.FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new System.Windows.Forms.Padding(16)
            };
            carte.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                new System.Windows.Forms.Label { Text = invite, AutoSize = true, MaximumSize = new Size(largeur, 0) }, saisie, boutons
            });
            fenetre.Controls.Add(carte);
            if (!multiligne)
            {
                // Escape still cancels in both modes through CancelButton, while Enter only
                // submits in single-line mode.
                fenetre.AcceptButton = ok;   // ligne unique : Entrée valide — avec multiligne, Entrée doit garder son retour à la ligne
            }

            // Focus and caret placement wait for Shown because the controls only take focus once
            // the window is visible.
            fenetre.Shown += (s, e) =>
            {
                saisie.Focus();
                saisie.SelectionStart = saisie.TextLength;
                saisie.ScrollToCaret();   // curseur en fin de texte, visible même pour un long texte
            };
            fenetre.CancelButton = annuler;

            // Trim is applied both to the emptiness check and to the returned text, so surrounding
            // spaces and line breaks are never returned; with videAccepte false, blank or
            // whitespace-only input gives null like Cancel.
            return fenetre.ShowDialog(proprietaire) == System.Windows.Forms.DialogResult.OK && (videAccepte || saisie.Text.Trim() != global::Resources.StringResources.GetString138())
                ? saisie.Text.Trim() : null;
        }
        finally
        {
            // The dialog is built inside this method and disposed here on every path, including
            // when ShowDialog or a control setup throws, so the returned value is a plain string
            // copied out before disposal.
            fenetre?.Dispose();
        }
    }
}
