// Stand-in for GPU Instancer Pro's terrain module (GPUInstancerPro.TerrainModule), which can't
// be had here: a tree manager holding the game's tree prototypes, and the terrain component
// that hands its trees to it. The host fills both.
namespace GPUInstancerPro.TerrainModule;

using System.Collections.Generic;
using UnityEngine;

public class GPUITreeManager : MonoBehaviour
{
    private readonly List<GPUIPrototype> _prototypes = new List<GPUIPrototype>();

    public int GetPrototypeCount() => _prototypes.Count;

    public GPUIPrototype GetPrototype(int index) => _prototypes[index];

    public void AddPrototype(GPUIPrototype prototype) => _prototypes.Add(prototype);
}

public class GPUITerrain : MonoBehaviour
{
    private TreeInstance[] _trees = new TreeInstance[0];

    public GPUITreeManager TreeManager { get; set; }
    public bool IsTreeInstancesLoaded { get; set; }
    public TreePrototype[] TreePrototypes { get; set; }

    // The array held, not a copy; the flag makes no difference to this stand-in.
    public TreeInstance[] GetTreeInstances(bool flag) => _trees;

    public void SetTreeInstances(TreeInstance[] trees) => _trees = trees;
}
