/*
 * Plain settable property bag for one workspace's settings with no logic of its own. Only Nom,
 * Description and Actifs get initial values, so the other reference-type properties stay null
 * until assigned, and BureauActif starts at zero.
 */
#pragma warning disable

namespace AiSelection
{
  internal sealed class WorkspaceSettings
  {
    public string Nom {get; set;} = Resources.StringResources.GetString138();
    public string Description {get; set;} = Resources.StringResources.GetString138();
    public string Disposition {get; set;}
    public string Masques {get; set;}
    public string Ailleurs {get; set;}
    public System.Collections.Generic.List<string> Actifs {get; set;} = new();
    public System.Collections.Generic.List<global::Dashboard.SavedDesktop> Bureaux {get; set;}
    public int BureauActif {get; set;}
    public System.Collections.Generic.List<global::Dashboard.WindowBounds> Fenetres {get; set;}
    public bool PourProjets {get; set;}
    public System.Collections.Generic.List<string> Connus {get; set;}
    public string Bureau {get; set;}
  }
}
