// Stand-in for Il2CppScheduleOne.Property: properties (owned or not) with their grids and employees, and the RV.
using Il2CppFishNet.Object;

namespace Il2CppScheduleOne.Property
{
    public partial class Property : NetworkBehaviour { }
    public partial class RV : Property { }
}
