// Stand-in for Unity's XR module: the project imports UnityEngine.XR but names nothing from it.
namespace UnityEngine.XR
{
    static class Namespace { }
}
