// Plays the Unity editor's part: builds the scene that the scripts' fields describe, runs the frame loop at 60 frames a
// second and turns typed commands into clicks, keys and mouse motion, and into the other machines of a network game.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Everything here is static and runs on the main thread except the input reader; clock and last
/// are shared by Scene, which resets last, and Frame, which paces against it.
/// </summary>
public static class Program
{
    static readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Clock time in seconds at which the previous frame ended; Frame waits until a sixtieth of a
    /// second past it and hands on the real gap as the frame's delta.
    /// </summary>
    static double last;

    /// <summary>
    /// Builds the scene once, then each pass runs one queued command, which ends with its own
    /// frame, or a bare frame when no line is waiting, so the game keeps running between commands.
    /// The loop ends once Application.hasQuit is true, or once input has ended and every line read
    /// has been run.
    /// </summary>
    public static void Main()
    {
        Scene();
        BlockingCollection<string> lines = new BlockingCollection<string>();
        // Console.ReadLine blocks, so it runs on a thread of its own that feeds the queue; as a
        // background thread it does not keep the process alive after Main returns.
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
                lines.Add(line);
            // End of input marks the queue complete, so with piped commands the run stops after
            // the last one instead of idling on bare frames.
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (!Application.hasQuit && !lines.IsCompleted)
        {
            // TryTake without a timeout returns at once, so an empty queue never stalls the frame
            // loop.
            if (lines.TryTake(out string line))
                Command(line);
            else
                Frame();
        }
    }

    /// <summary>
    /// Builds the whole scene in code: templates first, then cameras, network and generator, then
    /// the canvas, and last it hands each script the objects its fields expect.
    /// </summary>
    public static void Scene()
    {
        GameObject prefabs = Make("Prefabs", null, 0);
        // Deactivating this root takes every template beneath it out of activeInHierarchy, so show
        // does not list them and Camera.main never returns the template player's camera.
        prefabs.SetActive(false);
        GameObject cube = Make("Cube", prefabs, 0);
        cube.AddComponent<NetworkObject>();
        cube.AddComponent<BoxCollider>();
        cube.AddComponent<Rigidbody>();
        cube.AddComponent<NetworkRigidbody>();
        GameObject piece = Make("CliffPiece", prefabs, 0);
        piece.AddComponent<NetworkObject>();
        piece.AddComponent<BoxCollider>();
        // Kinematic, so Physics.Step leaves each piece where ProceduralCliff places it instead of
        // letting it fall.
        piece.AddComponent<Rigidbody>().isKinematic = true;

        // Height 1 is half the CharacterController's default height of 2, the y at which its Move
        // rests the body on the ground.
        GameObject player = Make("Player", prefabs, 1);
        player.tag = "Player";
        player.AddComponent<CharacterController>();
        player.AddComponent<NetworkObject>();
        PlayerMovement movement = player.AddComponent<PlayerMovement>();
        Grabber grabber = player.AddComponent<Grabber>();
        player.AddComponent<PlayerVoiceChat>();
        Camera eye = Add<Camera>("PlayerCamera", player, 0.6f);
        eye.gameObject.tag = "MainCamera";
        player.AddComponent<PlayerHUD>().TMP_Text = Add<TMP_Text>("HUD", player, 1.3f);
        player.GetComponent<PlayerHUD>().TMP_Text.gameObject.AddComponent<BillboardGui>();
        (movement.playerCamera, grabber.player, grabber.playerMovement, grabber.playerCamera, grabber.prefabCube) = (eye, player, movement, eye, cube);

        Camera main = Add<Camera>("Main Camera", null, 2);
        main.gameObject.tag = "MainCamera";
        main.transform.position = new Vector3(0, 2, -8);
        NetworkManager network = Add<NetworkManager>("NetworkManager", null, 0);
        network.PlayerPrefab = player;
        network.gameObject.AddComponent<UnityTransport>();
        GameObject generator = Make("Generator", null, 0);
        generator.AddComponent<ProceduralCliff>().piecePrefab = piece;
        // The left-hand Add runs before the right-hand side, so GameObject.Find already sees the
        // FPS object and FPSText is made its child.
        Add<FPSCounter>("FPS", null, 0).fpsText = Add<TMP_Text>("FPSText", GameObject.Find("FPS"), 0);

        GameObject canvas = Make("Canvas", null, 0);
        MainMenuUI ui = canvas.AddComponent<MainMenuUI>();
        SettingsMenu settings = canvas.AddComponent<SettingsMenu>();
        GameObject panel = Make("MainPanel", canvas, 2), menu = Make("MainMenu", panel, 0);
        GameObject serverButtons = Make("ServerButtons", menu, 0), inGameButtons = Make("InGameButtons", menu, 0);
        GameObject loading = Make("LoadingScreen", panel, 0), settingsScreen = Make("SettingsScreen", panel, 0);
        // Only the server buttons, the settings and exit buttons and the version text start
        // active.
        foreach (GameObject hidden in new[] { inGameButtons, loading, settingsScreen })
            hidden.SetActive(false);
        // MainMenuUI keeps these fields private, so they are set by name through reflection; a
        // name with no matching private instance field makes GetField return null and SetValue
        // throw, and a value of the wrong type throws as well.
        foreach ((string field, object value) in new (string, object)[]
        {
            ("hostBtn", Add<Button>("HostButton", serverButtons, 0)), ("clientBtn", Add<Button>("ClientButton", serverButtons, 0)),
            ("joinCodeInput", Add<TMP_InputField>("JoinCodeInput", serverButtons, 0)),
            ("backBtn", Add<Button>("BackButton", inGameButtons, 0)), ("serverLeaveBtn", Add<Button>("LeaveButton", inGameButtons, 0)),
            ("settingsBtn", Add<Button>("SettingsButton", menu, 0)), ("exitBtn", Add<Button>("ExitButton", menu, 0)),
            ("version", Add<TMP_Text>("Version", menu, 0)), ("mainPanel", panel), ("mainMenu", menu), ("loadingScreen", loading),
            ("settingScreen", settingsScreen), ("serverButtons", serverButtons), ("inGameButtons", inGameButtons), ("generator", generator)
        })
            typeof(MainMenuUI).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ui, value);
        settings.resolutionDropdown = Add<TMP_Dropdown>("ResolutionDropdown", settingsScreen, 0);
        settings.qualityDropdown = Add<TMP_Dropdown>("QualityDropdown", settingsScreen, 0);
        settings.micDropdown = Add<TMP_Dropdown>("MicDropdown", settingsScreen, 0);
        settings.outDropdown = Add<TMP_Dropdown>("OutDropdown", settingsScreen, 0);
        settings.fullscreenToggle = Add<Toggle>("FullscreenToggle", settingsScreen, 0);
        settings.Back = Add<Button>("SettingsBack", settingsScreen, 0);
        settings.ResetBtn = Add<Button>("Reset", settingsScreen, 0);
        (settings.MainMenu, settings.SettingsPanel) = (menu, settingsScreen);
        // Taken after building, so the first frame's delta does not count the time spent building
        // the scene.
        last = clock.Elapsed.TotalSeconds;
    }

    /// <summary>
    /// Creates a named object under parent, or at the root when parent is null, placed height units
    /// up the parent's y axis.
    /// </summary>
    static GameObject Make(string name, GameObject parent, float height)
    {
        GameObject go = new GameObject(name);
        go.transform.parent = parent?.transform;
        go.transform.localPosition = new Vector3(0, height, 0);
        return go;
    }

    /// <summary>
    /// Make plus one new component of type T; the component is returned, and callers reach the
    /// object through its gameObject.
    /// </summary>
    static T Add<T>(string name, GameObject parent, float height) where T : Component, new() => Make(name, parent, height).AddComponent<T>();

    // Runs one typed command, then a frame.
    public static void Command(string line)
    {
        // Runs of spaces are dropped, so they never shift the word positions the cases read; an
        // empty line gives no words, so FirstOrDefault gives null and the line reaches default.
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A missing or unmatched name leaves target null; the when clauses then fail and the line
        // falls to default, hence the 'or name' in its message.
        GameObject target = a.Length > 1 ? GameObject.Find(a[1]) : null;
        NetworkManager network = NetworkManager.Singleton;
        // The integer in word i, or 1 when that word is missing or not an integer: 'hold W 30'
        // gives 30 frames, while 'hold W' and 'hold W x' give 1.
        int Count(int i) => a.Length > i && int.TryParse(a[i], out int n) ? n : 1;
        switch (a.FirstOrDefault())
        {
            case "click" when target && target.GetComponent<Button>():
                target.GetComponent<Button>().onClick.Invoke();
                break;
            case "type" when target && target.GetComponent<TMP_InputField>():
                // The words after the name are rejoined with single spaces: 'type JoinCodeInput ab
                // cd' sets 'ab cd', and with no words after the name it sets an empty string.
                target.GetComponent<TMP_InputField>().text = string.Join(" ", a.Skip(2));
                break;
            // The length check makes the index required, since Count alone would fall back to 1; a
            // non-numeric index still gives 1.
            case "select" when target && target.GetComponent<TMP_Dropdown>() && a.Length > 2:
                target.GetComponent<TMP_Dropdown>().value = Count(2);
                break;
            case "toggle" when target && target.GetComponent<Toggle>():
                target.GetComponent<Toggle>().isOn = !target.GetComponent<Toggle>().isOn;
                break;
            // Keys are joined with '+' and matched to KeyCode names regardless of case, as in
            // 'hold w+leftshift 20'; if any part fails to parse, the whole line falls to default
            // and nothing is held.
            case "hold" when a.Length > 1 && a[1].Split('+').All(k => Enum.TryParse(k, true, out KeyCode _)):
                KeyCode[] keys = a[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
                Input.held.UnionWith(keys);
                Frames(Count(2));
                // Released before the command's closing Frame, so GetKey reads false for these
                // keys from that frame on.
                Input.held.ExceptWith(keys);
                break;
            // Both numbers are parsed straight into the axis fields and read as Mouse X and Mouse
            // Y on each of Count(3) frames; 'mouse 5 -2' moves for one frame.
            case "mouse" when a.Length > 2 && float.TryParse(a[1], out Input.mouseX) && float.TryParse(a[2], out Input.mouseY):
                Frames(Count(3));
                Input.mouseX = Input.mouseY = 0;
                break;
            case "wait":
                // One less because Command itself ends with a frame: 'wait 60' runs 60 frames,
                // while 'wait' and 'wait 0' run only the closing one.
                Frames(Count(1) - 1);
                break;
            case "show":
                // Only objects active in the hierarchy are listed, so inactive templates and
                // hidden panels are left out.
                foreach (GameObject g in GameObject.all.Where(g => g.activeInHierarchy))
                    Console.WriteLine(Path(g) + ": " + Value(g));
                Console.WriteLine($"Cursor: {Cursor.lockState}, {(Cursor.visible ? "visible" : "hidden")}");
                break;
            case "peer" when a.Length == 2 && a[1] == "join" && network.IsServer:
                Console.WriteLine("Peer joined: " + network.RemoteJoin());
                break;
            // On a server the id must belong to a connected client other than the server itself;
            // on a client only id 0 is accepted, and only while connected.
            case "peer" when a.Length == 3 && a[1] == "leave" && ulong.TryParse(a[2], out ulong id)
                && (network.IsServer ? id != network.LocalClientId && network.ConnectedClients.ContainsKey(id) : id == 0 && network.IsConnectedClient):
                network.RemoteLeave(id);
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                Console.WriteLine("Unknown command or name: " + line);
                break;
        }
        // Every command, unknown ones included, ends with one frame, so each line advances time at
        // least once.
        Frame();
    }

    static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            Frame();
    }

    /// <summary>
    /// Sleeps in 1 ms steps until a sixtieth of a second has passed since the last frame, then
    /// gives Time.Frame the real gap, which is larger whenever sleeping or a long command
    /// overshoots; e.g. last 2.0 and now 2.018 give 0.018.
    /// </summary>
    static void Frame()
    {
        while (clock.Elapsed.TotalSeconds < last + 1.0 / 60)
            Thread.Sleep(1);
        double now = clock.Elapsed.TotalSeconds;
        Time.Frame((float)(now - last));
        last = now;
    }

    /// <summary>
    /// Slash-joined names from the root down, e.g.
    /// Canvas/MainPanel/MainMenu/ServerButtons/HostButton.
    /// </summary>
    static string Path(GameObject g) => g.transform.parent == null ? g.name : Path(g.transform.parent.gameObject) + "/" + g.name;

    /// <summary>
    /// One readout per object, from the first component found in this order: text, input field in
    /// brackets, dropdown, toggle, else the world position.
    /// </summary>
    static string Value(GameObject g)
    {
        if (g.GetComponent<TMP_Text>() is TMP_Text text)
            return text.text;
        if (g.GetComponent<TMP_InputField>() is TMP_InputField field)
            return "[" + field.text + "]";
        if (g.GetComponent<TMP_Dropdown>() is TMP_Dropdown list)
            return list.options.ElementAtOrDefault(list.value) + " of [" + string.Join(", ", list.options) + "]";
        if (g.GetComponent<Toggle>() is Toggle toggle)
            return toggle.isOn ? "on" : "off";
        return g.transform.position.ToString();
    }
}
