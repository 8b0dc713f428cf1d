using UnityEngine;

/// <summary>
/// Sits on each target; AgentBehaviourScript.calculate_risk_factor stores in _risk how many
/// interventions lie on the target's cell or the 8 cells around it.
/// </summary>
public class rewarding_building_location : MonoBehaviour
{
    public int _risk;
}
