// Stand-in for the mesh-effect renderer that the effect assets carry. With no renderer here,
// binding an effect to its mesh does no work.
using UnityEngine;

public class PSMeshRendererUpdater : MonoBehaviour
{
    public GameObject MeshObject;

    public void UpdateMeshEffect() { }
}
