/*
 * Builds a crime-world simulation entirely in code and runs it as a console program. Main reads
 * the output folder and any held keys. Build then creates the GridArea with its zones and prefabs,
 * three agents, a 100 by 100 grid of zone-tagged buildings, and a CrimeWorldSettings that points
 * both CSV files into that folder. Host.Run follows only after Build. When the loop returns, Main
 * reads the file paths and counters back off the same settings object.
 */
using System;
using System.IO;
using System.Linq;
using Unity.MLAgents.Policies;
using UnityEngine;

/// <summary>
/// Builds in code what the scene and its prefabs would hold, then runs the player loop until
/// CrimeWorldSettings quits at target_episode. Arguments: output folder, then keys to hold.
/// </summary>
public static class ExampleScene
{
    public static void Main(string[] args)
    {
        // With no folder argument the program prints usage and exits with code 2 before anything
        // is created.
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: <output folder> [keys to hold: A D Q W E R T]");
            Environment.Exit(2);
        }
        // Each argument after the folder is parsed case-insensitively as a KeyCode, so "w" and "W"
        // both give W; a name that is not a KeyCode makes Enum.Parse throw.
        foreach (var key in args.Skip(1))
            Host.heldKeys.Add(Enum.Parse<KeyCode>(key, true));
        var settings = Build(args[0]);
        Host.Run(100000);
        // Both paths were built from the given folder, so GetFullPath resolves them against the
        // current directory for printing.
        Console.WriteLine($"agent data: {Path.GetFullPath(settings.filepath)}");
        Console.WriteLine($"target data: {Path.GetFullPath(settings.filepath_target_data)}");
        Console.WriteLine($"total_offences {settings.total_offences}, episode_counter {settings.episode_counter}");
    }

    /// <summary>The whole scene, with both CSV files in the given folder.</summary>
    public static CrimeWorldSettings Build(string folder)
    {
        // CreateDirectory does nothing when the folder already exists, so repeated runs reuse it.
        Directory.CreateDirectory(folder);
        var area = BuildArea();
        // Agents get IDs 1, 2 and 3 in array order, so agents[0] below is the agent with ID 1.
        var agents = Enumerable.Range(1, 3).Select(id => AddAgent(area, id)).ToArray();
        // Every zone gets the same 80 percent of rewarding buildings.
        AddBuildings(80);

        var settings = new GameObject("CrimeWorldSettings").AddComponent<CrimeWorldSettings>();
        settings.area = area;
        settings.timesteps_ = 200;
        settings.target_episode = 3;
        settings.export_data = true;
        settings.filepath = Path.Combine(folder, "agent_data.csv");
        settings.filepath_target_data = Path.Combine(folder, "target_data.csv");
        // Each zone's target reward range is a min and max pair: zone C has the lowest (0.5 to 1)
        // and zone D the highest floor (2 to 3).
        settings.min_target_reward_zone_A = 1f;
        settings.max_target_reward_zone_A = 2f;
        settings.min_target_reward_zone_B = 1f;
        settings.max_target_reward_zone_B = 3f;
        settings.min_target_reward_zone_C = 0.5f;
        settings.max_target_reward_zone_C = 1f;
        settings.min_target_reward_zone_D = 2f;
        settings.max_target_reward_zone_D = 3f;
        // From the second episode on: more interventions in zone A and a lower reward there.
        settings.set_interventions_ = true;
        settings.episode_for_interventions = 1;
        settings.zoneA_interventions = 40;
        settings.zoneB_interventions = 10;
        settings.zoneC_interventions = 10;
        settings.zoneD_interventions = 10;
        settings.zoneA_Buffer_Interventions = 20;
        // After the switch, zone A's range drops from 1 to 2 down to 0.5 to 1, while zones B, C
        // and D keep the same ranges as before.
        settings.min_reward_zone_A = 0.5f;
        settings.max_reward_zone_A = 1f;
        settings.min_reward_zone_B = 1f;
        settings.max_reward_zone_B = 3f;
        settings.min_reward_zone_C = 0.5f;
        settings.max_reward_zone_C = 1f;
        settings.min_reward_zone_D = 2f;
        settings.max_reward_zone_D = 3f;

        var camera = new GameObject("Camera");
        camera.transform.localPosition = new Vector3(0, 30, -20);
        // The camera follows the first agent, ID 1.
        camera.AddComponent<CameraScript>().player = agents[0].gameObject;
        // The highlighted name matches the tag that AddAgent sets on every agent.
        new GameObject("Highlight").AddComponent<Highlight_Objects_Tag>().object_name = "agent";
        return settings;
    }

    /// <summary>A GridArea with its scenery and prefabs, 100 targets and 10 interventions a zone, 30 nodes.</summary>
    public static GridArea BuildArea()
    {
        var area = new GameObject("GridArea").AddComponent<GridArea>();
        var scene = Child(area.gameObject, "scene");
        foreach (var name in new[] { "Plane", "sN", "sS", "sE", "sW" })
            Child(scene, name);
        // Iterating the string yields the chars A to D, giving children ZoneA to ZoneD tagged
        // zoneA to zoneD, each with a flat 10 by 10 collider.
        foreach (var zone in "ABCD")
        {
            var z = Child(scene, "Zone" + zone);
            z.tag = "zone" + zone;
            z.AddComponent<Collider>().size = new Vector3(10, 0, 10);
        }
        area.rewardingBuilding = Prefab("goal");
        area.rewardingBuilding.AddComponent<rewarding_building_location>();
        area.interventionObject = Prefab("intervention");
        // Prefab names and tags the navigation node prefab with the string Untagged.
        area.navigationNodes = Prefab("Untagged");
        area.navigationNodes.AddComponent<NodeLocation>();

        area.gridsize = 100;
        // Chained assignment gives each pair the same value, so all four zones get 100 reward
        // buildings and 10 interventions.
        area.numberOfRewardBuildingsZoneA = area.numberOfRewardBuildingsZoneB = 100;
        area.numberOfRewardBuildingsZoneC = area.numberOfRewardBuildingsZoneD = 100;
        area.numberOfInterventionsZoneA = area.numberOfInterventionsZoneB = 10;
        area.numberOfInterventionsZoneC = area.numberOfInterventionsZoneD = 10;
        area.numberOfInterventionsInBuffer = 10;
        area.numberOfNavigationNodes = 30;
        return area;
    }

    /// <summary>An agent tagged agent, 5 routine activity nodes, branch sizes 2 and 5.</summary>
    public static AgentBehaviourScript AddAgent(GridArea area, int id)
    {
        // All agents share the one area passed in; only the ID and the object name differ between
        // them.
        var go = new GameObject("Agent" + id) { tag = "agent" };
        go.AddComponent<BehaviorParameters>().branchSizes = new[] { 2, 5 };
        go.AddComponent<Renderer>();
        go.AddComponent<Collider>();
        var agent = go.AddComponent<AgentBehaviourScript>();
        agent.agentID = id;
        agent.area = area;
        agent.total_routine_activity_nodes = 5;
        agent.wallet_size = 5;
        agent.amount_of_wealth_decremented = 0.01f;
        return agent;
    }

    /// <summary>A building on every cell, tagged with its zone, and Buildings_Settings making the given percentage rewarding.</summary>
    public static void AddBuildings(int percentage)
    {
        // Creates 10,000 buildings, one per integer cell, which makes 2,500 per zone.
        for (var x = 0; x < 100; x++)
            for (var z = 0; z < 100; z++)
            {
                // The upper half (z >= 50) holds A where x < 50 and B otherwise; the lower half
                // holds C where x < 50 and D otherwise. For example, x=10, z=70 gives
                // Location_A_Buildings and x=70, z=20 gives Location_D_Buildings.
                var b = new GameObject("Building") { tag = $"Location_{(z >= 50 ? x < 50 ? "A" : "B" : x < 50 ? "C" : "D")}_Buildings" };
                b.transform.localPosition = new Vector3(x, 0.5f, z);
                b.AddComponent<Renderer>();
                b.AddComponent<Collider>();
            }
        var s = new GameObject("Buildings_Settings").AddComponent<Buildings_Settings>();
        s.percentage_of_rewarding_buildings_zone_A = s.percentage_of_rewarding_buildings_zone_B = percentage;
        s.percentage_of_rewarding_buildings_zone_C = s.percentage_of_rewarding_buildings_zone_D = percentage;
    }

    static GameObject Prefab(string tag)
    {
        // The given string serves as both the object's name and its tag.
        var p = new GameObject(tag) { isPrefab = true, tag = tag };
        p.AddComponent<Renderer>();
        p.AddComponent<Collider>();
        return p;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var c = new GameObject(name);
        // Parenting through the transform places the child under the given object in the
        // hierarchy.
        c.transform.parent = parent.transform;
        return c;
    }
}
