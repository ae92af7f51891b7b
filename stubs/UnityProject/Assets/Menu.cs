using UnityEngine;

public class Menu : MonoBehaviour
{
    bool paused;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
            paused = !paused;
    }
}
