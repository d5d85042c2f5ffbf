/*
 * Tests that start from the scene Program.Scene builds, send it text commands through
 * Program.Command, and then check the GameObjects and the captured console text. Every test runs
 * on a fresh GameTests instance, so the constructor's reset runs before each test. The engine and
 * network state is static (GameObject.all, NetworkManager.Singleton and the console writer), so
 * the helpers share it and tests cannot run side by side. Host, Join and Box build on one another,
 * and Player only works once the local client is connected.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using Unity.Netcode;
using Unity.Services.Vivox;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives the example's scene through its typed commands and frame loop.
public class GameTests
{
    /// <summary>
    /// Debug.Log, LogWarning and LogError write through Console, so this writer collects every log
    /// line the tests search, with the "Error: " and "Warning: " prefixes.
    /// </summary>
    readonly StringWriter log = new StringWriter();

    public GameTests()
    {
        // Console.SetOut is process-wide, which is one reason the assembly attribute above turns
        // off parallel test runs.
        Console.SetOut(log);
        // Settings saved by an earlier test would change the menu's starting values, so saved
        // preferences are wiped before each test.
        PlayerPrefs.DeleteAll();
        NewScene();
    }

    /// <summary>
    /// Resets the shared static scene: shutting down the network despawns and destroys its spawned
    /// objects, then every remaining GameObject is destroyed. Destroy returns at once on an object
    /// that is already destroyed, so children removed along with their parents are simply skipped.
    /// The final "wait" finds GameObject.all empty, so Run rebuilds the scene.
    /// </summary>
    static void NewScene()
    {
        NetworkManager.Singleton?.Shutdown();
        foreach (GameObject g in GameObject.all.ToArray())
            UnityEngine.Object.Destroy(g);
        Cursor.lockState = CursorLockMode.None;
        Run("wait");
    }

    /// <summary>
    /// Builds the scene only when no GameObject exists, then sends each command in order.
    /// </summary>
    static void Run(params string[] commands)
    {
        if (GameObject.all.Count == 0)
            Program.Scene();
        foreach (string command in commands)
            Program.Command(command);
    }

    static NetworkManager Network => NetworkManager.Singleton;
    /// <summary>
    /// Throws a NullReferenceException when the local client has no player, because
    /// GetPlayerNetworkObject then gives null.
    /// </summary>
    static GameObject Player => Network.SpawnManager.GetPlayerNetworkObject(Network.LocalClientId).gameObject;
    static SettingsMenu Settings => GameObject.Find("Canvas").GetComponent<SettingsMenu>();
    /// <summary>
    /// The comparison groups as (NetworkObjectId &gt; 0) == spawned. Spawn pre-increments
    /// nextObjectId, so the first id is 1 and an id of 0 means the piece was never spawned.
    /// </summary>
    static GameObject[] Pieces(bool spawned) => GameObject.all.Where(g => g.name.StartsWith("Piece_") && g.GetComponent<NetworkObject>().NetworkObjectId > 0 == spawned).ToArray();

    string Host()
    {
        Run("click HostButton");
        // Strips the 11-character "Join Code: " prefix from the HUD text and returns only the
        // code.
        return GameObject.Find("HUD").GetComponent<TMP_Text>().text.Substring("Join Code: ".Length);
    }

    void Join()
    {
        string code = Host();
        // Gets a code by hosting, leaves through the in-game menu, then types that code and
        // connects as a client.
        Run("hold Escape", "click LeaveButton", "type JoinCodeInput " + code, "click ClientButton");
    }

    [Fact]
    public void StartBringsUpTheMenu()
    {
        Assert.Contains("signed in anonymously", log.ToString());
        Assert.Equal("Version: " + Application.version, GameObject.Find("Version").GetComponent<TMP_Text>().text);
        Assert.Equal(new[] { "Default Microphone", "Headset Microphone" }, Settings.micDropdown.options);
        Assert.Equal(new[] { "Default Speakers", "Headset Earphones" }, Settings.outDropdown.options);
        // The menu shows 30 cliff pieces that are not networked.
        Assert.Equal(30, Pieces(false).Length);
    }

    [Fact]
    public void HostingStartsAGameAroundThePlayer()
    {
        string code = Host();
        Run("wait");
        // A code is six characters, each an uppercase letter or a digit.
        Assert.Matches("^[A-Z0-9]{6}$", code);
        Assert.Contains("joined positional channel Proximity_" + code, log.ToString());
        Assert.True(Network.IsHost && Player.GetComponent<PlayerMovement>().enabled && Player.GetComponent<Grabber>().enabled);
        Assert.Null(GameObject.Find("MainPanel"));
        Assert.NotNull(GameObject.Find("PlayerCamera"));
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.Empty(Pieces(false));
        Assert.NotEmpty(Pieces(true));
        // Index 2 points past the two microphones the menu lists (see the test above). Hosting
        // must then log the voice chat failure and still take the loading screen away.
        PlayerPrefs.SetInt("SelectedMic", 2);
        NewScene();
        Host();
        Assert.Contains("Error: Failed to set up voice chat", log.ToString());
        Assert.Null(GameObject.Find("LoadingScreen"));
    }

    [Fact]
    public void JoiningByCodeConnectsAsClient()
    {
        Join();
        Assert.True(Network.IsConnectedClient && !Network.IsHost);
        // The client id is 1 because StartClient in the network stub always uses that id.
        Assert.Equal(1ul, Network.LocalClientId);
        Assert.Null(GameObject.Find("MainPanel"));
        Assert.Contains("joined positional channel Proximity_", log.ToString());
        Run("hold Escape", "click BackButton");
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        // The box is placed at the spot the player grabs. The arm's name ends with the grabbing
        // client's id, which is 1 here.
        Box("Untagged", true);
        Run("hold E");
        Assert.NotNull(GameObject.Find("Left_Arm_1"));
    }

    [Theory]
    [InlineData("", "Join code cannot be empty.")]
    [InlineData("0000I1", "Failed to join relay")]
    public void AnEmptyOrUnknownCodePutsTheMenuBack(string code, string error)
    {
        Run("type JoinCodeInput " + code, "click ClientButton");
        Assert.Contains("Error: " + error, log.ToString());
        Assert.False(Network.IsClient);
        Assert.NotNull(GameObject.Find("ServerButtons"));
        Assert.Null(GameObject.Find("LoadingScreen"));
        Assert.Equal(30, Pieces(false).Length);
    }

    [Fact]
    public void SettingsAreAppliedKeptAndReset()
    {
        Run("click SettingsButton", "select QualityDropdown 1", "select ResolutionDropdown 2", "select MicDropdown 1", "toggle FullscreenToggle");
        // Checks quality level, screen width and screen mode in one tuple. Resolution option 2 is
        // expected to be 2560 wide.
        Assert.Equal((1, 2560, FullScreenMode.FullScreenWindow), (QualitySettings.GetQualityLevel(), Screen.width, Screen.fullScreenMode));
        NewScene();
        // The choices survive NewScene because they are stored in PlayerPrefs, which only the
        // constructor clears.
        Assert.Equal((1, 2, 1), (Settings.qualityDropdown.value, Settings.resolutionDropdown.value, Settings.micDropdown.value));
        Run("click SettingsButton", "click Reset");
        Assert.Equal((0, 1, 0), (Settings.qualityDropdown.value, Settings.resolutionDropdown.value, Settings.micDropdown.value));
        // After Reset there is no saved quality, so GetInt returns its default of -1.
        Assert.Equal(-1, PlayerPrefs.GetInt("SelectedQuality", -1));
        Run("click SettingsBack");
        Assert.NotNull(GameObject.Find("MainMenu"));
        Assert.Null(GameObject.Find("SettingsScreen"));
    }

    [Fact]
    public void AMicChosenInGameGoesToVoiceChat()
    {
        Host();
        Run("hold Escape", "click SettingsButton", "select MicDropdown 1", "select OutDropdown 1");
        Assert.Contains("Vivox: input device Headset Microphone", log.ToString());
        Assert.Contains("Vivox: output device Headset Earphones", log.ToString());
    }

    [Fact]
    public void InGameMenuGoesBackLeavesAndExits()
    {
        Host();
        Run("hold W 10", "hold Escape");
        // When paused, the menu panel is expected to sit at the player's current height, and the
        // cursor is freed.
        Assert.Equal((CursorLockMode.None, Player.transform.position.y), (Cursor.lockState, GameObject.Find("MainPanel").transform.position.y));
        Assert.Null(GameObject.Find("PlayerCamera"));
        Run("peer join");
        // A peer joining while the menu is open must not lock the cursor again.
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Run("click BackButton");
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.Null(GameObject.Find("MainPanel"));
        Run("hold Escape", "click LeaveButton");
        Assert.False(Network.IsServer || Network.IsClient);
        // After leaving, the panel returns to a height of 2.
        Assert.Equal(2, GameObject.Find("MainPanel").transform.position.y);
        Assert.NotNull(GameObject.Find("ServerButtons"));
        // Leaving destroys the spawned game pieces and rebuilds the 30 menu pieces, so no spawned
        // piece is left.
        Assert.Equal((30, 0), (Pieces(false).Length, Pieces(true).Length));
        Assert.False(VivoxService.Instance.IsLoggedIn);
        Run("click ExitButton");
        Assert.True(Application.hasQuit);
    }

    [Fact]
    public void AClientWhoseHostGoesAwayIsBackOnTheMenu()
    {
        Join();
        // On a client, "peer leave 0" calls RemoteLeave, which finds IsServer false and shuts the
        // whole session down.
        Run("peer leave 0", "wait");
        Assert.False(Network.IsConnectedClient);
        Assert.NotNull(GameObject.Find("ServerButtons"));
    }

    [Fact]
    public void PlayerWalksRunsCrouchesJumpsAndLooks()
    {
        Host();
        Run("wait", "hold W 20");
        float walked = Player.transform.position.z;
        Run("hold S 20", "hold LeftShift+W 20");
        // Walking back with S undoes the first walk, so z now measures only the run. For example,
        // a walk of 2 requires a run between 3.2 and 4.8.
        Assert.InRange(Player.transform.position.z, walked * 1.6f, walked * 2.4f);
        float ran = Player.transform.position.z;
        // LeftControl is added to Input.held directly and cleared after the command, so it stays
        // held only during that command.
        Input.held.Add(KeyCode.LeftControl);
        Run("hold W 20");
        Input.held.Clear();
        // Crouching must lower the player to 0.5, checked to 2 decimal places.
        Assert.Equal(0.5f, Player.transform.position.y, 2);
        // A crouched walk must cover 40 to 60 percent of the normal walk.
        Assert.InRange(Player.transform.position.z - ran, walked * 0.4f, walked * 0.6f);
        Run("wait", "hold Space 10");
        Assert.True(Player.transform.position.y > 1.5f);
        Run("wait 90");
        // After 90 idle frames the player has landed at a height of 1.
        Assert.Equal(1, Player.transform.position.y, 2);
        Run("mouse 15 -100");
        // A mouse move of 15 and -100 must turn the body 30 degrees and tilt the camera 45
        // degrees, each within 1 degree.
        Assert.Equal(30, Player.transform.rotation.eulerAngles.y, 1);
        Assert.Equal(45, GameObject.Find("PlayerCamera").transform.localRotation.eulerAngles.x, 1);
    }

    [Fact]
    public void GrabbingTheCliffSwingsThePlayerAndTheSameKeyLetsGo()
    {
        Host();
        Run("wait", "hold E");
        Assert.Contains("Grabbed: Piece_0_", log.ToString());
        Assert.Equal((false, false), (Player.GetComponent<PlayerMovement>().MovementEnabled, Player.GetComponent<Rigidbody>().isKinematic));
        // The first arm is expected 1.5 ahead of the player along z, checked at zero decimal
        // places.
        Assert.Equal(Player.transform.position.z + 1.5f, GameObject.Find("Left_Arm_0").transform.position.z, 0);
        Vector3 held = Player.transform.position;
        Run("hold Q", "wait 10");
        Assert.NotNull(GameObject.Find("Right_Arm_0"));
        Assert.NotEqual(held, Player.transform.position);
        Run("hold E", "hold Q", "wait");
        // Find returns C# null when nothing matches, so ?? checks both hands with one assertion.
        Assert.Null(GameObject.Find("Left_Point_0") ?? GameObject.Find("Right_Point_0"));
        Assert.True(Player.GetComponent<PlayerMovement>().MovementEnabled);
    }

    GameObject Box(string tag, bool isKinematic)
    {
        // Places a cube from the grabber's prefab where E reaches and spawns it owned by client 0.
        // The tag and kinematic flag let tests control whether it can be grabbed and whether it
        // moves.
        GameObject box = UnityEngine.Object.Instantiate(Player.GetComponent<Grabber>().prefabCube, new Vector3(0, 1.6f, 1.5f), Quaternion.identity);
        (box.tag, box.GetComponent<Rigidbody>().isKinematic) = (tag, isKinematic);
        box.GetComponent<NetworkObject>().Spawn();
        return box;
    }

    [Fact]
    public void PlayersAndEditorOnlyObjectsAreNotGrabbed()
    {
        Host();
        foreach (string tag in new[] { "Player", "EditorOnly" })
        {
            GameObject box = Box(tag, true);
            Run("hold E");
            // Each box is destroyed before the next one is placed, so the next grab can only hit
            // the new box.
            UnityEngine.Object.Destroy(box);
        }
        // Each of the two tags must be refused exactly once.
        Assert.Equal(2, Regex.Matches(log.ToString(), "Object is not grabbable!").Count);
        Assert.Null(GameObject.Find("Left_Arm_0"));
    }

    [Fact]
    public void HoldingALooseObjectLetsThePlayerWalkAndDragIt()
    {
        Host();
        GameObject box = Box("Untagged", false);
        Run("hold E", "hold S 30");
        Assert.True(Player.GetComponent<PlayerMovement>().MovementEnabled);
        Assert.True(Player.transform.position.z < -2.5f);
        Assert.True(box.transform.position.z < 1.3f);
    }

    [Fact]
    public void ALeaversArmsAreDroppedByTheOthers()
    {
        Host();
        Run("hold Escape", "click LeaveButton");
        Host();
        Run("peer join", "wait");
        Grabber remote = Network.ConnectedClients[1].PlayerObject.GetComponent<Grabber>();
        // SenderClientId is set explicitly. Left unset, it falls back to the local id, which is 0
        // on the host, and the call would look like the host's own.
        ServerRpcParams sender = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = 1 } };
        // The private server RPC is invoked by reflection on client 1's Grabber, as if that client
        // had grabbed the third spawned piece.
        typeof(Grabber).GetMethod("createArmsServerRpc", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(remote, new object[] { Pieces(true)[2].GetComponent<NetworkObject>().NetworkObjectId, new Vector3(0, 1, 3), true, sender });
        Assert.NotNull(GameObject.Find("Left_Arm_1"));
        // On the server, RemoteLeave despawns client 1's player, removes the client and raises the
        // disconnect callback, which must clear its arms exactly once.
        Run("peer leave 1");
        Assert.Single(Regex.Matches(log.ToString(), "Removing arms for disconnected client: 1"));
        // The host's own voice session must not end when a peer leaves.
        Assert.True(VivoxService.Instance.IsLoggedIn);
        Assert.Null(GameObject.Find("Left_Arm_1") ?? GameObject.Find("Left_Point_1"));
        Assert.False(Network.ConnectedClients.ContainsKey(1));
    }

    [Fact]
    public void VoiceChatSendsThePlayersPosition()
    {
        string code = Host();
        Run("hold D 10");
        Assert.Contains("Vivox: logged in as Player_0", log.ToString());
        // Voice positions are keyed by channel name, so the host's channel is named after its join
        // code.
        Assert.Equal(Player.transform.position, VivoxService.Instance.positions["Proximity_" + code]);
        // Destroying the player object is expected to log the player out of voice chat.
        UnityEngine.Object.Destroy(Player);
        Assert.False(VivoxService.Instance.IsLoggedIn);
    }

    [Fact]
    public void FrameCounterShowsFramesPerSecond()
    {
        Run("wait 40");
        // After 40 frames the counter text must be a whole number followed by " FPS".
        Assert.Matches(@"^\d+ FPS$", GameObject.Find("FPSText").GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void NameTagFacesTheMainCamera()
    {
        Host();
        Run("mouse 20 0");
        // The two forward vectors are compared as text rather than as exact floats.
        Assert.Equal(Camera.main.transform.forward.ToString(), GameObject.Find("HUD").transform.forward.ToString());
    }

    [Fact]
    public void TheSameSeedBuildsTheSameCliff()
    {
        ProceduralCliff cliff = GameObject.Find("Generator").GetComponent<ProceduralCliff>();
        // Rebuilds the menu chunks with a given seed and writes every piece's position and scale
        // into one string.
        string Build(int seed)
        {
            cliff.seed = seed;
            cliff.CreateMenuChunks();
            return string.Join(" ", Pieces(false).Select(p => p.transform.position + "" + p.transform.localScale));
        }
        Assert.Equal(Build(1), Build(1));
        Assert.NotEqual(Build(1), Build(2));
    }

    [Fact]
    public void ChunksAppearAsThePlayerClimbs()
    {
        Host();
        Run("wait");
        // Right after hosting, no chunk with prefix Piece_2_ is spawned. Moving the player to
        // height 9 must bring in chunk 3.
        Assert.DoesNotContain(Pieces(true), p => p.name.StartsWith("Piece_2_"));
        Player.transform.position = new Vector3(0, 9, 0);
        Run("wait");
        Assert.Contains(Pieces(true), p => p.name.StartsWith("Piece_3_"));
    }
}
