/*
 * Records which zone a node sits in: when it collides with an object tagged zoneA, zoneB, zoneC or
 * zoneD, location_of_node takes that letter.
 */
using Unity.MLAgents.Policies;
using Unity.MLAgents;
using UnityEngine;
using Unity.MLAgents.Actuators;

public class NodeLocation : MonoBehaviour
{
    public string location_of_node;
    /// <summary>
    /// A collision with any other tag leaves the stored letter unchanged.
    /// </summary>
    private void OnCollisionEnter(Collision collision)
    {
        if (collision.gameObject.CompareTag("zoneA"))
        {
            location_of_node = "A";
        }
        else if (collision.gameObject.CompareTag("zoneB"))
        {
            location_of_node = "B";
        }
        else if (collision.gameObject.CompareTag("zoneC"))
        {
            location_of_node = "C";
        }
        else if (collision.gameObject.CompareTag("zoneD"))
        {
            location_of_node = "D";
        }

    }
}
