using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Drawing;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class TaskListPanel : Panel
{
    /// <summary>
    /// La barre du fil : l'interrupteur multitâche, le départ de la prochaine tâche et le bouton
    /// « réunir », qui se compactent quand la place manque.
    /// </summary>
    private sealed class ToolbarController
    {
        public TaskListPanel Owner = null!;
        public TableLayoutPanel barre = null!;
        public int largeurDepart, largeurCompacte;
        public MultitaskToggle interrupteur = null!;
        public int largeurInterrupteur, interrupteurCourt;
        public MergeButton reunir = null!;
        public Control aide = null!;

        internal Project GetProject() => Owner.Projet;

        /// <summary>Le départ propose une heure, ou une tâche après laquelle partir.</summary>
        internal void OnStartClicked(object? sender, EventArgs e)
        {
            // The choice is written into the instance read when the menu opened.
            SnoozeInfo depart = Owner.departUnique;
            ContextMenuStrip menu = new() { ShowImageMargin = false };
            menu.Items.Add(Translator.Translate(StringResources.StartNow()), null, (_, _) => Choisir(null, null, null));
            foreach (int heures in new[] { 1, 3, 8 })
                menu.Items.Add(Translator.Translate(StringResources.StartInHours()) + heures, null, (_, _) => Choisir(DateTimeOffset.Now.AddHours(heures), null, null));
            var ouvertes = Owner.Projet.TachesVisibles.Where(t => !TaskOrchestrator.IsDone(t)).ToList();
            // The separator is added only when at least one open task follows it.
            if (ouvertes.Count > 0)
                menu.Items.Add(new ToolStripSeparator());
            foreach (Config2 tache in ouvertes)
                menu.Items.Add(Translator.Translate(StringResources.StartAfterTask()) + TextFormatter.Truncate(tache.Titre, 40), null, (_, _) => Choisir(null, tache.Id, tache.Titre));
            // Disposal is posted to the message loop, so the menu is not destroyed while it is
            // still raising its own close and click events. A new menu is built on every click, so
            // each one must be freed.
            menu.Closed += (_, _) => Owner.BeginInvoke(new Action(menu.Dispose));
            Placement.ShowDropDownRelative(menu, Owner.boutonDepart, new Point(0, Owner.boutonDepart.Height), false, false);

            // Every choice sets all three fields, so a time and an after-task never remain
            // together. Choisir(null, null, null) means start now.
            void Choisir(DateTimeOffset? heure, string? apres, string? titre)
            {
                depart.Heure = heure;
                depart.Apres = apres;
                depart.TitreApres = titre;
                Owner.RefreshStartLabel();
            }
        }

        internal void UpdateTooltip(bool survol)
        {
            // The merge-candidate count is computed on hover only. Leaving does nothing, so the
            // last text stays.
            if (survol)
                Owner.bulleInfos.SetToolTip(reunir, Translator.Translate(StringResources.GetString6878()) + StringResources.GetString197() + Owner.GetMergeCandidates().Count);
        }

        /// <summary>Compacte le départ puis l'interrupteur quand la barre ne tient plus en entier.</summary>
        internal void UpdateLayout()
        {
            // The start button compacts first; the switch narrows only when even the short switch
            // and compact start don't fit. Example: help 20 + merge minimum 80 gives 100 fixed. In
            // a 300 px bar, 120 + 100 + 100 = 320 compacts the start, while 60 + 60 + 100 = 220
            // keeps the switch full.
            int fixe = aide.Width + reunir.MinimumSize.Width;
            bool departCourt = barre.Width < largeurInterrupteur + largeurDepart + fixe;
            bool interrupteurEtroit = barre.Width < interrupteurCourt + largeurCompacte + fixe;
            Owner.boutonDepart.Compact = departCourt;
            // A hidden control gets a zero-width column, so it takes no space.
            barre.ColumnStyles[0].Width = interrupteur.Visible ? (interrupteurEtroit ? interrupteurCourt : largeurInterrupteur) : 0f;
            barre.ColumnStyles[1].Width = Owner.boutonDepart.Visible ? (departCourt ? largeurCompacte : largeurDepart) : 0f;
        }

        internal void OnLayoutChanged(object? sender, EventArgs e) => UpdateLayout();

        /// <summary>Le départ et « réunir » ne servent qu'en multitâche.</summary>
        internal void SetVisibility(bool multitache)
        {
            // A control already disposed is left untouched.
            if (!Owner.boutonDepart.IsDisposed)
                Owner.boutonDepart.Visible = multitache;
            if (!reunir.IsDisposed)
                reunir.Visible = multitache;
            UpdateLayout();
        }

        internal void OnSwitchChanged(Project projet, bool multitache)
        {
            // Every panel hears every project's toggle; only this panel's own project changes its
            // buttons.
            if (ReferenceEquals(projet, Owner.Projet))
                SetVisibility(multitache);
        }

        internal void OnDisposed(object? sender, EventArgs e)
        {
            // Change is static and outlives this panel, so the handler must be removed or it keeps
            // calling into disposed controls.
            MultitaskToggle.Change -= OnSwitchChanged;
        }
    }

    /// <summary>Le bouton de départ : son libellé, et l'heure ou la tâche après laquelle partir.</summary>
    private sealed class StartButton : Button
    {
        private string? prevu;
        private bool compact;

        public StartButton(Func<AppSettings> config)
        {
            FlatStyle = FlatStyle.Flat;
            BackColor = Palette2.Barre;
            ForeColor = Palette2.Texte;
            FlatAppearance.BorderColor = Palette2.Piste;
            UpdateText();
        }

        /// <summary>Ce qui est prévu pour le départ, ou null pour partir tout de suite.</summary>
        public string? Prevu
        {
            get => prevu;
            set { prevu = value; UpdateText(); }
        }

        public bool Compact
        {
            get => compact;
            // An unchanged value skips relabelling.
            set { if (compact == value) return; compact = value; UpdateText(); }
        }

        /// <summary>
        /// This measures either label without changing the button. A 76 px text gives 100.
        /// </summary>
        public int MeasureWidth(bool court) =>
            TextRenderer.MeasureText(Label(court), Font).Width + 24;

        private string Label(bool court)
        {
            string libelle = Translator.Translate(court ? StringResources.StartButtonShort() : StringResources.StartButtonLabel());
            return prevu == null ? libelle : libelle + StringResources.GetString197() + prevu;
        }

        private void UpdateText() => Text = Label(compact);
    }

    /// <summary>« Réunir » : le clic réunit les tâches, la flèche à droite ouvre ses choix.</summary>
    private sealed class MergeButton : Button
    {
        private const int LargeurFleche = 18;
        private bool survol;

        public event Action? Reunir;
        public event Action? Fleche;
        public event Action<bool>? SurvolChange;

        public MergeButton()
        {
            FlatStyle = FlatStyle.Flat;
            BackColor = Palette2.Barre;
            ForeColor = Palette2.Texte;
            FlatAppearance.BorderColor = Palette2.Piste;
            Text = Translator.Translate(StringResources.GetString6878());
            TextAlign = ContentAlignment.MiddleLeft;
            // The right padding keeps the text clear of the arrow strip.
            Padding = new Padding(0, 0, LargeurFleche, 0);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left)
                return;
            // Left clicks in the rightmost 18 px open the choices. At a width of 100, that means x
            // ≥ 82. Other buttons are ignored.
            if (e.X >= Width - LargeurFleche)
                Fleche?.Invoke();
            else
                Reunir?.Invoke();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            survol = true;
            SurvolChange?.Invoke(true);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            survol = false;
            SurvolChange?.Invoke(false);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle zone = new(Width - LargeurFleche, 0, LargeurFleche, Height);
            TextRenderer.DrawText(e.Graphics, "▾", Font, zone, survol ? Palette2.Texte : Palette2.TexteDiscret,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
