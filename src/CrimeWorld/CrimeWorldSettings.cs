/*
 * Runs the episode cycle of a multi-agent grid simulation from LateUpdate. Every frame it sums the
 * agents' offence counts. Once every agent's timestep has reached timesteps_, it rebuilds the
 * area, applies the wallet bonus, optionally exports each agent's data and ends each agent's
 * episode. The reset clears and repopulates the GridArea, switches to the intervention counts and
 * reward ranges at the chosen episode, and gives all agents one shared target-to-reward
 * dictionary. EnvironmentReset also runs on the Academy's reset event, each reset adds one to
 * episode_counter, and reaching target_episode quits the application.
 */
using System;
using System.Collections.Generic;
using Unity.MLAgents;
using UnityEngine;
using Random = UnityEngine.Random;

public class CrimeWorldSettings : MonoBehaviour
{
    public GameObject[] agents;
    public GridArea area;
    /// <summary>
    /// Step count every agent must reach before the episode ends; time_step_checker compares with
    /// &gt;=.
    /// </summary>
    public int timesteps_;
    /// <summary>
    /// Latched flag: time_step_checker sets it, and only the end of the reset block in LateUpdate
    /// clears it.
    /// </summary>
    bool all_agents_at_limit;

    /// <summary>
    /// Scratch reference shared by several methods; each loop reassigns it before use, so it
    /// carries nothing between calls.
    /// </summary>
    AgentBehaviourScript agent_behaviour_script;
    public string filepath;
    public string filepath_target_data;
    public bool export_data;
    /// <summary>
    /// Sum of offence_committed over all agents, recomputed every frame by crime_checker.
    /// </summary>
    public int total_offences;
    public int episode_counter;
    /// <summary>
    /// LateUpdate quits when episode_counter equals this; the counter only grows, so a value
    /// already passed never triggers.
    /// </summary>
    public int target_episode;

    [Header("Parameters Pre-Intervention (starting target rewards)")]
    public float min_target_reward_zone_A;
    public float max_target_reward_zone_A;
    public float min_target_reward_zone_B;
    public float max_target_reward_zone_B;
    public float min_target_reward_zone_C;
    public float max_target_reward_zone_C;
    public float min_target_reward_zone_D;
    public float max_target_reward_zone_D;

    [Header("Intervention Parameters")]
    public bool set_interventions_;
    public int episode_for_interventions;
    public int zoneA_interventions;
    public int zoneB_interventions;
    public int zoneC_interventions;
    public int zoneD_interventions;
    public int zoneA_Buffer_Interventions;
    public float min_reward_zone_A;
    public float max_reward_zone_A;
    public float min_reward_zone_B;
    public float max_reward_zone_B;
    public float min_reward_zone_C;
    public float max_reward_zone_C;
    public float min_reward_zone_D;
    public float max_reward_zone_D;

    /// <summary>
    /// Rebuilt on each reset; every agent is handed a reference to this same instance, not a copy.
    /// </summary>
    Dictionary<GameObject, float> target_reward_all_agents;

    public void Awake()
    {
        // Agents are collected once by tag, so an agent tagged later is not in this array.
        agents = GameObject.FindGameObjectsWithTag("agent");
        // With this subscription, an Academy reset also rebuilds the area and advances
        // episode_counter, on top of the resets LateUpdate triggers.
        Academy.Instance.OnEnvironmentReset += EnvironmentReset;
    }

    public void LateUpdate()
    {
        crime_checker(agents);

        // Once set, all_agents_at_limit stays true until the reset below clears it, so one full pass of reset,
        // export and EndEpisode runs per episode.
        if (time_step_checker(agents) == true)
        {
            EnvironmentReset();
            // Runs before EndEpisode below, so the bonus belongs to the episode being closed.
            offender_wallet_checker();
            foreach (GameObject agent in agents)
            {
                agent_behaviour_script = agent.GetComponent<AgentBehaviourScript>();
                if (export_data == true)
                {
                    agent_behaviour_script.WriteArrayList(filepath);
                    agent_behaviour_script.WriteArrayList_Target_Data(filepath_target_data);
                }
                agent_behaviour_script.EndEpisode();
            }
            all_agents_at_limit = false;
        }

        // Checked after the reset block, so the quit happens in the same frame as the reset that
        // brings episode_counter to target_episode.
        if (episode_counter == target_episode)
        {
            AppHelper.Quit();
        }
    }
    public void offender_wallet_checker()
    {
        foreach (GameObject agent in agents)
        {
            agent_behaviour_script = agent.GetComponent<AgentBehaviourScript>();
            if (agent_behaviour_script.total_reward >= agent_behaviour_script.wallet_size)
            {
                // In ML-Agents, SetReward replaces the current step's reward rather than adding to
                // it.
                agent_behaviour_script.SetReward(10f);
            }
        }
    }
    void EnvironmentReset()
    {
        Debug.Log("Environment Resetted!");
        target_reward_all_agents = new Dictionary<GameObject, float>();
        target_reward_all_agents.Clear();
        // Destroys the previous episode's objects while actorObjs still lists them; AreaReset then
        // replaces that list with a new one.
        area.destroyObjects();


        if (set_interventions_ == true)
        {
            // Compared before the increment below. The new reward ranges overwrite the starting
            // ones, and the counts written to the area stay in place for every later episode.
            if (episode_for_interventions == episode_counter)
            {
                set_mid_interventions(zoneA_interventions, zoneB_interventions, zoneC_interventions, zoneD_interventions, zoneA_Buffer_Interventions, area);
                min_target_reward_zone_A = min_reward_zone_A;
                max_target_reward_zone_A = max_reward_zone_A;
                min_target_reward_zone_B = min_reward_zone_B;
                max_target_reward_zone_B = max_reward_zone_B;
                min_target_reward_zone_C = min_reward_zone_C;
                max_target_reward_zone_C = max_reward_zone_C;
                min_target_reward_zone_D = min_reward_zone_D;
                max_target_reward_zone_D = max_reward_zone_D;
            }
        }
        // Must precede target_reward_setter, which reads the targets list that AreaReset rebuilds.
        area.AreaReset(agents);
        target_reward_setter(area);
        episode_counter++;
    }
    /// <summary>
    /// The counts take effect at the next AreaReset, where they serve as defaults unless the
    /// Academy supplies environment parameters with matching names.
    /// </summary>
    public void set_mid_interventions(int zoneA, int zoneB, int zoneC, int zoneD, int zoneABuffer, GridArea area)
    {
        area.numberOfInterventionsZoneA = zoneA;
        area.numberOfInterventionsZoneB = zoneB;
        area.numberOfInterventionsZoneC = zoneC;
        area.numberOfInterventionsZoneD = zoneD;
        area.numberOfInterventionsInBuffer = zoneABuffer;
    }
    /// <summary>
    /// Sorts each target into a quadrant by its local position and draws a uniform reward from that
    /// quadrant's range. Example: a target at x = 30, z = 70 falls in A; one at x = 50, z = 50
    /// fails A's x &lt; 50 test and lands in B.
    /// </summary>
    public void target_reward_setter(GridArea area)
    {
        foreach (var t in area.targets)
        {

            // A target matching no zone gets no entry.
            if (t.transform.localPosition.x < 50f && t.transform.localPosition.x >= 0f && t.transform.localPosition.z >= 50f && t.transform.localPosition.z <= 100f)
            {
                target_reward_all_agents.Add(t, Random.Range(min_target_reward_zone_A, max_target_reward_zone_A));
            }
            else if (t.transform.localPosition.x >= 50f && t.transform.localPosition.x <= 100f && t.transform.localPosition.z >= 50f && t.transform.localPosition.z <= 100f)
            {
                target_reward_all_agents.Add(t, Random.Range(min_target_reward_zone_B, max_target_reward_zone_B));
            }
            else if (t.transform.localPosition.x >= 0f && t.transform.localPosition.x < 50f && t.transform.localPosition.z >= 0f && t.transform.localPosition.z <= 50f)
            {
                target_reward_all_agents.Add(t, Random.Range(min_target_reward_zone_C, max_target_reward_zone_C));
            }
            else if (t.transform.localPosition.x >= 50f && t.transform.localPosition.x <= 100f && t.transform.localPosition.z >= 0f && t.transform.localPosition.z <= 50f)
            {
                target_reward_all_agents.Add(t, Random.Range(min_target_reward_zone_D, max_target_reward_zone_D));
            }
        }
        foreach (GameObject agent in agents)
        {
            agent_behaviour_script = agent.GetComponent<AgentBehaviourScript>();
            agent_behaviour_script.target_reward = target_reward_all_agents;
        }
    }
    /// <summary>
    /// Overwrites total_offences with the running sum on each pass, so after the loop it holds the
    /// total; with no agents it is left unchanged.
    /// </summary>
    public void crime_checker(GameObject[] agents)
    {
        int total_offence = 0;
        foreach (GameObject agent in agents)
        {
            agent_behaviour_script = agent.GetComponent<AgentBehaviourScript>();
            total_offence = total_offence + agent_behaviour_script.offence_committed;
            total_offences = total_offence;
        }
    }
    /// <summary>
    /// Example: with 3 agents at timesteps 500, 500 and 499 and a limit of 500, the count is 2 and
    /// the previously latched value is returned. An empty array gives 0 == 0 and latches true.
    /// </summary>
    public bool time_step_checker(GameObject[] agents)
    {
        int agents_at_limit = 0;
        for (int i = 0; i < agents.Length; i++)
        {
            if (agents[i].GetComponent<AgentBehaviourScript>().timestep >= timesteps_)
            {
                agents_at_limit++;
            }
        }
        if (agents_at_limit == agents.Length) { all_agents_at_limit = true; }
        return all_agents_at_limit;
    }
}
