using System.Runtime.InteropServices;
using AiSelection;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Dashboard;

/// <summary>Fenêtre sans bordure, hors de la barre des tâches, qui détaille les quotas sous la
/// cellule désignée. Épinglée, elle se ferme sur un clic dans une autre fenêtre ou la touche
/// Échap.</summary>
internal sealed class UsagePopup : Form
{
  /// <summary>Fenêtre du premier plan.</summary>
  [DllImport("user32.dll")]
  private static extern IntPtr GetForegroundWindow();

  /// <summary>Processus propriétaire d'une fenêtre.</summary>
  [DllImport("user32.dll")]
  private static extern uint GetWindowThreadProcessId(IntPtr Fenetre, out uint Processus);

  private Point coinPose;
  private QuotaPanel? carteReunie;
  private (Control Ancre, Mesure? Mesure, IReadOnlyList<AiProvider> Fournisseurs, AppSettings? Reglages)? derniers;
  private Rectangle? zoneSous;
  private Rectangle? zonePrecedente;
  private IntPtr premierPlan;
  private OutsideClickFilter? filtre;

  private readonly UsageCard cinq = new(StringResources.arA(), UsageWindows.CinqHeures, 380);
  private readonly UsageCard sept = new(StringResources.aIm(), UsageWindows.SeptJours, 380);
  private readonly Label mesureLe = new()
  {
    AutoSize = true,
    ForeColor = Palette2.TexteDiscret,
    Font = new Font(StringResources.GetString162(), 8.5f),
    Margin = new Padding(2, 2, 0, 0)
  };

  private readonly PartStrip titreClaude = new()
  {
    Text = StringResources.Ey(),
    AutoSize = true,
    Font = new Font(StringResources.GetString164(), 10f),
    ForeColor = Palette2.Texte,
    Margin = new Padding(12, 2, 0, 5),
    Visible = false
  };
  private readonly FlowLayoutPanel rangee = new()
  {
    AutoSize = true,
    WrapContents = false,
    BackColor = Palette2.Fond,
    Margin = Padding.Empty
  };

  private readonly FlowLayoutPanel autres = new()
  {
    AutoSize = true,
    FlowDirection = FlowDirection.TopDown,
    WrapContents = false,
    BackColor = Palette2.Fond,
    Margin = Padding.Empty,
    Visible = false
  };

  private readonly FlowLayoutPanel pile = new()
  {
    FlowDirection = FlowDirection.TopDown,
    WrapContents = false,
    AutoSize = true,
    BackColor = Palette2.Fond,
    Padding = new Padding(10, 8, 10, 8),
    Margin = Padding.Empty
  };
  private readonly SegmentedToggle bascule = new()
  {
    Margin = new Padding(12, 0, 0, 6),
    Visible = false
  };

  public UsagePopup()
  {
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.Manual;
    BackColor = Color.FromArgb(70, 70, 80);
    Padding = new Padding(1);
    AutoScaleMode = AutoScaleMode.Dpi;
    AutoSize = true;
    AutoSizeMode = AutoSizeMode.GrowAndShrink;
    var titre = new Label
    {
      Text = Translator.Translate(StringResources.aPQ()),
      AutoSize = true,
      Font = new Font(StringResources.GetString164(), 10f),
      ForeColor = Palette2.Texte,
      Margin = new Padding(2, 0, 0, 6)
    };
    rangee.Controls.AddRange(new Control[] { cinq, sept });
    titreClaude.Pastilles = new[] { BenchmarkData.ProviderColor(AiProvider.Claude) };
    pile.Controls.AddRange(new Control[] { CreateTitleRow(titre), autres, titreClaude, rangee, mesureLe });
    Controls.Add(pile);
  }

  /// <summary>Recharge la fenêtre d'après la dernière mesure : carte réunie si elle s'applique,
  /// sinon barres de Claude et une carte par autre fournisseur.</summary>
  public void UpdateContent(Control Polatel, Mesure? Pm, IReadOnlyList<AiProvider> Fq, AppSettings? Pn)
  {
    // The unified card replaces everything else; the bars are still refreshed and the window
    // placed.
    if (ShowUnifiedCard(Polatel, Pm, Fq, Pn)) { PlaceNearAnchor(Polatel, Pm); return; }
    // An empty provider list is treated as Claude only.
    var Rs = Fq.Count == 0 || Fq.Contains(AiProvider.Claude);
    var Ro = (from Scripteur in Fq where Scripteur != AiProvider.Claude select Scripteur).ToList();
    rangee.Visible = mesureLe.Visible = Rs;
    titreClaude.Visible = Rs && (Ro.Count > 0 || QuotaService.Barre.Count >= 2);
    // Other cards match the width of the two Claude bars; without them, 470 px at 96 DPI scaled to
    // the current DPI.
    var Rr = Rs ? cinq.Width * 2 + cinq.Margin.Right : (int)Math.Round(470 * this.ScreenDpi / 96f);
    // Surplus cards are removed from the end and disposed; the rest are reused in order.
    while (autres.Controls.Count > Ro.Count) {var Resto = autres.Controls;var Avatar = Resto[Resto.Count - 1];autres.Controls.Remove(Avatar);Avatar.Dispose();}
    for (int Ordinal = 0;Ordinal < Ro.Count;Ordinal++)
    {
      if (Ordinal >= autres.Controls.Count)
        autres.Controls.Add(new QuotaCard(Rr) { Margin = new Padding(0, 0, 0, 8) });
      var Axf = (QuotaCard)autres.Controls[Ordinal];
      if (Axf.Width != Rr) Axf.Width = Rr;
      Axf.SetQuota(QuotaService.GetQuotaMerged(Pn, Ro[Ordinal]), Pn);
    }
    autres.Visible = Ro.Count > 0;
    // Index 1 puts the other cards just under the title row when the first provider is not Claude;
    // index 4 puts them after the Claude bars and the timestamp.
    pile.Controls.SetChildIndex(autres, Fq.Count > 0 && Fq[0] != AiProvider.Claude ? 1 : 4);
    UpdateTitles(Fq);
    PlaceNearAnchor(Polatel, Pm);
  }

  protected override bool ShowWithoutActivation => true;

  protected override CreateParams CreateParams
  {
    get
    {
      var lance = base.CreateParams;
      // No activation and no taskbar/Alt-Tab entry, so showing the window never takes focus from
      // the current window.
      lance.ExStyle |= 0x08000000 /* WS_EX_NOACTIVATE */ | 0x00000080 /* WS_EX_TOOLWINDOW */;
      return lance;
    }
  }

  /// <summary>Met à jour les barres 5 h et 7 j et l'heure de la mesure, puis place la fenêtre
  /// sous la cellule — ou la laisse où elle est quand le pointeur a quitté la cellule.</summary>
  public void PlaceNearAnchor(Control Polatel, Mesure? Pm)
  {
    cinq.UpdateFromWindow(Pm?.CinqHeures, Pm?.Timestamp);
    sept.UpdateFromWindow(Pm?.SeptJours, Pm?.Timestamp);
    // Both cards get the taller height so they line up side by side.
    var hauteur = Math.Max(cinq.Height, sept.Height);
    cinq.Height = sept.Height = hauteur;
    mesureLe.Text = Pm?.Timestamp is { } le
      ? Translator.Translate(StringResources.awN()) + StringResources.GetString197()
        + le.ToLocalTime().ToString(StringResources.FZ()) + StringResources.GetString314()
        + Translator.Translate(StringResources.awn())
      : Translator.Translate(StringResources.aSm());
    PerformLayout();
    var zone = Screen.FromControl(Polatel).WorkingArea;
    // The window follows the cell only on first show or while the pointer is over the cell;
    // otherwise it keeps the last top-right corner so it does not jump away from a pointer moving
    // into it.
    var coin = !Visible || Polatel.ClientRectangle.Contains(Polatel.PointToClient(Cursor.Position))
      ? Polatel.PointToScreen(zoneSous is { } sous
        ? new Point(sous.Right, sous.Bottom + 6)
        : new Point(Polatel.Width, Polatel.Height + 6))
      : coinPose;
    // The window is right-aligned to the corner and kept inside the working area; Math.Max stops
    // the clamp range inverting when the window is wider than the screen.
    Location = new Point(Math.Clamp(coin.X - Width, zone.Left, Math.Max(zone.Left, zone.Right - Width)),
      Math.Min(coin.Y, zone.Bottom - Height));
    // The top-right corner is stored because width may change on the next update while the right
    // edge should stay put.
    coinPose = new Point(Right, Top);
    if (!Visible) Show(Polatel.FindForm());
  }

  /// <summary>Comme <see cref="UpdateContent"/>, en plaçant la fenêtre sous la zone donnée de la
  /// cellule.</summary>
  public void UpdateInZone(Control Polatel, Rectangle Gi, Mesure? Pm, IReadOnlyList<AiProvider> Fq, AppSettings? Pn)
  {
    // zonePrecedente keeps the zone for later toggle refreshes; zoneSous is cleared in finally so
    // later plain updates place under the whole cell.
    zonePrecedente = zoneSous = Gi;
    try { UpdateContent(Polatel, Pm, Fq, Pn); }
    finally { zoneSous = null; }
  }

  /// <summary>Ligne du titre, suivie de la bascule.</summary>
  private Control CreateTitleRow(Label Polatel)
  {
    var ligne = new FlowLayoutPanel
    {
      AutoSize = true,
      WrapContents = false,
      BackColor = Palette2.Fond,
      Margin = Padding.Empty
    };
    ligne.Controls.AddRange(new Control[] { Polatel, bascule });
    bascule.Change += OnToggleChanged;
    return ligne;
  }

  /// <summary>Vrai quand le point est dans l'un des deux rectangles, ou dans l'espace vertical
  /// qui les sépare sur leur largeur commune.</summary>
  internal static bool IsPointInGap(Rectangle haut, Rectangle bas, Point point)
  {
    if (haut.Contains(point) || bas.Contains(point)) return true;
    var gauche = Math.Max(haut.Left, bas.Left);
    var droite = Math.Min(haut.Right, bas.Right);
    // No shared width means no gap, so only the rectangles themselves count.
    if (gauche >= droite || point.X < gauche || point.X >= droite) return false;
    // The gap is taken in whichever vertical order the rectangles are; overlapping ones have no
    // gap.
    if (bas.Top >= haut.Bottom) return point.Y >= haut.Bottom && point.Y < bas.Top;
    return haut.Top >= bas.Bottom && point.Y >= bas.Bottom && point.Y < haut.Top;
  }

  /// <summary>Vrai quand la fenêtre est épinglée.</summary>
  internal bool Epingle { get; private set; }

  /// <summary>Épingle la fenêtre : un filtre de messages suit les clics dans les autres
  /// fenêtres de l'application et la touche Échap, et la referme.</summary>
  private void Pin()
  {
    if (Epingle) return;
    Epingle = true;
    // The current foreground is recorded so HasForeignForeground reports only a later change.
    premierPlan = GetForegroundWindow();
    filtre = new OutsideClickFilter(this);
    Application.AddMessageFilter(filtre);
  }

  /// <summary>Désépingle la fenêtre et retire le filtre.</summary>
  private void Unpin()
  {
    Epingle = false;
    // Unpin may run when not pinned, so a missing filter is allowed.
    if (filtre == null) return;
    Application.RemoveMessageFilter(filtre);
    filtre = null;
  }

  /// <summary>Vrai quand le premier plan a changé pour une fenêtre d'un autre processus.</summary>
  internal bool HasForeignForeground()
  {
    var pf = GetForegroundWindow();
    if (pf == premierPlan || pf == IntPtr.Zero) return false;
    GetWindowThreadProcessId(pf, out uint Id);
    if (Id != Environment.ProcessId) return true;
    // A switch to another window of this process becomes the new reference instead of closing the
    // popup.
    premierPlan = pf;
    return false;
  }

  /// <summary>Vrai quand la fenêtre désignée est la nôtre ou l'une de ses commandes.</summary>
  private bool BelongsToPopup(IntPtr Hwnd)
  {
    // FromChildHandle returns null for windows not owned by this application.
    var Fenetre = Control.FromChildHandle(Hwnd);
    return Fenetre is not null && (ReferenceEquals(Fenetre, this)
      || ReferenceEquals(Fenetre.FindForm(), this));
  }

  protected override void OnVisibleChanged(EventArgs E)
  {
    base.OnVisibleChanged(E);
    // Cacher la fenêtre : le filtre ne doit pas survivre.
    if (!Visible) Unpin();
  }

  protected override void Dispose(bool Automatique)
  {
    // The message filter is global to the application and must be removed, or it would keep this
    // form alive.
    if (Automatique) Unpin();
    base.Dispose(Automatique);
  }

  /// <summary>Titre de Claude et rôles des cartes : détaillés seulement quand plusieurs
  /// fournisseurs ou plusieurs barres sont en jeu.</summary>
  private void UpdateTitles(IReadOnlyList<AiProvider> Fq)
  {
    // Detailed titles appear only with two or more providers or two or more bars.
    var Img = Fq.Count >= 2 || QuotaService.Barre.Count >= 2;
    var Kb = AiProvider.Claude;
    if (Img && Fq.Contains(Kb))
    {
      var parts = new List<PartBref>
      {
        new(StringResources.Ey(), Palette2.Texte, BenchmarkData.ProviderColor(Kb), 0, Kb, -1, null),
        new(Translator.Translate(QuotaService.GetBarLabel(Kb)), Palette2.TexteDiscret, null, 8, null, -1, null)
      };
      if (IsTravelingBar(Kb))
        parts.Add(new(StringResources.hW() + Translator.Translate(StringResources.aMZ()),
          Palette2.Vert, null, 4, null, -1, null));
      titreClaude.SetParts([], parts);
    }
    else
      titreClaude.SetParts([BenchmarkData.ProviderColor(Kb)], []);
    foreach (var Avatar in autres.Controls.OfType<QuotaCard>())
    {
      Avatar.Role = Img ? Translator.Translate(QuotaService.GetBarLabel(Avatar.CurrentProvider)) : null;
      Avatar.Travaille = Img && IsTravelingBar(Avatar.CurrentProvider);
      Avatar.Invalidate();
    }
  }

  /// <summary>Affiche la carte réunie quand plusieurs fournisseurs sont demandés et que la
  /// réunion est active ; les autres blocs sont alors masqués.</summary>
  private bool ShowUnifiedCard(Control Polatel, Mesure? Pm, IReadOnlyList<AiProvider> Fq, AppSettings? Pn)
  {
    // Stored so a toggle change can redraw with the same data.
    derniers = (Polatel, Pm, Fq, Pn);
    var Rs = Fq.Count >= 2;
    bool Rs2 = Rs || QuotaService.Barre.Count >= 2;
    if (bascule.Visible != Rs2) bascule.Visible = Rs2;
    bascule.Invalidate();
    // A single provider never uses the unified card, whatever the setting.
    if (!Rs || !QuotaService.Reuni) { if (carteReunie != null) carteReunie.Visible = false; return false; }
    if (carteReunie == null)
    {
      carteReunie = new QuotaPanel(cinq.Width * 2 + cinq.Margin.Right) { Margin = new Padding(0, 0, 0, 4) };
      pile.Controls.Add(carteReunie);
    }
    var LargeurCible = cinq.Width * 2 + cinq.Margin.Right;
    if (carteReunie.Width != LargeurCible) carteReunie.Width = LargeurCible;
    rangee.Visible = mesureLe.Visible = titreClaude.Visible = autres.Visible = false;
    carteReunie.Visible = true;
    carteReunie.SetData(Fq, Pm, Pn);
    return true;
  }

  private void OnToggleChanged()
  {
    // Using the toggle pins the window so it stays open after the pointer leaves the cell.
    Pin();
    if (derniers is { } Apx && Visible)
      UpdateInZone(Apx.Ancre, zonePrecedente ?? Apx.Ancre.ClientRectangle, Apx.Mesure, Apx.Fournisseurs, Apx.Reglages);
  }

  /// <summary>Vrai quand la barre en cours de travail est celle de ce fournisseur et qu'elle a
  /// des barres secondaires.</summary>
  internal static bool IsTravelingBar(AiProvider Surfeur)
  {
    return QuotaService.BarreTravaille == Surfeur && QuotaService.BarreSecondaires.Count > 0;
  }

  private sealed class OutsideClickFilter(UsagePopup Parent) : IMessageFilter
  {
    /// <summary>Un clic, dans la zone cliente ou non, hors de la fenêtre la referme ; Échap
    /// aussi, et il est alors consommé.</summary>
    public bool PreFilterMessage(ref Message M)
    {
      switch (M.Msg)
      {
        // Left, right and middle button-down messages, both non-client and client.
        case 0x00A1 or 0x00A4 or 0x00A7 or 0x0201 or 0x0204 or 0x0207:
          if (!Parent.BelongsToPopup(M.HWnd)) RequestHide();
          // Clicks are never consumed, so the clicked window still receives them.
          return false;
        // 0x0100 is WM_KEYDOWN and 27 the Escape key code; consuming it keeps Escape from reaching
        // other handlers.
        case 0x0100 when (int)M.WParam == 27:
          RequestHide(); return true;
        default:
          return false;
      }
    }

    private void RequestHide()
    {
      if (Parent.IsDisposed || !Parent.IsHandleCreated) return;
      // Hiding is deferred out of the message filter so the form is not hidden while messages are
      // being filtered.
      Parent.BeginInvoke(HideIfAlive);
    }
    /// <summary>
    /// The form may have been disposed before the queued call runs.
    /// </summary>
    private void HideIfAlive() { if (!Parent.IsDisposed) Parent.Hide(); }
  }
}

/// <summary>Élément de menu qui transmet à <see cref="Ajouter"/> la position fournie.</summary>
internal static class MenuItemFactory
{
  public static Action<Point>? Ajouter { get; set; }

  public static ToolStripMenuItem CreateMenuItem(Func<Point> Ike)
  {
    var element = new ToolStripMenuItem(StringResources.awO());
    // The position is read at click time, not when the item is built.
    element.Click += (Automatique, Evenement) => Ajouter?.Invoke(Ike());
    return element;
  }
}
