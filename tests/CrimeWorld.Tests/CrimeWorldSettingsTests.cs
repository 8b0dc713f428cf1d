/*
 * Exercises CrimeWorldSettings on full worlds from Scenes.World. Each test runs frames with
 * Host.Run, then calls LateUpdate directly and ends episodes on demand by setting an agent's
 * timestep to timesteps_. The tests cover the reset once every agent is done, the one-time switch
 * to intervention settings, zone-based target reward ranges, and quitting at target_episode.
 * Ranges writes the min and max fields by reflection so each zone's reward is a known, distinct
 * number.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class CrimeWorldSettingsTests
{
    /// <summary>Sets every zone's range to one value: A 1, B 2, C 3, D 4 (plus offset).</summary>
    static void Ranges(CrimeWorldSettings s, string prefix, float offset)
    {
        // min and max are set equal, so each drawn reward is exactly the zone's number and the
        // zone can be read back from it.
        foreach (var (zone, value) in new[] { ("A", 1f), ("B", 2f), ("C", 3f), ("D", 4f) })
        {
            typeof(CrimeWorldSettings).GetField($"min_{prefix}_zone_{zone}").SetValue(s, value + offset);
            typeof(CrimeWorldSettings).GetField($"max_{prefix}_zone_{zone}").SetValue(s, value + offset);
        }
    }

    [Fact]
    public void When_every_agent_reaches_timesteps_it_resets_pays_full_wallets_exports_and_ends_episodes()
    {
        var s = Scenes.World(3);
        var dir = Scenes.TempDir();
        s.export_data = true;
        s.filepath = Path.Combine(dir, "rows.csv");
        s.filepath_target_data = Path.Combine(dir, "targets.csv");
        // One frame runs the first reset, so agents and targets exist.
        Host.Run(1);
        var agents = s.Agents();
        var targets = s.area.targets;
        // Only agent 0's wallet is changed. After the reset it alone reads a reward of 10, while
        // the others keep the -5 set below.
        agents[0].wallet_size = -100;
        foreach (var a in agents)
        {
            a.timestep = s.timesteps_;
            a.SetReward(-5f);
        }
        // One agent a step short keeps the episode open: the first LateUpdate must neither advance
        // the episode nor write the file.
        agents[2].timestep = s.timesteps_ - 1;

        s.LateUpdate();
        Assert.Equal(1, s.episode_counter);
        Assert.False(File.Exists(s.filepath));

        agents[2].timestep = s.timesteps_;
        s.LateUpdate();
        Assert.Equal(2, s.episode_counter);
        // After the reset the previous first target is no longer among the area's targets.
        Assert.DoesNotContain(targets[0], s.area.targets);
        Assert.Equal(new[] { 10f, -5f, -5f }, agents.Select(a => a.GetReward()));
        Assert.All(agents, a => Assert.Equal(0, a.timestep));
        Assert.True(File.Exists(s.filepath));
        // The last agent writes after the first two have begun the next episode: 5 rounds of 400 targets.
        Assert.Equal(1 + 5 * 400, File.ReadLines(s.filepath_target_data).Count());
        Directory.Delete(dir, true);
    }

    [Fact]
    public void At_episode_for_interventions_the_intervention_counts_and_reward_ranges_are_swapped_for_good()
    {
        var s = Scenes.World(1);
        s.set_interventions_ = true;
        s.episode_for_interventions = 1;
        (s.zoneA_interventions, s.zoneB_interventions, s.zoneC_interventions, s.zoneD_interventions, s.zoneA_Buffer_Interventions) = (1, 2, 3, 4, 5);
        Ranges(s, "target_reward", 0);
        // Target rewards start at 1 to 4 by zone. The reward ranges read 11 to 14 and take over
        // after the swap.
        Ranges(s, "reward", 10);

        Host.Run(1);
        var agent = s.Agents()[0];
        Assert.Equal(50, s.area.interventions.Count);
        // Reward minus 1 indexes ABCD, so all four zones appear in the first episode.
        Assert.Equal("ABCD", string.Concat(agent.target_reward.Select(t => "ABCD"[(int)t.Value - 1]).Distinct()));

        for (var episode = 2; episode <= 3; episode++)
        {
            agent.timestep = s.timesteps_;
            s.LateUpdate();
            Assert.Equal(episode, s.episode_counter);
            Assert.Equal(15, s.area.interventions.Count);
            // After the swap each target's reward minus 11 gives its zone letter. This holds in
            // both episodes, so the swap is kept.
            Assert.All(s.area.targets, t => Assert.Equal(Scenes.ZoneOf(t), "ABCD"[(int)agent.target_reward[t] - 11]));
        }
    }

    [Theory]
    [InlineData(49, 50, 1f)]
    [InlineData(50, 50, 2f)]
    [InlineData(51, 99, 2f)]
    [InlineData(49, 49, 3f)]
    [InlineData(50, 0, 4f)]
    public void Each_target_gets_its_zone_range_with_x_50_in_B_and_D(float x, float z, float reward)
    {
        var s = Scenes.World(1);
        Ranges(s, "target_reward", 0);
        Host.Run(1);
        // The cases show that x below 50 is A or C, x of 50 or more is B or D, and z of 50 or more
        // picks A or B.
        var target = Scenes.Put(s.area.rewardingBuilding, x, z);
        s.area.targets = new() { target };

        s.target_reward_setter(s.area);

        Assert.Equal(reward, s.Agents()[0].target_reward[target]);
    }

    [Theory]
    [InlineData(1, 1)]
    [InlineData(3, 7)] // the first reset, then two episodes of 3 steps
    public void The_player_loop_quits_in_the_frame_that_reaches_target_episode(int targetEpisode, int frames)
    {
        var s = Scenes.World(1);
        s.target_episode = targetEpisode;
        s.timesteps_ = 3;

        // Host.Run is expected to return the frames it ran, stopping when the loop quits. 100 is
        // only an upper bound.
        Assert.Equal(frames, Host.Run(100));
        Assert.Equal(targetEpisode, s.episode_counter);
    }
}
