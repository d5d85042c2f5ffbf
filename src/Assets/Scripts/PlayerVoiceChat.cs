/*
 * Connects the owning player to a positional Vivox voice channel named after the session's join
 * code and keeps the player's position updated in it. MainMenuUI starts SetupVoiceChat and waits
 * on hasJoinedChannel. SettingsMenu calls the device methods when the user changes mic or output.
 */
using Unity.Netcode;
using UnityEngine;
using Unity.Services.Authentication;
using Unity.Services.Vivox;
using Unity.Services.Multiplayer;
using System.Threading.Tasks;

public class PlayerVoiceChat : NetworkBehaviour
{
    public SettingsMenu settings;
    string channel;
    public bool hasJoinedChannel = false;

    /// <summary>
    /// Non-owners return at once with hasJoinedChannel false. After login, the devices chosen in
    /// the settings are applied before the channel is joined.
    /// </summary>
    public async Task SetupVoiceChat(string id)
    {
        hasJoinedChannel = false;


        if (!IsOwner) return;

        LoginOptions loginOptions = new LoginOptions
        {
            DisplayName = "Player_" + OwnerClientId.ToString()
        };

        await VivoxService.Instance.LoginAsync(loginOptions);

        // Audible range, conversational range and fade intensity, with fade growing linearly by
        // distance.
        Channel3DProperties channelProperties = new Channel3DProperties(
            30,
            2,
            1f,
            AudioFadeModel.LinearByDistance
        );
        OnMicChanged(settings.selectedMic);
        OnOutChanged(settings.selectedOut);

        await VivoxService.Instance.JoinPositionalChannelAsync("Proximity_" + id, ChatCapability.AudioOnly, channelProperties);


        hasJoinedChannel = true;

        channel = "Proximity_" + id;
    }


    /// <summary>
    /// Logout is not awaited; its result is only logged when it completes.
    /// </summary>
    private void OnDestroy()
    {
        if (IsOwner && VivoxService.Instance.IsLoggedIn)
        {
            VivoxService.Instance.LogoutAsync().ContinueWith(task =>
            {
                if (task.IsCompletedSuccessfully)
                {
                    Debug.Log("Logged out of Vivox successfully.");
                }
                else
                {
                    Debug.LogError("Failed to log out of Vivox: " + task.Exception);
                }
            });
        }
    }
    /// <summary>
    /// The index must be within AvailableInputDevices; the dropdown offering it is filled from that
    /// list at startup.
    /// </summary>
    public void OnMicChanged(int index)
    {
        // Step 1: Pick the mic you want
        var mic = VivoxService.Instance.AvailableInputDevices[index];

        // Step 2: Tell Vivox to actually use it
        VivoxService.Instance.SetActiveInputDeviceAsync(mic);

        Debug.Log($"Mic changed to: {mic.DeviceName}");
    }
    public void OnOutChanged(int index)
    {
        // Step 1: Pick the output device you want
        var speaker = VivoxService.Instance.AvailableOutputDevices[index];

        // Step 2: Tell Vivox to actually use it
        VivoxService.Instance.SetActiveOutputDeviceAsync(speaker);

        Debug.Log($"Output changed to: {speaker.DeviceName}");
    }
    private void Update()
    {
        if (!IsOwner) return;
        // Position is sent only after joining, since the channel name is set then.
        if (VivoxService.Instance.IsLoggedIn && hasJoinedChannel)
        {
            VivoxService.Instance.Set3DPosition(this.gameObject, channel, true);
            
        }
    }
}
