// CreateRoundedPath is called unqualified from MindMapView, SceneRenderer2 and TaskListPanel,
// which share no base class: they reach the one written in ProviderIcons2 through this import.
global using static ClaudeRunner.ProviderIcons2;
