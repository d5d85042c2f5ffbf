/*
 * After each frame's updates, aligns this object's forward axis with the main camera's.
 */
using UnityEngine;

public class BillboardGui : MonoBehaviour
{
    void Start()
    {

    }

    void LateUpdate()
    {
        if (Camera.main)
        {
            transform.forward = Camera.main.transform.forward;
        }

    }
}
