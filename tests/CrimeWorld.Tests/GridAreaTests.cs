/*
 * Tests GridArea's placement of targets, interventions, navigation nodes and agents, and its
 * cleanup. The Area helper builds the example area and sets each object count in one of two ways:
 * straight on a public field, or through an Academy environment parameter with that field set to
 * 0. Running both ways against the same assertions shows that the parameter takes over from the
 * zeroed field. The tests cover AreaReset at the origin, a full run in an area moved away from the
 * origin, and destroyObjects after a reset.
 */
using System.Linq;
using Unity.MLAgents;
using UnityEngine;
using Xunit;

public class GridAreaTests
{
    /// <summary>
    /// Start runs before any count is set, so the counts only matter to the AreaReset that the
    /// caller makes next.
    /// </summary>
    static GridArea Area(bool fromParameters)
    {
        Host.NewScene();
        var area = ExampleScene.BuildArea();
        area.Start();
        var parameters = Academy.Instance.EnvironmentParameters;
        void Count(string field, string key, int value)
        {
            // The field is found by name through reflection, so a renamed field fails here at run
            // time. When fromParameters is true the field is 0, so any object that gets placed can
            // only come from the parameter.
            typeof(GridArea).GetField(field).SetValue(area, fromParameters ? 0 : value);
            if (fromParameters)
                parameters.Set(key, value);
        }
        // Per zone this sets target and intervention counts. The targets total 3+4+5+1 = 13, which
        // matches "AAABBBBCCCCCD" in zone order, and the interventions total 2+1+0+3 = 6.
        foreach (var (zone, targets, interventions) in new[] { ("A", 3, 2), ("B", 4, 1), ("C", 5, 0), ("D", 1, 3) })
        {
            Count("numberOfRewardBuildingsZone" + zone, "numRewardingBuildings" + zone, targets);
            Count("numberOfInterventionsZone" + zone, "numberOfInterventionsZone" + zone, interventions);
        }
        // These 4 buffer interventions follow the six zoned ones, giving the 10 letters
        // "AABDDDAAAA".
        Count("numberOfInterventionsInBuffer", "numberOfInterventionsZoneBufferA", 4);
        Count("numberOfNavigationNodes", "numOfNavNodes", 6);
        return area;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AreaReset_puts_each_object_on_a_distinct_cell_of_its_zone_and_agents_on_distinct_nodes(bool fromParameters)
    {
        var area = Area(fromParameters);
        var agents = Enumerable.Range(0, 3).Select(i => new GameObject("agent")).ToArray();

        area.AreaReset(agents);

        Assert.Equal("AAABBBBCCCCCD", string.Concat(area.targets.Select(Scenes.ZoneOf)));
        Assert.Equal("AABDDDAAAA", string.Concat(area.interventions.Select(Scenes.ZoneOf)));
        // The buffer interventions come after index 6 and must lie in x 10–40, z 60–89, which
        // falls in quadrant A.
        Assert.All(area.interventions.Skip(6), b =>
            Assert.True(b.transform.position.x is >= 10 and <= 40 && b.transform.position.z is >= 60 and <= 89));
        Assert.Equal(6, area.navigation_nodes.Count);
        // Buffer interventions are left out, so only the nodes, targets and zoned interventions
        // must all sit on different (x, z) cells.
        var cells = area.navigation_nodes.Concat(area.targets).Concat(area.interventions.Take(6)).Select(Scenes.Cell).ToList();
        Assert.Equal(cells.Count, cells.Distinct().Count());
        var agentCells = agents.Select(Scenes.Cell).ToList();
        Assert.Equal(3, agentCells.Distinct().Count());
        // Each of the 3 agents must stand on one of the 6 nodes, and no two may share a node.
        Assert.All(agentCells, c => Assert.Contains(c, area.navigation_nodes.Select(Scenes.Cell)));
    }

    [Fact]
    public void In_an_area_away_from_the_origin_the_reset_places_everything_inside_the_area()
    {
        var settings = Scenes.World(2);
        var area = settings.area;
        // With the area moved to (300, 200), the check below expects everything inside the 100 by
        // 100 square [300,400) × [200,300).
        area.transform.localPosition = new Vector3(300, 0, 200);
        // The agents are reparented so they move with the area.
        foreach (var agent in GameObject.FindGameObjectsWithTag("agent"))
            agent.transform.parent = area.transform;

        Host.Run(1);

        var placed = area.navigation_nodes.Concat(area.targets).Concat(area.interventions).Concat(settings.agents).ToList();
        Assert.All(placed, o => Assert.True(o.transform.position.x is >= 300 and < 400 && o.transform.position.z is >= 200 and < 300));
        // The first agent holds one target_reward entry for each placed target.
        Assert.Equal(area.targets.Count, settings.Agents()[0].target_reward.Count);
    }

    [Fact]
    public void DestroyObjects_removes_every_object_the_reset_placed()
    {
        var area = Area(false);
        // Reset is called with no agents, so only zone objects and nodes get created.
        area.AreaReset(new GameObject[0]);

        area.destroyObjects();

        Assert.Empty(GameObject.FindGameObjectsWithTag("goal"));
        Assert.Empty(GameObject.FindGameObjectsWithTag("intervention"));
        var left = GameObject.FindGameObjectsWithTag("Untagged");
        // Nodes carry no goal or intervention tag, so the check is that none of them is still
        // among the untagged objects.
        Assert.DoesNotContain(area.navigation_nodes, left.Contains);
    }
}
