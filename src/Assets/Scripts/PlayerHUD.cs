/*
 * Shows a join code with a fixed prefix on an assigned TextMeshPro label.
 */
using UnityEngine;
using TMPro;
using Unity.Services.Multiplayer;

public class PlayerHUD : MonoBehaviour
{
    public TMP_Text TMP_Text;

    
    public void SetText(string text)
    {
        // With no label assigned, the text is dropped and only a warning is logged.
        if (TMP_Text != null)
        {
            TMP_Text.text = "Join Code: " + text;
        }
        else
        {
            Debug.LogWarning("TMP_Text is not assigned in PlayerHUD.");
        }
    }

    
    
}
