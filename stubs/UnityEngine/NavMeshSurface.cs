// Stand-in for Unity's NavMeshSurface (Unity.AI.Navigation): bakes the navmesh from the colliders it collects.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation;

public enum CollectObjects
{
    All = 0,
    Volume = 1,
    Children = 2
}

public class NavMeshSurface : MonoBehaviour
{
    private NavGrid _data;

    public CollectObjects collectObjects { get; set; }
    public NavMeshCollectGeometry useGeometry { get; set; }
    public LayerMask layerMask { get; set; } = -1;
    public int defaultArea { get; set; }

    // The stand-in has no meshes, so both geometry modes bake from colliders, and Volume bakes like All.
    public void BuildNavMesh()
    {
        var shapes = new List<Shape>();
        foreach (Collider c in collectObjects == CollectObjects.Children ? GetComponentsInChildren<Collider>() : Engine.Colliders.ToArray())
        {
            // Anything under a Rigidbody is a moving body and stays out of the bake.
            if (c._alive && c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 && c.attachedRigidbody == null)
            {
                shapes.Add(c.GetShape());
            }
        }

        NavMesh.Grids.Remove(_data);
        _data = new NavGrid(shapes, defaultArea);
        OnEnable();
    }

    private void OnEnable()
    {
        if (_data != null && isActiveAndEnabled && !NavMesh.Grids.Contains(_data))
        {
            NavMesh.Grids.Add(_data);
        }
    }

    private void OnDisable() => NavMesh.Grids.Remove(_data);
}
