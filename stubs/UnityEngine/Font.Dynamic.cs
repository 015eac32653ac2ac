// Stand-in for UnityEngine.Font's dynamic flag: whether the font renders at any size from its source file
// (true for a font imported from a TTF/OTF, as the games' fonts are).
namespace UnityEngine
{
    public partial class Font
    {
        public bool dynamic { get; set; } = true;
    }
}
