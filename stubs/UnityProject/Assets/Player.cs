using UnityEngine;

public class Player : MonoBehaviour
{
    const string jumpKey = "space";
    const KeyCode fire = KeyCode.LeftControl;

    int jumps;
    int shots;

    void Update()
    {
        if (Input.GetKey(KeyCode.Space))
            jumps++;
        if (Input.GetKeyDown("left ctrl"))
            shots++;
        if (Input.GetKeyUp(jumpKey))
            jumps--;
        if (Input.GetKeyDown(fire))
            shots++;
        if (Input.GetKey(KeyCode.Space) || Input.GetKey("space"))
            jumps++;
    }
}
