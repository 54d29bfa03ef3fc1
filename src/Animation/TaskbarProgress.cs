using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Animation;

/// Barre de progression native de la barre des tâches Windows.
internal static class TaskbarProgress
{
    /// <summary>
    /// Only the idle and scrolling states are named here; they are the integers passed to
    /// SetProgressState.
    /// </summary>
    private const int SansProgression = 0, Defilement = 1;
    private static INativeTaskbar? barre;
    private static bool? dernier;

    /// Oublie le dernier état affiché.
    public static void Reset()
    {
        // A null value means no state was recorded, so the next call cannot be treated as a repeat
        // of the previous one.
        dernier = null;
    }

    /// <summary>
    /// Shows the indeterminate (scrolling) state on the window's taskbar button while work runs,
    /// and clears it when idle. A repeat of the last state is skipped. Where the native taskbar
    /// object is not available (another system), nothing is shown.
    /// </summary>
    public static void SetBusy(Form fenetre, bool occupe)
    {
        if (dernier == occupe || !fenetre.IsHandleCreated) return;
        dernier = occupe;
        try
        {
            if (barre == null)
            {
                Type? type = Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090"));
                if (type == null) return;
                barre = (INativeTaskbar)Activator.CreateInstance(type)!;
                barre.InitializeTaskbar();
            }
            barre.SetProgressState(fenetre.Handle, occupe ? Defilement : SansProgression);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or NotSupportedException or TypeLoadException or MissingMethodException or System.Reflection.TargetInvocationException)
        {
            barre = null;
        }
    }

    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INativeTaskbar
    {
        void InitializeTaskbar();
        void AddTab(nint fenetre);
        void DeleteTab(nint fenetre);
        void ActivateTab(nint fenetre);
        void SetThumbnail(nint fenetre);
        /// <summary>
        /// The flag is marshalled as a 4-byte Win32 BOOL rather than a one-byte bool, to match the
        /// native signature.
        /// </summary>
        void MarkFullscreen(nint fenetre, [MarshalAs(UnmanagedType.Bool)] bool pleinEcran);
        void SetProgressValue(nint fenetre, ulong fait, ulong total);
        void SetProgressState(nint fenetre, int etat);
    }
}
