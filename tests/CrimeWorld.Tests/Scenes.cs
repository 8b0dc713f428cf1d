using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The scripts share the stand-in engine's static scene, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Scenes
{
    /// <summary>A new scene with the example's area, agents and a CrimeWorldSettings; no buildings, no export.</summary>
    public static CrimeWorldSettings World(int agents)
    {
        Host.NewScene();
        var area = ExampleScene.BuildArea();
        for (var i = 1; i <= agents; i++)
            ExampleScene.AddAgent(area, i);
        var settings = new GameObject("CrimeWorldSettings").AddComponent<CrimeWorldSettings>();
        settings.area = area;
        settings.timesteps_ = 1000;
        settings.target_episode = -1;
        return settings;
    }

    public static AgentBehaviourScript[] Agents(this CrimeWorldSettings settings)
    {
        return settings.agents.Select(a => a.GetComponent<AgentBehaviourScript>()).ToArray();
    }

    /// <summary>A copy of the prefab at cell (x, z).</summary>
    public static GameObject Put(GameObject prefab, float x, float z)
    {
        var o = GameObject.Instantiate(prefab);
        o.transform.localPosition = new Vector3(x, -0.25f, z);
        return o;
    }

    public static GameObject Box(string tag, float x, float y, float z)
    {
        var o = new GameObject(tag) { tag = tag };
        o.transform.localPosition = new Vector3(x, y, z);
        o.AddComponent<Renderer>();
        o.AddComponent<Collider>();
        return o;
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static char ZoneOf(GameObject o)
    {
        var p = o.transform.position;
        return p.x < 50 ? (p.z >= 50 ? 'A' : 'C') : (p.z >= 50 ? 'B' : 'D');
    }

    public static (float, float) Cell(GameObject o) => (o.transform.position.x, o.transform.position.z);
}
