// Stand-in for enumerating a Transform's children as Transforms. Mono code writes `parent.Cast<Transform>()` (LINQ's
// Cast over the non-generic IEnumerable); here Il2CppObjectBase's own Cast<T> takes that call and returns the
// transform itself, so the transform also enumerates its children as IEnumerable<Transform> and the LINQ chain after
// it sees the same children.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Transform : IEnumerable<Transform>
    {
        IEnumerator<Transform> IEnumerable<Transform>.GetEnumerator() => _children.ToList().GetEnumerator();
    }
}
