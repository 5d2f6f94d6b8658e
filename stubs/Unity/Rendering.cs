// Stand-in for UnityEngine.Rendering's ShadowCastingMode. Not the real Unity engine.
namespace UnityEngine.Rendering;

/// <summary>Whether a renderer casts shadows.</summary>
public enum ShadowCastingMode
{
    Off = 0,
    On = 1,
    TwoSided = 2,
    ShadowsOnly = 3,
}
