// Stand-in for Il2CppScheduleOne.Management: employee configuration fields (route lists) and the management canvas.
using UnityEngine;

namespace Il2CppScheduleOne.Management
{
    public partial class AdvancedTransitRouteData : Il2CppSystem.Object { }
    public partial class RouteListField : Il2CppSystem.Object { }
    public partial class ManagementWorldspaceCanvas : MonoBehaviour { }
}
