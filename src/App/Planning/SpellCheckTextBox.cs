using System.Runtime.InteropServices;
using System.Text;
using AiSelection;

namespace App.Planning;

/// <summary>
/// Zone de saisie des messages : le texte, plus sa bande de pièces jointes (<see cref="Pieces"/>).
/// Coller ou déposer des fichiers ou une image les joint au lieu d'écrire leur nom ; un texte
/// collé s'écrit à la place de la sélection.
/// </summary>
internal class SpellCheckTextBox : TextBox
{
    private const int WM_PASTE = 0x0302;
    private const int WM_DROPFILES = 0x0233;
    private const int WM_COPYDATA = 0x004A;
    private const int WM_COPYGLOBALDATA = 0x0049;
    private const uint MSGFLT_ALLOW = 1;

    /// <summary>La bande des fichiers joints au message.</summary>
    public AttachmentPanel Pieces { get; } = new();

    /// <summary>L'indication grisée montrée tant que la zone est vide.</summary>
    public string Aide
    {
        get => this.PlaceholderText;
        set => this.PlaceholderText = value ?? "";
    }

    /// <summary>Taille de la police du texte, en points.</summary>
    public float TailleTexte
    {
        get => Font.Size;
        set => Font = new Font(Font.FontFamily, value, Font.Style);
    }

    /// <summary>Au-delà de cette taille (en octets), un fichier joint est transmis sans copie.</summary>
    public long TailleMaxPieces { get; set; } = AttachmentHelper.TailleMax;

    public SpellCheckTextBox()
    {
        AllowDrop = true;
        DragEnter += (_, e) => e.Effect = AttachmentPanel.CanDrop(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += (_, e) => { PasteData(e.Data); Focus(); };
        Disposed += delegate { if (Pieces.Parent is null) Pieces.Dispose(); };
    }

    /// <summary>
    /// Colle un contenu : des fichiers et une image vont dans les pièces jointes, un texte
    /// s'écrit à la place de la sélection.
    /// </summary>
    public void PasteData(IDataObject? donnees)
    {
        if (donnees is null) return;
        if (donnees.GetDataPresent(DataFormats.FileDrop) && donnees.GetData(DataFormats.FileDrop) is string[] fichiers)
        {
            Joindre(fichiers);
            return;
        }
        if (donnees.GetDataPresent(DataFormats.Bitmap) && donnees.GetData(DataFormats.Bitmap) is Image image)
        {
            Pieces.AddPaths([() => AttachmentHelper.SaveCapture(image)]);
            return;
        }
        if (donnees.GetDataPresent(DataFormats.UnicodeText) && donnees.GetData(DataFormats.UnicodeText) is string texte)
            SelectedText = texte;
    }

    /// <summary>Les fichiers d'un WM_DROPFILES (fenêtre élevée, où le glisser-déposer OLE n'arrive pas).</summary>
    public void HandleDropFiles(IntPtr depot)
    {
        try
        {
            uint nombre = DragQueryFile(depot, 0xFFFFFFFF, null, 0);
            var fichiers = new List<string>();
            for (uint i = 0; i < nombre; i++)
            {
                var nom = new StringBuilder((int)DragQueryFile(depot, i, null, 0) + 1);
                DragQueryFile(depot, i, nom, (uint)nom.Capacity);
                fichiers.Add(nom.ToString());
            }
            Joindre(fichiers);
        }
        finally { DragFinish(depot); }
    }

    /// <summary>
    /// Laisse la fenêtre recevoir des fichiers déposés depuis l'Explorateur même quand le programme
    /// tourne élevé (le filtre de messages de Windows les bloquerait).
    /// </summary>
    public static void AllowFileDrop(IntPtr fenetre)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        foreach (int message in new[] { WM_DROPFILES, WM_COPYDATA, WM_COPYGLOBALDATA })
            ChangeWindowMessageFilterEx(fenetre, message, MSGFLT_ALLOW, IntPtr.Zero);
        DragAcceptFiles(fenetre, true);
    }

    protected override void WndProc(ref Message m)
    {
        // A paste of files or of an image becomes attachments; plain text keeps the native paste.
        if (m.Msg == WM_PASTE && Clipboard.GetDataObject() is { } presse
            && (presse.GetDataPresent(DataFormats.FileDrop) || presse.GetDataPresent(DataFormats.Bitmap)))
        {
            PasteData(presse);
            return;
        }
        base.WndProc(ref m);
    }

    private void Joindre(IEnumerable<string> fichiers) =>
        Pieces.AddPaths(fichiers.Select<string, Func<string>>(fichier => () => AttachmentHelper.PrepareAttachment(fichier, TailleMaxPieces)).ToList());

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "DragQueryFileW")]
    private static extern uint DragQueryFile(IntPtr hDrop, uint iFile, StringBuilder? lpszFile, uint cch);

    [DllImport("shell32.dll")]
    private static extern void DragFinish(IntPtr hDrop);

    [DllImport("shell32.dll")]
    private static extern void DragAcceptFiles(IntPtr hWnd, bool fAccept);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, int message, uint action, IntPtr pChangeFilterStruct);
}
