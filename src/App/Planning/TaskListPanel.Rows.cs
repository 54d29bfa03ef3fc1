/*
 * Paints each row of the task list and keeps the panel's action buttons, input hints and the
 * task's "…" menu in step with the chosen task. DrawRow either hands a row to DrawItem or draws a
 * full card itself: connector, status dot, rounded card, side bar, status icon (DrawStatusIcon),
 * title, age (GetAgeLabel), summary, an animated progress bar, and the drag overlay and drop
 * marker. RefreshActions reads the chosen task, the orchestrator's running state and the edit
 * fields (enModification, partDe, brancheDemandee) to set which buttons show and what they say.
 * EditChosenTask and EndEditing change that edit state and then call RefreshActions so the
 * controls follow. ContextMenuHandler2 binds one menu instance to the task that was chosen when it
 * opened.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class TaskListPanel : Panel
{
    private void DrawRow(Graphics graphics, DrawItemEventArgs args)
    {
        // The row's item is cast straight to Config2, so the list must hold only Config2
        // instances.
        var tache = (Config2)liste.Items[args.Index];
        bool choisie = (args.State & DrawItemState.Selected) != 0;
        using (var fond = new SolidBrush(Palette2.FondBloc))
        {
            graphics.FillRectangle(fond, args.Bounds);
        }

        // When the task has history, it is drawn first and args is rebuilt with the same top but a
        // height shortened by the history height; every later step, including the drag overlay,
        // uses that reduced rectangle.
        int historique = GetHistoryHeight(tache);
        if (historique > 0)
        {
            DrawHistory(graphics, args, tache, historique);
            Rectangle reste = args.Bounds;
            reste.Height = args.Bounds.Height - historique;
            args = new DrawItemEventArgs(graphics, args.Font, reste, args.Index, args.State, args.ForeColor, args.BackColor);
        }

        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var fil = TachesDuFil;
        // Rows that are not full cards are drawn entirely by DrawItem; the early return also skips
        // this method's drag veil and drop marker.
        if (!IsFullCard(tache))
        {
            DrawItem(graphics, args, tache, fil);
            return;
        }

        // The first row of a chain reserves HauteurEnTete at its top, so the card and its centre
        // line start below that header band; milieu is the vertical centre of what remains.
        int haut = args.Bounds.Y + (IsChainStart(fil, args.Index) ? HauteurEnTete : 0);
        float milieu = haut + (args.Bounds.Bottom - haut) / 2f;
        DrawChainLines(graphics, args.Bounds, fil, args.Index, milieu);

        // A specific badge from GetStatusBadge wins; the generic status style is used only when it
        // returns null.
        var (couleur, etat) = GetStatusBadge(tache) ?? GetTaskStatusStyle(tache);
        // The card's left edge sits after the last column, pushed right by the task's indentation,
        // while the connector starts at the task's own placement column.
        int gauche = GetLastColumnX(args.Bounds) + GetIndentation(tache);
        float jonction = DrawConnector(graphics, args.Bounds, fil, args.Index, milieu, GetColumnX(args.Bounds, GetPlacementColumn(tache)));
        using (var trait = new Pen(Color.FromArgb(78, 78, 84), 2f))
        {
            // This line runs from the connector junction to gauche + 14 scaled, which is exactly
            // the card's left edge set below.
            graphics.DrawLine(trait, jonction, milieu, gauche + ZoomState.ScaleValue(14), milieu);
        }
        using (var pastille = new SolidBrush(couleur))
        {
            graphics.FillEllipse(pastille, jonction - ZoomState.ScaleValue(4), milieu - ZoomState.ScaleValue(4), ZoomState.ScaleValue(8), ZoomState.ScaleValue(8));
        }

        bool appuyee = liste.Appuyee == args.Index;
        double survol = liste.GetHighlight(args.Index);
        // With X at gauche + 14 and width Right - gauche - 20 (both scaled), the card ends 6
        // scaled pixels before the row's right edge; it is also inset 3 px at the top and bottom.
        var carte = new RectangleF(gauche + ZoomState.ScaleValue(14), haut + 3,
                                   args.Bounds.Right - gauche - ZoomState.ScaleValue(20), args.Bounds.Bottom - haut - 6);
        if (appuyee)
        {
            // A pressed card shrinks by 1.5 px on each side and 1 px at top and bottom, so it
            // looks pushed in.
            carte.Inflate(-1.5f, -1f);
        }

        Color repos = MixColors(Palette2.FondBloc, Color.White, 0.045);
        // A selected card uses a fixed blue-grey; otherwise hover lightens the resting colour in
        // proportion, e.g. survol 0.5 mixes in 0.03 of white.
        Color teinte = choisie ? Color.FromArgb(40, 54, 78) : MixColors(repos, Color.White, 0.06 * survol);
        if (appuyee)
        {
            teinte = MixColors(teinte, Color.Black, 0.12);
        }

        using (var contour = RoundedPath(carte, ZoomState.ScaleValue(9)))
        {
            using (var remplissage = new SolidBrush(teinte))
            {
                graphics.FillPath(remplissage, contour);
            }
            if (choisie)
            {
                using var bordChoisi = new Pen(Color.FromArgb(210, Palette2.Bleu), 1.5f);
                graphics.DrawPath(bordChoisi, contour);
            }
            else if (survol > 0.01)
            {
                // The hover border's alpha follows the hover level: survol 0.5 gives alpha 30, and
                // levels at or below 0.01 draw no border.
                using var bordSurvol = new Pen(Color.FromArgb((int)(60d * survol), Color.White), 1f);
                graphics.DrawPath(bordSurvol, contour);
            }
        }

        // The status-coloured side bar is 3.5 px wide, 4 px in from the card's left, and inset 9
        // px from the top and bottom.
        using (var barre = RoundedPath(new RectangleF(carte.X + 4f, carte.Y + 9f, 3.5f, carte.Height - 18f), 2f))
        using (var pinceau = new SolidBrush(couleur))
        {
            graphics.FillPath(pinceau, barre);
        }

        int taille = ZoomState.ScaleValue(20);
        // The icon is centred vertically but lifted 2 px when a progress bar will be drawn near
        // the card's bottom.
        var icone = new RectangleF(carte.X + 16f,
                                   carte.Y + (carte.Height - taille) / 2f - (orchestrateur.GetProgress(tache) == null ? 0 : 2),
                                   taille, taille);
        DrawStatusIcon(graphics, icone, tache, couleur, liste.Phase);

        int texteX = (int)(icone.Right + ZoomState.ScaleValue(10));
        string age = GetAgeLabel(tache);
        var petite = Fonts.Create(StringResources.GetString162(), 8f, FontStyle.Regular);
        // The label GetAgeLabel returns for a running task takes no width, so the title can use
        // the whole line.
        int largeurAge = age == StringResources.GetString138() ? 0 : TextRenderer.MeasureText(age, petite).Width;
        int droite = (int)carte.Right - ZoomState.ScaleValue(10);
        // A collapsible task gets a chevron at the right, highlighted when selected or hovered
        // above 0.3, and LargeurFleche is taken off the text area's right edge.
        if (CanCollapse(tache))
        {
            DrawChevron(graphics, tache, droite - LargeurFleche / 2f, carte.Y + carte.Height / 2f, choisie || survol > 0.3);
            droite -= LargeurFleche;
        }

        var titre = Fonts.Create(StringResources.GetString164(), 10f, FontStyle.Regular);
        int ligne = (int)carte.Y + ZoomState.ScaleValue(7);
        // The title width leaves room for the age label plus an 8 px gap, and long titles end with
        // an ellipsis.
        TextRenderer.DrawText(graphics, tache.Titre, titre,
            new Rectangle(texteX, ligne, droite - texteX - largeurAge - 8, titre.Height), Palette2.Texte,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.PreserveGraphicsTranslateTransform);
        if (age != StringResources.GetString138())
        {
            TextRenderer.DrawText(graphics, age, petite,
                new Rectangle(droite - largeurAge, ligne + 2, largeurAge, petite.Height), Palette2.TexteDiscret,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.PreserveGraphicsTranslateTransform);
        }

        var resume = Fonts.Create(StringResources.GetString162(), 8.5f, FontStyle.Regular);
        // The summary line starts with the translated status text and uses the status colour.
        DrawTaskText(graphics, tache, Translator.Translate(etat) + BuildSummary(tache), resume,
            new Rectangle(texteX, ligne + titre.Height + ZoomState.ScaleValue(2), droite - texteX, resume.Height), couleur);

        var progression = orchestrateur.GetProgress(tache);
        if (progression != null)
        {
            // The progress track is 4 px tall and sits 8 scaled pixels above the card's bottom
            // edge.
            var piste = new RectangleF(texteX, carte.Bottom - ZoomState.ScaleValue(8), droite - texteX, 4f);
            using (var cheminPiste = RoundedPath(piste, 2f))
            using (var fondPiste = new SolidBrush(Palette2.Piste))
            {
                graphics.FillPath(fondPiste, cheminPiste);
            }

            RectangleF plein = piste;
            // The fill width is the track width times the progress value with a floor of 4 px; a
            // value of 0.25 on a 200 px track gives 50 px, and 0 still shows a 4 px stub.
            plein.Width = Math.Max(4f, (float)(piste.Width * progression.Valeur));
            using (var cheminPlein = RoundedPath(plein, 2f))
            {
                using (var degrade = new LinearGradientBrush(plein, Color.FromArgb(66, 133, 244), Color.FromArgb(110, 170, 255), LinearGradientMode.Horizontal))
                {
                    graphics.FillPath(degrade, cheminPlein);
                }
                // The clip is set to the filled path and restored afterwards, so the moving sheen
                // shows only inside the filled part and not on the rest of the row.
                GraphicsState sauvegarde = graphics.Save();
                graphics.SetClip(cheminPlein);
                // The sheen's centre moves with the animation phase over -0.2 to 1.2 of the fill
                // width, so it enters and leaves beyond the edges; phase 1 gives 0.6 % 1.4 - 0.2 =
                // 0.4, i.e. 40 % across.
                float reflet = plein.X + (float)(liste.Phase * 0.6 % 1.4 - 0.2) * plein.Width;
                using (var brillance = new LinearGradientBrush(new RectangleF(reflet - 24f, plein.Y, 48f, plein.Height), Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal))
                {
                    brillance.InterpolationColors = new ColorBlend
                    {
                        Colors = [Color.FromArgb(0, Color.White), Color.FromArgb(150, Color.White), Color.FromArgb(0, Color.White)],
                        Positions = [0f, 0.5f, 1f],
                    };
                    graphics.FillRectangle(brillance, reflet - 24f, plein.Y, 48f, plein.Height);
                }
                graphics.Restore(sauvegarde);
            }
        }

        // The row being dragged is veiled with a semi-opaque wash of the block background.
        if (liste.Glissee == args.Index)
        {
            using var voile = new SolidBrush(Color.FromArgb(150, Palette2.FondBloc));
            graphics.FillRectangle(voile, args.Bounds);
        }

        // The drop marker shows on the target row, or on the last row when the target is one past
        // the end: with 5 items and Vers 5 it is drawn at row 4's bottom edge instead of its top.
        if (liste.Glissee >= 0
            && (liste.Vers == args.Index || liste.Vers == liste.Items.Count && args.Index == liste.Items.Count - 1))
        {
            int y = liste.Vers != args.Index ? args.Bounds.Bottom - 2 : args.Bounds.Top + 1;
            using var repere = new Pen(Palette2.Vert, 2.5f);
            using var pointRepere = new SolidBrush(Palette2.Vert);
            graphics.DrawLine(repere, args.Bounds.X + 10, y, args.Bounds.Right - 10, y);
            graphics.FillEllipse(pointRepere, args.Bounds.X + 6, y - 3.5f, 7f, 7f);
        }
    }

    private static GraphicsPath RoundedPath(RectangleF zone, float rayon)
    {
        GraphicsPath chemin = new();
        // The corner diameter is twice the radius, capped by the rectangle's smaller side and at
        // least 1; radius 2 on the 3.5 px-wide side bar gives 3.5, not 4.
        float diametre = Math.Max(1f, Math.Min(rayon * 2f, Math.Min(zone.Width, zone.Height)));
        chemin.AddArc(zone.X, zone.Y, diametre, diametre, 180, 90);
        chemin.AddArc(zone.Right - diametre, zone.Y, diametre, diametre, 270, 90);
        chemin.AddArc(zone.Right - diametre, zone.Bottom - diametre, diametre, diametre, 0, 90);
        chemin.AddArc(zone.X, zone.Bottom - diametre, diametre, diametre, 90, 90);
        chemin.CloseFigure();
        return chemin;
    }

    // Date de fin pour un terminé, de départ sinon.
    private string GetAgeLabel(Config2 tache)
    {
        // A running task gets the label that DrawRow treats as "no age", so no age is measured or
        // drawn for it.
        if (orchestrateur.IsRunning(tache))
        {
            return StringResources.GetString138();
        }

        // The reference moment is the latest of this task's and its separated tasks' moments, each
        // taken as FinLe, else DebutLe, else CreeeLe.
        DateTimeOffset dernier = tache.FinLe ?? tache.DebutLe ?? tache.CreeeLe;
        foreach (var autre in TaskOrchestrator.GetSeparatedTasks(Projet, tache))
        {
            DateTimeOffset moment = autre.FinLe ?? autre.DebutLe ?? autre.CreeeLe;
            if (moment > dernier)
            {
                dernier = moment;
            }
        }

        // Minutes and hours are truncated: 59.9 minutes shows as 59 minutes, and 90 minutes fails
        // the under-60 test and shows as 1 hour.
        TimeSpan ecart = DateTimeOffset.Now - dernier;
        if (ecart.TotalMinutes < 1d)
        {
            return Translator.Translate(StringResources.JustNow());
        }
        if (ecart.TotalMinutes < 60d)
        {
            return Translator.Translate($"{StringResources.AgePrefix()}{(int)ecart.TotalMinutes}{StringResources.MinutesSuffix()}");
        }
        if (ecart.TotalHours < 24d)
        {
            return Translator.Translate($"{StringResources.AgePrefix()}{(int)ecart.TotalHours}{StringResources.HoursSuffix()}");
        }
        if (ecart.TotalDays < 2d)
        {
            return Translator.Translate(StringResources.Yesterday());
        }
        // From two days on, the local date is shown in the resource's format instead of a relative
        // age.
        return dernier.ToLocalTime().ToString(StringResources.GetString315());
    }

    private void DrawStatusIcon(Graphics graphics, RectangleF zone, Config2 tache, Color couleur, double phase)
    {
        float cx = zone.X + zone.Width / 2f;
        float cy = zone.Y + zone.Height / 2f;
        // The stroke scales with the icon but never drops below 1.6 px; a 20 px icon gives about
        // 1.82 px.
        float epaisseur = Math.Max(1.6f, zone.Width / 11f);
        using var trait = new Pen(couleur, epaisseur)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        using var fond = new SolidBrush(Color.FromArgb(38, couleur));

        // A running task shows a faint full ring with a 110-degree arc whose start angle turns
        // with the phase (phase * 300 mod 360) and a centre dot, and returns before any status
        // glyph is drawn.
        if (orchestrateur.IsRunning(tache))
        {
            using var anneau = new Pen(Color.FromArgb(60, couleur), epaisseur);
            RectangleF cercle = RectangleF.Inflate(zone, -epaisseur / 2f, -epaisseur / 2f);
            graphics.DrawEllipse(anneau, cercle);
            graphics.DrawArc(trait, cercle, (float)(phase * 300d % 360d), 110f);
            using var centre = new SolidBrush(couleur);
            graphics.FillEllipse(centre, cx - epaisseur, cy - epaisseur, epaisseur * 2f, epaisseur * 2f);
            return;
        }

        graphics.FillEllipse(fond, zone);
        // Glyph coordinates are expressed in units of one twentieth of the icon width, so the
        // shapes scale with the zoom.
        float unite = zone.Width / 20f;

        // A finished task in any of these four states shows the check mark, even when its status
        // is Echec or Arretee.
        if (tache.Finie && tache.Statut is JobState.Terminee or JobState.AucunChangement or JobState.Echec or JobState.Arretee)
        {
            graphics.DrawLines(trait,
            [
                new PointF(cx - 4.5f * unite, cy + 0.2f * unite),
                new PointF(cx - 1.2f * unite, cy + 3.6f * unite),
                new PointF(cx + 5f * unite, cy - 3.8f * unite),
            ]);
            return;
        }

        // Unfinished tasks pick a glyph by status: check, dash, cross, pause bars, exclamation
        // mark, or a clock face for every other status.
        switch (tache.Statut)
        {
            case JobState.Terminee:
            case JobState.Appliquee:
                graphics.DrawLines(trait,
                [
                    new PointF(cx - 4.5f * unite, cy + 0.2f * unite),
                    new PointF(cx - 1.2f * unite, cy + 3.6f * unite),
                    new PointF(cx + 5f * unite, cy - 3.8f * unite),
                ]);
                return;
            case JobState.AucunChangement:
                graphics.DrawLine(trait, cx - 4f * unite, cy, cx + 4f * unite, cy);
                return;
            case JobState.Echec:
                graphics.DrawLine(trait, cx - 3.6f * unite, cy - 3.6f * unite, cx + 3.6f * unite, cy + 3.6f * unite);
                graphics.DrawLine(trait, cx + 3.6f * unite, cy - 3.6f * unite, cx - 3.6f * unite, cy + 3.6f * unite);
                return;
            case JobState.Arretee:
                graphics.DrawLine(trait, cx - 2.4f * unite, cy - 4f * unite, cx - 2.4f * unite, cy + 4f * unite);
                graphics.DrawLine(trait, cx + 2.4f * unite, cy - 4f * unite, cx + 2.4f * unite, cy + 4f * unite);
                return;
            case JobState.AValider:
                graphics.DrawLine(trait, cx, cy - 4.5f * unite, cx, cy + 1.2f * unite);
                using (var point = new SolidBrush(couleur))
                {
                    graphics.FillEllipse(point, cx - epaisseur / 2f, cy + 3.2f * unite, epaisseur, epaisseur);
                }
                return;
            default:
                using (var cadran = new Pen(couleur, epaisseur * 0.85f))
                {
                    graphics.DrawEllipse(cadran, RectangleF.Inflate(zone, -4.2f * unite, -4.2f * unite));
                }
                graphics.DrawLine(trait, cx, cy, cx, cy - 3.2f * unite);
                graphics.DrawLine(trait, cx, cy, cx + 2.4f * unite, cy + 1.2f * unite);
                return;
        }
    }

    private void RefreshActions()
    {
        // Every control below is derived from the chosen task, which may be null when nothing is
        // chosen.
        var tache = this.Choisie;
        this.RefreshStartLabel();
        bool enCours = tache != null && this.orchestrateur.IsRunning(tache);
        this.boutonArreter.Visible = enCours;
        // Once the task is no longer running, a disabled stop button is re-enabled and given its
        // standard label again.
        if (!enCours && !this.boutonArreter.Enabled)
        {
            this.boutonArreter.Enabled = true;
            this.boutonArreter.Text = Translator.Translate(StringResources.StopButton());
        }
        // The resume button also serves as the validate button: it shows for Arretee, AttenteReset
        // and AValider, and its label switches for AValider.
        this.boutonReprendre.Visible = tache != null
            && tache.Statut is JobState.Arretee or JobState.AttenteReset or JobState.AValider;
        this.boutonReprendre.Text = tache != null && tache.Statut == JobState.AValider
            ? StringResources.ValidateButton() : StringResources.ResumeButton();
        // The view, "more" and finish buttons appear only when the BoutonsTacheRares setting is
        // on.
        this.boutonVoir.Visible = this.config().BoutonsTacheRares && tache != null && tache.Branche != null
            && tache.Statut is JobState.Terminee or JobState.Echec;
        this.boutonPlus.Visible = this.config().BoutonsTacheRares;
        this.boutonAppliquer.Visible = tache != null && tache.Statut == JobState.Terminee && !tache.Finie;
        this.boutonFinir.Visible = this.config().BoutonsTacheRares && !enCours && tache != null
            && IsStopped(tache);
        // The unblock and read buttons are always hidden by this method.
        this.boutonDebloquer.Visible = false;
        this.boutonLire.Visible = false;
        this.boutonFinir.Text = tache != null && tache.Finie ? StringResources.ReopenButton() : StringResources.FinishButton();
        // The patch button needs a finished status and a matching community member whose state is
        // not yet Corrige.
        this.boutonPatch.Visible = !enCours && tache != null
            && tache.Statut is JobState.Terminee or JobState.AucunChangement or JobState.Appliquee
            && this.FindCommunityMember(tache) is { } retour
            && retour.Etat != ItemStatus.Corrige;
        this.boutonDefaire.Visible = tache != null && TaskOrchestrator.HasMergedTasks(Projet, tache);
        this.actions.Visible = tache != null;
        // The accumulate box is hidden while editing; otherwise it shows with no chosen task, or
        // for a task that has proposals and is not running.
        this.cumuler.Visible = enModification == null && (tache == null || tache.Propositions.Count > 0 && !enCours);
        var memorise = cumulerSuggestions;
        // A remembered choice is applied only when it differs from the box's state, so Checked is
        // not set again needlessly.
        if (memorise.HasValue)
        {
            bool coche = memorise.GetValueOrDefault();
            if (this.cumuler.Checked != coche)
            {
                this.cumuler.Checked = coche;
            }
        }

        // While a task is being edited, the hint and send label are left as EditChosenTask set
        // them.
        if (this.enModification == null)
        {
            (string, string) textes;
            if (tache == null)
            {
                var depart = this.partDe;
                textes = depart != null && this.brancheDemandee
                    ? (StringResources.BranchPlaceholderStart() + TextFormatter.Truncate(depart.Titre, 50) + StringResources.BranchPlaceholderEnd(),
                       StringResources.BranchSendButton())
                    : (StringResources.NewTaskPlaceholder(), StringResources.NewTaskSendButton());
            }
            else if (tache.EnAmelioration)
            {
                textes = (StringResources.ImprovementPlaceholder(), StringResources.SendButton());
            }
            else if (IsUnstarted(tache))
            {
                textes = (StringResources.PendingPlaceholder(), StringResources.PendingSendButton());
            }
            else if (enCours)
            {
                textes = (StringResources.RunningPlaceholder(), StringResources.RunningSendButton());
            }
            else
            {
                textes = (StringResources.FollowUpPlaceholder(), StringResources.SendButton());
            }

            var (indication, envoi) = textes;
            // When writing is closed, the hint is replaced by a prefix plus the gate's text, and
            // the chosen hint is not translated.
            indication = WriteGate.EcritureFermee
                ? StringResources.ClosedWritePrefix() + WriteGate.TexteFerme
                : Translator.Translate(indication);
            // Both properties are assigned only on change, so repeated refreshes leave unchanged
            // text untouched.
            if (this.nouvelle.PlaceholderText != indication)
            {
                this.nouvelle.PlaceholderText = indication;
            }
            if (this.boutonEnvoyer.Text != envoi)
            {
                this.boutonEnvoyer.Text = envoi;
            }
        }

        this.detail.SetTask(tache);
    }

    private static bool IsEditable(Config2 tache)
        => tache.Statut is JobState.EnAttente or JobState.Arretee or JobState.AttenteReset or JobState.AValider;

    private static bool IsUnstarted(Config2 tache)
        => (tache.Statut is JobState.EnAttente or JobState.AValider)
           && !tache.DebutLe.HasValue
           && tache.Echanges.Count == 0;

    private void GetDefaultStatusStyle()
    {
        // Each call builds a new handler and menu bound to the task chosen at that moment; with no
        // chosen task nothing is shown.
        var gestion = new ContextMenuHandler2();
        gestion.Owner = this;
        gestion.tache = this.Choisie;
        if (gestion.tache == null)
        {
            return;
        }
        bool enCours = this.orchestrateur.IsRunning(gestion.tache);
        gestion.menu = new ContextMenuStrip();
        var relancer = gestion.menu.Items.Add(StringResources.TaskMenuRestart(), null, gestion.OnMenuOpening);
        bool amelioree = gestion.tache.Amelioration != null;
        // Restart is offered only for a finished-type status, when the task is not running and has
        // no Amelioration.
        relancer.Enabled = !enCours && !amelioree
            && gestion.tache.Statut is JobState.Terminee or JobState.AucunChangement or JobState.Echec or JobState.Arretee;
        // Editable tasks get an edit item and others a reuse item; both are disabled while running
        // or when the task has an Amelioration.
        gestion.menu.Items.Add(IsEditable(gestion.tache) ? StringResources.TaskMenuEdit() : StringResources.TaskMenuReuse(), null, gestion.OnRefreshClick).Enabled = !enCours && !amelioree;
        // The claude.ai item is added only when that module is allowed and something listens to
        // ContinuerSurClaudeAiDemande.
        if (ModuleRegistry.IsModuleAllowed(StringResources.ClaudeAiModule()) && ContinuerSurClaudeAiDemande != null)
        {
            gestion.menu.Items.Add(StringResources.TaskMenuContinueOnClaudeAi(), null, gestion.OnContinueClicked);
        }
        gestion.menu.Items.Add(new ToolStripSeparator());
        gestion.menu.Items.Add(StringResources.TaskMenuRemove(), null, gestion.OnSelectAsync).Enabled = !enCours;
        gestion.menu.Closed += gestion.OnMenuClosed;
        // The menu opens just below the "more" button, offset by that button's height.
        Placement.ShowDropDownRelative(gestion.menu, this.boutonPlus, new Point(0, this.boutonPlus.Height), false, false);
    }

    private void EditChosenTask()
    {
        var tache = Choisie;
        if (tache == null || orchestrateur.IsRunning(tache))
        {
            return;
        }
        string titre = tache.Titre;
        // Editable tasks are edited in place; any other task is reused as a new task, which clears
        // the list selection.
        if (IsEditable(tache))
        {
            enModification = tache;
        }
        else
        {
            enModification = null;
            modeNouvelle = true;
            liste.ClearSelected();
        }
        // The instruction is trimmed and its line endings normalised before it fills the input
        // box.
        nouvelle.Text = tache.Consigne.Trim().ReplaceLineEndings(StringResources.LineBreak());
        bandeau.Text = enModification != null
            ? StringResources.EditBannerStart() + titre + StringResources.EditBannerEnd()
            : StringResources.ReuseBannerStart() + titre + StringResources.ReuseBannerEnd();
        bandeau.Visible = true;
        if (enModification != null)
        {
            // Only the in-place edit sets the send label here; RefreshActions skips that label
            // while enModification is set, so this value stays.
            boutonEnvoyer.Text = StringResources.GetString209();
        }
        // RefreshActions runs after the edit state is set, so its buttons and hints follow the new
        // mode.
        RefreshActions();
        nouvelle.Focus();
        // The caret goes to the end of the text and is scrolled into view.
        nouvelle.SelectionStart = nouvelle.TextLength;
        nouvelle.ScrollToCaret();
    }

    private void EndEditing(bool effacer)
    {
        enModification = null;
        correctionDe = null;
        correctionPour = null;
        // A pending resumption is carried out only when the text is cleared and both its parts are
        // set; either way both fields are reset below.
        if (effacer && repris is { } reprise && repriseDe != null)
        {
            orchestrateur.ResumeTask(Projet, repriseDe, reprise);
        }
        repris = null;
        repriseDe = null;
        bandeau.Visible = false;
        if (effacer)
        {
            nouvelle.Clear();
        }
        RefreshActions();
    }

    private void OnSelectionChanged()
    {
        // With an edit in progress or nothing chosen the input is saved; otherwise it goes to
        // SubmitCorrection for the chosen task.
        if (enModification != null || Choisie == null)
        {
            SaveTask();
            return;
        }
        SubmitCorrection(Choisie);
    }

    /// <summary>Le menu « … » de la tâche choisie à son ouverture : relancer, modifier ou reprendre, continuer sur claude.ai, retirer.</summary>
    private sealed class ContextMenuHandler2
    {
        /// <summary>
        /// Set by GetDefaultStatusStyle before the menu is shown; each handler reaches the panel
        /// through it.
        /// </summary>
        public TaskListPanel Owner = null!;
        /// <summary>
        /// Captured when the menu opens, so the handlers act on that task even if the selection
        /// changes while the menu is open.
        /// </summary>
        public Config2? tache;
        /// <summary>
        /// The menu built for this handler and disposed after it closes.
        /// </summary>
        public ContextMenuStrip menu = null!;

        internal async void OnMenuOpening(object? sender, EventArgs e)
        {
            // Bound to the restart item, it runs ConfirmRestartAsync on the captured task through
            // ApplyToTaskAsync.
            if (tache != null)
                await Owner.ApplyToTaskAsync(tache, Owner.ConfirmRestartAsync);
        }

        internal void OnRefreshClick(object? sender, EventArgs e)
        {
            // The edit works on the chosen task, so the one the menu was opened for is selected
            // again first.
            if (tache == null)
                return;
            Owner.liste.SelectedItem = tache;
            Owner.EditChosenTask();
        }

        internal void OnContinueClicked(object? sender, EventArgs e)
        {
            if (tache != null)
                Owner.ContinuerSurClaudeAiDemande?.Invoke(Owner.Projet, tache);
        }

        internal async void OnSelectAsync(object? sender, EventArgs e)
        {
            if (tache == null)
                return;
            // Removal goes through ApplyToTaskAsync, with the orchestrator removing the captured
            // task from the project.
            await Owner.ApplyToTaskAsync(tache, t => Owner.orchestrateur.RemoveTaskAsync(Owner.Projet, t));
        }

        internal void OnMenuClosed(object? sender, ToolStripDropDownClosedEventArgs e)
        {
            // Disposal waits until the click handler of the chosen item has started.
            Owner.BeginInvoke(new Action(menu.Dispose));
        }
    }
}
