using UnityEngine;

#if UNITY_EDITOR
using UnityEditor;
#endif

public static class AppHelper {
    /// <summary>
    /// Quits the player application.
    /// </summary>
    public static void Quit()
    {
        #if UNITY_EDITOR
        EditorApplication.isPlaying = false;                
        #else
        Application.Quit();
        #endif
    }
}
