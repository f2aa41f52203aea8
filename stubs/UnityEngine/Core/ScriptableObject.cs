// Stand-in for UnityEngine.ScriptableObject (a plain data object).

namespace UnityEngine
{
    public class ScriptableObject : Object { }
}
