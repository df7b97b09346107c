// Stand-in for UnityEngine: a named object and the one Mathf function that the mod calls.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }
}
