/*
 * Counts frames over unscaled time. Once refreshRate seconds pass, it shows the rounded average
 * rate and restarts the count.
 */
using UnityEngine;
using TMPro;

public class FPSCounter : MonoBehaviour
{
    public TMP_Text fpsText;

    public float refreshRate = 0.5f;

    private float timer;
    private int frameCount;

    private void Update()
    {
        frameCount++;
        timer += Time.unscaledDeltaTime;

        if (timer >= refreshRate)
        {
            // For example, 30 frames over 0.5 s gives 60.
            float fps = frameCount / timer;
            fpsText.text = Mathf.RoundToInt(fps) + " FPS";

            frameCount = 0;
            timer = 0f;
        }
    }
}
