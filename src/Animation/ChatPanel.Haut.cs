/*
 * Builds and handles the chat panel's header controls, its open and close animation, and the
 * conversation it stores on disk. A right-click menu lists AI providers and models: BuildChoices
 * produces the entries and OnChoiceChanged writes the pick into the conversation. A settings
 * dropdown passes each change through ApplySetting, which saves it, updates the live components
 * and refreshes tooltips. Opening or closing runs in three steps: ComputeMovement fixes the
 * geometry, StartMovement creates an overlay surface, and the `pas` timer calls StepMovement until
 * FinishMovement tears it down. LoadMemory, Save, ResetConversation and RestoreErased share the
 * `memoire`, `fichier` and `memoireLue` fields and keep them in step with the log file.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using AiSelection;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;
using Ligne = IdeaBoard2.TranscriptView.Ligne;

namespace Animation;

internal sealed partial class ChatPanel : Panel
{

    /// <summary>
    /// Produces one menu entry per provider and model, with each provider's entries kept together
    /// so the menu can put a separator between groups; a null model id on an entry means the
    /// provider's resolved model.
    /// </summary>
    internal List<ChoixMenu> BuildChoices(AppSettings settings, Project? projet)
    {
        List<ChoixMenu> choices = new();
        // In OpenRouter mode every provider except Claude is listed with its full model catalogue.
        // Models whose IdJetons matches the resource string get a null id. The method returns
        // early and skips the per-provider resolution below.
        if (settings.OpenRouter)
        {
            foreach (AiProvider provider in ModelRouter.Toutes.Where(static provider => provider != AiProvider.Claude))
                foreach (ModeleIa model in ModelRouter.ModelsFor(provider))
                    choices.Add(model.IdJetons == StringResources.GetString679()
                        ? new ChoixMenu(provider, null, model.Nom, Translator.Translate(StringResources.GetString680()), null)
                        : new ChoixMenu(provider, model.Id, model.Nom, Translator.Translate(model.Role), null));
            return choices;
        }
        List<AiProvider> pris = ContextResolver.GetChoicesWithDefault(settings, projet);
        foreach (AiProvider provider in pris)
        {
            // Item2 of the resolved provider config is the model name this provider would use; it
            // is matched by name against the catalogue below.
            string defaut = ClaudeClient.ResolveProviderModel(ContextResolver.ResolveConfig(settings, projet, provider), StringResources.GetString679(), true).Item2;
            // Only the first provider, and only when a project is open, gets the alternate detail
            // label.
            string droit = provider == pris[0] && projet != null ? Translator.Translate(StringResources.GetString681()) : Translator.Translate(StringResources.GetString680());
            string ou = ContextResolver.GetStatus(settings, provider);
            // A catalogue is fetched only for providers ordered at or before Gemini that lack
            // ModelRouter access; other providers get an empty list and so show just the
            // resolved-model entry.
            IReadOnlyList<ModeleIa> models = (provider <= AiProvider.Gemini && !ModelRouter.HasAccess(settings, provider)) ? PlanResolver.GetAvailableModels(settings, provider) : [];
            // If the resolved name is not in the catalogue, it is still offered as a null-model
            // entry ahead of the listed models.
            if (!models.Any(x => x.Nom == defaut))
                choices.Add(new ChoixMenu(provider, null, defaut, droit, ou));
            foreach (ModeleIa model in models)
                choices.Add(model.Nom == defaut
                    ? new ChoixMenu(provider, null, model.Nom, droit, ou)
                    : new ChoixMenu(provider, model.Id, model.Nom, Translator.Translate(model.Role), ou));
        }
        return choices;
    }

    internal ContextMenuStrip BuildContextMenu()
    {
        // Settings are reloaded each time the menu opens, so the check marks match the current
        // saved choice.
        AppSettings settings = AppSettings.LoadSettings();
        Project? projet = contexte().Item1;
        var (aiCourante, modeleCourant) = VoiceAssistant.PrepareReplyForProject(settings, projet);
        List<ChoixMenu> choices = BuildChoices(settings, projet);
        // Choosing this provider with a null model is sent as a null choice, which clears the
        // stored override instead of pinning it.
        AiProvider parDefaut = settings.OpenRouter ? AiProvider.Claude : ContextResolver.GetChoicesWithDefault(settings, projet).FirstOrDefault();
        var menu = new ContextMenuStrip
        {
            ShowCheckMargin = true,
            ShowImageMargin = true,
            Font = new Font(StringResources.GetString162(), 9.5F)
        };
        List<Image> images = [];
        AiProvider? previous = null;
        foreach (ChoixMenu choice in choices)
        {
            // A separator goes in whenever the provider changes; this relies on BuildChoices
            // keeping each provider's entries together.
            if (previous != null && previous != choice.Assistant) menu.Items.Add(new ToolStripSeparator());
            previous = choice.Assistant;
            // The icon scales with the DPI but is never smaller than 16 px: at 144 DPI it is
            // 16*144/96 = 24, and at 72 DPI the computed 12 is raised to 16.
            var size = (int)Math.Max(16, Math.Round(16 * this.ScreenDpi / 96f));
            var bitmap = new Bitmap(size, size);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                ProviderIcons2.DrawIcon(graphics, choice.Assistant, new RectangleF(1, 1, size - 2, size - 2), SetupWizardForm.GetProviderColor(choice.Assistant));
            }
            images.Add(bitmap);
            var item = new ToolStripMenuItem(choice.Name)
            {
                Image = bitmap,
                Checked = choice.Assistant == aiCourante && choice.Name == modeleCourant,
                ShortcutKeyDisplayString = choice.Detail +
                    (choice.Indisponible == null ? StringResources.GetString138() : StringResources.GetString314() + Translator.Translate(StringResources.GetString682())),
                ToolTipText = choice.Indisponible,
                Tag = DarkMenuRenderer.TelQuel
            };
            ChoixMenu choisie = choice;
            item.Click += (_, _) => OnChoiceChanged(choisie.Modele == null && choisie.Assistant == parDefaut
                ? null
                : new VoiceAssistant.ChoixIa(choisie.Assistant, choisie.Modele));
            menu.Items.Add(item);
        }
        // The icon bitmaps belong to the menu and are disposed only when the menu itself is
        // disposed.
        menu.Disposed += (_, _) => images.ForEach(static image => image.Dispose());
        return menu;
    }

    private void ShowMenu()
    {
        ContextMenuStrip menu = BuildContextMenu();
        // An empty menu is disposed at once and never shown.
        if (menu.Items.Count == 0) { menu.Dispose(); return; }
        menuModeleOuvert = true;
        // The first opening is recorded by writing a timestamp to RepereChoixIa; an I/O or
        // permission failure is reported without stopping the menu.
        if (!ChoixIaVu)
        {
            choixIaVu = true;
            try { File.WriteAllText(RepereChoixIa, DateTime.Now.ToString(StringResources.GetString143())); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { ErrorReporter.Report(ex, false); }
        }
        // Closing clears the open flag, repaints the header so its highlight drops, and disposes
        // the menu, which also frees the icons.
        menu.Closed += (_, _) =>
        {
            menuModeleOuvert = false;
            entete.Invalidate();
            menu.Dispose();
        };
        entete.Invalidate();
        // The menu opens under the model area of the header, 2 scaled pixels below it.
        menu.Show(entete, new Point(zoneModele.Left, zoneModele.Bottom + Scale(2)));
    }

    internal SettingsPanel CreateSettingsPanel()
    {
        // Each call builds a new panel from freshly loaded settings. Glisse goes straight to
        // SetVolume, so dragging changes the volume live, and only a Change event saves it.
        SettingsPanel panel = new SettingsPanel(AppSettings.LoadSettings(), instantanee.Checked);
        panel.Change += ApplySetting;
        panel.Glisse += SpeechPlayer.SetVolume;
        panel.Options += EnsurePermission;
        return panel;
    }

    /// <summary>
    /// Maps a settings-panel key to a saved value and its live effect. Whether or not the key is
    /// recognised, it then reloads the settings to refresh the tooltips and any open panel.
    /// </summary>
    private void ApplySetting(string? cle, int valeur)
    {
        if (cle == StringResources.GetString683())
            instantanee.Checked = valeur == 1;
        else if (cle == StringResources.GetString684())
            AppSettings.SaveOverrides(new Dictionary<string, string>
            {
                [StringResources.GetString691()] = valeur == 1 ? StringResources.GetString217() : StringResources.GetString216(),
                [StringResources.GetString692()] = StringResources.GetString217()
            });
        else if (cle == StringResources.GetString685())
            SaveSetting(StringResources.GetString693(), valeur == 1 ? StringResources.GetString217() : StringResources.GetString216());
        else if (cle == StringResources.GetString687())
            SaveSetting(StringResources.GetString694(), (valeur + 1).ToString(CultureInfo.InvariantCulture));
        else if (cle == StringResources.GetString688())
            SaveSetting(StringResources.GetString695(), (valeur + 1).ToString(CultureInfo.InvariantCulture));
        else if (cle == StringResources.GetString689())
        {
            // Only 0 and 2 map to their own delay; any other index, including out-of-range ones,
            // gets the third value. The speed mapping below works the same way for 1 and 2.
            string delai = valeur switch { 0 => StringResources.GetString696(), 2 => StringResources.GetString697(), _ => StringResources.GetString698() };
            SaveSetting(StringResources.GetString699(), delai);
            Dictation.SetConversationDelay(delai);
            delaiVu = delai;
        }
        else if (cle == StringResources.GetString690())
        {
            string vitesse = valeur switch { 1 => StringResources.GetString700(), 2 => StringResources.GetString696(), _ => StringResources.GetString701() };
            SaveSetting(StringResources.GetString702(), vitesse);
            SpeechPlayer.SetVoice(vitesse);
            vitesseVue = vitesse;
        }
        else if (cle == StringResources.GetString686())
        {
            // Volume is stored as given, without the +1 shift used for the indexed settings.
            SaveSetting(StringResources.GetString703(), valeur.ToString(CultureInfo.InvariantCulture));
            SpeechPlayer.SetVolume(valeur);
            volumeVu = valeur;
        }
        AppSettings settings = AppSettings.LoadSettings();
        UpdateTooltips(settings);
        panneauReglages?.LoadSettings(settings, instantanee.Checked);
    }

    private void UpdateTooltips(AppSettings settings)
    {
        veilleRapide.Allume = settings.ConversationVeille;
        veilleRapide.Nouveau = !settings.ConversationVeille && !settings.ConversationVeilleVue;
        rouvreRapide.Allume = instantanee.Checked;
        rouvreRapide.EnPause = instantanee.Checked && coupe;
        // When standby is on, the tooltip text depends on whether the dictation engine matches the
        // resource value.
        string veilleTexte = settings.ConversationVeille
            ? settings.DicteeMoteur == StringResources.GetString670() ? Translator.Translate(StringResources.GetString706()) : Translator.Translate(StringResources.GetString705())
            : Translator.Translate(StringResources.GetString704());
        string airepos = !instantanee.Checked ? Translator.Translate(StringResources.GetString709()) : coupe ? Translator.Translate(StringResources.GetString708()) : Translator.Translate(StringResources.GetString707());
        veilleTexte = Translator.Translate(StringResources.GetString710()) + StringResources.GetString242() + veilleTexte;
        airepos = Translator.Translate(StringResources.GetString654()) + StringResources.GetString242() + airepos;
        string resume = SettingsPanel.BuildSummary(settings);
        // A tooltip is only set when its text differs from the current one.
        if (bulles.GetToolTip(veilleRapide) != veilleTexte) bulles.SetToolTip(veilleRapide, veilleTexte);
        if (bulles.GetToolTip(rouvreRapide) != airepos) bulles.SetToolTip(rouvreRapide, airepos);
        if (bulles.GetToolTip(reglages) != resume) bulles.SetToolTip(reglages, resume);
    }

    private void ShowSettingsMenu()
    {
        // If the gear closed the dropdown less than a second ago, this click is swallowed and the
        // timestamp reset, so that same click does not reopen the panel.
        if (DateTime.Now - fermeParEngrenage < TimeSpan.FromSeconds(1)) { fermeParEngrenage = DateTime.MinValue; return; }
        SettingsPanel panel = panneauReglages = CreateSettingsPanel();
        menuReglages = new ToolStripDropDown
        {
            Padding = Padding.Empty,
            DropShadowEnabled = false,
            AutoClose = true,
            BackColor = panel.BackColor
        };
        menuReglages.Items.Add(new ToolStripControlHost(panel)
        {
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AutoSize = false,
            Size = panel.Size
        });
        // Whenever the dropdown resizes, this panel's height is reset to its parent's height, if
        // the parent has a non-zero height.
        menuReglages.SizeChanged += (_, _) =>
        {
            int hauteur = base.Parent?.Height ?? 0;
            if (hauteur > 0 && Height != hauteur) Height = hauteur;
        };
        // Clearing panneauReglages on close stops ApplySetting from pushing values into a panel
        // that is no longer shown.
        menuReglages.Closed += (_, _) => panneauReglages = null;
        // The dropdown is anchored at the gear's top-right corner and opens upward and to the
        // left.
        menuReglages.Show(
            reglages,
            new Point(reglages.Width, 0),
            ToolStripDropDownDirection.AboveLeft);
    }

    /// <summary>
    /// A null choice clears the stored provider and model, so the default applies. With no open
    /// project the choice is kept in VoiceAssistant.ChoixSansProjet instead of a project log.
    /// </summary>
    internal void OnChoiceChanged(VoiceAssistant.ChoixIa? choix)
    {
        Project? projet = contexte().Item1;
        memoire.Ia = choix == null ? null : ModelRouter.ProviderKey(choix.Ai);
        memoire.Modele = choix?.Modele;
        if (projet == null) VoiceAssistant.ChoixSansProjet = choix;
        Save();
        // The effective model is read before and after the header refresh, and a notice is added
        // to the transcript only when it actually changed.
        var (avantIa, avantModele) = modele;
        RefreshHeaderLabel();
        var (apresIa, apresModele) = modele;
        if (apresIa != avantIa || apresModele != avantModele)
            AddMessage(StringResources.GetString666(), string.Format(Translator.Translate(StringResources.GetString711()), apresModele), null);
    }

    /// <summary>
    /// Works out the screen geometry of an animation. The bubble sits on the bottom edge of the
    /// parent's screen area at the given height. The button comes from the linked control, using
    /// Corps for a GlowButton, or else a 80×28 box placed 90 px from the shell's right edge and 20
    /// px below it, all scaled. Closing takes 480 ms and opening 640 ms.
    /// </summary>
    internal BubbleAnimation ComputeMovement(bool fermeture, int hauteur)
    {
        Control parent = Parent!;
        Rectangle ecran = parent.RectangleToScreen(parent.ClientRectangle);
        Rectangle bulle = new(ecran.Left, ecran.Bottom - hauteur, ecran.Width, hauteur);
        RectangleF coque = ContentBounds(bulle.Size);
        coque.Offset(bulle.Location);
        Control? lie = boutonLie;
        RectangleF bouton = lie != null
            ? lie.RectangleToScreen(lie is GlowButton linked ? linked.Corps : lie.ClientRectangle)
            : new RectangleF(coque.Right - Scale(90), coque.Bottom + Scale(20), Scale(80), Scale(28));
        int fin = fermeture ? 480 : 640;
        return new BubbleAnimation
        {
            Fermeture = fermeture,
            Duree = fin,
            Hauteur = hauteur,
            Bouton = bouton,
            Coque = coque,
            Bulle = bulle,
            RayonBouton = bouton.Height / 2,
            QueueX = GetScreenAnchorX()
        };
    }

    /// <summary>
    /// The overlay covers the button and the shell with a 56 px scaled margin, clipped to the
    /// virtual screen. A result under 40 scaled px in either dimension becomes Rectangle.Empty.
    /// </summary>
    internal static Rectangle GetMovementBounds(BubbleAnimation movement)
    {
        Rectangle bounds = Rectangle.Round(RectangleF.Union(movement.Bouton, movement.Coque));
        bounds.Inflate(Scale(56), Scale(56));
        bounds.Intersect(SystemInformation.VirtualScreen);
        return bounds.Width >= Scale(40) && bounds.Height >= Scale(40) ? bounds : Rectangle.Empty;
    }

    /// <summary>
    /// Order matters here: the surface exists and the stopwatch runs before the first frame is
    /// drawn at progress 0 and before the timer starts stepping.
    /// </summary>
    private void StartMovement(BubbleAnimation movement)
    {
        surface = new OverlaySurface(GetMovementBounds(movement));
        surface.Show(FindForm());
        mouvement = movement;
        movement.Montre.Start();
        surface.Render(graphics => PaintMovement(graphics, movement, 0));
        pas.Start();
    }

    private void StepMovement()
    {
        BubbleAnimation? movement = mouvement;
        // A stray tick after teardown just stops the timer.
        if (movement == null || surface == null) { pas.Stop(); return; }
        // Progress is elapsed time over the duration, capped at 1.
        double progress = Math.Min(1, movement.Montre.Elapsed.TotalMilliseconds / movement.Duree);
        // Closing shrinks the height over the first 80% of the run with an ease-in-out curve: at
        // progress 0.4 the curve gives 0.5, so half the height. Opening grows it over the first
        // 64% with an ease-out curve: at 320 of 640 ms, progress 0.5 becomes 0.78, which eases to
        // about 0.99.
        int hauteur = movement.Fermeture
            ? (int)Math.Round(movement.Hauteur * (1 - EaseInOutCubic(Math.Min(1, progress / 0.8))))
            : (int)Math.Round(movement.Hauteur * EaseOutCubic(Math.Min(1, progress / 0.64)));
        if (Height != hauteur) Height = hauteur;
        // At 0.64 the opening height is complete, so the real content is shown once, the same
        // moment PaintMovement switches to fading out the overlay.
        if (!movement.Fermeture && progress >= 0.640 && !movement.ContenuMontre)
        {
            movement.ContenuMontre = true;
            enMouvement = false;
            interieur.Visible = true;
            fil.ScrollToBottom();
            Invalidate(true);
        }
        surface.Render(graphics => PaintMovement(graphics, movement, progress));
        if (progress >= 1) FinishMovement();
    }

    private void FinishMovement()
    {
        // Finishing stops the timer and closes the overlay before the panel's final state is
        // applied. The movement is taken from the field first, so a second call does nothing after
        // the cleanup.
        pas.Stop();
        BubbleAnimation? movement = mouvement;
        mouvement = null;
        surface?.Close();
        surface?.Dispose();
        surface = null;
        enMouvement = false;
        if (movement == null) return;
        movement.Image?.Dispose();
        if (movement.Fermeture)
        {
            // A finished close hides the panel at zero height, stops standby, and restores the
            // linked button.
            Visible = false;
            Height = 0;
            veille.Stop();
            (boutonLie as GlowButton)?.Restore();
            SetReplacedVisible(false);
        }
        else
        {
            Height = movement.Hauteur;
            interieur.Visible = true;
            Invalidate();
            FocusAfterOpen();
        }
    }

    /// <summary>
    /// Draws one overlay frame. Opening has two phases: up to 0.64 the bubble grows out of the
    /// button, then it fades. Closing also has two: up to 0.24 the content image fades inside the
    /// shell, then the shell shrinks back into the button.
    /// </summary>
    internal void PaintMovement(Graphics graphics, BubbleAnimation movement, double progress)
    {
        HelperHolder aide = new() { Helper = movement };
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float rayon = Rayon;
        if (!aide.Helper.Fermeture)
        {
            if (progress < 0.640)
            {
                double montee = progress / 0.640;
                // Two trailing copies lag the main shape by 0.075 and 0.15 of the rise. Their
                // alpha falls as the rise proceeds and is halved for the farther one: at montee
                // 0.5, the near copy gets 45 and the far one 22.
                for (int trace = 2; trace >= 1; trace--)
                {
                    double retard = montee - 0.075 * trace;
                    if (retard > 0)
                        BubblePainter.Draw(graphics, ComputeBubbleBounds(retard, ref aide),
                            Lerp(aide.Helper.RayonBouton, rayon, EaseOutCubic(retard)),
                            (int)(90 * (1 - montee) / trace));
                }
                // The tail only starts growing once the rise passes 0.7 and is full at 1.0: montee
                // 0.85 gives half the tail.
                float queueMontante = Queue * (float)Math.Clamp((montee - 0.7) / 0.3, 0, 1);
                BubblePainter.Draw(graphics, ComputeBubbleBounds(montee, ref aide),
                    Lerp(aide.Helper.RayonBouton, rayon, EaseOutCubic(montee)),
                    Lerp(1, 0.35f, EaseOutCubic(montee)), 255, aide.Helper.QueueX, queueMontante);
            }
            else
            {
                // The fade runs over the last 0.36 of progress: at 0.82, (0.18/0.36) = 0.5 eases
                // to 0.875, so alpha is (int)(255*0.125) = 31.
                double fondu = EaseOutCubic((progress - 0.640) / 0.360);
                BubblePainter.Draw(graphics, aide.Helper.Coque, rayon, aide.Helper.QueueX, Queue, (int)(255 * (1 - fondu)));
            }
        }
        else if (progress < 0.240)
        {
            double effacement = progress / 0.240;
            BubblePainter.Draw(graphics, aide.Helper.Coque, rayon, 0.35f, 255, aide.Helper.QueueX, Queue);
            if (aide.Helper.Image != null)
                using (GraphicsPath chemin = BubblePainter.CreatePath(aide.Helper.Coque, rayon, aide.Helper.QueueX, Queue))
                {
                    // The content image is clipped to the bubble's outline, and its alpha is set
                    // by the color matrix to 1 minus the erase progress. The previous clip is then
                    // put back so later drawing is not clipped.
                    Region? clip = graphics.Clip;
                    graphics.SetClip(chemin, CombineMode.Intersect);
                    using ImageAttributes attributes = new();
                    attributes.SetColorMatrix(new ColorMatrix { Matrix33 = (float)(1 - effacement) });
                    graphics.DrawImage(aide.Helper.Image,
                        new Rectangle(aide.Helper.Bulle.Location, aide.Helper.Image.Size),
                        0, 0, aide.Helper.Image.Width, aide.Helper.Image.Height, GraphicsUnit.Pixel, attributes);
                    graphics.Clip = clip;
                }
        }
        else
        {
            // The remaining 76% of the close is rescaled to 0..1. The radius moves toward the
            // button's radius along retour squared, so slowly at first.
            double retour = (progress - 0.240) / 0.760;
            for (int trace = 2; trace >= 1; trace--)
            {
                double retard = retour - 0.06 * trace;
                if (retard > 0)
                    BubblePainter.Draw(graphics, ComputeCoqueBounds(retard, ref aide),
                        Lerp(rayon, aide.Helper.RayonBouton, Math.Min(1, retard * retard)),
                        (int)(70 * retour / trace));
            }
            // The tail is gone by a quarter of the way back: at retour 0.1 it is 1 - 0.4 = 0.6 of
            // its size.
            BubblePainter.Draw(graphics, ComputeCoqueBounds(retour, ref aide),
                Lerp(rayon, aide.Helper.RayonBouton, Math.Min(1, retour * retour)),
                Lerp(0.35f, 1, retour), 255, aide.Helper.QueueX,
                Queue * (float)Math.Clamp(1 - retour / 0.25, 0, 1));
        }
    }

    private Bitmap? CaptureBitmap()
    {
        // Under 4 px in either dimension no capture is tried. Rendering failures are reported and
        // give null rather than throwing.
        if (Width < 4 || Height < 4) return null;
        try
        {
            Bitmap bitmap = new(Width, Height, PixelFormat.Format32bppPArgb);
            DrawToBitmap(bitmap, ClientRectangle);
            return bitmap;
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException or InvalidOperationException)
        { ErrorReporter.Report(ex, false); return null; }
    }

    /// <summary>
    /// The input is clamped to 0..1 and gives 0 at 0 and 1 at 1, rising fast at first: 0.5 gives
    /// 0.875.
    /// </summary>
    private static double EaseOutCubic(double value) => 1 - Math.Pow(1 - Math.Clamp(value, 0, 1), 3);

    /// <summary>
    /// No clamping happens here, so callers cap the input at 1 first; the curve is symmetric around
    /// 0.5, which gives 0.5.
    /// </summary>
    private static double EaseInOutCubic(double value) => value < 0.5
        ? 4 * value * value * value
        : 1 - Math.Pow(-2 * value + 2, 3) / 2;

    /// <summary>
    /// Gives 0 at 0 and 1 at 1, overshooting above 1 in between. With overshoot 0.9, the input 0
    /// gives 1 + 1.9*(-1) + 0.9*1 = 0.
    /// </summary>
    private static double EaseOutBack(double value, double overshoot = 0.9)
    {
        double shifted = Math.Clamp(value, 0, 1) - 1;
        return 1 + (overshoot + 1) * shifted * shifted * shifted + overshoot * shifted * shifted;
    }

    /// <summary>
    /// Gives 0 at 0 and 1 at 1, dipping below 0 early on. With overshoot 0.6, the input 1 gives 1.6
    /// - 0.6 = 1.
    /// </summary>
    private static double EaseInBack(double value, double overshoot = 0.6)
    {
        value = Math.Clamp(value, 0, 1);
        return (overshoot + 1) * value * value * value - overshoot * value * value;
    }

    /// <summary>
    /// A clamped Hermite curve: 0.5 maps to 0.25*(3-1) = 0.5.
    /// </summary>
    private static double SmoothStep(double value)
    {
        value = Math.Clamp(value, 0, 1);
        return value * value * (3 - 2 * value);
    }

    private static float Lerp(double from, double to, double amount) => (float)(from + (to - from) * amount);

    /// <summary>
    /// The left and top edges follow EvaluateCurve with their own delays, while the right and
    /// bottom edges follow the curve at the clamped progress. Right and bottom are kept at least 2
    /// px beyond left and top, so the rectangle never collapses or inverts.
    /// </summary>
    private static RectangleF InterpolateRect(RectangleF from, RectangleF to, double progress, Func<double, double> curve, double delayX, double delayY)
    {
        CurveSample sample = new() { courbe = curve, Position = progress };
        double eased = curve(Math.Clamp(progress, 0, 1));
        float left = Lerp(from.Left, to.Left, EvaluateCurve(delayX, ref sample));
        float top = Lerp(from.Top, to.Top, EvaluateCurve(delayY, ref sample));
        float right = Math.Max(left + 2, Lerp(from.Right, to.Right, eased));
        float bottom = Math.Max(top + 2, Lerp(from.Bottom, to.Bottom, eased));
        return RectangleF.FromLTRB(left, top, right, bottom);
    }

    private void LoadMemory()
    {
        Project? projet = contexte().Item1;
        string? chemin = projet == null ? null : LogStorage.GetLogPath(projet);
        DateTime ecriture = chemin != null ? File.GetLastWriteTimeUtc(chemin) : default;
        // No reload when the same file is already loaded and one of these holds: the panel is
        // visible, a reply is being computed, or the file's write time equals the last one seen. A
        // hidden panel therefore picks up changes made outside it.
        if (chargee && chemin == fichier && (Visible || etape == ChatState.Reflexion || ecriture == memoireLue && memoireLue != default))
            return;
        chargee = true;
        fichier = chemin;
        memoire = LogStorage.Load(fichier);
        memoireLue = ecriture;
        RefreshLines(conserver: true);
    }

    private void RefreshLines(bool conserver)
    {
        // Each stored message can give several transcript lines through LinesOf.
        List<Ligne> lignes = memoire.Lignes.SelectMany(LinesOf).ToList();
        // When conserver is set and the log has messages, a trailing discreet marker line is added
        // after them.
        if (conserver && memoire.Lignes.Count > 0)
            lignes.Add(new Ligne(StringResources.GetString666(), Translator.Translate(StringResources.GetString712()), null, Palette2.TexteDiscret));
        fil.SetLines(lignes);
        retrait = null;
        // The trimmed stored proposal is compared with EnAttente, and when they differ the
        // collapsed and held flags on the instruction are cleared.
        bool changee = (memoire.Proposition?.Trim() ?? StringResources.GetString138()) != (EnAttente ?? StringResources.GetString138());
        string texte = (memoire.Proposition ?? StringResources.GetString138()).ReplaceLineEndings(StringResources.GetString551());
        if (proposition.Text != texte) proposition.Text = texte;
        if (changee) { consigneReduite = consigneTenue = false; }
        SetProposed(memoire.Proposition is { Length: > 0 });
        // The question-send flag only survives when a proposal is actually shown.
        questionEnvoi = propose && memoire.QuestionEnvoi;
        RefreshPendingBadge();
    }

    /// <summary>
    /// Maps each recognised sender to its line style; any other sender falls back to the discreet
    /// text color.
    /// </summary>
    private Ligne ToLine(ChatMessage message)
    {
        if (message.Qui == StringResources.GetString713())
            return new Ligne(StringResources.GetString713(), message.Texte, null, Palette2.Vert);
        if (message.Qui == StringResources.GetString663())
            return new Ligne(StringResources.GetString663(), message.Texte, message.Nom ?? DefaultName(), ColorOf(message));
        if (message.Qui == StringResources.GetString714())
            return new Ligne(StringResources.GetString666(), StringResources.GetString716() + message.Texte,
                null, Color.FromArgb(95, 208, 104));
        if (message.Qui == StringResources.GetString715())
            return new Ligne(StringResources.GetString666(), message.Texte, null, Palette2.Rouge);
        return new Ligne(StringResources.GetString666(), message.Texte, null, Palette2.TexteDiscret);
    }

    private void AppendLine(ChatMessage message)
    {
        foreach (Ligne ligne in LinesOf(message)) fil.AppendLine(ligne);
    }

    private static string DefaultName() => VoiceAssistant.GetReplyContextForCurrentProject(AppSettings.LoadSettings()).Item2;

    /// <summary>
    /// The color is picked in this order: the stored provider name parsed as an enum, then a
    /// provider whose display name equals the message name, then the current project's reply
    /// provider.
    /// </summary>
    private static Color ColorOf(ChatMessage message)
    {
        if (Enum.TryParse(message.Ia, out AiProvider ia)) return SetupWizardForm.GetProviderColor(ia);
        string nom = message.Nom ?? DefaultName();
        foreach (var provider in Enum.GetValues<AiProvider>())
            if (ModelRouter.ProviderDisplayName(provider) == nom) return SetupWizardForm.GetProviderColor(provider);
        return SetupWizardForm.GetProviderColor(VoiceAssistant.GetReplyContextForCurrentProject(AppSettings.LoadSettings()).Item1);
    }

    private void AddMessage(string qui, string texte, string? consigne = null)
                            => AddEntry(new ChatMessage { Qui = qui, Texte = texte, Consigne = consigne } );

    private void AddEntry(ChatMessage message)
    {
        // The time is stamped here, and messages from the sender GetString663 also get the
        // provider and name that would answer now, so later color lookups do not depend on
        // settings changing.
        message.Le = DateTime.Now;
        if (message.Qui == StringResources.GetString663())
        {
            var (ia, nom) = VoiceAssistant.PrepareReplyForProject(AppSettings.LoadSettings(), contexte().Item1);
            message.Nom = nom;
            message.Ia = ia.ToString();
        }
        memoire.Lignes.Add(message);
        AppendLine(message);
        Save();
    }

    private List<(string, string)> GetPairs() => ConversationHelper.BuildMessages(memoire);

    private void Save()
    {
        // Without a log file, for example with no project, nothing is persisted.
        if (fichier == null) return;
        memoire.Proposition = propose ? proposition.Text.Trim() : null;
        memoire.QuestionEnvoi = questionEnvoi;
        LogStorage.Save(fichier, memoire);
        // Recording the new write time makes LoadMemory treat this panel's own write as already
        // read.
        memoireLue = File.GetLastWriteTimeUtc(fichier);
        // ignorer is raised while change listeners are notified and reset to 0 afterwards.
        ignorer++;
        ConversationHelper.NotifyChanged(fichier);
        ignorer = 0;
    }

    private void ResetConversation()
    {
        // No reset while a reply is being computed, or when there is neither a message nor a
        // proposal to clear.
        if (etape == ChatState.Reflexion || (memoire.Lignes.Count == 0 && !propose)) return;
        if (etape == ChatState.Reponse) SpeechPlayer.StopSpeech();
        CancelSearch();
        reponsePrete = null;
        etape = ChatState.Pret;
        // The old conversation is saved before being set aside, so the undo copy matches the disk.
        // The new one keeps the provider and model choice and is saved again after the lines
        // refresh.
        Save();
        effacee = memoire;
        effaceeLe = DateTime.Now;
        memoire = new Conversation { Ia = effacee.Ia, Modele = effacee.Modele };
        propose = questionEnvoi = false;
        proposition.Clear();
        RefreshLines(conserver: false);
        Save();
        saisie.Focus();
    }

    private void RestoreErased()
    {
        // Undo only works within 6 seconds of the reset and not during a reply: a restore 5 s
        // after the reset succeeds, but one after 7 s is ignored.
        if (effacee == null || DateTime.Now - effaceeLe > TimeSpan.FromSeconds(6) || etape == ChatState.Reflexion)
            return;
        memoire = effacee;
        effacee = null;
        RefreshLines(conserver: false);
        Save();
    }

    /// <summary>
    /// Shows the engine in the privacy label and scrolls to the bottom so the label is not hidden
    /// behind the transcript.
    /// </summary>
    internal void ShowEngine(string? moteur)
    {
        confidentialite.Moteur = moteur;
        confidentialite.Visible = true;
        fil.ScrollToBottom();
    }
}
