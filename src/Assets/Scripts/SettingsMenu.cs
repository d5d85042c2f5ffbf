/*
 * Holds the graphics and audio-device settings. MainMenuUI fills AudioInputs and AudioOutputs,
 * then calls OnSetup once. OnSetup fills the dropdowns, loads saved choices from PlayerPrefs,
 * applies them and then wires the controls. Each Set method applies a choice, stores it in
 * PlayerPrefs and syncs its dropdown; the mic and output setters also forward to the player's
 * voice chat once a player is assigned.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Unity.Mathematics;

public class SettingsMenu : MonoBehaviour
{

    public TMP_Dropdown resolutionDropdown;
    public TMP_Dropdown qualityDropdown;
    public TMP_Dropdown micDropdown;
    public TMP_Dropdown outDropdown;
    public Toggle fullscreenToggle;
    public Button Back;
    public Button ResetBtn;
    public GameObject MainMenu;
    public GameObject SettingsPanel;
    public GameObject player;

    public List<string> AudioInputs;
    public List<string> AudioOutputs;
    /// <summary>
    /// Filled from Screen.resolutions in OnSetup; indices in SetResolution and in the dropdown
    /// refer to this array.
    /// </summary>
    Resolution[] resolutions;

    int currentResolutionIndex;
    int currentQuality;
    int currentMic;
    int currentOut;
    FullScreenMode currentFullScreenMode;

    void SetQuality(int qualityIndex)
    {
        QualitySettings.SetQualityLevel(qualityIndex);
        PlayerPrefs.SetInt("SelectedQuality", qualityIndex);
        Debug.Log("Quality set to: " + QualitySettings.names[qualityIndex]);
        qualityDropdown.value = qualityIndex;
    }

    void SetResolution(int resolutionIndex)
    {
        // Out-of-range indices are logged and ignored, leaving the screen and the stored value
        // unchanged.
        if (resolutionIndex < 0 || resolutionIndex >= resolutions.Length)
        {
            Debug.LogError("Invalid resolution index: " + resolutionIndex);
            return;
        }

        PlayerPrefs.SetInt("SelectedResolution", resolutionIndex);

        Resolution resolution = resolutions[resolutionIndex];

        Screen.SetResolution(resolution.width, resolution.height, currentFullScreenMode, resolution.refreshRateRatio);

        Debug.Log("Resolution set to: " + resolution.width + " x " + resolution.height + " @ " + resolution.refreshRateRatio + "Hz");


        resolutionDropdown.value = resolutionIndex;
    }


    void SetMic(int index)
    {
        selectedMic = index;
        PlayerPrefs.SetInt("SelectedMic", index);
        micDropdown.value = index;

        // Apply immediately if a player already exists
        if (player != null && player.TryGetComponent<PlayerVoiceChat>(out var playerChat))
        {
            playerChat.OnMicChanged(index);
        }
    }

    void SetOut(int index)
    {
        selectedOut = index;
        PlayerPrefs.SetInt("SelectedOut", index);
        outDropdown.value = index;

        // Apply immediately if a player already exists
        if (player != null && player.TryGetComponent<PlayerVoiceChat>(out var playerChat))
        {
            playerChat.OnOutChanged(index);
        }
    }

    /// <summary>
    /// Read by PlayerVoiceChat when it joins, so the latest choice applies even if it was made
    /// before a player existed.
    /// </summary>
    public int selectedMic;
    public int selectedOut;
    public void OnSetup()
    {
        outDropdown.ClearOptions();
        micDropdown.ClearOptions();

        resolutionDropdown.ClearOptions();
        qualityDropdown.ClearOptions();


        outDropdown.AddOptions(AudioOutputs);
        micDropdown.AddOptions(AudioInputs);
        

        // Each saved value falls back to the current quality level or the first device when
        // nothing is stored.
        currentQuality = PlayerPrefs.GetInt("SelectedQuality", QualitySettings.GetQualityLevel());
        currentMic = PlayerPrefs.GetInt("SelectedMic", 0);
        currentOut = PlayerPrefs.GetInt("SelectedOut", 0);

        resolutions = Screen.resolutions;
        
        List<string> options = new List<string>();

        for (int i = 0; i < resolutions.Length; i++)
        {
            // Labels round the refresh rate, so for example 59.94 Hz shows as 60Hz.
            string option = resolutions[i].width + " x " + resolutions[i].height + " @ " + (math.round(resolutions[i].refreshRateRatio.value)) + "Hz";
            options.Add(option);

            RefreshRate refreshRate = resolutions[i].refreshRateRatio;
            RefreshRate currentRefreshRate = Screen.currentResolution.refreshRateRatio;

            if (resolutions[i].width == Screen.currentResolution.width)
            {
                if (resolutions[i].height == Screen.currentResolution.height )
                {
                    if(refreshRate.value == currentRefreshRate.value)
                    {
                        // When an entry matches the current screen mode, a saved index takes
                        // priority. With no saved index, the last matching entry wins; with no
                        // match, the index stays 0.
                        currentResolutionIndex = PlayerPrefs.GetInt("SelectedResolution", i);
                    }
                }
            }
        }

        resolutionDropdown.AddOptions(options);

        qualityDropdown.AddOptions(new List<string>(QualitySettings.names));

        // The toggle's initial state sets the mode used by the first SetResolution; the toggle is
        // synced to the real screen mode only later.
        if (fullscreenToggle.isOn)
        {
            currentFullScreenMode = FullScreenMode.FullScreenWindow;
        }
        else
        {
            currentFullScreenMode = FullScreenMode.Windowed;
        }
        // Applied before the listeners are added, so setting the dropdown values here fires no
        // handler.
        SetQuality(currentQuality);
        SetResolution(currentResolutionIndex);
        SetMic(currentMic);
        SetOut(currentOut);

        qualityDropdown.onValueChanged.AddListener(SetQuality);
        resolutionDropdown.onValueChanged.AddListener(SetResolution);
        outDropdown.onValueChanged.AddListener(SetOut);
        micDropdown.onValueChanged.AddListener(SetMic);

        // Resets quality to level 0, the resolution to the current screen mode and the mic to the
        // first device. DeleteAll runs last, so it also erases the values those calls just stored,
        // and the next OnSetup uses its defaults.
        ResetBtn.onClick.AddListener(() =>
        {
            SetQuality(0);
            for (int i = 0; i < resolutions.Length; i++)
            {
                string option = resolutions[i].width + " x " + resolutions[i].height + " @ " + (math.round(resolutions[i].refreshRateRatio.value)) + "Hz";
                options.Add(option);

                RefreshRate refreshRate = resolutions[i].refreshRateRatio;
                RefreshRate currentRefreshRate = Screen.currentResolution.refreshRateRatio;

                

                if (resolutions[i].width == Screen.currentResolution.width)
                {
                    if (resolutions[i].height == Screen.currentResolution.height && refreshRate.value == currentRefreshRate.value)
                    {
                        SetResolution(i);

                    }
                }
            }
            SetMic(0);
            PlayerPrefs.DeleteAll();
        });

        // Going back re-applies the dropdowns' current quality, resolution and mic values.
        Back.onClick.AddListener(() =>
        {
            MainMenu.SetActive(true);
            SettingsPanel.SetActive(false);
            SetQuality(qualityDropdown.value);
            SetResolution(resolutionDropdown.value);
            SetMic(micDropdown.value);
        });

        // Set before its listener is attached, so this does not change the screen.
        fullscreenToggle.isOn = Screen.fullScreenMode == FullScreenMode.FullScreenWindow;
        fullscreenToggle.onValueChanged.AddListener((bool isFullscreen) =>
        {
            Screen.fullScreen = isFullscreen;
            currentFullScreenMode = isFullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        });
            
    }

}
