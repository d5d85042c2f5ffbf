/*
 * An empty component: its Start and Update do nothing.
 */
using UnityEngine;

public class RoomList : MonoBehaviour
{
    void Start()
    {
        
    }

    void Update()
    {
        
    }
}
