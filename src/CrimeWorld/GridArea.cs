/*
 * Builds and resets a grid of spawned objects split into four quadrant zones and a buffer region
 * inside zone A, then places agents on navigation nodes. AreaReset is the entry point.
 * SetEnvironment turns per-zone counts, taken from Academy environment parameters or inspector
 * defaults, into arrays of prefab indices and resizes the floor, walls and zone markers.
 * object_location then fills the navigation nodes, each zone and the buffer, and spawn_agent
 * places the agents last. Start must have run first, and destroyObjects must run before each
 * AreaReset, because AreaReset replaces actorObjs.
 */
using Unity.MLAgents;
using UnityEngine;
using System.Linq;
using System.Collections.Generic;

public class GridArea : MonoBehaviour
{
    /// <summary>
    /// Every object spawned in the current episode; destroyObjects removes exactly these, and
    /// AreaReset starts the list empty.
    /// </summary>
    [HideInInspector] public List<GameObject> actorObjs;
    GameObject m_Plane;
    GameObject m_Sn;
    GameObject m_Ss;
    GameObject m_Se;
    GameObject m_Sw;
    GameObject m_ZoneA;
    GameObject m_ZoneB;
    GameObject m_ZoneC;
    GameObject m_ZoneD;
    EnvironmentParameters m_ResetParams;

    [Header("Parameters Pre-Intervention (starting Targets and Interventions)")]
    public int numberOfRewardBuildingsZoneA = 1;
    public int numberOfInterventionsZoneA = 1;
    public int numberOfRewardBuildingsZoneB = 1;
    public int numberOfInterventionsZoneB = 1;
    public int numberOfRewardBuildingsZoneC = 1;
    public int numberOfInterventionsZoneC = 1;
    public int numberOfRewardBuildingsZoneD = 1;
    public int numberOfInterventionsZoneD = 1;
    public int numberOfNavigationNodes = 1;


    /// <summary>
    /// Prefab indices into m_Objects: 0 for a rewarding building, 1 for an intervention, 2 for a
    /// navigation node. For example, 2 interventions and 1 building give [1, 1, 0].
    /// </summary>
    [HideInInspector] public int[] objectsZoneA;
    [HideInInspector] public int[] objectsZoneB;
    [HideInInspector] public int[] objectsZoneC;
    [HideInInspector] public int[] objectsZoneD;
    [HideInInspector] public int[] navigationNodesList;
    [HideInInspector] public int[] interventionsZoneA_Buffer;


    [HideInInspector] public GameObject rewardingBuilding;
    [HideInInspector] public GameObject interventionObject;
    [HideInInspector] public GameObject navigationNodes;
    /// <summary>
    /// Built in Start; its order gives the indices 0, 1 and 2 above their meaning.
    /// </summary>
    GameObject[] m_Objects;
    /// <summary>
    /// Default count of buffer interventions, written by CrimeWorldSettings.set_mid_interventions.
    /// </summary>
    [HideInInspector] public int numberOfInterventionsInBuffer;
    [HideInInspector] public List<GameObject> interventions;
    [HideInInspector] public List<GameObject> targets;
    /// <summary>
    /// Fallback when the Academy supplies no gridSize parameter; truncated to int where it is read.
    /// </summary>
    [HideInInspector] public float gridsize;

    /// <summary>
    /// Occupancy of every cell in the fixed 100 by 100 layout. Navigation nodes and all four zones
    /// share it, so no two of them land on the same cell.
    /// </summary>
    Dictionary<(int, int), bool> spawnOccupied;
    /// <summary>
    /// Occupancy of the buffer region only; buffer interventions check this and not spawnOccupied,
    /// so one may share a cell with a zone A object or a navigation node.
    /// </summary>
    Dictionary<(int, int), bool> spawnOccupied_A;
    /// <summary>
    /// Each pass adds its region's cells as false and sets the cells it fills to true.
    /// </summary>
    Dictionary<(int, int), bool> emptyCells;
    [HideInInspector] public List<GameObject> navigation_nodes;
    /// <summary>
    /// Node indices already handed out by getRandomNumber during this reset; AreaReset clears it,
    /// so each agent gets a different node.
    /// </summary>
    List<int> randomNumber;
    AgentBehaviourScript agentScript;

    /// <summary>
    /// Caches the prefab table and the scene's floor, wall and zone-marker children for set_up_env.
    /// Transform.Find returns null for a missing child, and the .gameObject access that follows
    /// then throws.
    /// </summary>
    public void Start()
    {
        m_Objects = new GameObject[] { rewardingBuilding, interventionObject, navigationNodes };
        var sceneTransform = transform.Find("scene");
        m_Plane = sceneTransform.Find("Plane").gameObject;
        m_Sn = sceneTransform.Find("sN").gameObject;
        m_Ss = sceneTransform.Find("sS").gameObject;
        m_Sw = sceneTransform.Find("sW").gameObject;
        m_Se = sceneTransform.Find("sE").gameObject;
        m_ZoneA = sceneTransform.Find("ZoneA").gameObject;
        m_ZoneB = sceneTransform.Find("ZoneB").gameObject;
        m_ZoneC = sceneTransform.Find("ZoneC").gameObject;
        m_ZoneD = sceneTransform.Find("ZoneD").gameObject;
    }

    /// <summary>
    /// Reads every count through m_ResetParams, so AreaReset must set that field before calling
    /// this.
    /// </summary>
    void SetEnvironment()
    {
        var objectListZoneA = new List<int>();
        var objectListZoneB = new List<int>();
        var objectListZoneC = new List<int>();
        var objectListZoneD = new List<int>();
        var navList = new List<int>();
        var interventionListBufferA = new List<int>();

        objectsZoneA = add_objects_to_array("A", objectListZoneA, numberOfInterventionsZoneA, numberOfRewardBuildingsZoneA)
            .ToArray();
        objectsZoneB = add_objects_to_array("B", objectListZoneB, numberOfInterventionsZoneB, numberOfRewardBuildingsZoneB)
            .ToArray();
        objectsZoneC = add_objects_to_array("C", objectListZoneC, numberOfInterventionsZoneC, numberOfRewardBuildingsZoneC)
            .ToArray();
        objectsZoneD = add_objects_to_array("D", objectListZoneD, numberOfInterventionsZoneD, numberOfRewardBuildingsZoneD)
            .ToArray();
        interventionsZoneA_Buffer = add_buffer_interventions_to_array("BufferA", interventionListBufferA, numberOfInterventionsInBuffer)
            .ToArray();
        navigationNodesList = add_navigation_to_array(navList, numberOfNavigationNodes)
            .ToArray();

        set_up_env();
    }
    /// <summary>
    /// Puts each agent on a different random navigation node at height 0.34, keeping the node's x
    /// and z. This needs at least as many nodes as agents: once every index is taken,
    /// getRandomNumber has nothing left to draw.
    /// </summary>
    public void spawn_agent(GameObject[] agents)
    {
        foreach (var agent in agents)
        {
            int randomLocation = getRandomNumber(0, navigation_nodes.Count);
            float xpos = navigation_nodes[randomLocation].transform.localPosition.x;
            float zpos = navigation_nodes[randomLocation].transform.localPosition.z;
            agent.transform.localPosition = new Vector3(xpos, 0.34f, zpos);
        }
    }
    /// <summary>
    /// Redraws from Random.Range(min, max), whose int upper bound is exclusive, until the value is
    /// not yet in randomNumber, then records it. Example: min 0, max 3 and randomNumber [0, 2] can
    /// only return 1.
    /// </summary>
    public int getRandomNumber(int min, int max)
    {
        int tmpForReturn = 0;

        while (randomNumber.Contains(tmpForReturn = Random.Range(min, max)));

        randomNumber.Add(tmpForReturn);

        return tmpForReturn;
    }
    /// <summary>
    /// DestroyImmediate removes each object at once rather than at the end of the frame, so the old
    /// objects are gone before AreaReset spawns the new ones.
    /// </summary>
    public void destroyObjects()
    {
        foreach (var objectToDestroy in actorObjs)
        {
            DestroyImmediate(objectToDestroy);
        }
    }
    /// <summary>
    /// The order of the object_location calls matters. navigation must come first because it
    /// creates spawnOccupied, which the zone passes index into. spawn_agent must come last because
    /// it needs the filled navigation_nodes list and the cleared randomNumber.
    /// </summary>
    public void AreaReset(GameObject[] agents)
    {
        m_ResetParams = Academy.Instance.EnvironmentParameters;
        var gridSize = (int)m_ResetParams.GetWithDefault("gridSize", gridsize);
        emptyCells = new Dictionary<(int, int), bool>();

        SetEnvironment();
        HashSet<int> setZoneA = new HashSet<int>();
        HashSet<int> setZoneB = new HashSet<int>();
        HashSet<int> setZoneC = new HashSet<int>();
        HashSet<int> setZoneD = new HashSet<int>();
        HashSet<int> setNavNodes = new HashSet<int>();
        while (setNavNodes.Count < navigationNodesList.Length + 1)
        {
            setNavNodes.Add(UnityEngine.Random.Range(0, gridSize * gridSize));
        }
        while (setZoneA.Count < objectsZoneA.Length + 1)
        {
            setZoneA.Add(UnityEngine.Random.Range(0, gridSize * gridSize));
        }
        while (setZoneB.Count < objectsZoneB.Length + 1)
        {
            setZoneB.Add(UnityEngine.Random.Range(0, gridSize * gridSize));
        }

        while (setZoneC.Count < objectsZoneC.Length + 1)
        {
            setZoneC.Add(UnityEngine.Random.Range(0, gridSize * gridSize));
        }
        while (setZoneD.Count < objectsZoneD.Length + 1)
        {
            setZoneD.Add(UnityEngine.Random.Range(0, gridSize * gridSize));
        }

        var numbersA = setZoneA.ToArray();
        var numbersB = setZoneB.ToArray();
        var numbersC = setZoneC.ToArray();
        var numbersD = setZoneD.ToArray();
        // New lists each reset; the previous episode's objects are no longer tracked once these
        // are replaced.
        navigation_nodes = new List<GameObject>();
        interventions = new List<GameObject>();
        targets = new List<GameObject>();
        actorObjs = new List<GameObject>();
        randomNumber = new List<int>();
        object_location("navigation");
        object_location("A");
        object_location("B");
        object_location("C");
        object_location("D");
        object_location("bufferA");
        spawn_agent(agents);
    }
    /// <summary>
    /// Places one region's objects by rejection sampling: for each prefab index it draws a random
    /// cell, redraws while that cell is occupied, then instantiates the prefab under this area at y
    /// = -0.25 and sorts it by tag. The bounds are fixed: A is x 0-49, z 50-99; B x 50-99, z 50-99;
    /// C x 0-49, z 0-49; D x 50-99, z 0-49. The buffer, x 10-40, z 60-89, lies inside A.
    /// </summary>
    public void object_location(string zone)
    {
        if (zone == "A")
        {
            for (var x = 0; x <= 49; x++)
            {
                for (var z = 50; z <= 99; z++)
                {
                    if (!emptyCells.ContainsKey((x, z)))
                    {
                        emptyCells.Add((x, z), false);
                    }
                }
            }
            for (var i = 0; i < objectsZoneA.Length; i++)
            {
                var x = UnityEngine.Random.Range(0, 50);
                var z = UnityEngine.Random.Range(50, 100);
                // The redraw continues until it finds a free cell, so the zone needs one free cell
                // per object: A has 2500 cells, minus any taken by navigation nodes.
                while (spawnOccupied[(x, z)])
                {
                    x = UnityEngine.Random.Range(0, 50);
                    z = UnityEngine.Random.Range(50, 100);
                }
                var spawn = Instantiate(m_Objects[objectsZoneA[i]], transform);
                if (spawn.tag == "intervention")
                {
                    interventions.Add(spawn);
                }
                else if (spawn.tag == "goal")
                {
                    targets.Add(spawn);
                }
                spawn.transform.localPosition = new Vector3(x, -0.25f, z);
                spawnOccupied[(x, z)] = true;
                emptyCells[(x, z)] = true;
                actorObjs.Add(spawn);
            }
            return;
        }
        else if (zone == "B")
        {
            for (var x = 50; x <= 99; x++)
            {
                for (var z = 50; z <= 99; z++)
                {
                    if (!emptyCells.ContainsKey((x, z)))
                    {
                        emptyCells.Add((x, z), false);
                    }
                }
            }
            for (var i = 0; i < objectsZoneB.Length; i++)
            {
                var x = UnityEngine.Random.Range(50, 100);
                var z = UnityEngine.Random.Range(50, 100);
                while (spawnOccupied[(x, z)])
                {
                    x = UnityEngine.Random.Range(50, 100);
                    z = UnityEngine.Random.Range(50, 100);
                }
                var spawn = Instantiate(m_Objects[objectsZoneB[i]], transform);
                if (spawn.tag == "intervention")
                {
                    interventions.Add(spawn);
                }
                else if (spawn.tag == "goal")
                {
                    targets.Add(spawn);
                }
                spawn.transform.localPosition = new Vector3(x, -0.25f, z);
                spawnOccupied[(x, z)] = true;
                emptyCells[(x, z)] = true;
                actorObjs.Add(spawn);
            }
        }
        else if (zone == "C")
        {
            for (var x = 0; x <= 49; x++)
            {
                for (var z = 0; z <= 49; z++)
                {
                    if (!emptyCells.ContainsKey((x, z)))
                    {
                        emptyCells.Add((x, z), false);
                    }
                }
            }
            for (var i = 0; i < objectsZoneC.Length; i++)
            {
                var x = UnityEngine.Random.Range(0, 50);
                var z = UnityEngine.Random.Range(0, 50);
                while (spawnOccupied[(x, z)])
                {
                    x = UnityEngine.Random.Range(0, 50);
                    z = UnityEngine.Random.Range(0, 50);
                }
                var spawn = Instantiate(m_Objects[objectsZoneC[i]], transform);
                if (spawn.tag == "intervention")
                {
                    interventions.Add(spawn);
                }
                else if (spawn.tag == "goal")
                {
                    targets.Add(spawn);
                }
                spawn.transform.localPosition = new Vector3(x, -0.25f, z);
                spawnOccupied[(x, z)] = true;
                emptyCells[(x, z)] = true;
                actorObjs.Add(spawn);
            }
        }
        else if (zone == "D")
        {
            for (var x = 50; x <= 99; x++)
            {
                for (var z = 0; z <= 49; z++)
                {
                    if (!emptyCells.ContainsKey((x, z)))
                    {
                        emptyCells.Add((x, z), false);
                    }
                }
            }
            for (var i = 0; i < objectsZoneD.Length; i++)
            {
                var x = UnityEngine.Random.Range(50, 100);
                var z = UnityEngine.Random.Range(0, 50);
                while (spawnOccupied[(x, z)])
                {
                    x = UnityEngine.Random.Range(50, 100);
                    z = UnityEngine.Random.Range(0, 50);
                }
                var spawn = Instantiate(m_Objects[objectsZoneD[i]], transform);
                if (spawn.tag == "intervention")
                {
                    interventions.Add(spawn);
                }
                else if (spawn.tag == "goal")
                {
                    targets.Add(spawn);
                }
                spawn.transform.localPosition = new Vector3(x, -0.25f, z);
                spawnOccupied[(x, z)] = true;
                emptyCells[(x, z)] = true;
                actorObjs.Add(spawn);
            }
        }
        else if (zone == "bufferA")
        {
            // 31 x-values by 30 z-values gives 930 cells, matching the Random.Range(10, 41) and
            // Random.Range(60, 90) draws below; recreated each reset, so buffer occupancy starts
            // empty.
            spawnOccupied_A = new Dictionary<(int, int), bool>();
            for (var x = 10; x <= 40; x++)
            {
                for (var z = 60; z <= 89; z++)
                {
                    spawnOccupied_A.Add((x, z), false);
                    if (!emptyCells.ContainsKey((x, z)))
                    {
                        emptyCells.Add((x, z), false);
                    }
                }
            }
            for (var i = 0; i < interventionsZoneA_Buffer.Length; i++)
            {
                var x = UnityEngine.Random.Range(10, 41);
                var z = UnityEngine.Random.Range(60, 90);
                while (spawnOccupied_A[(x, z)])
                {
                    x = UnityEngine.Random.Range(10, 41);
                    z = UnityEngine.Random.Range(60, 90);
                }
                var spawn = Instantiate(m_Objects[interventionsZoneA_Buffer[i]], transform);
                // Only the intervention tag is sorted here; a buffer object with another tag is
                // still kept in actorObjs but is in neither list.
                if (spawn.tag == "intervention")
                {
                    interventions.Add(spawn);
                }
                spawn.transform.localPosition = new Vector3(x, -0.25f, z);
                spawnOccupied_A[(x, z)] = true;
                emptyCells[(x, z)] = true;
                actorObjs.Add(spawn);
            }
        }
        else if (zone == "navigation")
        {
            // Recreated on the first pass of each reset; all 10000 cells of the 100 by 100 layout
            // are added as free, whatever gridSize is.
            spawnOccupied = new Dictionary<(int, int), bool>();
            spawnOccupied.Clear();
            for (var x = 0; x <= 99; x++)
            {
                for (var z = 0; z <= 99; z++)
                {
                    spawnOccupied.Add((x, z), false);
                    if (!emptyCells.ContainsKey((x, z)))
                    {
                        emptyCells.Add((x, z), false);
                    }
                }
            }
            for (var i = 0; i < navigationNodesList.Length; i++)
            {
                var x = UnityEngine.Random.Range(0, 100);
                var z = UnityEngine.Random.Range(0, 100);

                while (spawnOccupied[(x, z)])
                {
                    x = UnityEngine.Random.Range(0, 100);
                    z = UnityEngine.Random.Range(0, 100);
                }
                var spawn = Instantiate(m_Objects[navigationNodesList[i]], transform);
                // Nodes are not sorted by tag; spawn_agent takes agent positions from this list.
                navigation_nodes.Add(spawn);
                spawn.transform.localPosition = new Vector3(x, -0.25f, z);
                spawnOccupied[(x, z)] = true;
                emptyCells[(x, z)] = true;
                actorObjs.Add(spawn);
            }
        }
    }
    /// <summary>
    /// Adds one 1 per intervention, then one 0 per rewarding building. The counts come from
    /// parameters named after the zone; for example zone B reads numberOfInterventionsZoneB and
    /// numRewardingBuildingsB and falls back to secured and rewarding. Each loop bound is re-read
    /// on every pass and truncated to int.
    /// </summary>
    public List<int> add_objects_to_array(string zone, List<int> objectList, int secured, int rewarding)
    {
        for (var i = 0; i < (int)m_ResetParams.GetWithDefault($"numberOfInterventionsZone{zone}", secured); i++)
        {
            objectList.Add(1);
        }
        for (var i = 0; i < (int)m_ResetParams.GetWithDefault($"numRewardingBuildings{zone}", rewarding); i++)
        {
            objectList.Add(0);
        }
        return objectList;
    }
    /// <summary>
    /// With zone "BufferA", the parameter read is numberOfInterventionsZoneBufferA.
    /// </summary>
    public List<int> add_buffer_interventions_to_array(string zone, List<int> objectList, int secured)
    {
        for (var i = 0; i < (int)m_ResetParams.GetWithDefault($"numberOfInterventionsZone{zone}", secured); i++)
        {
            objectList.Add(1);
        }
        return objectList;
    }
    /// <summary>
    /// Adds one 2 per node, with the count taken from numOfNavNodes or number_of_nodes.
    /// </summary>
    public List<int> add_navigation_to_array(List<int> objectList, int number_of_nodes)
    {
        for (var i = 0; i < (int)m_ResetParams.GetWithDefault("numOfNavNodes", number_of_nodes); i++)
        {
            objectList.Add(2);
        }
        return objectList;
    }
    /// <summary>
    /// Fits the floor, walls and zone markers to gridSize. Example for gridSize 100: plane scale 10
    /// centred at 49.5; walls of length 102 at -1 and 100; zone markers at 24.75 and 75 (99 / 1.32)
    /// on each axis, with scale 5.
    /// </summary>
    public void set_up_env()
    {
        // The parameter is a float and the cast truncates it, so 99.9 becomes 99.
        var gridSize = (int)m_ResetParams.GetWithDefault("gridSize", gridsize);
        m_Plane.transform.localScale = new Vector3(gridSize / 10f, 1f, gridSize / 10f);
        m_Plane.transform.localPosition = new Vector3((gridSize - 1) / 2f, -0.5f, (gridSize - 1) / 2f);
        m_Sn.transform.localScale = new Vector3(1, 3, gridSize + 2);
        m_Ss.transform.localScale = new Vector3(1, 3, gridSize + 2);
        m_Sn.transform.localPosition = new Vector3((gridSize - 1) / 2f, 1f, gridSize);
        m_Ss.transform.localPosition = new Vector3((gridSize - 1) / 2f, 1f, -1f);
        m_Se.transform.localScale = new Vector3(1, 3, gridSize + 2);
        m_Sw.transform.localScale = new Vector3(1, 3, gridSize + 2);
        m_Se.transform.localPosition = new Vector3(gridSize, 1f, (gridSize - 1) / 2f);
        m_Sw.transform.localPosition = new Vector3(-1f, 1f, (gridSize - 1) / 2f);
        m_ZoneA.transform.localPosition = new Vector3((gridSize - 1) / 4f, -0.4f, (gridSize - 1f) / 1.32f);
        m_ZoneA.transform.localScale = new Vector3(gridSize / 20f, 1f, gridSize / 20f);
        m_ZoneB.transform.localPosition = new Vector3((gridSize - 1f) / 1.32f, -0.4f, (gridSize - 1f) / 1.32f);
        m_ZoneB.transform.localScale = new Vector3(gridSize / 20f, 1f, gridSize / 20f);
        m_ZoneC.transform.localPosition = new Vector3((gridSize - 1f) / 4f, -0.4f, (gridSize - 1f) / 4f);
        m_ZoneC.transform.localScale = new Vector3(gridSize / 20f, 1f, gridSize / 20f);
        m_ZoneD.transform.localPosition = new Vector3((gridSize - 1f) / 1.32f, -0.4f, (gridSize - 1f) / 4f);
        m_ZoneD.transform.localScale = new Vector3(gridSize / 20f, 1f, gridSize / 20f);
    }
}
