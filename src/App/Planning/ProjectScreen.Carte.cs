/*
 * The card rebuilds its reply suggestions and tool buttons for one task of a project, using the
 * task's status, exchanges and result and the project's recent runs, and keeps a status label and
 * badge in step with the orchestrator. RefreshCard gathers candidate buttons in a fixed order: the
 * task's own buttons, possibly merged with an earlier run's, then up to two path buttons from
 * recent exchanges, then buttons taken from the latest runs. It folds every input that affects the
 * display into a signature string and disposes and recreates the controls only when that signature
 * changes. UpdateStatusText is called from RefreshCard and maps the running state and JobState to
 * texts and colours. The search bar is kept at the top-right of the feed whenever layout or the
 * parent's size changes.
 */
using System.IO;
using System.Text.RegularExpressions;
using AiSelection;
using Animation;
using App.Drawing;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace App.Planning;

internal sealed partial class ProjectScreen : UserControl
{
    private sealed partial class MessagePanel : Panel
    {
        /// <summary>
        /// Safe to call repeatedly, since an unchanged signature returns before any control is
        /// touched; the toggle label calls it again after flipping toutesReponses.
        /// </summary>
        public void RefreshCard()
        {
            titleLabel.Text = projet.Nom;
            if (arreter != null)
            {
                // The stop button is hidden while TaskDetailView reports the task as pending.
                arreter.Visible = !TaskDetailView.IsPendingTask(ecran.orchestrateur, tache);
            }
            UpdateStatusText();
            feed.RefreshContent();
            bool enCours = ecran.orchestrateur.IsRunning(tache);
            // A result path is looked for in tache.Resultat only when the task is not running;
            // otherwise resultat stays null and no open-result button is made.
            string resultat = (enCours ? null : FindPathInText(tache.Resultat));
            string lanceur = Path.Combine(projet.Dossier, StringResources.bCJ());
            List<Config2> executions = RunSelector.SelectLatestRuns(ecran.orchestrateur, projet, tache);
            // If the task has a result or an error, its own Boutons are used, or an empty list
            // while it runs. Otherwise the buttons of the newest non-replaced exchange with a
            // non-empty CompteRenduAvant are used, falling back to BoutonsAvant.
            List<string> btnsProj = ((tache.Resultat != null || tache.Erreur != null) ? (enCours ? new List<string>() : tache.Boutons) : (tache.Echanges.LastOrDefault((Exchange2 echange) => !echange.Remplace && !string.IsNullOrEmpty(echange.CompteRenduAvant))?.Boutons ?? tache.BoutonsAvant));
            // When not running and RunSelector finds an earlier run with buttons, those are merged
            // with the current ones, passing 8 to MergeDistinctButtons; otherwise the current list
            // is kept as is.
            List<string> btnspro = ((!enCours) ? RunSelector.FindEarlierRun(executions, tache)?.Boutons : null) is List<string> anciens ? RunSelector.MergeDistinctButtons(anciens, btnsProj, 8) : btnsProj;
            // Strings that BoutonClaude.Lire returns null for are dropped by OfType, and only
            // buttons marked Utilisable survive.
            List<BoutonClaude> liste = new List<BoutonClaude>(btnspro.Select(BoutonClaude.Lire).OfType<BoutonClaude>().Where((BoutonClaude bouton) => bouton.Utilisable));
            List<BoutonClaude> liste2 = new List<BoutonClaude>();
            if (!enCours)
            {
                // Walks the last four non-replaced exchanges, newest first. Each contributes its
                // buttons plus one built from any path in its CompteRenduAvant, with a prefix
                // chosen by the Ge pattern. The task's BoutonsAvant follow.
                foreach (BoutonClaude candidat in (tache.Echanges.Where((Exchange2 echange) => !echange.Remplace).Reverse().Take(4).SelectMany((Exchange2 echange) => echange.Boutons.Concat((FindPathInText(echange.CompteRenduAvant) is string rendu) ? new string[] { (Regex.IsMatch(rendu, StringResources.Ge(), RegexOptions.IgnoreCase) ? StringResources.Gf() : StringResources.GF()) + rendu } : Array.Empty<string>())).Concat(tache.BoutonsAvant).Select(BoutonClaude.Lire)).OfType<BoutonClaude>())
                {
                    string type = candidat.Type;
                    // Only the fe and fF types carry a path; the trailing backslash is trimmed so
                    // "C:\out\" and "C:\out" compare as the same path.
                    string chemin = ((type == StringResources.fe() || type == StringResources.fF()) ? candidat.Valeur.TrimEnd('\\') : null);
                    // A path is taken only if it is usable, not yet present in liste or liste2
                    // (case-insensitive), and fewer than two have been taken, so at most two extra
                    // path buttons are added.
                    if (chemin != null && candidat.Utilisable && !liste.Concat(liste2).Any((BoutonClaude bouton) => string.Equals(bouton.Valeur.TrimEnd('\\'), chemin, StringComparison.OrdinalIgnoreCase)) && liste2.Count < 2)
                    {
                        liste2.Add(candidat);
                    }
                }
                liste.AddRange(liste2);
            }
            // Buttons from the latest runs (6 passed to ExtractButtons) are kept only when no
            // button already in liste has the same trimmed value, ignoring case.
            List<BoutonClaude> buttons = RunSelector.ExtractButtons(executions, 6).Where((BoutonClaude bouton) => !liste.Any((BoutonClaude deja) => string.Equals(deja.Valeur.TrimEnd('\\'), bouton.Valeur.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))).ToList();
            liste.AddRange(buttons);
            // The signature covers status, running state, propositions, every button source, the
            // result path, whether the launcher exists and the expanded flag, so a change to any
            // of them forces a rebuild.
            string cle = $"{tache.Statut}{StringResources.GetString296()}{enCours}{StringResources.GetString296()}{string.Join(StringResources.GG(), tache.Propositions)}{StringResources.GetString296()}{string.Join(StringResources.GG(), btnspro)}{StringResources.GetString296()}{string.Join(StringResources.GG(), liste2.Select((BoutonClaude item) => item.Valeur))}{StringResources.GetString296()}{string.Join(StringResources.GG(), buttons.Select(RunSelector.BuildButtonKey))}{StringResources.GetString296()}{resultat}{StringResources.GetString296()}{File.Exists(lanceur)}{StringResources.GetString296()}{toutesReponses}";
            if (cle == signature)
            {
                return;
            }
            signature = cle;
            zoneBoutons.SuspendLayout();
            // Controls are copied with ToList before disposing, because disposing a WinForms
            // control removes it from its parent's Controls collection during the loop.
            FlowLayoutPanel[] zones = new FlowLayoutPanel[2] { repondre, outils };
            foreach (FlowLayoutPanel panneau in zones)
            {
                foreach (Control controle in panneau.Controls.Cast<Control>().ToList())
                {
                    controle.Dispose();
                }
            }
            // Each tuple holds the text to send, the text to show and a starred flag. fJ-type
            // buttons come first, then up to three task propositions, or none while running. A
            // leading ★ and spaces are trimmed, and a leading ★ marks the proposition as starred.
            List<(string, string, bool)> propositions = liste.Where((BoutonClaude bouton) => bouton.Type == StringResources.fJ()).Select((BoutonClaude bouton) => (bouton.Valeur, bouton.Texte, false))
                .Concat(tache.Propositions.Take(enCours ? 0 : 3).Select((string choix) => (choix.TrimStart('★', ' '), choix.TrimStart('★', ' '), choix.StartsWith('★')))).ToList();
            if (propositions.Count > 0)
            {
                // Collapsed view: with 5 propositions, 2 are hidden and 3 are shown, starred ones
                // first, since the stable OrderByDescending keeps the original order within each
                // group.
                int nbCachees = (toutesReponses ? 0 : Math.Max(0, propositions.Count - 3));
                List<(string, string, bool)> affichees = (toutesReponses ? propositions : propositions.OrderByDescending<(string, string, bool), bool>(((string, string, bool) pref) => pref.Item3).Take(3).ToList());
                foreach (var proposition in affichees)
                {
                    string envoi = proposition.Item1;
                    string description = proposition.Item2;
                    bool vert = proposition.Item3;
                    {
                        Label choix = new Label
                        {
                            Text = (vert ? StringResources.aEq() : StringResources.bWv()) + TextFormatter.Truncate(description, 90),
                            AutoSize = true,
                            Cursor = Cursors.Hand,
                            BackColor = Palette2.Fond,
                            ForeColor = (vert ? VertClair : Palette2.Texte),
                            Font = new Font(StringResources.GetString162(), 9.5f),
                            Margin = new Padding(0, 0, 22, 6)
                        };
                        Color couleur = choix.ForeColor;
                        // The underlined font is created once per label and reused on every hover.
                        Font soulignee = new Font(StringResources.GetString162(), 9.5f, FontStyle.Underline);
                        choix.MouseEnter += delegate
                        {
                            choix.Font = soulignee;
                            choix.ForeColor = Palette2.Texte;
                        };
                        choix.MouseLeave += delegate
                        {
                            choix.Font = new Font(StringResources.GetString162(), 9.5f);
                            choix.ForeColor = couleur;
                        };
                        // Each label's click sends its own proposition text through SendChoice.
                        string envoi2 = envoi;
                        choix.Click += delegate
                        {
                            SendChoice(envoi2);
                        };
                        // The tooltip starts with a different lead-in for starred and plain
                        // choices and includes the exact text that a click sends.
                        bulles.SetToolTip(choix, (vert ? StringResources.bWW() : StringResources.GetString138()) + StringResources.bWw() + envoi + StringResources.fV());
                        repondre.Controls.Add(choix);
                    }
                }
                // The count label shows how many propositions are hidden. Its click flips
                // toutesReponses and refreshes; because that flag is part of the signature, the
                // card is rebuilt.
                if (nbCachees > 0)
                {
                    Label autres = new Label
                    {
                        Text = Translator.Translate(string.Concat(StringResources.IM(), nbCachees.ToString(), StringResources.Bfv())),
                        AutoSize = true,
                        Cursor = Cursors.Hand,
                        BackColor = Palette2.Fond,
                        ForeColor = Palette2.TexteDiscret,
                        Font = new Font(StringResources.GetString164(), 9.5f),
                        Margin = new Padding(0, 0, 22, 6)
                    };
                    autres.MouseEnter += delegate
                    {
                        autres.ForeColor = Palette2.Texte;
                    };
                    autres.MouseLeave += delegate
                    {
                        autres.ForeColor = Palette2.TexteDiscret;
                    };
                    autres.Click += delegate
                    {
                        toutesReponses = !toutesReponses;
                        RefreshCard();
                    };
                    repondre.Controls.Add(autres);
                }
            }
            // The legend and the reply row are shown only when at least one proposition exists.
            legende.Visible = (repondre.Visible = propositions.Count > 0);
            if (tache.Statut == JobState.Terminee)
            {
                // appliquer is declared before it is assigned so the click handler can pass the
                // button itself to OnApplyClicked.
                Button appliquer = null;
                appliquer = CreateStyledButton(StringResources.bWX(), StartupMode.Principal, delegate
                {
                    OnApplyClicked(appliquer);
                });
                AddButton(outils, appliquer, StringResources.bWx());
                outils.Controls.Add(new Label
                {
                    Text = Translator.Translate(StringResources.bWY()),
                    AutoSize = true,
                    ForeColor = Palette2.TexteDiscret,
                    BackColor = Palette2.Fond,
                    Font = new Font(StringResources.GetString162(), 9f),
                    Margin = new Padding(0, 12, 14, 8)
                });
            }
            // Holds the trimmed paths that already have a button, ignoring case, so the launcher,
            // the result and path buttons never repeat a target.
            HashSet<string> doublons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If the launcher file exists in the project folder and the task is idle, a main
            // button opens the project folder.
            if (!enCours && File.Exists(lanceur))
            {
                AddButton(outils, CreateStyledButton(StringResources.bis(), StartupMode.Principal, delegate
                {
                    OpenPath(projet.Dossier);
                }), lanceur);
                doublons.Add(lanceur);
            }
            bool lanceurExiste = !enCours && File.Exists(lanceur);
            // The result gets its own button unless the launcher exists and the result matches the
            // Ge pattern, or the path already has a button.
            if (resultat != null && (!lanceurExiste || !Regex.IsMatch(resultat, StringResources.Ge(), RegexOptions.IgnoreCase)) && doublons.Add(resultat.TrimEnd('\\')))
            {
                bool estPaquet = Regex.IsMatch(resultat, StringResources.Ge(), RegexOptions.IgnoreCase);
                // The label is truncated to 44 characters. A Ge match uses the name without
                // extension and the main style. Other paths get a prefix that depends on
                // File.Exists, then the file or folder name.
                Button ouvrir = CreateStyledButton(TextFormatter.Truncate(((estPaquet ? (StringResources.bWz() + Path.GetFileNameWithoutExtension(resultat)) : ((File.Exists(resultat) ? StringResources.bWZ() : StringResources.bWy()) + Path.GetFileName(resultat.TrimEnd('\\'))))), 44), (estPaquet ? StartupMode.Principal : StartupMode.Secondaire), delegate
                {
                    OpenPath(resultat);
                });
                AddButton(outils, ouvrir, resultat);
            }
            // Path-type buttons are skipped when doublons already holds their value; other types
            // are always added.
            foreach (var outil in liste.Where((BoutonClaude bouton) => bouton.Type != StringResources.fJ()))
            {
                string type = outil.Type;
                if ((!(type == StringResources.fe()) && !(type == StringResources.fF())) || doublons.Add(outil.Valeur.TrimEnd('\\')))
                {
                    // When the launcher exists, fF buttons are left out.
                    if (lanceurExiste && outil.Type == StringResources.fF())
                    {
                        continue;
                    }
                    BoutonClaude placement = outil;
                    Button cree = null;
                    // ff buttons get the accent style and all others the secondary one; labels are
                    // cut to 48 characters.
                    cree = CreateStyledButton(TextFormatter.Truncate(placement.Texte, 48), (placement.Type == StringResources.ff()) ? StartupMode.Accent : StartupMode.Secondaire, delegate
                    {
                        OnCopyClicked(placement, cree);
                    });
                    // fF buttons are recoloured green before they are added.
                    AddButton(outils, (placement.Type == StringResources.fF()) ? ApplyGreenStyle(cree) : cree, placement.Valeur);
                }
            }
            
            // The tools row is hidden when no button or label was added.
            outils.Visible = (outils.Controls.Count)>0;
            zoneBoutons.ResumeLayout();
        }

        private static string ToDisplayText(string texte)
        {
            // Delegates to ProjectScreen.CleanText.
            return ProjectScreen.CleanText(texte);
        }

        public void UpdateStatusText()
        {
            // After refreshing the feed, the Action callbacks stored in the Tag of potard and
            // boutonIa run, if either is set.
            feed.RefreshContent();
            (potard?.Tag as Action)?.Invoke();
            (boutonIa?.Tag as Action)?.Invoke();
            bool enCours = ecran.orchestrateur.IsRunning(tache);
            etat.ForeColor = (enCours ? ProjectScreen.VertClair : Palette2.TexteDiscret);
            // The provider name returned by ModelRouter is inserted into the running text and into
            // several status texts.
            string fournisseur = ModelRouter.MatchNoteProvider(AppSettings.LoadSettings(), projet, tache);
            // While running, the badge shows the translated running text with the provider in
            // light green. Otherwise each JobState gets its own text and colour, and unlisted
            // states fall back to GetString138 in the muted colour.
            pastilleEtat.SetState(enCours ? (string.Format(Translator.Translate(StringResources.bvn()), fournisseur), ProjectScreen.VertClair) : (tache.Statut switch
            {
                JobState.EnAttente => Translator.Translate(StringResources.dC()),
                JobState.AttenteReset => Translator.Translate(StringResources.bwA()),
                JobState.Terminee => Translator.Translate(StringResources.bwa()),
                JobState.Appliquee => Translator.Translate(StringResources.bwB()),
                JobState.AucunChangement => Translator.Translate(StringResources.bti()),
                JobState.Echec => Translator.Translate(StringResources.BDj()),
                JobState.Arretee => Translator.Translate(StringResources.dR()),
                _ => StringResources.GetString138(),
            }, tache.Statut switch
            {
                JobState.EnAttente => Palette2.TexteDiscret,
                JobState.AttenteReset => Palette2.Orange,
                JobState.Terminee => ProjectScreen.VertClair,
                JobState.Appliquee => ProjectScreen.VertClair,
                JobState.AucunChangement => ProjectScreen.VertClair,
                JobState.Echec => Palette2.Rouge,
                JobState.Arretee => Palette2.Orange,
                _ => Palette2.TexteDiscret,
            }));
            // For EnAttente, the scheduled time is shown first, then a non-empty blocking reason,
            // and otherwise the provider followed by a suffix.
            etat.Text = ((!enCours) ? tache.Statut switch
            {
                JobState.EnAttente => ((ecran.orchestrateur.DescribeTaskTime(tache) is string attendu) ? (StringResources.awG() + attendu) : (((ecran.orchestrateur.GetBlockingReason(projet, tache) is { Length: >0 } attend)) ? (StringResources.bwc() + attend) : $"{fournisseur}{StringResources.bwC()}")),
                JobState.AttenteReset => StringResources.bwD() + fournisseur + StringResources.bwd(),
                JobState.Terminee => StringResources.bwE() + fournisseur + StringResources.bwe(),
                JobState.Appliquee => StringResources.bwF(),
                JobState.AucunChangement => StringResources.bwf(),
                JobState.Echec => StringResources.bwG(),
                JobState.Arretee => StringResources.bwg(),
                JobState.AValider => StringResources.bwH(),
                _ => StringResources.GetString138(),
            } : string.Format(Translator.Translate(StringResources.bwb()), fournisseur));
        }

        /// <summary>
        /// Converts the feed's origin into this panel's coordinates and puts the bar 8 px below its
        /// top. The right edge is kept clear of the scrollbar plus 12 px: a feed at x=10, 400 wide,
        /// with a 200-wide bar and a 17-px scrollbar gives x=181.
        /// </summary>
        private void PositionSearchBar()
        {
            Point point = PointToClient(feed.PointToScreen(Point.Empty));
            barreRecherche.Location = new Point(point.X + feed.Width - barreRecherche.Width - SystemInformation.VerticalScrollBarWidth - 12, point.Y + 8);
        }

        private void OnLayoutChanged(object sender, System.EventArgs e)
        {
            PositionSearchBar();
        }

        private void OnParentResized(object sender, System.EventArgs e)
        {
            PositionSearchBar();
        }

        /// <summary>
        /// Sets a fixed green background and a VertClair border, then returns the same button so it
        /// can be used inline.
        /// </summary>
        internal static Button ApplyGreenStyle(Button button)
        {
            button.BackColor = Color.FromArgb(56, 142, 60);
            button.FlatAppearance.BorderColor = ProjectScreen.VertClair;
            return button;
        }
    }
}
