using UnityEngine;

public class CameraScript : MonoBehaviour {
    public GameObject player;
    private Vector3 offset;

    // Use this for initialization
    void Start() {
        // Fixed offset from the scene layout keeps the camera at the same relative position.
        offset = transform.position - player.transform.position;
    }

    // Update is called once per frame
    void LateUpdate() {
        // LateUpdate follows the player after it has moved this frame.
        transform.position = player.transform.position + offset;
    }
}
