// Stand-in for the game: namespaces that the mod imports and uses nothing from, each with one small type.
namespace Landfall.TABS.Gameplay { public static class GameplayMarker { } }
namespace Landfall.TABS.Spawn { public static class SpawnMarker { } }
namespace Landfall.TABS.Workshop { public static class WorkshopMarker { } }
namespace Landfall.TABS.Hovl { public static class HovlMarker { } }
namespace Landfall.TABS.Healthbars { public static class HealthbarsMarker { } }
namespace Landfall.TABS.Environment { public static class EnvironmentMarker { } }
namespace Landfall.TABS.Destructibles { public static class DestructiblesMarker { } }
namespace Landfall.TABS.AI.Movement { public static class MovementMarker { } }
namespace Landfall.Modding { public static class ModdingMarker { } }
namespace FalloutMultiplatform.ECS { public static class EcsMarker { } }
namespace GameplayEntities { public static class GameplayEntitiesMarker { } }
namespace ECM2 { public static class Ecm2Marker { } }
namespace ECM2.Components { public static class Ecm2ComponentsMarker { } }
namespace TFBGames { public static class TfbMarker { } }
namespace SergeantSandbox { public static class SandboxMarker { } }
namespace PathologicalGames { public static class PoolMarker { } }
