/*
 * Drives startup, the menu and the network session. Start initializes Unity Services, signs in
 * anonymously and starts Vivox, then fills the settings menu's device lists before calling its
 * OnSetup. The host and client buttons lead to CreateRelay or JoinRelay. Both configure the Unity
 * transport with Relay data, start Netcode and run WaitForClientConnected to set up the local
 * player and voice chat. booted is the shared way back to the menu: it runs on leaving, on relay
 * errors and when Update sees the connection drop while isOnServer is set.
 */
using UnityEngine;
using Unity.Netcode;
using UnityEngine.UI;
using TMPro;

using System.Collections;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using Unity.Netcode.Transports.UTP;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Multiplayer;
using Unity.Services.Vivox;

public class MainMenuUI : NetworkBehaviour
{

    [SerializeField] private Button backBtn;
    [SerializeField] private Button serverLeaveBtn;
    [SerializeField] private Button hostBtn;
    [SerializeField] private Button clientBtn;
    [SerializeField] private Button settingsBtn;
    [SerializeField] private Button exitBtn;
    [SerializeField] private TMP_Text version;
    [SerializeField] private TMP_InputField joinCodeInput;

    [SerializeField] private GameObject mainPanel;
    [SerializeField] private GameObject mainMenu;
    [SerializeField] private GameObject loadingScreen;
    [SerializeField] private GameObject settingScreen;
    [SerializeField] private GameObject serverButtons;
    [SerializeField] private GameObject inGameButtons;
    [SerializeField] private GameObject generator;

    /// <summary>
    /// Panel's starting height, read in Start. booted restores it after PlayerMovement moves the
    /// panel to the player's height on Escape.
    /// </summary>
    private float ydef;

    /// <summary>
    /// Order matters here. Vivox must be initialized before its device lists are read, and both
    /// lists must be filled before SettingsMenu.OnSetup copies them into dropdowns.
    /// </summary>
    async void Start()
    {
        await UnityServices.InitializeAsync();
        await AuthenticationService.Instance.SignInAnonymouslyAsync();

        Debug.Log("Unity Services initialized and signed in anonymously.");

        await VivoxService.Instance.InitializeAsync();

        foreach (var speaker in Unity.Services.Vivox.VivoxService.Instance.AvailableOutputDevices)
        {
            GetComponent<SettingsMenu>().AudioOutputs.Add(speaker.DeviceName);
        }

        foreach (var mic in Unity.Services.Vivox.VivoxService.Instance.AvailableInputDevices)
        {
            GetComponent<SettingsMenu>().AudioInputs.Add(mic.DeviceName);
        }

        generator.GetComponent<ProceduralCliff>().CreateMenuChunks();

        GetComponent<SettingsMenu>().OnSetup();

        ydef = mainPanel.transform.position.y;

        version.text = "Version: " + Application.version;
    }


    private ulong clientId;
    /// <summary>
    /// True from a finished connect until booted runs; Update uses it to detect a dropped session.
    /// </summary>
    private bool isOnServer;
    /// <summary>
    /// Join code of the current session, stored by both relay paths and hashed into the generator
    /// seed on connect.
    /// </summary>
    private string joinCode_local;
    void Awake()
    {
        isOnServer = false;
        // Menu chunks are removed before connecting; booted recreates them if the attempt fails or
        // the session ends.
        hostBtn.onClick.AddListener(() =>
        {
            generator.GetComponent<ProceduralCliff>().RemoveMenuChunks();
            CreateRelay();
        });

        clientBtn.onClick.AddListener(() =>
        {
            generator.GetComponent<ProceduralCliff>().RemoveMenuChunks();
            JoinRelay(joinCodeInput.text);
        });

        settingsBtn.onClick.AddListener(() =>
        {
            mainMenu.SetActive(false);
            settingScreen.SetActive(true);
        });

        serverLeaveBtn.onClick.AddListener(() =>
        {
            if (NetworkManager.Singleton.IsHost)
            {
                NetworkManager.Singleton.Shutdown();
            }
            else
            {
                NetworkManager.Singleton.Shutdown();
            }

            booted();
            serverButtons.SetActive(true);
            inGameButtons.SetActive(false);
        });

        backBtn.onClick.AddListener(() =>
        {
            // Resumes play from the pause menu: fromMenu gives the local player's object back its
            // cursor lock and camera.
            ulong clientId = NetworkManager.Singleton.LocalClientId;

            var player = NetworkManager.Singleton.SpawnManager.GetPlayerNetworkObject(clientId);

            player.GetComponent<PlayerMovement>().fromMenu();
            mainPanel.SetActive(false);
        });

        exitBtn.onClick.AddListener(() =>
        {
            Application.Quit();
        });
    }
    /// <summary>
    /// Subscribed only on the host path in CreateRelay. Sends each remaining client its own
    /// targeted RPC to remove the departed player's arms.
    /// </summary>
    private void OnClientDisconnected(ulong disconnectedClientId)
    {
        isOnServer = false;
        Debug.Log($"Client {disconnectedClientId} disconnected. id = {clientId}");
        foreach (var kvp in NetworkManager.Singleton.ConnectedClients)
        {
            ulong remainingClientId = kvp.Key;
            NetworkClient client = kvp.Value;
            Grabber grab = client.PlayerObject.gameObject.GetComponent<Grabber>();
            grab.SendRemoveArmsClientRpc(disconnectedClientId, new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new ulong[] { remainingClientId } } });
            Debug.Log($"Client connected: ID = {remainingClientId}, PlayerObject = {client.PlayerObject}, GrabberClient = {grab}");
        }
    }

    /// <summary>
    /// Returns to the main-menu state. The panel goes back to its starting height, the server
    /// buttons are shown, the menu chunks are rebuilt and isOnServer is cleared.
    /// </summary>
    public void booted() 
    {
        mainPanel.transform.position = new Vector3(mainPanel.transform.position.x, ydef, mainPanel.transform.position.z);
        mainPanel.SetActive(true);
        serverButtons.SetActive(true);
        inGameButtons.SetActive(false);
        generator.GetComponent<ProceduralCliff>().CreateMenuChunks();
        isOnServer = false;
    }
    /// <summary>
    /// Host-side callback. For each connecting client that has a player object, it sets the
    /// generator seed from the join code's hash again and adds that player to the generator's
    /// players list.
    /// </summary>
    private void OnClientConnected(ulong clientId)
    {
        var playerObject = NetworkManager.Singleton.SpawnManager.GetPlayerNetworkObject(clientId);
        if (playerObject != null)
        {
            generator.GetComponent<ProceduralCliff>().seed = joinCode_local.GetHashCode();
            generator.GetComponent<ProceduralCliff>().players.Add(playerObject.gameObject);
        }
    }
    /// <summary>
    /// Host path. Requests a Relay allocation for up to 4 connections and gets its join code. It
    /// then hands the relay address, allocation id, key and connection data to the transport and
    /// starts the host.
    /// </summary>
    async void CreateRelay()
    {
        try
        {
            mainMenu.SetActive(false);
            loadingScreen.SetActive(true);
            Allocation allocation = await RelayService.Instance.CreateAllocationAsync(4);

            string joinCode = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
            joinCode_local = joinCode;
            Debug.Log("Relay allocation created with join code: " + joinCode);

            NetworkManager.Singleton.GetComponent<UnityTransport>().SetHostRelayData(
                allocation.RelayServer.IpV4,
                (ushort)allocation.RelayServer.Port,
                allocation.AllocationIdBytes,
                allocation.Key,
                allocation.ConnectionData
            );
            // Removing before adding keeps one subscription each when hosting more than once in a
            // run.
            NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
            NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
            NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
            NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;
            NetworkManager.Singleton.StartHost();


            StartCoroutine(WaitForClientConnected(joinCode));
        }
        catch (RelayServiceException e)
        {
            // Only RelayServiceException is caught; the menu returns and the loading screen hides.
            booted();
            mainMenu.SetActive(true);
            loadingScreen.SetActive(false);
            Debug.LogError("Failed to create relay allocation: " + e.Message);
        }
    }



    /// <summary>
    /// Shared end of both connect paths. Polls each frame until Netcode reports the local client
    /// connected. It then keeps the player's camera, movement and grabber off while voice chat
    /// joins.
    /// </summary>
    private IEnumerator WaitForClientConnected(string code)
    {
        while (!NetworkManager.Singleton.IsConnectedClient)
        {
            yield return null;
        }
        clientId = NetworkManager.Singleton.LocalClientId;
        NetworkObject playerNetworkObject = NetworkManager.Singleton.SpawnManager.GetPlayerNetworkObject(clientId);
        playerNetworkObject.GetComponent<PlayerHUD>().SetText(code);
        playerNetworkObject.GetComponent<PlayerMovement>().mainMenu = mainPanel;
        playerNetworkObject.GetComponent<PlayerMovement>().playerCamera.gameObject.SetActive(false);
        playerNetworkObject.GetComponent<PlayerMovement>().enabled = false;
        playerNetworkObject.GetComponent<Grabber>().enabled = false;

        PlayerVoiceChat voiceChat = playerNetworkObject.GetComponent<PlayerVoiceChat>();
        // SetupVoiceChat reads the selected devices from these settings, so this must come first.
        // The settings menu gets the player so that later device changes apply at once.
        voiceChat.settings = GetComponent<SettingsMenu>();
        Task voiceSetup = voiceChat.SetupVoiceChat(code);

        
        GetComponent<SettingsMenu>().player = playerNetworkObject.gameObject;

        Debug.Log($"ur client_ID: {NetworkManager.Singleton.LocalClientId}");

        // Exits once the channel is joined or the task ends either way; a failure is only logged
        // and play still resumes.
        while (!voiceChat.hasJoinedChannel && !voiceSetup.IsCompleted)
        {
            yield return null;
        }
        if (voiceSetup.IsFaulted)
            Debug.LogError("Failed to set up voice chat: " + voiceSetup.Exception.InnerException.Message);

        playerNetworkObject.GetComponent<Grabber>().enabled = true;
        playerNetworkObject.GetComponent<PlayerMovement>().enabled = true;
        playerNetworkObject.GetComponent<PlayerMovement>().playerCamera.gameObject.SetActive(true);
        mainPanel.SetActive(false);
        serverButtons.SetActive(false);
        inGameButtons.SetActive(true);
        mainMenu.SetActive(true);
        loadingScreen.SetActive(false);
        isOnServer = true;
    }
    /// <summary>
    /// Client path. A null or empty code returns to the menu without contacting Relay. Otherwise
    /// the code is stored, the allocation is joined, and the host's connection data goes to the
    /// transport along with the client's own.
    /// </summary>
    async void JoinRelay(string joinCode)
    {
        if (string.IsNullOrEmpty(joinCode))
        {
            booted();
            mainMenu.SetActive(true);
            loadingScreen.SetActive(false);
            Debug.LogError("Join code cannot be empty.");
            return;
        }

        try
        {
            joinCode_local = joinCode;
            mainMenu.SetActive(false);
            loadingScreen.SetActive(true);
            JoinAllocation allocation = await RelayService.Instance.JoinAllocationAsync(joinCode);
            

            NetworkManager.Singleton.GetComponent<UnityTransport>().SetClientRelayData(
                allocation.RelayServer.IpV4,
                (ushort)allocation.RelayServer.Port,
                allocation.AllocationIdBytes,
                allocation.Key,
                allocation.ConnectionData,
                allocation.HostConnectionData
            );

            NetworkManager.Singleton.StartClient();

            StartCoroutine(WaitForClientConnected(joinCode));
            
        }
        catch (RelayServiceException e)
        {
            booted();
            mainMenu.SetActive(true);
            loadingScreen.SetActive(false);
            Debug.LogError("Failed to join relay: " + e.Message);
        }
    }

    /// <summary>
    /// If isOnServer is still set but this instance is neither a connected client nor the host,
    /// booted runs once and clears the flag.
    /// </summary>
    void Update()
    {
        if (NetworkManager != null && NetworkManager.Singleton != null &&
            !NetworkManager.Singleton.IsConnectedClient && !NetworkManager.Singleton.IsHost && isOnServer)
        {
            booted();
        }
    }
}
