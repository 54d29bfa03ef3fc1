/*
 * Lays out and paints the timeline section for one task: a root task and its cards, each card row,
 * message exchanges with their attachments, and journal lines. Each drawing method takes a
 * starting vertical offset, draws through the panel's drawing helpers and returns the offset just
 * below what it drew, so calls chain from top to bottom. LayoutTaskTree picks one of three
 * outputs: a link to the parent, the card block alone, or a summary followed by the block.
 * DrawTaskBlock then draws each card with DrawTaskRow. Expanded or collapsed state is kept as
 * string keys in the shared `deplies` collection, and ToggleExpanded flips a key, then invalidates
 * and redraws.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using AiSelection;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Patterns;

namespace App.Planning2;

internal sealed partial class TaskTimelinePanel : PanelBase
{
   private int LayoutTaskTree(Config2 ai, List<Config2> aj, int ak, int al, int am)
   {
      if (TaskOrchestrator.FindGroupOwner(this.projet, ai) != null)
      {
         return al; // absorbée dans une autre, ce qui la débouche s'y dessine avec ses suivantes
      }
      // A task whose root is another task draws only a link back to that root and a one-line note,
      // then stops here. The link's returned width plus 16 is taken off the note's wrap width so
      // the two do not overlap.
      Config2? origine = TaskOrchestrator.FindRoot(this.projet, ai);
      if (origine != null && origine != ai)
      {
         string texteOrigine = Translator.Translate("Conséquence du travail terminé sur " + TextFormatter.Truncate(origine.Titre, 60) + " — course sans rendu propre.");
         int largeurOrigine = Hyperlien("Aller à la tâche parente", ak + am - 4, al + 18, () => this.OuvrirDemande?.Invoke(origine), Palette2.Bleu);

         // The offset moves down by 18, then by the note's drawn height, then by 8 of spacing.
         return al + 18 + Dessiner(texteOrigine, Fonts.Petite, Palette2.Bleu, ak, al + 18,
            am - largeurOrigine - 16, false) + 8;
      }

      // This is worked out before the empty check, but it is only read in the summary branch,
      // where it adds the task itself to the aligned list.
      bool liberable = PanelBase.PeutLiberer(this.projet, ai) && this.orchestrateur.IsRunning(ai);

      if (aj.Count == 0)
      {
         return al;
      }

      // Each marker group is laid out first through LayoutTeam, and each call moves al further
      // down.
      foreach ((string branche, List<Config2> cartesBranche) in TaskSummary.GroupByMarker(aj))
      {
         al = this.LayoutTeam(ai, cartesBranche, ak, al, am);
      }

      // The state of each card is computed once here and passed down, so DrawTaskBlock and
      // DrawTaskRow can read it with ak[carte]. ToDictionary throws if the same card appears twice
      // in aj.
      Dictionary<Config2, TaskSummary.TaskState> couleurParCarte = aj.ToDictionary(static x => x, this.CouleurCarte);

      al += 16;
      (List<Config2> Alignees, double Position)? retenue = this.retenue;
      // With no retained layout and no summary to show, only the block is drawn. partieSeule stays
      // true while it draws, and the finally block clears it even if drawing throws.
      switch (retenue is null && !PanelBase.AfficheBilan(this.orchestrateur, this.projet, ai, aj))
      {
         case true:
            this.partieSeule = true;
            try
            {
               return this.DrawTaskBlock(ai, aj, couleurParCarte, ak, al, am);
            }
            finally
            {
               this.partieSeule = false;
            }
         default:
            // A retained list is used as it stands. Otherwise aj is copied, so adding ai below
            // leaves the caller's list unchanged.
            List<Config2> alignees = retenue?.Alignees ?? [.. aj];

            if (retenue is null && liberable)
            {
               alignees.Add(ai);
            }

            IReadOnlyList<SceneRenderer2.TaskState> rendues = [.. alignees.Select(PhaseDe)];

            // Without a retained layout the scale is 1. The gap after the summary is Math.Round(10
            // * largeur); for example, 0.5 gives 5 px.
            double largeur = retenue?.Position ?? 1d;
            // A null count clears releveVue. The count is then passed to DrawTaskBlock as ao: 0
            // draws nothing there, and any other value limits how many rows are drawn.
            int? position = SceneRenderer2.CountActiveMembers(rendues, aj.Count);

            this.releveVue = position.HasValue ? (rendues, aj.Count, position) : null;
            al = this.DessinerBilan(rendues, alignees, t => this.OuvrirDemande?.Invoke(t), ak, al, am, largeur) + (int)Math.Round(10d * largeur);

            return this.DrawTaskBlock(ai, aj, couleurParCarte, ak, al, am, position);
      }
   }

   private void ToggleExpanded(string cle)
   {
      // When Remove reports that the key was absent, the key is added instead, so each call flips
      // its membership. The invalidate step runs before the redraw.
      if (!this.deplies.Remove(cle))
      {
         this.deplies.Add(cle);
      }
      this.Invalider();
      this.Redessiner();
   }

   private int DrawTaskBlock(Config2 ai, List<Config2> aj, Dictionary<Config2, TaskSummary.TaskState> ak, int al, int am, int an, int? ao = null, bool ap = false)
   {
      // A zero row limit draws nothing and returns the offset unchanged.
      if (ao == 0)
      {
         return am;
      }

      TaskSummary.Point bilan = TaskSummary.BuildSummaryWithReply(aj, ak, TaskSummary.HasPendingWork(this.orchestrateur, ai));
      int fond = this.PositionFond;
      // deb keeps the block's top edge. The frame is painted only after all contents have been
      // measured, so its height comes out as il - deb + 10.
      int deb = am;
      int il = am + 12;
      this.DessinerIndicateurHaut(this.orchestrateur, this.projet, ai, aj, ak, al + an - 16, il);
      il += Dessiner((Translator.Translate("TÂCHE") + "  ·  " + Translator.Translate("BRANCHE")).ToUpperInvariant(), Fonts.Section, Palette2.TexteDiscret, al + 16, il, an - 32,
      false) + 4;

      il += Dessiner(bilan.Phrase, Fonts.Gras, bilan.ToutFini ? Palette2.Vert : Color.White, al + 16, il, an - 32, false) + 6;

      // A fully finished block shows a collapsible history instead of the live rows. Its key uses
      // the first card's Id, which is safe because LayoutTaskTree returns early when aj is empty.
      if (bilan.ToutFini)
      {
         string cleHistorique = TimelineTexts.Historique + ":" + aj[0].Id;
         bool historiqueOuvert = this.deplies.Contains(cleHistorique);
         // For example, three closed cards give "▸ " followed by the translated "see" text and
         // then "3 passages"; a single card gives the singular "passage".
         string texteBascule = (historiqueOuvert ? "▾" : "▸") + " " + Translator.Translate(historiqueOuvert ? TimelineTexts.HistoriqueHair : TimelineTexts.HistoriqueVoir) + " " + aj.Count + " " + Translator.Translate(aj.Count > 1 ? "passages" : "passage");
         int hauteurBascule = Dessiner(texteBascule, Fonts.Petite, Palette2.TexteDiscret, al + 16, il, an - 32, false);
         // The click area reaches 8 px to the left of the text and 4 px above it, so the whole
         // toggle line responds.
         Cliquable(new Rectangle(al + 8, il - 4, an - 16, hauteurBascule + 8), () => ToggleExpanded(cleHistorique));
         il += hauteurBascule + 2;

         if (historiqueOuvert)
         {
            foreach (Config2 carte in aj)
            {
               il = this.DrawTaskRow(carte, ak[carte], al + 8, il, an - 16);
            }
         }

         Rectangle cadre = new(al, deb, an, il - deb + 10);

         this.Teindre(cadre, Color.FromArgb(38, 40, 46), 12, fond);
         this.Bord(cadre, Palette2.Vert, 1f, 12);
         // With ap set, the block ends just below its frame and no per-window resume lines are
         // drawn.
         if (ap)
         {
            return cadre.Bottom + 8;
         }

         am = cadre.Bottom + 14;
         am += Dessiner(TimelineTexts.HistoriqueTitre, Fonts.Section, Palette2.TexteDiscret, al, am, an, true) + 4;

         // One resume line is drawn for each time window group of cards.
         foreach (List<Config2> cartesBranche in TaskSummary.GroupByTimeWindow(aj))
         {
            am = this.DrawTextLine(SessionReport.BuildResumeText(ai, cartesBranche, ak), al, am, an) + 8;
         }

         return am;
      }

      int haut = il;
      il += Dessiner((Translator.Translate("DÉROULÉ — À JOUR EN DIRECT DE PÉRIODE À PÉRIODE") + "  ·  " + aj.Count).ToUpperInvariant(), Fonts.Section, Palette2.TexteDiscret, al + 16, il,
      an - 32, false) + 2;

      // A non-null ao draws only the first ao cards. Each row's rectangle is registered with
      // MarquerPosition under that card.
      foreach (Config2 carte in aj.Take(ao ?? aj.Count))
      {
         int debutCarte = il;
         il = this.DrawTaskRow(carte, ak[carte], al + 8, il, an - 16);

         this.MarquerPosition(new Rectangle(al + 8, debutCarte, an - 16, il - debutCarte), carte, 0);
      }

      if (bilan.PourToi.Count > 0)
      {
         il += 10;
         il += Dessiner(Translator.Translate(TimelineTexts.BilanToi), Fonts.Gras, Palette2.Orange, al + 16, il, an - 32, false) + 4;

         // Each pending item gets a 6×6 orange marker, placed 3 px above the middle of the first
         // text line.
         foreach (string piste in bilan.PourToi)
         {
            Teindre(new Rectangle(al + 19, il + PanelBase.HauteurLigne(Fonts.Normale) / 2 - 3, 6, 6), Palette2.Orange, false);

            il += Dessiner(piste, Fonts.Normale, Palette2.Texte, al + 34, il, an - 50,
            false) + 4;
         }
      }

      Rectangle cadreBranche = new(al, deb, an, il - deb + 10);

      this.Teindre(cadreBranche, Color.FromArgb(38, 40, 46), 12, fond);
      this.Bord(cadreBranche, bilan.ToutFini ? Palette2.Vert : Color.FromArgb(58, 60, 68), 1f, 12);

      // The frame itself is registered under the Passage key only when a row limit was given.
      if (ao != null)
      {
         this.MarquerPosition(cadreBranche, TimelineTexts.Passage + aj[0].Id, 0);
      }

      this.Chevron(cadreBranche, ai, aj, ak);

      return cadreBranche.Bottom + 8;
   }

   private int DrawTaskRow(Config2 t, TaskSummary.TaskState bilan, int al, int am, int an)
   {
      // The row's expanded state is stored under Fiche + ":" + Id. A collapsed row truncates its
      // title to 110 characters and its error to 160 characters on a single line, while an
      // expanded row shows both in full, followed by recent messages and the result.
      string cle = TimelineTexts.Fiche + ":" + t.Id;

      bool depliee = this.deplies.Contains(cle);
      int debut = am;

      Teindre(al + 8, am, an - 16, Color.FromArgb(54, 56, 64)); // séparateur de carte
      am += 9;

      string attribut = depliee ? " −" : " +";

      Dessiner(attribut, Fonts.Normale, Palette2.TexteDiscret, al + an - 22, am, 16, false);
      // The last argument is true only for a card that is not finished, not working and not
      // failed.
      Teindre(new Rectangle(al + 9, am + PanelBase.HauteurLigne(Fonts.Normale) / 2 - 4, 8, 8), bilan.Couleur, !bilan.Fini && !bilan.Travaille && !bilan.Echec);

      string entete = depliee ? TaskSummary.ShortTitle(t) : TextFormatter.Truncate(TaskSummary.ShortTitle(t), 110);

      am += Dessiner(entete, Fonts.Normale, Color.White, al + 26, am, an - 56, false) + 1;
      // The finish link appears only for a paused or failed card that is not yet finished, and
      // only when FinirDemande has a handler. Its wording depends on whether the card failed.
      if ((bilan.Pause || bilan.Echec) && !t.Finie && this.FinirDemande != null)
      {
         Hyperlien(bilan.Echec ? "Finir et libérer" : "Reprendre et libérer", al + an - 12,
        am, () => this.FinirDemande?.Invoke(t), Palette2.Vert);
      }

      am += Dessiner(bilan.Texte, Fonts.Petite, bilan.Couleur, al + 26, am, an - 56,
      false) + 3;

      am += this.DessinerIndicateursTache(this.orchestrateur, this.projet, t, bilan, al + an - 12, am);
      if (bilan.Fini)
      {
         am += Dessiner(TaskSummary.ResultSummary(t), Fonts.Normale, PanelBase.TexteDetail, al + 26, am, an - 56, false) + 3;
      }
      else if (bilan.Echec && t.Erreur is string erreur && erreur.Length > 0)
      {
         am += Dessiner(depliee ? erreur : TextFormatter.Truncate(erreur.ReplaceLineEndings(" "), 160), Fonts.Petite, Palette2.Rouge, al + 26, am,
         an - 56, false) + 3;
      }

      // The loading indicator and the scene are drawn only for a working card, only when loading
      // under the task is enabled, and only when that card's loading is not already shown
      // elsewhere.
      if (bilan.Travaille && this.ChargementSousLaTache && !this.ChargementVisible(t))
      {
         am = this.DessinerChargement(new DescendantSource<Config2>(t), al + 26, am, an - 56);

         this.DrawScene(new Rectangle(al + 26, am + 2, an - 60,
        PanelBase.HauteurTransfert), t.Id, SceneRenderer2.ToTaskState(this.orchestrateur, this.projet, t).Avance, t.DebutLe, false);

         am += PanelBase.HauteurTransfert + 4;
      }

      am += 6;
      // The +/− toggle's hit area is a 34 px wide strip at the row's right edge, spanning the
      // first line plus 12 px.
      this.Cliquable(new Rectangle(al + an - 34, debut + 3, 34, PanelBase.HauteurLigne(Fonts.Normale) + 12), () => ToggleExpanded(cle), depliee ? "Replier" : "Déplier", null);
      Rectangle surface = new(al, debut + 2, an, am - debut - 2);
      this.Teindre(surface, t, bilan.Pause);

      this.Infobulle(surface, "↑ Revenir à la tête du passage", () => this.OuvrirDemande?.Invoke(t));
      // A collapsed row makes its whole surface open the task and stops here. An expanded row
      // registers that click later, once the messages have been drawn, so the rectangle covers
      // them too.
      if (!depliee)
      {
         this.Cliquable(surface, () => this.OuvrirDemande?.Invoke(t));

         return am;
      }

      const int max = 3;
      // Only exchanges with Auto false are kept, and TakeLast keeps at most the last three of them
      // in their original order.
      IEnumerable<Exchange2> derniersMessages = t.Echanges.Where(static x => !x.Auto).TakeLast(max);

      foreach (Exchange2 hop in derniersMessages)
      {
         am += Dessiner("↳ " + Translator.Translate(TimelineTexts.HistoriqueHeure) + TimelineTexts.HistoriqueMenu +
        TextFormatter.Truncate(hop.Message.Trim().ReplaceLineEndings(" "), 160), Fonts.Petite, Palette2.TexteDiscret, al + 26,
        am, an - 40, false) + 2;
      }

      this.Cliquable(new Rectangle(al, debut + 2, an, am - debut - 2), () => this.OuvrirDemande?.Invoke(t));
      if (bilan.Fini)
      {
         am = this.DrawTextLine(t.Resultat, al + 26, am + 6, an - 40) + 4;
      }

      return am + 10;
   }

   /// <summary>Ouvre une pièce jointe : une image s'agrandit dans l'aperçu, tout autre fichier s'ouvre dans son application.</summary>
   private Action<string> Ouvrir => piece =>
   {
      if (AttachmentHelper.IsImageFile(piece)) ImagePreview.ShowPreview(FindForm(), piece);
      else OuvrirChemin(piece);
   };

   /// <summary>
   /// Each attachment gets a 6 px gap before it. An image that exists and whose thumbnail draws
   /// becomes a clickable 110×70 tile with its name on the right, and it moves the offset down by
   /// 70. Any other attachment becomes a text line, with an open link only when the file exists.
   /// </summary>
   private int DrawPieceList(IReadOnlyList<string> ai, int aj, int ak, int al)
   {
      using IEnumerator<string> enumerator = ai.GetEnumerator();
      while (enumerator.MoveNext())
      {
         string piece = enumerator.Current;
         ak += 6;
         Rectangle zoneImage = new(aj + 12, ak, 110, 70);

         if (AttachmentHelper.IsImageFile(piece) && File.Exists(piece) && this.DrawThumbnail(zoneImage, piece))
         {
            Cliquable(zoneImage, () => this.Ouvrir?.Invoke(piece), Translator.Translate(TimelineTexts.Grandir), null);
            Dessiner(AttachmentHelper.StripTimestampPrefix(piece), Fonts.Petite, Palette2.TexteDiscret, zoneImage.Right + 10, ak + 26, al - zoneImage.Width - 40, true);
            ak += zoneImage.Height;
         }
         else
         {
            // The link's return value is subtracted from the name's wrap width. It is 0 when the
            // file is missing, because no link is drawn.
            int hauteurOuvrir = File.Exists(piece) ? Hyperlien(TimelineTexts.Ouvrir, aj + al - 12, ak, () => this.Ouvrir?.Invoke(piece), null) : 0;

            ak += Dessiner(TimelineTexts.Piece + AttachmentHelper.StripTimestampPrefix(piece) + (File.Exists(piece) ? TimelineTexts.Vide : TimelineTexts.Manquant), Fonts.Petite, Palette2.TexteDiscret, aj + 12, ak, al - 24 - hauteurOuvrir - 10, true);
         }
      }
      return ak;
   }

   private int DrawExchange(Exchange2 ai, int aj, int ak, int al, bool am, Config2? t = null)
   {
      // repere is null when there is no current task. IndexOf gives -1 for an exchange outside
      // that task, and then no position is recorded.
      int? repere = this.tache?.Echanges.IndexOf(ai);

      if (repere is int index && index >= 0)
      {
         this.positionsMessages[index] = ak;
      }

      // The matching history line is found by reference, not by equality. Its key maps to the
      // exchange's vertical offset.
      HistoryBuilder.HistoryLine? candidate = this.historique?.Lignes.FirstOrDefault(x => ReferenceEquals(x.Echange, ai));

      if (candidate is not null)
      {
         this.positionsPassages[candidate.Key] = ak;
      }

      // Because && binds tighter than ||, a return counts as expected when am is set, the exchange
      // is not Auto, t is given and not in improvement, and then either t is running, or its
      // status is default and it has no blocking reason.
      bool retourAttendu = am && !ai.Auto && t is not null && !t.EnAmelioration && (this.orchestrateur.IsRunning(t) || t.Statut == default && this.orchestrateur.GetBlockingReason(this.projet, t) is null);

      if (retourAttendu)
      {
         // An expected return clears am, so the exchange shows the blue "requested" wording
         // instead of the orange "in preparation" wording. This also turns off the resend link
         // below.
         am = false;
      }

      // The label is chosen in priority order: automatic pause message, Auto, Remplace, am,
      // Corrige, expected return, PendantTravail, and finally the plain timestamp.
      string expediteur = TaskOrchestrator.IsAutoMessage(ai) ? "Pause — reprise quand ajoutée : "
      + ai.Timestamp.ToLocalTime().ToString(TimelineTexts.JourHeure) : ai.Auto ? "Travail · "
      + ai.Timestamp.ToLocalTime().ToString(TimelineTexts.JourHeure) + TimelineTexts.SuffixeTravail : ai.Remplace ? "Envoi · "
      + ai.Timestamp.ToLocalTime().ToString(TimelineTexts.JourHeure) + " — dernier message" :
      am
      ? ai.Corrige != null
      ? " · corrige l’envoi renvoyé ici — renvoi en préparation"
      : " — envoi en préparation"
      : ai.Corrige != null
      ? " · " + ai.Timestamp.ToLocalTime().ToString(TimelineTexts.JourHeure) + " · corrige le retour reçu ici — renvoi"
      : retourAttendu
      ? " · " + ai.Timestamp.ToLocalTime().ToString(TimelineTexts.JourHeure) + " — envoi demandé"
      : ai.PendantTravail
      ? "Envoi · " + ai.Timestamp.ToLocalTime().ToString(TimelineTexts.JourHeure) + TimelineTexts.SuffixePendantTravail
      : " · " + ai.Timestamp.ToLocalTime().ToString(TimelineTexts.JourHeure);

      int hauteur = Dessiner(expediteur, Fonts.Section, ai.Auto
      ? Palette2.Vert
      : am
      ? Palette2.Orange
      : retourAttendu
      ? Palette2.Bleu
      : Palette2.TexteDiscret, aj, ak, al, true);

      bool renvoi = am && !ai.Auto && t is not null;
      bool modifiable = !ai.Auto && !ai.Remplace && t is not null;

      if (modifiable)
      {
         Hyperlien(Translator.Translate("corrigé"), aj + al, ak - 2, () => this.ModificationDemandee?.Invoke(t!, ai), null);
      }

      if (renvoi)
      {
         string effet = Translator.Translate(this.pourquoiOuvert ? TimelineTexts.PourquoiNon : TimelineTexts.Pourquoi);

         // The "why" link is placed after the translated label's measured width plus 10 px.
         int debutDepli = aj + PanelBase.LargeurTexte(Translator.Translate(expediteur), Fonts.Section) + 10;

         Hyperlien(effet, debutDepli + PanelBase.LargeurTexte(effet, Fonts.Lien) + 2, ak - 2, () =>
         {
            // pourquoiOuvert is a single field, so toggling it opens or closes the explanation on
            // every resend exchange at once.
            this.pourquoiOuvert = !this.pourquoiOuvert;
            this.Invalider();
            this.Redessiner();
         }, null);
      }

      ak += hauteur + 6;
      if (renvoi && this.pourquoiOuvert)
      {
         ak += Dessiner(this.DescribeTaskStatus(t!), Fonts.Petite, Palette2.Orange, aj, ak, al, true) + 6;
      }

      int deb = ak;
      ak += 8;
      // The message body is trimmed and flattened onto one line before it is drawn.
      string corps = TaskSummary.AppendSplitNote(ai.Message.Trim()).ReplaceLineEndings(" ");

      ak += Dessiner(corps, Fonts.Normale, ai.Auto || ai.Remplace ? PanelBase.TexteDetail : Palette2.Texte,
      aj + 12, ak, al - 24, true);
      if (ai.Pieces.Count > 0)
      {
         ak = this.DrawPieceList(ai.Pieces, aj, ak + 4, al);
      }

      ak += 10;
      Rectangle cadreMessage = new(aj, deb, al, ak - deb);
      // Auto exchanges get a green tint at alpha 28. Replaced ones get a blue tint at 14, and all
      // others get blue at 34.
      Color fond = ai.Auto ? Color.FromArgb(28, Palette2.Vert) : Color.FromArgb(ai.Remplace ? 14 : 34, Palette2.Bleu);
      this.Teindre(cadreMessage, fond, 6, null);

      if (modifiable)
      {
         // The hint rectangle reaches up by hauteur + 6 so that the label line is covered as well
         // as the body.
         this.Infobulle(new Rectangle(aj, deb - hauteur - 6, al, ak - deb + hauteur + 6), TimelineTexts.PourquoiLien, () => this.ModificationDemandee?.Invoke(t!, ai));
      }

      return ak;
   }

   /// <summary>
   /// The checks run in this order: a running task first, then a non-priority task with or without
   /// a blocking reason, and otherwise the queue text. The "freed" suffix is added only when
   /// CanStart allows the task to start.
   /// </summary>
   private string DescribeTaskStatus(Config2 ai)
   {
      if (this.orchestrateur.IsRunning(ai))
      {
         return TimelineTexts.PourquoiBiblio;
      }

      if (!ai.Prioritaire)
      {
         string? pendant = this.orchestrateur.GetBlockingReason(this.projet, ai);

         return pendant is null
         ? TimelineTexts.PourquoiSeul
         : TimelineTexts.PourquoiPendant + pendant + TimelineTexts.PremierReleve + (this.orchestrateur.CanStart(this.projet, ai) ? TimelineTexts.PourquoiLiberee : TimelineTexts.Vide);
      }

      return TimelineTexts.PourquoiFile;
   }

   /// <summary>
   /// Four kinds of entry are handled: a separator, an exchange, an info line, and any other type
   /// as a grey-dot line. Every kind except the separator puts its time in a left gutter of 46
   /// scaled pixels.
   /// </summary>
   private int DrawJournalEntry(SuiviClaude.EntreeJournal ai, int aj, int ak, int al)
   {
      int gauche = ZoomState.ScaleValue(46);

      if (ai.Type == TimelineTexts.TypeSeparateur)
      {
         int largeurTexte = TextRenderer.MeasureText(ai.Texte, Fonts.Petite).Width;
         // Each side line is (al - width) / 2 - 8 long. For al = 400 and text 100 px wide, each
         // line is 142 px: the left one ends at aj + 142, the text starts at aj + 150, and the
         // right line runs from aj + 258 to aj + 400.
         this.Teindre(aj, ak + 8, (al - largeurTexte) / 2 - 8, Palette2.Piste);
         this.Dessiner(ai.Texte, Fonts.Petite, Palette2.TexteDiscret, aj + (al - largeurTexte) / 2, ak, largeurTexte + 4, true);
         this.Teindre(aj + (al + largeurTexte) / 2 + 8, ak + 8, (al - largeurTexte) / 2 - 8, Palette2.Piste);

         // A separator always takes a fixed 20 px, whatever its text measures.
         return ak + 20;
      }

      if (ai.Type == TimelineTexts.TypeEchange)
      {
         string? valeur = ai.Heure ?? TimelineTexts.Vide;
         this.Dessiner(valeur, Fonts.Petite, Palette2.TexteDiscret, aj, ak + 1, gauche, true);

         return ak + 2 + this.Dessiner(ai.Texte, Fonts.Normale, Palette2.Texte, aj + gauche, ak,
         al - gauche, true);
      }

      if (ai.Type == TimelineTexts.TypeInfo)
      {
         this.Dessiner(ai.Heure ?? TimelineTexts.Vide, Fonts.Petite, Palette2.TexteDiscret, aj, ak, gauche, true);

         return ak + this.Dessiner(TimelineTexts.JournalInfo + ai.Texte, Fonts.Petite, Palette2.Orange, aj + gauche, ak,
         al - gauche, true);
      }

      this.Dessiner(ai.Heure ?? TimelineTexts.Vide, Fonts.Petite, Palette2.TexteDiscret, aj, ak, gauche, true);
      Teindre(new Rectangle(aj + gauche + 1, ak + ZoomState.ScaleValue(5), 5, 5), Palette2.Gris, false);

      return ak + this.Dessiner(ai.Texte, Fonts.Petite, Palette2.TexteDiscret, aj + gauche + 12,
      ak, al - gauche - 12, true);
   }

   /// <summary>
   /// Draws wrapped body text in the normal font and text color, and returns the offset after it.
   /// </summary>
   private int DrawTextLine(string ai, int aj, int ak, int al) => this.DessinerTexte(ai, Fonts.Normale, Palette2.Texte, aj, ak, al, true);
}
