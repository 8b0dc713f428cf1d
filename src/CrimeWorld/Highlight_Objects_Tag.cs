using UnityEngine;

/// <summary>
/// Because it runs in edit mode, tagged objects are tinted red in the editor too; every matching
/// object needs a Renderer.
/// </summary>
[ExecuteInEditMode]
public class Highlight_Objects_Tag : MonoBehaviour
{
    public GameObject[] object_TAG;
    public string object_name;

    void Start()
    {
        object_TAG = GameObject.FindGameObjectsWithTag(object_name);
        // In edit mode a property block tints the renderer without copying its material into the scene.
        var block = new MaterialPropertyBlock();
        block.SetColor("_Color", Color.red);
        for (var i = 0; i < object_TAG.Length; i++)
            if (Application.isPlaying)
                object_TAG[i].GetComponent<Renderer>().material.color = Color.red;
            else
                object_TAG[i].GetComponent<Renderer>().SetPropertyBlock(block);
    }
}
