// Stand-in for UnityEngine.ExitGUIException: thrown to end the current IMGUI pass early; OnGUI code lets it through.
namespace UnityEngine
{
    public sealed class ExitGUIException : System.Exception { }
}
