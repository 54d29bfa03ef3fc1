using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

/// <summary>
/// <c>TextBox.PlaceholderText</c> (the grey hint shown while the box is empty), which Windows Forms
/// on .NET Framework lacks: the text is kept per box and handed to the native edit control as its
/// cue banner, again each time the control's handle is made.
/// </summary>
internal static class TextBoxPlaceholder
{
    private const int EM_SETCUEBANNER = 0x1501;
    private static readonly ConditionalWeakTable<TextBox, string> Textes = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    extension(TextBox zone)
    {
        public string PlaceholderText
        {
            get => Textes.TryGetValue(zone, out var texte) ? texte : "";
            set
            {
                bool nouvelle = !Textes.TryGetValue(zone, out _);
                Textes.Remove(zone);
                Textes.Add(zone, value ?? "");
                if (nouvelle) zone.HandleCreated += (_, _) => Appliquer(zone);
                if (zone.IsHandleCreated) Appliquer(zone);
            }
        }
    }

    private static void Appliquer(TextBox zone)
    {
        // The cue banner is a Windows edit-control message; elsewhere the text is only kept.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        SendMessage(zone.Handle, EM_SETCUEBANNER, (IntPtr)1, zone.PlaceholderText);
    }
}
