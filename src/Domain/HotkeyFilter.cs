/*
 * Intercepts keyboard messages application-wide before any control handles them, in order to drive
 * dictation into text boxes and spoken reading. Key-down messages are merged with the current
 * modifier state and compared with combos parsed from the settings strings. Those settings are
 * cached and reloaded at most every two seconds. In push-to-talk mode, releasing the dictation key
 * ends recording. The speech key stops playback that is already running; otherwise it reads a
 * selection, a hit-tested chat line or the text under the mouse.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Animation;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Domain;

/// <summary>
/// Raccourcis clavier de l'application, via un IMessageFilter : détecte les
/// combos de touches (dictée, lecture vocale) avant que les contrôles ne les
/// traitent. Réglages relus au plus toutes les 2 s. Mode push-to-talk : appui =
/// démarre, appui répété ignoré (autorepeat, swallowé aussi), relâchement = arrête.
/// </summary>
sealed class HotkeyFilter : IMessageFilter
{
    const int WmKeyDown = 0x0100, WmSysKeyDown = 0x0104, WmKeyUp = 0x0101, WmSysKeyUp = 0x0105;

    /// <summary>
    /// Supplies the settings until the first key-down reload fills the cache in `reglages`;
    /// `Reglages()` prefers that cache.
    /// </summary>
    readonly Func<AppSettings> config;
    AppSettings? reglages;
    [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
    private static extern IntPtr WindowFromPoint(Point p);

    /// <summary>"Ctrl+Alt+K" → Keys combiné (Ctrl/Alt/Shift + touche) ; Keys.None si invalide.</summary>
    public static Keys ParseHotkey(string texte)
    {
        var total = Keys.None;
        foreach (var partie in texte.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0))
            total |= partie.ToLowerInvariant() switch
            {
                var ctrl when ctrl == StringResources.BNn() || ctrl == StringResources.bcJ() => Keys.Control,
                var altNom when altNom == StringResources.BNO() || altNom == StringResources.bcj() => Keys.Alt,
                var shift when shift == StringResources.bcK() => Keys.Shift,
                var autre => Enum.TryParse(autre, true, out Keys k) ? k : Keys.None,
            };
        // A combo with no key code is rejected, so "Ctrl+Alt" alone gives Keys.None. An
        // unrecognised part contributes nothing, so "Ctrl+Foo" leaves only Control and is also
        // rejected.
        return (total & Keys.KeyCode) == Keys.None ? Keys.None : total;
    }

    public static string FormatHotkey(Keys combo)
    {
        var parties = new List<string>();
        if (combo.HasFlag(Keys.Control)) parties.Add(StringResources.bck());
        if (combo.HasFlag(Keys.Alt)) parties.Add(StringResources.bcL());
        if (combo.HasFlag(Keys.Shift)) parties.Add(StringResources.bcl());
        parties.Add((combo & Keys.KeyCode).ToString());
        return string.Join(StringResources.aNt(), parties);
    }

    /// <summary>
    /// MinValue makes the first key-down always reload the settings.
    /// </summary>
    DateTime relu = DateTime.MinValue;

    public HotkeyFilter(Func<AppSettings> r) { config = r; }

    AppSettings Reglages() => reglages ?? config();

    public bool PreFilterMessage(ref Message m)
    {
        // Fin d'enregistrement au relâchement de la touche dictée (push-to-talk).
        if (m.Msg is WmKeyUp or WmSysKeyUp)
        {
            // Only a release aimed at a text box while recording can end dictation; every other
            // key-up passes through.
            if (!Dictation.EnEnregistrement || Control.FromChildHandle(m.HWnd) is not TextBoxBase relACible)
                return false;
            // Key-up reads the settings afresh instead of using the two-second cache.
            var relCfg = AppSettings.LoadSettings();
            // Only the low 16 bits of the key code are compared, because key-up reports the bare
            // virtual key. For example, with "Ctrl+Alt+K", releasing K alone ends dictation
            // whatever modifiers are still held.
            if (relCfg.DicteeMode == StringResources.ou() // push-to-talk : stop au relâchement
                && ParseHotkey(relCfg.DicteeTouche) is var relKeys && relKeys != Keys.None
                && ((int)m.WParam & 0xFFFF) == ((int)relKeys & 0xFFFF))
            {
                Dictation.EndDictation(relACible);
                return true; // swallower : éviter qu'un autre contrôle l'interprète
            }
            return false;
        }
        if (m.Msg != WmKeyDown && m.Msg != WmSysKeyDown) return false;

        // If K is pressed while Ctrl is held, this gives Keys.K | Keys.Control, the same form that
        // ParseHotkey returns.
        var alt = (Keys)(int)m.WParam | Control.ModifierKeys;
        // Bit 30 of lParam is set when the key was already down, which marks an autorepeat.
        var repetition = ((long)m.LParam & (1L << 30)) != 0;

        // Ctrl+V maintenu : autorépétition swallowée.
        if (repetition && alt == (Keys.Control | Keys.V))
            return true;
        // A combo without Ctrl or Alt is never matched, so a setting such as "Shift+F9" has no
        // effect.
        if (!alt.HasFlag(Keys.Control) && !alt.HasFlag(Keys.Alt))
            return false;

        if (DateTime.Now - relu > TimeSpan.FromSeconds(2))
        {
            reglages = AppSettings.LoadSettings();
            relu = DateTime.Now;
        }
        Func<AppSettings> cfg = Reglages;

        var focus = Control.FromChildHandle(m.HWnd);
        // Text boxes whose Tag equals this resource string are left out of both hotkeys.
        if (focus is TextBox && focus.Tag is string tagA && tagA == StringResources.azq()) return false;

        var combo = ParseHotkey(cfg().DicteeTouche);
        if (combo != Keys.None && alt == combo
            && focus is TextBoxBase cible && !cible.ReadOnly)
        {
            // Autorépétition (touche maintenue) ou push-to-talk déjà en cours :
            if (repetition || (cfg().DicteeMode == StringResources.ou() && Dictation.EnEnregistrement))
                return true;

            // The key is swallowed after dictation starts, so the text box never receives it.
            Dictation.StartDictation(cible, cfg, _ => { }, true, null, null, false, null, null, null, false);
            return true;
        }

        // Touche de lecture vocale : arrête la lecture en cours, sinon lit la
        // sélection ou le texte sous le curseur.
        combo = ParseHotkey(cfg().VoixTouche);
        // Any key-down that matches neither combo reaches the control unchanged.
        if (combo == Keys.None || alt != combo)
            return false;
        if (repetition)
            return true;

        // The control under the mouse pointer can differ from the focused one, and both are
        // searched for a chat panel.
        var sousCurseur = Control.FromChildHandle(WindowFromPoint(Cursor.Position));
        var panneau = ChatPanel.FindOwnerPanel(sousCurseur) ?? ChatPanel.FindOwnerPanel(focus);
        // While speech is playing, the key only stops it, through the panel when one was found.
        if (SpeechPlayer.EnLecture)
        {
            if (panneau != null) panneau.ReadAloud(null, null);
            else SpeechPlayer.StopSpeech();
            return true;
        }

        // Sources are tried in order: selection in the focused control, selection under the
        // cursor, the chat line under the cursor, then the text at the cursor point.
        var texte = SelectionDe(focus) ?? SelectionDe(sousCurseur);
        int? ligne = null;
        if (texte == null && panneau?.HitTestLine(Cursor.Position) is { } touche)
        {
            ligne = touche.Item1;
            texte = touche.Item2;
        }
        texte ??= ContextMenuFilter.GetTextAtPoint(sousCurseur, Cursor.Position);
        // When there is nothing to read, the key is not swallowed.
        if (string.IsNullOrWhiteSpace(texte))
            return false;

        if (panneau != null) panneau.ReadAloud(texte, ligne);
        else SpeechPlayer.ToggleSpeak(focus?.FindForm(), texte, cfg);
        return true;
    }

    /// <summary>Texte sélectionné dans le contrôle ou l'un de ses parents (null si aucun).</summary>
    private static string? SelectionDe(Control? depart)
    {
        // Walks up the parent chain, and the first control with a selection wins.
        for (var c = depart; c != null; c = c.Parent)
        {
            if (c is TextBoxBase zone && zone.SelectionLength > 0)
                return zone.SelectedText;
            if (c is PanelBase planche && planche.Selection is { Length: > 0 } selPlanche)
                return selPlanche;
            // A chat panel's selection is accepted whenever it is non-null, unlike the other two
            // cases, which also require a length.
            if (c is ChatPanel chat && chat.Selection is { } selChat)
                return selChat;
        }
        return null;
    }
}
