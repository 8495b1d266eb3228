// Stand-in for the game's tree settings script
// (Assets.Scripts.Environment.Vegetation.GpuiTreeConfigurationScript), which can't be had
// here: it sits beside a GPU Instancer tree manager and applies the game's Tree View Distance
// to the profile it keeps.
namespace Assets.Scripts.Environment.Vegetation;

using System.Runtime.CompilerServices;
using GPUInstancerPro;
using GPUInstancerPro.TerrainModule;
using UnityEngine;

public class GpuiTreeConfigurationScript : MonoBehaviour
{
    private GPUIProfile _activeProfile;

    // The profile of the tree manager beside it.
    private void Awake()
    {
        var manager = GetComponent<GPUITreeManager>();
        _activeProfile = manager && manager.GetPrototypeCount() > 0 ? manager.GetPrototype(0).profile : null;
    }

    // Not inlined, so that a patch of it runs on every call, as in the game.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTreeDistance(float distance)
    {
        _activeProfile.minMaxDistance = new Vector2(_activeProfile.minMaxDistance.x, distance);
        _activeProfile.SetParameterBufferData();
    }
}
