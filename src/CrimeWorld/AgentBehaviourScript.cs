/*
 * Walks an ML-Agents agent across a grid toward nodes picked from its routine activity list and,
 * when a step lands on a rewarding building, lets the policy decide whether to offend.
 * OnEpisodeBegin picks the nodes with routine_activity_space and prices every target in
 * area.targets as reward minus risk (nearby interventions) minus normalized effort (distance),
 * storing the result in total_reward_measure. FixedUpdate requests decisions, and each
 * OnActionReceived moves one cell, passes building hits to commit_offence, which reads those
 * prices to set the reward, and picks the next node on arrival. Moves, offences and target prices
 * are appended as CSV rows to static stores that the two Write methods save to disk.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;
using System.IO;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;

public class AgentBehaviourScript : Agent {
    #region Public Variables
    public int agentID;
    
    public GridArea area; 

    public float timeBetweenDecisionsAtInference; 
    /// <summary>
    /// Seconds of fixed time gathered since the last decision request when no trainer is connected;
    /// reset by WaitTimeInference.
    /// </summary>
    private float m_TimeSinceDecision;

    /// <summary>
    /// Sum of rewards from committed offences in this episode, lowered by
    /// amount_of_wealth_decremented on every FixedUpdate; reset in OnEpisodeBegin.
    /// </summary>
    public float total_reward;
    public int offence_committed;
    private int current_episode;
    public float gridsize; //Used to determine which node in the list is close to the agent's position at the start of the episode 
    #endregion

    #region Action Variables
    // OPERATION CONSTANTS
    const int k_commit_offence = 0;
    /// <summary>
    /// Values of action branch 0, tested in commit_offence and set by Heuristic.
    /// </summary>
    const int k_dont_commit_offence = 1;

    //NAVIGATION CONSTANTS
    const int RAN1 = 0;
    /// <summary>
    /// Values of action branch 1; each maps straight to the matching index in
    /// routine_activity_nodes_list when the agent reaches its current node.
    /// </summary>
    const int RAN2 = 1;
    const int RAN3 = 2;
    const int RAN4 = 3;
    const int RAN5 = 4;
    /// <summary>
    /// Index into routine_activity_nodes_list of the node being walked to; index 0 is treated as
    /// the home node, so episodes start by heading to index 1.
    /// </summary>
    int current_nav_node = 1;
    #endregion

    #region Current Node Memory Space
    List<GameObject> nav_nodes;

    public int total_routine_activity_nodes = 1;
    /// <summary>
    /// Index 0 holds the node at the agent's own position when one matches, and the offence
    /// distance-to-home column is measured from it.
    /// </summary>
    public List<GameObject> routine_activity_nodes_list; //LIST OF NODE THE AGENT SHOULD VISIT
    public List<GameObject> nodes_for_offender;
    GameObject selected_node; //NODE THE AGENT WILL TRAVEL TO IN THIS EPISODE
    /// <summary>
    /// Reused for each target in calculate_risk_factor to store that target's raw intervention
    /// count.
    /// </summary>
    rewarding_building_location target_script; //CONTAINS THE REWARDING_BUILDING_LOCATION SCRIPT
    NodeLocation current_node_being_travelled_to; //NODE LOCATION SCRIPT OF THE CURRENT NODE
    #endregion

    #region Target Information
    //TARGET OBJECTS
    Dictionary<GameObject, float> target_risk; //RISK IN EACH TARGET OBJECT
    /// <summary>
    /// Filled with raw distances by calculate_effort, then replaced by the min-max normalized copy;
    /// keyed by target object and rebuilt every episode.
    /// </summary>
    Dictionary<GameObject, float> target_effort_normalized; //EFFORT FOR EACH TARGET OBJECT TO TRAVEL TO
    /// <summary>
    /// Read for every target in area.targets by calculate_reward_measure and commit_offence, so it
    /// must hold a value for each of them before an episode begins.
    /// </summary>
    public Dictionary<GameObject, float> target_reward; //REWARD FOR EACH TARGET OBJECT
    /// <summary>
    /// Price of each target, reward minus risk plus effort; commit_offence acts only on colliders
    /// whose object is a key here.
    /// </summary>
    Dictionary<GameObject, float> total_reward_measure; //TOTAL REWARD FOR VALID TARGET OBJECTS
    #endregion

    #region Data Collection
    //SAVE DATA
    private static ArrayList data_store;
    /// <summary>
    /// Static, so all agent instances write into the same two stores and the same header flags.
    /// </summary>
    private static ArrayList target_data_store;
    static bool column_titles;
    static bool column_titles_TA;
    public int timestep;
    public int wallet_size;
    #endregion

    #region Decision Making
    //Decision making - average_no_offences_target
    [Header("Amount of wealth decremented each tick.")]
    public float amount_of_wealth_decremented;
    #endregion

    #region Initialisation
    public override void Initialize() {
        // Since the stores are static, each agent's Initialize replaces them with empty lists and
        // clears the header flags, so the next row written starts with a header again.
        column_titles = false;
        column_titles_TA = false;

        data_store = new ArrayList();
        target_data_store = new ArrayList();

        target_risk = new Dictionary<GameObject, float>();
        target_effort_normalized = new Dictionary<GameObject, float>();
        target_reward = new Dictionary<GameObject, float>();
        total_reward_measure = new Dictionary<GameObject, float>();
    }

    //ROUTINE ACTIVITY SPACE
    public List<GameObject> routine_activity_space(int number_of_nodes, List<GameObject> current_nodes) {
        // Rebuilt on every call; the returned list becomes routine_activity_nodes_list.
        nodes_for_offender = new List<GameObject>(number_of_nodes);
        System.Random rand = new System.Random();
        // Works on a copy, so the area's shared list keeps every node for later episodes and agents.
        current_nodes = new List<GameObject>(current_nodes);
        
        for (int i = 0; i < current_nodes.Count; i++) {
            // Exact float comparison on local x and z: only a node sitting on the agent's start
            // cell matches and is moved to the front of the result.
            if(current_nodes[i].transform.localPosition.x == transform.localPosition.x && current_nodes[i].transform.localPosition.z == transform.localPosition.z) {
                nodes_for_offender.Add(current_nodes[i]);
                current_nodes.Remove(current_nodes[i]);
            }
        }

        for(int i = 1; i < number_of_nodes; i++) {
            // Fills indexes 1 to number_of_nodes-1 with random draws from the remaining nodes;
            // drawn nodes are not removed, so the same node can appear more than once.
            nodes_for_offender.Insert(i, current_nodes[rand.Next(0, current_nodes.Count)]);
        }

        for(int i = 0; i < nodes_for_offender.Count; i++) {
            // Every node chosen for this agent is tinted red.
            nodes_for_offender[i].GetComponent<Renderer>().material.color = Color.red;
        }
        return nodes_for_offender;
    }
    #endregion

    #region On Action Received
    /// <summary>
    /// Runs once per decision: moves one grid cell, checks the new cell for buildings, and on
    /// reaching the selected node reads branch 1 to choose the next one.
    /// </summary>
    public override void OnActionReceived(ActionBuffers actionBuffers) {    
        Vector3 current_pos = transform.localPosition;
        timestep++;

        // The four neighbouring cells; the move goes to whichever is closest to the selected node.
        Vector3 east = current_pos + new Vector3(1, 0, 0);
        Vector3 west = current_pos + new Vector3(-1, 0, 0);
        Vector3 north = current_pos + new Vector3(0, 0, 1);
        Vector3 south = current_pos + new Vector3(0, 0, -1);

        //Selects the nav node that the agent will travel to
        selected_node = routine_activity_nodes_list[current_nav_node];

        // Ties go to the earlier branch in east, west, north, south order. From (0,0) toward a
        // node at (3,-2): east is 2.83 away, south 3.16, north 4.24 and west 4.47, so the agent
        // goes east. Standing on the node itself, all four are 1 away and it steps east.
        if(Vector3.Distance(east, selected_node.transform.localPosition) <= Vector3.Distance(west, selected_node.transform.localPosition)
            && Vector3.Distance(east, selected_node.transform.localPosition) <= Vector3.Distance(north, selected_node.transform.localPosition)
                && Vector3.Distance(east, selected_node.transform.localPosition) <= Vector3.Distance(south, selected_node.transform.localPosition)
                    ) {
            //Goes East
            current_pos = transform.localPosition + new Vector3(1, 0, 0);
        } else if(Vector3.Distance(west, selected_node.transform.localPosition) <= Vector3.Distance(east, selected_node.transform.localPosition)
                    && Vector3.Distance(west, selected_node.transform.localPosition) <= Vector3.Distance(north, selected_node.transform.localPosition)
                        && Vector3.Distance(west, selected_node.transform.localPosition) <= Vector3.Distance(south, selected_node.transform.localPosition)
                        ) {
            //Goes West
            current_pos = transform.localPosition + new Vector3(-1, 0, 0);
        } else if(Vector3.Distance(north, selected_node.transform.localPosition) <= Vector3.Distance(east, selected_node.transform.localPosition)
                    && Vector3.Distance(north, selected_node.transform.localPosition) <= Vector3.Distance(west, selected_node.transform.localPosition)
                        && Vector3.Distance(north, selected_node.transform.localPosition) <= Vector3.Distance(south, selected_node.transform.localPosition)
                        ) {
            //Goes North
            current_pos = transform.localPosition + new Vector3(0, 0, 1);
        } else if(Vector3.Distance(south, selected_node.transform.localPosition) <= Vector3.Distance(east, selected_node.transform.localPosition)
                    && Vector3.Distance(south, selected_node.transform.localPosition) <= Vector3.Distance(west, selected_node.transform.localPosition)
                        && Vector3.Distance(south, selected_node.transform.localPosition) <= Vector3.Distance(north, selected_node.transform.localPosition)
                        ) {
            //Goes south
            current_pos = transform.localPosition + new Vector3(0, 0, -1);
        }
        // Logged before the move is applied, so this row holds the cell the agent is leaving.
        data_captured(agentID, "MOVE", false, null, 0, 0, 0, 0, 0, transform.localPosition.x, transform.localPosition.z, node_selected(), current_episode, 0, 0, timestep, wallet_size);
        
        // Overlap is tested at the new cell, in world space; the 0.3 half extents keep neighbouring
        // one-unit cells out of the box.
        Collider[] hitColliders = Physics.OverlapBox(transform.position - transform.localPosition + current_pos, new Vector3(0.3f, 0.3f, 0.3f));
        
        // The move is applied only after the overlap test, which already used the new cell.
        transform.localPosition = current_pos;
        
        // A zone branch runs only when exactly one collider with that zone's tag is in the box;
        // zone A is checked first, then B, C and D. Neutral buildings fall through with no reward.
        if (hitColliders.Where(col => col.gameObject.CompareTag("rewarding_building_zone_A")).ToArray().Length == 1) {
            commit_offence(hitColliders, actionBuffers.DiscreteActions[0], "A");

        } else if(hitColliders.Where(col => col.gameObject.CompareTag("rewarding_building_zone_B")).ToArray().Length == 1) {
            commit_offence(hitColliders, actionBuffers.DiscreteActions[0], "B");

        } else if(hitColliders.Where(col => col.gameObject.CompareTag("rewarding_building_zone_C")).ToArray().Length == 1) {
            commit_offence(hitColliders, actionBuffers.DiscreteActions[0], "C");
           
        } else if(hitColliders.Where(col => col.gameObject.CompareTag("rewarding_building_zone_D")).ToArray().Length == 1) {
            commit_offence(hitColliders, actionBuffers.DiscreteActions[0], "D");
            
        } else if(hitColliders.Where(col => col.gameObject.CompareTag("neautral_building")).ToArray().Length == 1) {
        }

        // Arrival is tested on truncated coordinates after the move; the next node index comes
        // from branch 1, and a value of 0 to 4 must be a valid index into
        // routine_activity_nodes_list.
        if((int)transform.localPosition.x == (int)selected_node.transform.localPosition.x && (int)transform.localPosition.z == (int)selected_node.transform.localPosition.z) {
            
            if(actionBuffers.DiscreteActions[1] == RAN1) {
                current_nav_node = 0;
            }
                                    
            if (actionBuffers.DiscreteActions[1] == RAN2) {
                current_nav_node = 1;
            }
            
            if (actionBuffers.DiscreteActions[1] == RAN3) {
                current_nav_node = 2;
            }
            
            if (actionBuffers.DiscreteActions[1] == RAN4) {
                current_nav_node = 3;
            }
            
            if (actionBuffers.DiscreteActions[1] == RAN5) {
                current_nav_node = 4;
            }

        }
    }

    //RANDOMLY SELECTED THE NEXT NAV NODE
    public void RandomPick() {
        // Draws until the index differs from the current one; with a one-node list the only index
        // is 0, so when that is the current index the loop never ends.
        int next_nav = current_nav_node;

        while(next_nav == current_nav_node) {
            next_nav = UnityEngine.Random.Range(0, routine_activity_nodes_list.Count);
        }
        current_nav_node = next_nav;
    }

    /// <summary>
    /// On touching another object tagged agent, physics between the pair is switched off so agents
    /// pass through each other from then on.
    /// </summary>
    private void OnCollisionEnter(Collision collision) {
        if (collision.gameObject.tag == "agent") {
            Physics.IgnoreCollision(collision.collider, GetComponent<Collider>());
        }
    }

    /// <summary>
    /// Every collider in the box whose object has a price is handled; SetReward replaces the step's
    /// reward, so with several priced targets the last one processed decides it.
    /// </summary>
    public void commit_offence(Collider[] collided_objects, int action, string zone) {
        foreach(var element in collided_objects) {           
            if (total_reward_measure.ContainsKey(element.gameObject)) {
                if(action == k_commit_offence) {
                    // Committing pays the target's price, which can be negative when risk plus
                    // effort exceed its reward.
                    SetReward(total_reward_measure[element.gameObject]);
                    offence_committed += 1;

                    total_reward += total_reward_measure[element.gameObject];


                    data_captured(agentID, "OFFENCE", true, zone, total_reward_measure[element.gameObject], target_reward[element.gameObject], target_risk[element.gameObject], 
                        target_effort_normalized[element.gameObject], total_reward, element.gameObject.transform.localPosition.x,
                            element.gameObject.transform.localPosition.z, node_selected(), current_episode, get_offence_distance(routine_activity_nodes_list[0].transform.localPosition, element.gameObject.transform.localPosition), 
                                get_offence_distance(element.gameObject.transform.localPosition, selected_node.transform.localPosition), timestep, wallet_size);

                } else if (action == k_dont_commit_offence){
                    //modified non-offence reward, pay 1.
                    if(total_reward_measure[element.gameObject] < 0) {
                        // Refusing pays +1 when the price is negative and -1 when it is zero or
                        // above, so refusing a worthwhile target is punished.
                        SetReward(1.0f);

                    } else {
                        SetReward(-1.0f);

                    }

                    total_reward += 0f;                    
                    data_captured(agentID, "NO OFFENCE", false, zone, total_reward_measure[element.gameObject], target_reward[element.gameObject], target_risk[element.gameObject],
                        target_effort_normalized[element.gameObject], total_reward, element.gameObject.transform.localPosition.x,
                            element.gameObject.transform.localPosition.z, node_selected(), current_episode, get_offence_distance(routine_activity_nodes_list[0].transform.localPosition, element.gameObject.transform.localPosition), 
                                get_offence_distance(element.gameObject.transform.localPosition, selected_node.transform.localPosition), timestep, wallet_size);
                }
            }
        }
    }
    #endregion

    #region Capture Data
    /// <summary>
    /// Appends one CSV row to the shared store; the offence flag picks the row form and is not a
    /// column.
    /// </summary>
    public void data_captured
        (int agentID,
        string action, 

        //offence information
        bool offence,
        string zone,
        float reward_calculi,
        double target_reward,
        float target_risk,
        float target_effort,
        float total_cumulative_reward,
        
        //agent information
        float xAxisPos,
        float zAxisPos,
        string zone_travelled_to,
        int episode,
                        
        float distance_to_home_node,
        float distance_to_next_node,
        int timestep,
        int wallet_size
        ){

        if (!column_titles) {
            // Written once per store lifetime, since the flag stays set until the next Initialize.
            data_store.Add("AgentID,Action,Zone,Reward_Calculi,Target_Reward,Target_Risk,Target_Effort,Total_Cumulative_Reward,xAxisPos,zAxisPos,Zone_Travelled_To,Episode,Distance_to_home,Distance_to_next_node,Time,Wallet size");
        }
        column_titles = true;

        if (offence) {
            // A null zone, as in MOVE rows, becomes an empty field in the concatenated row.
            data_store.Add(agentID + ","
            + action + ","
            + zone + ","
            + reward_calculi + ","
            + target_reward + ","
            + target_risk + ","
            + target_effort + ","
            + total_cumulative_reward + ","
            + xAxisPos + ","
            + zAxisPos + ","
            + zone_travelled_to + ","
            + episode + ","
            + distance_to_home_node + ","
            + distance_to_next_node + ","
            + timestep + ","
            + wallet_size
            );
            
        } else {
            // Rows for non-offences write 0 in the Reward_Calculi and Target_Reward columns,
            // whatever values were passed.
            data_store.Add(agentID + ","
            + action + ","
            + zone + ","
            + 0 + ","
            + 0 + ","
            + target_risk + ","
            + target_effort + ","
            + total_cumulative_reward + ","
            + xAxisPos + ","
            + zAxisPos + ","
            + zone_travelled_to + ","
            + episode + ","
            + distance_to_home_node + ","
            + distance_to_next_node + ","
            + timestep + ","
            + wallet_size
            );
            
        }
    }

    /// <summary>
    /// One row per target per episode, added from calculate_reward_measure.
    /// </summary>
    public void target_data_captured(float reward_calculi, float xAxisPos, float zAxisPos, int episode) {
        if(!column_titles_TA) {
            target_data_store.Add("Reward_Calculi,xAxisPos,zAxisPos,Episode");
        }
        column_titles_TA = true;

            target_data_store.Add(reward_calculi + ","
            + xAxisPos + ","
            + zAxisPos + ","
            + episode
            );

    }
    
    #endregion

    //SAVES THAT DATA TO TXT
    public void WriteArrayList(String filepath) {
        TextWriter tw = null;
        try {
            // CreateText overwrites any existing file; the finally block closes the writer even if
            // a write throws.
            tw = File.CreateText(filepath);
            // Rows are written in the order they were added, header first.
            foreach (object x in data_store) {
                tw.WriteLine(x.ToString());
            }
        } finally {
            if (tw != null) {
                tw.Close();
            }
        }
    }

    //SAVES THAT DATA OT TXT
    public void WriteArrayList_Target_Data(String filepath) {
        TextWriter tw = null;
        try {
            // Same as WriteArrayList but for the target price rows.
            tw = File.CreateText(filepath);
            foreach (object x in target_data_store) {
                tw.WriteLine(x.ToString());
            }
        } finally {
            if (tw != null) {
                tw.Close();
            }
        }
    }
    #region Heuristic Functions
    /// <summary>
    /// Keyboard control for testing: A commits and D refrains, with D winning if both are held; Q,
    /// W, E, R and T choose node indexes 0 to 4, with later keys overriding earlier ones.
    /// </summary>
    public override void Heuristic(in ActionBuffers actionsOut) {
        ActionSegment<int> discreteActions = actionsOut.DiscreteActions;

        if (Input.GetKey(KeyCode.A)) {
            discreteActions[0] = k_commit_offence;
        }
        if (Input.GetKey(KeyCode.D)) {
            discreteActions[0] = k_dont_commit_offence;
        }

        if (Input.GetKey(KeyCode.Q)) {
            discreteActions[1] = RAN1;
        }
        if (Input.GetKey(KeyCode.W)) {
            discreteActions[1] = RAN2;
        }
        if (Input.GetKey(KeyCode.E)) {
            discreteActions[1] = RAN3;
        }
        if (Input.GetKey(KeyCode.R)) {
            discreteActions[1] = RAN4;
        }
        if (Input.GetKey(KeyCode.T)) {
            discreteActions[1] = RAN5;
        }
    }
    #endregion

    //RETURNS THE ID OF THE NODE THAT THE AGENT IS TRAVELLING TO
    public string node_selected() {    
        // Depends on selected_node, which is first set in OnActionReceived.
        current_node_being_travelled_to = selected_node.GetComponent<NodeLocation>();
        return current_node_being_travelled_to.location_of_node;
    }

    #region Environment Actions
    /// <summary>
    /// Resets counters, draws a fresh routine, and reprices every target from the agent's start
    /// position before the first action.
    /// </summary>
    public override void OnEpisodeBegin() {
        current_episode += 1;
        timestep = 0;

        total_reward = 0;
        offence_committed = 0;
        current_nav_node = 1;

        // Empties the old list object before the new one returned by routine_activity_space
        // replaces it.
        routine_activity_nodes_list.Clear();

        //Get a list of nodes the agents should travel to
        routine_activity_nodes_list = routine_activity_space(total_routine_activity_nodes, area.navigation_nodes);

        //Setup data structures	
        target_risk = new Dictionary<GameObject, float>();
        target_effort_normalized = new Dictionary<GameObject, float>();
        total_reward_measure = new Dictionary<GameObject, float>();

        target_risk.Clear();
        target_effort_normalized.Clear();
        total_reward_measure.Clear();
       
        //Calculate risk factor for each target
        calculate_risk_factor(area);
       
        //Calculate effort for each target
        calculate_effort(area);

        //Normalize our effort						
        target_effort_normalized = get_normalized_effort(target_effort_normalized);

        //calculates the future reward for each target - (Reward_Calculi = Reward - SUM(Risk + Effort))                        
        calculate_reward_measure(area);
    }

    #region Calculations
    /// <summary>
    /// Counts interventions on the target's own cell or any of its eight neighbours, matching exact
    /// world x and z; the else-if chain counts each intervention once. Risk is count/8, so two
    /// nearby interventions give 0.25, and more than eight give a value above 1.
    /// </summary>
    public void calculate_risk_factor(GridArea area) {
        int nearby_interventions = 0;

        foreach (GameObject current_target in area.targets) {
            target_script = current_target.GetComponent<rewarding_building_location>();
       
            Vector3 target_pos = current_target.transform.position;
            Vector3 top_left = target_pos + new Vector3(-1, 0, 1);
            Vector3 top_centre = target_pos + new Vector3(0, 0, 1);
            Vector3 top_right = target_pos + new Vector3(1, 0, 1);
            Vector3 centre_left = target_pos + new Vector3(-1, 0, 0);
            Vector3 centre_right = target_pos + new Vector3(1, 0, 0);
            Vector3 bottom_left = target_pos + new Vector3(-1, 0, -1);
            Vector3 bottom_centre = target_pos + new Vector3(0, 0, -1);
            Vector3 bottom_right = target_pos + new Vector3(1, 0, -1);

            for(int k = 0; k < area.interventions.Count; k++) {
                if(target_pos.x == area.interventions[k].transform.position.x && target_pos.z == area.interventions[k].transform.position.z) {
                    nearby_interventions += 1;
                }

                else if (top_left.x == area.interventions[k].transform.position.x && top_left.z == area.interventions[k].transform.position.z) {
                    nearby_interventions += 1;
                }

                else if (top_centre.x == area.interventions[k].transform.position.x && top_centre.z == area.interventions[k].transform.position.z) {
                    nearby_interventions += 1;
                }

                else if (top_right.x == area.interventions[k].transform.position.x && top_right.z == area.interventions[k].transform.position.z) {
                    nearby_interventions += 1;
                }

                else if (centre_left.x == area.interventions[k].transform.position.x && centre_left.z == area.interventions[k].transform.position.z) {
                    nearby_interventions += 1;
                }

                else if (centre_right.x == area.interventions[k].transform.position.x && centre_right.z == area.interventions[k].transform.position.z) {
                    nearby_interventions += 1;
                }

                else if (bottom_left.x == area.interventions[k].transform.position.x && bottom_left.z == area.interventions[k].transform.position.z) {
                    nearby_interventions += 1;
                }

                else if (bottom_centre.x == area.interventions[k].transform.position.x && bottom_centre.z == area.interventions[k].transform.position.z) {
                    nearby_interventions += 1;
                }

                else if (bottom_right.x == area.interventions[k].transform.position.x && bottom_right.z == area.interventions[k].transform.position.z) {
                    nearby_interventions += 1;
                }
            }

            // The raw count goes to the building's script; the dictionary stores the scaled value.
            target_script._risk = nearby_interventions;

            target_risk.Add(current_target, nearby_interventions / 8.0f);
            // Reset so each target's count starts from zero.
            nearby_interventions = 0;
        }
    }
    
    /// <summary>
    /// Min-max scaling: 5 between 2 and 8 gives (5-2)/(8-2) = 0.5. When max equals min, the result
    /// is NaN or infinity.
    /// </summary>
    public float normalize(float val, float max, float min) {
        return (val - min) / (max - min);
    }

    public void calculate_reward_measure(GridArea area) {
        foreach (GameObject o in area.targets) {
            // Price = reward - (risk + effort); a reward of 1 with risk 0.25 and effort 0.5 gives
            // 0.25.
            total_reward_measure.Add(o, target_reward[o] - (target_risk[o] + target_effort_normalized[o]));
            target_data_captured(target_reward[o] - (target_risk[o] + target_effort_normalized[o]), o.transform.localPosition.x, o.transform.localPosition.z, current_episode);
        }
    }

    public void calculate_effort(GridArea area) {
        foreach (GameObject o in area.targets) {
            // Effort is the straight-line world distance from the agent's start position to the
            // target.
            target_effort_normalized.Add(o, Vector3.Distance(o.transform.position, this.transform.position));
        }
    }

    public Dictionary<GameObject, float> get_normalized_effort(Dictionary<GameObject, float> object_effort) {
        // Min and Max throw on an empty dictionary, so the area needs at least one target; the
        // nearest target scales to 0 and the farthest to 1.
        float minValue = object_effort.Values.Min();
        float maxValue = object_effort.Values.Max();

        Dictionary<GameObject, float> normalized = new Dictionary<GameObject, float>();

        foreach (KeyValuePair<GameObject, float> item in object_effort) {
            normalized.Add(item.Key, normalize(item.Value, maxValue, minValue));
        }
        return normalized;
    }

    public float get_offence_distance(Vector3 pos_1, Vector3 pos_2) {
        float distance = Vector3.Distance(pos_1, pos_2);
        // Divides by a fixed 100 without clamping, so 50 units give 0.5 and 150 give 1.5.
        return normalize(distance, 100.0f, 0.0f);
    }

    public void get_dictionary_values(Dictionary<GameObject, float> target_objects) {
        foreach (KeyValuePair<GameObject, float> items in target_objects) {
            // Logs one tuple of agent ID, target and value per entry.
            Debug.Log((agentID, items.Key, items.Value));
        }
    }
    #endregion
    #endregion

    #region Timer
    /// <summary>
    /// Runs every physics step: may request a decision, then charges the fixed per-tick cost
    /// against total_reward.
    /// </summary>
    public void FixedUpdate() {
        WaitTimeInference();

        total_reward -= amount_of_wealth_decremented;

    }

    private void WaitTimeInference() {
        // With a trainer connected, a decision is requested every physics step; otherwise
        // decisions are spaced by timeBetweenDecisionsAtInference.
        if (Academy.Instance.IsCommunicatorOn) {
            RequestDecision();
        } else {
            // The step that finds the accumulated time at or past the interval resets it and
            // requests; with 0.02 s steps and a 0.1 s interval that is roughly every sixth step.
            if (m_TimeSinceDecision >= timeBetweenDecisionsAtInference) {
                m_TimeSinceDecision = 0f;
                RequestDecision();
            } else {
                m_TimeSinceDecision += Time.fixedDeltaTime;
            }
        }
    }
    #endregion
}
