// Stand-in for the game's helper functions and guidebook page picker, written for this project.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

public static class HelperFunctions
{
    public enum LayerType
    {
        AllPhysical,
        TerrainMap,
        Terrain,
        Map
    }

    // Layer numbers used by the stand-in's scenes.
    private const int DefaultLayer = 0;
    private const int TerrainLayer = 6;
    private const int MapLayer = 7;
    private const int CharacterLayer = 8;

    public static int GetMask(LayerType layerType)
    {
        switch (layerType)
        {
            case LayerType.Terrain:
                return 1 << TerrainLayer;
            case LayerType.Map:
                return 1 << MapLayer;
            case LayerType.TerrainMap:
                return (1 << TerrainLayer) | (1 << MapLayer);
            default:
                return (1 << DefaultLayer) | (1 << TerrainLayer) | (1 << MapLayer) | (1 << CharacterLayer);
        }
    }

    /// <summary>A rotation whose up axis is the given normal, spun randomly about it.</summary>
    public static Quaternion GetRandomRotationWithUp(Vector3 up)
    {
        Quaternion tilt = Quaternion.FromToRotation(Vector3.up, up.normalized);
        return tilt * Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
    }
}

/// <summary>The guidebook pages an item can reveal; each page is picked at most once.</summary>
public class GuidebookPageCollection
{
    public List<string> pageNames = new List<string>();

    private readonly HashSet<int> _picked = new HashSet<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPickPageToSpawn(out string pageName)
    {
        pageName = null;
        List<int> open = new List<int>();
        for (int i = 0; i < pageNames.Count; i++)
        {
            if (!_picked.Contains(i))
            {
                open.Add(i);
            }
        }

        if (open.Count == 0)
        {
            return false;
        }

        int index = open[Random.Range(0, open.Count)];
        _picked.Add(index);
        pageName = pageNames[index];
        return true;
    }
}
