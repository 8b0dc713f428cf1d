using UnityEngine;

/// <summary>
/// On start, randomly splits each zone's buildings into rewarding and secured by a configured
/// percentage and retags them.
/// </summary>
public class Buildings_Settings : MonoBehaviour
{
    //BUILDINGS IN EACH ZONE
    GameObject[] zone_A_buildings;
    GameObject[] zone_B_buildings;
    GameObject[] zone_C_buildings;
    GameObject[] zone_D_buildings;

    //PERCENTATGE OF REWARDING BUILDINGS
    public int percentage_of_rewarding_buildings_zone_A;
    public int percentage_of_rewarding_buildings_zone_B;
    public int percentage_of_rewarding_buildings_zone_C;
    public int percentage_of_rewarding_buildings_zone_D;

    void Start() {
        //Get all buildings with the relevant tag
        zone_A_buildings = GameObject.FindGameObjectsWithTag("Location_A_Buildings");
        zone_B_buildings = GameObject.FindGameObjectsWithTag("Location_B_Buildings");
        zone_C_buildings = GameObject.FindGameObjectsWithTag("Location_C_Buildings");
        zone_D_buildings = GameObject.FindGameObjectsWithTag("Location_D_Buildings");

        //Setup the buildings, assigned to each area
        set_up_env("A", percentage_of_rewarding_buildings_zone_A, zone_A_buildings);
        set_up_env("B", percentage_of_rewarding_buildings_zone_B, zone_B_buildings);
        set_up_env("C", percentage_of_rewarding_buildings_zone_C, zone_C_buildings);
        set_up_env("D", percentage_of_rewarding_buildings_zone_D, zone_D_buildings);
    }

    void set_up_env(string zone, int percentage_of_rewarding_buildings_zone, GameObject[] zone_buildings) {
        //Get the number of rewarded buildings and the number of non-rewarded buildings
        float rewarded_property = percentage_of_rewarding_buildings_zone / 100f * zone_buildings.Length;
        float non_rewarded_property = zone_buildings.Length - rewarded_property;
        
        //Shuffle the buildings
        for (int i = 0; i < zone_buildings.Length; i++) {
            GameObject temp = zone_buildings[i];
            // Fisher-Yates shuffle: swap each slot with a random slot at or after it.
            int randomIndex = Random.Range(i, zone_buildings.Length);
            zone_buildings[i] = zone_buildings[randomIndex];
            zone_buildings[randomIndex] = temp;
        }

        //Assign the new colour to each property in the zone
        for(int i = 0; i < rewarded_property; i++) {
            zone_buildings[i].GetComponent<Renderer>().material.color = Color.green;
            zone_buildings[i].gameObject.tag = string.Format("rewarding_building_zone_{0}", zone);
        }

        //Assign the new colour to each property in the zon
        for (int i = 0; i < non_rewarded_property; i++) {
            zone_buildings[(int)rewarded_property + i].GetComponent<Renderer>().material.color = Color.red;
            zone_buildings[(int)rewarded_property + i].gameObject.tag = string.Format("secured_building_zone_{0}", zone);
        }
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
