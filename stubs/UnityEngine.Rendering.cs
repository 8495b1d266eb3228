// Stand-in for Unity's UnityEngine.Rendering, which can't be had here: the one enum the
// plug-in uses.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
