/*
 * Drives one AgentBehaviourScript agent through a hand-built area. Agent sets up two nodes and two
 * targets and begins an episode. The tests then call OnActionReceived with a two-branch discrete
 * action and check the agent's cell, reward, counters and CSV rows. Host.NewScene is called before
 * each scene is built, and Host.heldKeys feeds the heuristic. Within Agent the order matters:
 * nodes, targets, interventions and target rewards are set after Initialize and before
 * OnEpisodeBegin.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.MLAgents.Actuators;
using UnityEngine;
using Xunit;

public class AgentBehaviourScriptTests
{
    /// <summary>
    /// Agent 7 at (9, 20) on its home node, heading to one node; target T1 at (10, 20) and T2 at
    /// (90, 90), so T1's normalised effort is 0 and T2's is 1; interventions where given.
    /// </summary>
    static AgentBehaviourScript Agent(float nodeX, float nodeZ, float reward, params (float x, float z)[] interventions)
    {
        Host.NewScene();
        var area = ExampleScene.BuildArea();
        var agent = ExampleScene.AddAgent(area, 7);
        agent.total_routine_activity_nodes = 2;
        agent.Initialize();
        agent.transform.localPosition = new Vector3(9, 0.34f, 20);
        // Node 0 is the agent's own cell (9, 20) and node 1 is the one under test. The home-node
        // test checks node 0 against the routine list.
        area.navigation_nodes = new List<GameObject> { Scenes.Put(area.navigationNodes, 9, 20), Scenes.Put(area.navigationNodes, nodeX, nodeZ) };
        area.targets = new List<GameObject> { Scenes.Put(area.rewardingBuilding, 10, 20), Scenes.Put(area.rewardingBuilding, 90, 90) };
        area.interventions = interventions.Select(p => Scenes.Put(area.interventionObject, p.x, p.z)).ToList();
        // Every target gets the same reward, so one number sets the offence outcome for all of
        // them.
        agent.target_reward = area.targets.ToDictionary(t => t, t => reward);
        // Runs last so the episode starts with the nodes, targets and rewards just set.
        agent.OnEpisodeBegin();
        return agent;
    }

    /// <summary>
    /// Branch 0 is the offence choice, where the cases show 0 means offend, and branch 1 is the
    /// node index. Actions(1, 1) therefore moves toward node 1 without an offence.
    /// </summary>
    static ActionBuffers Actions(int offence, int node) => new ActionBuffers(new[] { offence, node });

    [Theory]
    [InlineData(12, 20, 10, 20)] // east
    [InlineData(6, 20, 8, 20)] // west
    [InlineData(9, 23, 9, 21)] // north
    [InlineData(9, 17, 9, 19)] // south
    [InlineData(11, 22, 10, 20)] // east and north tie: east
    [InlineData(7, 22, 8, 20)] // west and north tie: west
    [InlineData(9, 20, 10, 20)] // on the node: steps off east
    public void A_step_moves_one_cell_toward_the_selected_node(float nodeX, float nodeZ, float x, float z)
    {
        var agent = Agent(nodeX, nodeZ, 2f);

        agent.OnActionReceived(Actions(1, 1));

        Assert.Equal((x, z), Scenes.Cell(agent.gameObject));
        // One received action counts as one timestep.
        Assert.Equal(1, agent.timestep);
    }

    [Theory]
    [InlineData(0, 2f, 1.75f, 1, 0f)] // offence: 2 - (0.25 + 0)
    [InlineData(1, 2f, -1f, 0, 0f)] // no offence on a positive target
    [InlineData(1, 0f, 1f, 0, 0f)] // no offence on a negative target
    [InlineData(0, 2f, 1.75f, 1, 200f)] // in an area away from the origin
    public void On_a_rewarding_building_with_a_target_branch_0_decides_the_offence(int action, float reward, float expected, int offences, float areaX)
    {
        // Node (15, 20) lies east, so the step lands on (10, 20), the cell of T1 and the building.
        // The two interventions neighbour that cell, which gives risk 2 / 8 = 0.25 in the expected
        // 1.75.
        var agent = Agent(15, 20, reward, (11, 21), (10, 19));
        var building = Scenes.Box("rewarding_building_zone_C", 10, 0.5f, 20);
        var area = agent.area;
        // Everything is reparented under the area before the area moves, so the last case checks
        // that the offence still registers when the area sits at x 200.
        foreach (var o in area.navigation_nodes.Concat(area.targets).Concat(area.interventions).Append(agent.gameObject).Append(building))
            o.transform.parent = area.transform;
        area.transform.localPosition = new Vector3(areaX, 0, 0);

        agent.OnActionReceived(Actions(action, 1));

        // With action 1 no offence is counted. The reward is -1 when the target reward is 2, and 1
        // when it is 0.
        Assert.Equal(expected, agent.GetReward());
        Assert.Equal(offences, agent.offence_committed);
        // total_reward grows only with an offence, by that step's reward.
        Assert.Equal(offences * expected, agent.total_reward);
    }

    [Fact]
    public void A_new_episode_on_the_same_home_node_finds_it_among_the_area_nodes_again()
    {
        var agent = Agent(15, 20, 2f);

        // A new episode must not add the home node again: the area keeps two nodes, and the
        // routine list's first entry is the same object as node 0.
        agent.EndEpisode();

        Assert.Equal(2, agent.area.navigation_nodes.Count);
        Assert.Equal(agent.area.navigation_nodes[0], agent.routine_activity_nodes_list[0]);
    }

    [Fact]
    public void No_building_of_a_rewarding_zone_means_no_offence()
    {
        var agent = Agent(15, 20, 2f);
        // A building with a zone name other than a rewarding one on the target cell leaves the
        // offence action without effect.
        Scenes.Box("secured_building_zone_C", 10, 0.5f, 20);

        agent.OnActionReceived(Actions(0, 1));

        Assert.Equal(0, agent.offence_committed);
        Assert.Equal(0f, agent.GetReward());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1, 10, 20)] // on the target's cell
    [InlineData(2, 11, 21, 10, 19, 12, 20)] // (12, 20) is two cells away
    [InlineData(9, 9, 19, 9, 20, 9, 21, 10, 19, 10, 20, 10, 21, 11, 19, 11, 20, 11, 21)]
    public void Risk_counts_interventions_on_the_target_cell_and_its_8_neighbours_over_8(int count, params int[] cells)
    {
        // cells holds x, z pairs, which become intervention positions.
        var interventions = Enumerable.Range(0, cells.Length / 2).Select(i => ((float)cells[2 * i], (float)cells[2 * i + 1])).ToArray();
        var agent = Agent(15, 20, 2f, interventions);
        var file = Path.GetTempFileName();

        agent.WriteArrayList_Target_Data(file);

        // Worked case: two interventions give _risk 2 and a written first value of 2 - 2/8 = 1.75.
        // The second line of the file is T1's row.
        Assert.Equal(count, agent.area.targets[0].GetComponent<rewarding_building_location>()._risk);
        Assert.Equal((2f - count / 8f).ToString(), File.ReadLines(file).ElementAt(1).Split(',')[0]);
        File.Delete(file);
    }

    [Fact]
    public void WriteArrayList_and_WriteArrayList_Target_Data_write_the_rows()
    {
        var agent = Agent(15, 20, 2f, (11, 21), (10, 19));
        Scenes.Box("rewarding_building_zone_C", 10, 0.5f, 20);
        // One offence step onto (10, 20) gives the OFFENCE row.
        agent.OnActionReceived(Actions(0, 1));
        var rows = Path.GetTempFileName();
        var targets = Path.GetTempFileName();

        agent.WriteArrayList(rows);
        agent.WriteArrayList_Target_Data(targets);

        // A MOVE row at the start cell comes before the OFFENCE row at (10, 20), whose reward is 2
        // - (0.25 + 0) = 1.75.
        Assert.Equal(new[]
        {
            "AgentID,Action,Zone,Reward_Calculi,Target_Reward,Target_Risk,Target_Effort,Total_Cumulative_Reward,xAxisPos,zAxisPos,Zone_Travelled_To,Episode,Distance_to_home,Distance_to_next_node,Time,Wallet size",
            "7,MOVE,,0,0,0,0,0,9,20,,1,0,0,1,5",
            "7,OFFENCE,C,1.75,2,0.25,0,1.75,10,20,,1,0.01,0.05,1,5",
        }, File.ReadAllLines(rows));
        // One row per target. T2's 1 matches 2 - (0 + 1), with no risk and an effort of 1.
        Assert.Equal(new[] { "Reward_Calculi,xAxisPos,zAxisPos,Episode", "1.75,10,20,1", "1,90,90,1" }, File.ReadAllLines(targets));
        File.Delete(rows);
        File.Delete(targets);
    }

    [Theory]
    [InlineData("", 9, 9)]
    [InlineData("A", 0, 9)]
    [InlineData("A D", 1, 9)] // D is checked after A
    [InlineData("Q", 9, 0)]
    [InlineData("W", 9, 1)]
    [InlineData("E", 9, 2)]
    [InlineData("R", 9, 3)]
    [InlineData("Q T", 9, 4)]
    public void Heuristic_maps_held_keys_to_actions(string keys, int offence, int node)
    {
        Host.NewScene();
        // A bare agent with no Initialize call and no area.
        var agent = new GameObject().AddComponent<AgentBehaviourScript>();
        foreach (var key in keys.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            Host.heldKeys.Add(System.Enum.Parse<KeyCode>(key));
        // Prefilled with 9, so a branch no key sets still reads 9.
        var actions = Actions(9, 9);

        agent.Heuristic(in actions);

        Assert.Equal(offence, actions.DiscreteActions[0]);
        Assert.Equal(node, actions.DiscreteActions[1]);
    }

    [Theory]
    [InlineData(0f, 12)] // a decision every fixed step after the first reset
    [InlineData(0.05f, 3)] // 0.02 s steps: a decision every 4th step
    public void Without_a_trainer_decisions_come_after_timeBetweenDecisionsAtInference(float seconds, int steps)
    {
        // One agent, found through its tag.
        var settings = Scenes.World(1);
        var agent = GameObject.FindGameObjectsWithTag("agent")[0].GetComponent<AgentBehaviourScript>();
        agent.timeBetweenDecisionsAtInference = seconds;

        Host.Run(13);

        Assert.Equal(steps, agent.timestep);
    }
}
