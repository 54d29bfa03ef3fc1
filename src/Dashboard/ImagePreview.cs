namespace App.Planning;

/// <summary>Une image jointe montrée en grand, ajustée à l'écran ; un clic ou Échap la ferme.</summary>
internal static class ImagePreview
{
    public static void ShowPreview(IWin32Window? proprietaire, string chemin)
    {
        Image image;
        try
        {
            // The file is copied into a separate Bitmap so the source can be disposed at once.
            // GDI+ keeps a file locked for as long as an Image loaded from it is alive.
            using var source = Image.FromFile(chemin);
            image = new Bitmap(source);
        }
        catch (Exception ex) when (ex is IOException or OutOfMemoryException or ArgumentException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, false);
            return;
        }
        var ecran = Screen.FromPoint(Cursor.Position).WorkingArea;
        // The scale fits the image in 90% of the working area of the screen under the cursor, and
        // k ≤ 1 means it is never enlarged. For example, 4000×3000 on 1920×1040 gives
        // min(1728/4000, 936/3000) = 0.312, so the window is 1248×936.
        double k = Math.Min(1, Math.Min(ecran.Width * 0.9 / image.Width, ecran.Height * 0.9 / image.Height));
        using var fenetre = new Form
        {
            Text = Path.GetFileName(chemin),
            FormBorderStyle = FormBorderStyle.FixedToolWindow,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(Math.Max(1, (int)(image.Width * k)), Math.Max(1, (int)(image.Height * k))),
            BackColor = Palette2.Fond,
            KeyPreview = true,
            ShowInTaskbar = false,
        };
        var vue = new PictureBox { Dock = DockStyle.Fill, Image = image, SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand };
        vue.Click += delegate { fenetre.Close(); };
        fenetre.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) fenetre.Close(); };
        fenetre.Controls.Add(vue);
        // The PictureBox does not dispose its Image, so the copy made above is released here.
        fenetre.FormClosed += delegate { image.Dispose(); };
        if (proprietaire is null) fenetre.ShowDialog(); else fenetre.ShowDialog(proprietaire);
    }
}
