// Stand-in for Unity.Mathematics: the one vector type that the mod's postfix takes. Nothing here
// reads its components, so the stand-in has none.
namespace Unity.Mathematics
{
    public struct float3
    {
    }
}
