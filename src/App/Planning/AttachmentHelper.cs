using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using AiSelection;
using Animation;

namespace App.Planning
{
    static class AttachmentHelper {
        static readonly string[] ExtensionsImage = ["" /* clé I18n D.z.0A */, "" /* clé I18n D.z.0B */, "" /* clé I18n D.z.0C */, "" /* clé I18n D.z.0D */, "" /* clé I18n D.z.0E */, "" /* clé I18n D.z.0F */, "" /* clé I18n D.z.0G */, "" /* clé I18n D.z.0H */, "" /* clé I18n D.z.0I */, "" /* clé I18n D.z.0J */, "" /* clé I18n D.z.0K */, "" /* clé I18n D.z.0L */];
        static readonly string[] ExtensionsVideo = ["" /* clé I18n D.z.0M */, "" /* clé I18n D.z.0N */, "" /* clé I18n D.z.0O */, "" /* clé I18n D.z.0P */, "" /* clé I18n D.z.0Q */, "" /* clé I18n D.z.0R */, "" /* clé I18n D.z.0S */, "" /* clé I18n D.z.0T */, "" /* clé I18n D.z.0U */];
        static readonly string[] ExtensionsBinaires = ["" /* clé I18n D.z.0V */, "" /* clé I18n D.z.0W */, "" /* clé I18n D.z.0X */, "" /* clé I18n D.z.0Y */, "" /* clé I18n D.z.0Z */, "" /* clé I18n D.z.0a */, "" /* clé I18n D.z.0b */, "" /* clé I18n D.z.0c */, "" /* clé I18n D.z.0d */, "" /* clé I18n D.z.0e */, "" /* clé I18n D.z.0f */, "" /* clé I18n D.z.0g */, "" /* clé I18n D.z.0h */, "" /* clé I18n D.z.0i */, "" /* clé I18n D.z.0j */, "" /* clé I18n D.z.0k */, "" /* clé I18n D.z.0l */, "" /* clé I18n D.z.0m */, "" /* clé I18n D.z.0n */, "" /* clé I18n D.z.0o */, "" /* clé I18n D.z.0p */, "" /* clé I18n D.z.0q */];
        public const int TexteLong = 4000;
        public const long TailleMax = 26214400; // 25 Mio : borne d'un fichier pièce jointe
        const string EnTete = "Pièces jointes par l'utilisateur (";
        public static bool IsImageFile(string chemin) => ExtensionsImage.Contains(Path.GetExtension(chemin).ToLowerInvariant());
        public static bool IsVideoFile(string chemin) => ExtensionsVideo.Contains(Path.GetExtension(chemin).ToLowerInvariant());
        static bool IsReadableAsText(string chemin) => !IsVideoFile(chemin) && !ExtensionsBinaires.Contains(Path.GetExtension(chemin).ToLowerInvariant());

        static string CreateAttachmentPath(string nom)
        {
            var dossier = Path.Combine(AppPaths.Pieces, DateTime.Now.ToString("" /* clé I18n D.z.0s */));
            Directory.CreateDirectory(dossier);
            // Each character that is invalid in a file name becomes an underscore, so a pasted
            // name cannot escape the dated folder.
            var nomPropre = new string([.. nom.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)]);
            var chemin = Path.Combine(dossier, DateTime.Now.ToString("" /* clé I18n D.z.0t */) + "" /* clé I18n D.z.0u */ + nomPropre);
            int numero = 2;
            // A file that already exists with that name is never overwritten; the counter starts
            // at 2, so the second copy gets the suffix 2 before its extension.
            while (File.Exists(chemin))
            {
                chemin = Path.Combine(dossier, DateTime.Now.ToString("" /* clé I18n D.z.0t */) + "" /* clé I18n D.z.0u */ + Path.GetFileNameWithoutExtension(nomPropre) + "" /* clé I18n D.z.0u */ + numero + Path.GetExtension(nomPropre));
                numero++;
            }
            return chemin;
        }
        public static string SaveCapture(Image image, string nom = "capture.png") { var chemin = CreateAttachmentPath(nom); image.Save(chemin, ImageFormat.Png); return chemin; }
        public static string SaveTextToTemp(string texte, string nom = "texte_colle.txt") { var chemin = CreateAttachmentPath(nom); File.WriteAllText(chemin, texte); return chemin; }
        public static string PrepareAttachment(string chemin, long tailleMax = TailleMax)
        {
            // Folders and files already under the attachments root are returned unchanged, so
            // preparing the same path twice never makes a second copy.
            if (Directory.Exists(chemin) || Path.GetFullPath(chemin).StartsWith(Path.GetFullPath(AppPaths.Pieces), StringComparison.OrdinalIgnoreCase)) return chemin;
            // Files above the cap are not copied and the original path is passed on.
            if (new FileInfo(chemin).Length > tailleMax) return chemin;                           // Trop gros : on le transmet tel quel, sans copie
            if (ImageTools.IsConvertible(chemin))
            {
                var png = CreateAttachmentPath(Path.GetFileNameWithoutExtension(chemin) + "" /* clé I18n D.z.0x */);
                // If conversion fails, the code falls through to a plain copy of the original.
                if (ImageTools.SaveAsPng(chemin, png)) return png;
            }
            var copie = CreateAttachmentPath(Path.GetFileName(chemin));
            File.Copy(chemin, copie);
            var extension = Path.GetExtension(copie).ToLowerInvariant();
            if (extension is "" /* clé I18n D.z.0y */ or "" /* clé I18n D.z.0z */ or "" /* clé I18n D.z.0A1 */) ImageTools.ApplyExifRotation(copie);
            return copie;
        }
        public static string BuildAttachmentHeader(IReadOnlyList<string> chemins)
        {
            var fichiers = chemins.Where(c => File.Exists(c) || Directory.Exists(c)).ToList();
            if (fichiers.Count == 0) return "";
            var documents = fichiers.Any(c => File.Exists(c) && !IsImageFile(c) && !IsReadableAsText(c)) ? "" /* clé I18n D.z.0A2 */ : "";
            // Folders count as large because their size is not measured here.
            var volumineux = fichiers.Any(c => Directory.Exists(c) || File.Exists(c) && new FileInfo(c).Length > TailleMax) ? "" /* clé I18n D.z.0A3 */ : "";
            return EnTete + string.Join("" /* clé I18n D.z.0A4 */, fichiers.Select(c => "" /* clé I18n D.z.0B2 */ + c)) + documents + volumineux;
        }
        public static (string Texte, List<string> Fichiers) ExtractFileReferences(string message)
        {
            var fichiers = new List<string>();
            var texte = message;
            var position = message.LastIndexOf("" /* clé I18n D.z.0B1 */, StringComparison.Ordinal);           // Pieces jointes declarees en fin de message par l'app
            if (position >= 0)
            {
                texte = message[..position].TrimEnd();
                // The first line holds the header itself; entries are read only while lines keep
                // the list prefix, and the first line without it ends the list.
                foreach (var ligne in message[position..].Trim().Split('\n').Skip(1))
                {
                    if (!ligne.StartsWith("" /* clé I18n D.z.0B2 */, StringComparison.Ordinal)) break;
                    // The two-char list prefix is dropped before trimming.
                    fichiers.Add(ligne[2..].Trim());
                }
            }
            string racine = AppPaths.Pieces;
            for (var debut = texte.IndexOf(racine, StringComparison.OrdinalIgnoreCase); debut >= 0; debut = texte.IndexOf(racine, debut + racine.Length, StringComparison.OrdinalIgnoreCase))
            {
                // The path ends at whitespace or at a quote, backtick, asterisk, bracket or
                // guillemet, so a path wrapped in markdown or prose is cut before the wrapper;
                // trailing sentence punctuation is stripped on the next line.
                int fin = debut + racine.Length; while (fin < texte.Length && !char.IsWhiteSpace(texte[fin]) && texte[fin] is not ('"' or '`' or '*' or '(' or ')' or '[' or ']' or '«' or '»')) fin++;
                var candidat = texte[debut..fin].TrimEnd('.', ',', ';', ':', '!', '?', '\'');
                if (File.Exists(candidat)) fichiers.Add(candidat);
            }
            // Both sources may name the same file, so entries are deduplicated case-insensitively
            // and any path that no longer exists is dropped.
            return (texte, fichiers.Where(f => File.Exists(f) || Directory.Exists(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        }
        public static string ReadTextTruncated(string chemin, int longueurMax)
        {
            var texte = File.ReadAllText(chemin);
            // A NUL char within the first 8000 chars marks the file as binary, and the caller gets
            // null instead of text.
            if (texte.AsSpan(0, Math.Min(texte.Length, 8000)).Contains('\0')) return null;
            // With longueurMax 4000 and a 10000-char text, the first 4000 chars are kept and the
            // suffix reports the 6000 dropped chars.
            return texte.Length <= longueurMax ? texte : texte[..longueurMax] + "" /* clé I18n D.z.0B3 */ + (texte.Length - longueurMax) + "" /* clé I18n D.z.0B3 (suite) */;
        }
        public static string ImageToDataUri(string chemin)
        {
            Image image;
            try { using (var flux = File.OpenRead(chemin)) using (var source = Image.FromStream(flux)) image = new Bitmap(source); }
            catch (ArgumentException) { var extension = Path.GetExtension(chemin).TrimStart('.').ToLowerInvariant(); return "" /* clé I18n D.z.0B4 */ + (extension is "" /* clé I18n D.z.0B5 */ ? "" /* clé I18n D.z.0B6 */ : extension) + "" /* clé I18n D.z.0B7 */ + Convert.ToBase64String(File.ReadAllBytes(chemin)); }
            using (image)
            {
                // Scale is capped at 1 so small images are never enlarged; a 3136x2000 image gets
                // 1568/3136 = 0.5 and becomes 1568x1000.
                double echelle = Math.Min(1, 1568.0 / Math.Max(image.Width, image.Height));
                // Math.Max(1, ...) keeps each side at least one pixel when a very thin image would
                // round down to zero.
                using var reduite = new Bitmap(Math.Max(1, (int)(image.Width * echelle)), Math.Max(1, (int)(image.Height * echelle)));
                using (var graphique = Graphics.FromImage(reduite)) { graphique.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; graphique.DrawImage(image, 0, 0, reduite.Width, reduite.Height); }
                using var tampon = new MemoryStream();
                reduite.Save(tampon, ImageFormat.Png);
                // PNG is kept while the encoded size is at most 3500000 bytes; above that the same
                // reduced bitmap is re-encoded as JPEG at quality 85.
                if (tampon.Length <= 3500000) return "" /* clé I18n D.z.0B8 */ + Convert.ToBase64String(tampon.ToArray());
                // The stream is emptied so the JPEG bytes do not follow the rejected PNG bytes.
                tampon.SetLength(0);
                var EncodeurJpeg = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
                using var Encodeur = new EncoderParameters(1);
                Encodeur.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
                reduite.Save(tampon, EncodeurJpeg, Encodeur);
                return "" /* clé I18n D.z.0B9 */ + Convert.ToBase64String(tampon.ToArray());
            }
        }
        public static string JoinFileNames(IEnumerable<string> chemins) => string.Join("" /* clé I18n D.z.0C2 */, chemins.Select(StripTimestampPrefix));
        /// <summary>
        /// Removes a six-digit prefix followed by an underscore, so a name like 123456_note.txt is
        /// shown as note.txt; names of seven chars or fewer are kept whole.
        /// </summary>
        public static string StripTimestampPrefix(string chemin) { var nom = Path.GetFileName(chemin); return nom.Length > 7 && nom[6] == '_' && nom[..6].All(char.IsAsciiDigit) ? nom[7..] : nom; }
        public static void EnableDropTarget(Control controle, SpellCheckTextBox cible, Func<SpellCheckTextBox> active = null)
        {
            // When elevated, WM_DROPFILES is taken on the native handle instead, and AllowDrop is
            // left off below.
            if (AdminElevation.Actif) new ControlHandleWatcher(controle, () => active?.Invoke() ?? cible);
            SpotlightOverlay.TrackControl(controle, cible);
            Configurer(controle);
            void Configurer(Control element) // Recursif
            {
                // The target box and attachment panels keep their own drop and paste handling, so
                // neither they nor their children are wired.
                if (element == cible || element is AttachmentPanel) return;
                // Controls added later get the same handlers through this event.
                element.ControlAdded += (object sender, ControlEventArgs e) => { if (e.Control != null) Configurer(e.Control); }; // Brique chargee en cours de session
                foreach (Control enfant in element.Controls) Configurer(enfant);
                // Editable text boxes keep their native paste; only their children have been wired
                // just above.
                if (element is TextBoxBase TextBox && !TextBox.ReadOnly) return;
                element.AllowDrop = !AdminElevation.Actif;
                element.DragEnter += (object sender, DragEventArgs e) => e.Effect = AttachmentPanel.CanDrop(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
                element.DragDrop += (object sender, DragEventArgs e) => { var zone = active?.Invoke() ?? cible; zone.PasteData(e.Data); zone.Focus(); };
                element.KeyDown += (object sender, KeyEventArgs e) =>
                {
                    // Ctrl+V and Shift+Insert send the paste to the active box, or to the target
                    // box when no selector is given or it returns null.
                    if (e.Control && e.KeyCode == Keys.V || e.Shift && e.KeyCode == Keys.Insert) { e.Handled = e.SuppressKeyPress = true; var zone = active?.Invoke() ?? cible; zone.Focus(); zone.Paste(); }
                };
            }
        }
        sealed class ControlHandleWatcher : System.Windows.Forms.NativeWindow
        {
            const int WM_DROPFILES = 0x0233;
            readonly Func<SpellCheckTextBox> cible;
            public ControlHandleWatcher(Control controle, Func<SpellCheckTextBox> fournisseur) 
            { 
                // The window handle is re-attached whenever the control recreates it and released
                // when it is destroyed.
                var racine = controle; cible = fournisseur; controle.HandleCreated += (_, _) => Attach(racine); controle.HandleDestroyed += (_, _) => ReleaseHandle();
                if (controle.IsHandleCreated) Attach(controle);
            }
            void Attach(Control controle) { if (Handle != IntPtr.Zero) ReleaseHandle(); AssignHandle(controle.Handle); SpellCheckTextBox.AllowFileDrop(controle.Handle); }
            /// <summary>
            /// Drops are ignored if the box is disposed; every other message goes to the base
            /// handler.
            /// </summary>
            protected override void WndProc(ref Message message) { if (message.Msg == WM_DROPFILES && cible() is { IsDisposed: false } zone) zone.HandleDropFiles(message.WParam); else base.WndProc(ref message); }
        }
    }
}
