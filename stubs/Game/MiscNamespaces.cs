// Stand-in for the game's UI namespaces (GUIFramework, Valheim.UI) that the plug-in imports; the real game can't be had here.
namespace GUIFramework { public static class GuiFrameworkMarker { } }
namespace Valheim.UI { public static class ValheimUiMarker { } }
