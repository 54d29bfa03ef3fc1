using System.Drawing;

using AiSelection;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;

namespace App.Planning2;

/// <summary>Le bilan d'une branche, ses indicateurs et le chargement sous une carte qui travaille.</summary>
internal sealed partial class TaskTimelinePanel : PanelBase
{
   /// <summary>Le chargement se pose sous la carte quand la scène est dessinée en briques.</summary>
   private bool ChargementSousLaTache => SceneRenderer2.ChargementEnBriques;

   /// <summary>Vrai quand le bilan posé au-dessus montre déjà cette carte au travail.</summary>
   private bool ChargementVisible(Config2 t) =>
      this.releveVue is { } vue && vue.Echanges.Any(e => e.Id == t.Id && e.Travaille);

   /// <summary>
   /// Le bilan d'une branche : la bande d'avancement commune, puis une pastille par carte (cliquable
   /// pour l'ouvrir) et le temps passé et restant. Rend le y sous le bilan.
   /// </summary>
   private int DessinerBilan(IReadOnlyList<SceneRenderer2.TaskState> rendues, List<Config2> alignees, Action<Config2> ouvrir, int x, int y, int w, double echelle)
   {
      if (rendues.Count == 0)
      {
         return y;
      }

      int hauteur = Math.Max(12, (int)Math.Round(PanelBase.HauteurTransfert * echelle));
      DateTimeOffset? debut = rendues.Where(r => r.Debut.HasValue).Select(r => r.Debut).DefaultIfEmpty().Min();
      this.DrawScene(new Rectangle(x, y, w, hauteur), TimelineTexts.Passage + (rendues[0].Equipe ?? rendues[0].Id), SceneRenderer2.OverallProgress(rendues), debut, SceneRenderer2.ChargementEnBriques);
      y += hauteur + 6;

      // One pip per card, in the order given; a pip is as wide as its share of the strip, 40 px at most.
      int pas = Math.Max(10, Math.Min(40, w / rendues.Count));
      for (int i = 0; i < rendues.Count && i < alignees.Count; i++)
      {
         SceneRenderer2.TaskState r = rendues[i];
         Color couleur = r.Echec ? Palette2.Rouge : r.Fini ? Palette2.Vert : r.Pause ? Palette2.Orange : r.Travaille ? Palette2.Bleu : Palette2.TexteDiscret;
         Rectangle pastille = new(x + i * pas, y, pas - 4, 6);
         this.Teindre(pastille, couleur, 3, null);
         Config2 carte = alignees[i];
         this.Infobulle(new Rectangle(pastille.X, pastille.Y - 4, pastille.Width, pastille.Height + 8), r.Nom, () => ouvrir(carte));
      }
      y += 12;

      string resume = SceneRenderer2.SummaryText(rendues);
      if (resume.Length > 0)
      {
         y += Dessiner(resume, Fonts.Petite, Palette2.TexteDiscret, x, y, w, false) + 2;
      }
      return y;
   }

   /// <summary>Le compte des cartes finies sur le total, en haut à droite du bloc (droite = bord droit).</summary>
   private void DessinerIndicateurHaut(TaskOrchestrator orchestrateur, Project projet, Config2 tache, List<Config2> cartes, Dictionary<Config2, TaskSummary.TaskState> etats, int droite, int y)
   {
      int finies = cartes.Count(c => etats.TryGetValue(c, out TaskSummary.TaskState e) ? e.Fini : TaskSummary.BuildTaskState(orchestrateur, projet, c).Fini);
      bool travaille = orchestrateur.IsRunning(tache) || cartes.Any(c => etats.TryGetValue(c, out TaskSummary.TaskState e) && e.Travaille);
      string compte = finies + "/" + cartes.Count;
      int largeur = PanelBase.LargeurTexte(compte, Fonts.PetiteGras);
      Dessiner(compte, Fonts.PetiteGras, finies == cartes.Count ? Palette2.Vert : travaille ? Palette2.Bleu : Palette2.TexteDiscret, droite - largeur, y, largeur + 2, false);
   }

   /// <summary>La flèche au bord droit du cadre d'une branche : elle ouvre la tâche de tête.</summary>
   private void Chevron(Rectangle cadre, Config2 tache, List<Config2> cartes, Dictionary<Config2, TaskSummary.TaskState> etats)
   {
      bool fini = cartes.Count > 0 && cartes.All(c => etats.TryGetValue(c, out TaskSummary.TaskState e) && e.Fini);
      int hauteur = PanelBase.HauteurLigne(Fonts.Gras);
      Rectangle zone = new(cadre.Right - 26, cadre.Y + (cadre.Height - hauteur) / 2, 20, hauteur);
      Dessiner("›", Fonts.Gras, fini ? Palette2.Vert : Palette2.TexteDiscret, zone.X, zone.Y, zone.Width, false);
      this.Cliquable(zone, () => this.OuvrirDemande?.Invoke(tache), TaskSummary.ShortTitle(tache), null);
   }

   /// <summary>
   /// Les indicateurs d'une carte, alignés à droite sous son titre : messages en attente de tri et
   /// demandes envoyées. Rend la hauteur prise (0 sans indicateur).
   /// </summary>
   private int DessinerIndicateursTache(TaskOrchestrator orchestrateur, Project projet, Config2 t, TaskSummary.TaskState bilan, int droite, int y)
   {
      List<string> marques = [];
      int enAttente = orchestrateur.GetSortedMessages(t).Count;
      if (enAttente > 0)
      {
         marques.Add("✉ " + enAttente);
      }
      int envois = t.Echanges.Count(e => !e.Auto);
      if (envois > 0)
      {
         marques.Add("↳ " + envois);
      }
      if (marques.Count == 0)
      {
         return 0;
      }

      string texte = string.Join("  ", marques);
      int largeur = PanelBase.LargeurTexte(texte, Fonts.Petite);
      return Dessiner(texte, Fonts.Petite, bilan.Travaille ? Palette2.Bleu : Palette2.TexteDiscret, droite - largeur, y, largeur + 2, false) + 2;
   }

   /// <summary>
   /// Le chargement des cartes qui travaillent : l'étape en cours et la dernière action de chacune.
   /// Rend le y sous les lignes posées.
   /// </summary>
   private int DessinerChargement(IReadOnlyList<Config2> taches, int x, int y, int w)
   {
      foreach (Config2 t in taches)
      {
         if (this.orchestrateur.GetProgress(t) is not { } progres)
         {
            continue;
         }
         string etape = Translator.Translate(progres.Libelle ?? string.Empty);
         if (etape.Length > 0)
         {
            y += Dessiner(etape, Fonts.Petite, Palette2.Bleu, x, y, w, false) + 2;
         }
         if (progres.DerniereAction is { Length: > 0 } action)
         {
            y += Dessiner(TextFormatter.Truncate(action, 140), Fonts.Petite, Palette2.TexteDiscret, x, y, w, false) + 2;
         }
      }
      return y;
   }

   /// <summary>
   /// Le cadre d'une carte dans la couleur que lui donne l'apparence du panneau ; pointillé orange
   /// quand la carte est en pause.
   /// </summary>
   private void Teindre(Rectangle zone, Config2 t, bool pause)
   {
      (Color couleur, string _) = this.apparence(t);
      this.Bord(zone, pause ? Palette2.Orange : Color.FromArgb(90, couleur), 1f, 8);
   }

   /// <summary>Les poignées posées à la dernière pose : par clé, ce qu'elles font en glissant et au lâcher.</summary>
   private readonly Dictionary<string, (Action<int> Glisser, Action Lacher)> glissoires = new();
   private int? departGlisse;

   /// <summary>
   /// Une poignée à tirer verticalement : <paramref name="glisser"/> reçoit le décalage depuis le début du
   /// geste, <paramref name="lacher"/> le termine ; le clic droit lance <paramref name="forcer"/>.
   /// </summary>
   private void Glissoire(Rectangle zone, Action<int> glisser, Action lacher, Action forcer, string aide)
   {
      string cle = TimelineTexts.Passage + aide;
      this.glissoires[cle] = (glisser, lacher);
      this.AddDraggable(zone, cle);
      this.ZoneClic(zone, null, aide, forcer);
   }

   protected override void OnWindowDrag(string cle, Point ecran)
   {
      if (!this.glissoires.TryGetValue(cle, out var poignee))
      {
         return;
      }
      this.departGlisse ??= ecran.Y;
      poignee.Glisser(ecran.Y - this.departGlisse.Value);
   }

   protected override void OnWindowDrop(string cle, Point ecran)
   {
      if (!this.glissoires.TryGetValue(cle, out var poignee))
      {
         return;
      }
      this.departGlisse = null;
      poignee.Lacher();
   }
}
