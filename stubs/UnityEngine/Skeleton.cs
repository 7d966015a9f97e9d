// Stand-in for the Unity engine (UnityEngine): the shared base types, declared partial so that each
// area of the stand-in adds its members in its own file.
namespace UnityEngine
{
    public partial class Object { }
    public partial class Component : Object { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public sealed partial class GameObject : Object { }
    public partial class Transform : Component { }
    public partial class ScriptableObject : Object { }
    public partial struct Vector2 { }
    public partial struct Vector3 { }
    public partial struct Vector4 { }
    public partial struct Vector2Int { }
    public partial struct Quaternion { }
    public partial struct Matrix4x4 { }
    public partial struct Color { }
    public partial struct Color32 { }
    public partial struct Rect { }
    public partial struct Bounds { }
    public partial struct Ray { }
    public partial struct Plane { }
    public static partial class Mathf { }
}
