/*
 * Lets the owning player grab networked objects with a left arm (E) or right arm (Q) and swing on
 * them with a spring. The owner raycasts from its camera and asks the server to spawn an arm cube
 * and a small point cube jointed to the hit body. The server then tells clients to name, strip and
 * record both in RenderArm, and the grabbing client also records them in Arms and Holding. While
 * an arm is held, FixedUpdate applies equal and opposite spring-damper forces to the player and
 * the point, locally and through the server. Every frame the server broadcasts RPCs that restretch
 * each recorded arm cube and recompute whether the player body is kinematic, while releases and
 * disconnects go through removeArmServerRpc.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Grabber : NetworkBehaviour
{
    [Header("Arm Settings")]
    public float rayDistance = 100;
    /// <summary>
    /// Serves both as the sideways shoulder offset from the player's centre and as the arm cube's
    /// thickness and extra length.
    /// </summary>
    public float armSize = 1;
    Ray RayOrigin;
    /// <summary>
    /// Filled by the raycast in Update; the hit collider and hit point feed createArmsServerRpc.
    /// </summary>
    RaycastHit HitInfo;
    [Header("Spring Settings")]
    public float Stiffness = 1;
    public float Damping = 1.25f;
    public float freeLength = 0.5f;
    [Header("Component Section")]
    public PlayerMovement playerMovement;
    public Camera playerCamera;
    public GameObject player;
    public GameObject prefabCube;
    private Rigidbody playerRb;
    /// <summary>
    /// Keyed by side and grabber client id, e.g. "Left_5"; each value holds the arm cube, point
    /// cube, grabbed object and the grabbing player's object, in that order.
    /// </summary>
    private Dictionary<string, NetworkObject[]> RenderArm;
    /// <summary>
    /// Keyed only by "Left" or "Right" and filled only for the local client's own grabs; holds the
    /// arm cube and then the point cube, and its keys decide whether E or Q grabs or releases.
    /// </summary>
    private Dictionary<string, GameObject[]> Arms;
    /// <summary>
    /// Same keys as Arms; the value is the grabbed body's isKinematic as the server saw it at grab
    /// time.
    /// </summary>
    private Dictionary<string, bool> Holding;

    /// <summary>
    /// Set after a grab or release request and cleared when E or Q is released, so holding a key
    /// sends one request rather than one per frame.
    /// </summary>
    private bool once;
    ulong localClientId;

    /// <summary>
    /// Ensures the player has a Rigidbody that can only yaw, adds network syncing for it, and
    /// creates the dictionaries that the RPCs and update loops below index.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        playerRb = player.GetComponent<Rigidbody>();

        if (playerRb == null)
            playerRb = player.AddComponent<Rigidbody>();

        playerRb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        player.AddComponent<NetworkRigidbody>();

        localClientId = NetworkManager.Singleton.LocalClientId;
        RenderArm = new Dictionary<string, NetworkObject[]>();
        Arms = new Dictionary<string, GameObject[]>();
        Holding = new Dictionary<string, bool>();
        once = false;
    }

    /// <summary>
    /// Rejects EditorOnly and Player tags and gives the hit object a Rigidbody if it lacks one. It
    /// then spawns an arm cube and a 0.1-scale point cube at the hit position, with a FixedJoint on
    /// the point so that forces on the point drag the object.
    /// </summary>
    [ServerRpc]
    private void createArmsServerRpc(ulong hitPointID, Vector3 hitPos, bool use_Left, ServerRpcParams rpcParams = default)
    {
        GameObject hitGameobject = NetworkManager.Singleton.SpawnManager.SpawnedObjects[hitPointID].gameObject;
        ulong senderID = rpcParams.Receive.SenderClientId;

        Debug.Log("Grabbed: " + hitGameobject.name + " | Client ID: " + senderID);

        if(hitGameobject.tag == "EditorOnly" || hitGameobject.tag == "Player")
        {
            Debug.LogWarning("Object is not grabbable!");
            return;
        }

        Rigidbody hitRB = hitGameobject.GetComponent<Rigidbody>();

        if (hitRB == null)
            hitRB = hitGameobject.AddComponent<Rigidbody>();

        GameObject clientArm = NetworkManager.Singleton.SpawnManager.InstantiateAndSpawn(prefabCube.GetComponent<NetworkObject>()).gameObject;

        // Both branches build the same point; the side reaches clients only through use_Left.
        if (use_Left)
        {
            GameObject serverPoint = Instantiate(prefabCube, hitPos, Quaternion.identity);
            serverPoint.transform.localScale = new Vector3(0.1f, 0.1f, 0.1f);
            serverPoint.GetComponent<NetworkObject>().Spawn(false);

            FixedJoint serverPointJoint = serverPoint.AddComponent<FixedJoint>();
            serverPointJoint.connectedBody = hitRB;

            // The hit body's isKinematic is passed on so the grabbing client can tell fixed holds
            // from loose objects.
            createVisualClientRpc(clientArm.GetComponent<NetworkObject>().NetworkObjectId, serverPoint.GetComponent<NetworkObject>().NetworkObjectId, hitPointID, senderID, use_Left, hitGameobject.GetComponent<Rigidbody>().isKinematic);
        }
        else
        {
            GameObject serverPoint = Instantiate(prefabCube, hitPos, Quaternion.identity);
            serverPoint.transform.localScale = new Vector3(0.1f, 0.1f, 0.1f);
            serverPoint.GetComponent<NetworkObject>().Spawn(false);

            FixedJoint serverPointJoint = serverPoint.AddComponent<FixedJoint>();
            serverPointJoint.connectedBody = hitRB;

            createVisualClientRpc(clientArm.GetComponent<NetworkObject>().NetworkObjectId, serverPoint.GetComponent<NetworkObject>().NetworkObjectId, hitPointID, senderID, use_Left, hitGameobject.GetComponent<Rigidbody>().isKinematic);
        }
    }

    /// <summary>
    /// Uses the caller's client id unless doNotUseClientId supplies one. The client RPC is queued
    /// before the despawns, and removeArmClientRpc looks the arm up by id to read its side.
    /// </summary>
    [ServerRpc]
    private void removeArmServerRpc(ulong armID, ulong pointID, ulong id = 0, bool doNotUseClientId = false, bool doNotRemoveClient = false, ServerRpcParams rpcParams = default)
    {
        ulong senderID = rpcParams.Receive.SenderClientId;
        NetworkObject clientArm = NetworkManager.Singleton.SpawnManager.SpawnedObjects[armID];
        NetworkObject serverPoint = NetworkManager.Singleton.SpawnManager.SpawnedObjects[pointID];

        removeArmClientRpc(armID, doNotUseClientId ? id : senderID, doNotRemoveClient);

        clientArm.Despawn(true);
        serverPoint.Despawn(true);
    }

    /// <summary>
    /// Each client other than the departed one finds that client's cubes by the names
    /// createVisualClientRpc gave them, e.g. "Left_Arm_7" and "Left_Point_7". It asks the server to
    /// remove each found pair with doNotRemoveClient set, because the Arms and Holding entries
    /// belong to the departed client.
    /// </summary>
    [ClientRpc]
    public void SendRemoveArmsClientRpc(ulong disconnectedClientId, ClientRpcParams clientRpcParams = default)
    {
        Debug.Log("Removing arms for disconnected client: " + disconnectedClientId);

        if (!IsClient || localClientId == disconnectedClientId)
            return;

        foreach(string handPref in new string[]{ "Left", "Right" })
        {
            string armChild = string.Format("{0}_Arm_{1}", handPref, disconnectedClientId);
            string pointChild = string.Format("{0}_Point_{1}", handPref, disconnectedClientId);

            if (GameObject.Find(armChild) && GameObject.Find(pointChild))
            {
                ulong armID = GameObject.Find(armChild).GetComponent<NetworkObject>().NetworkObjectId;
                ulong pointID = GameObject.Find(pointChild).GetComponent<NetworkObject>().NetworkObjectId;

                removeArmServerRpc(armID, pointID, disconnectedClientId, true, true);    
            }
        }
    }

    /// <summary>
    /// Adds the given vector as a force to the spawned object's Rigidbody on the server, ignoring
    /// ids that are not spawned and objects without a Rigidbody.
    /// </summary>
    [ServerRpc]
    private void requestVelocityForceServerRpc(ulong gameObjID, Vector3 velocity)
    {
        if (!IsServer || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.ContainsKey(gameObjID))
            return;

        var networkObj = NetworkManager.Singleton.SpawnManager.SpawnedObjects[gameObjID];

        if (networkObj == null)
            return;

        var gameObj = networkObj.gameObject;
        if (gameObj.GetComponent<Rigidbody>() != null)
        {
            gameObj.GetComponent<Rigidbody>().AddForce(velocity);
        }
    }

    /// <summary>
    /// Reads the side from the arm's name prefix and drops the matching RenderArm key, such as
    /// "Right_3". On the owning client, unless doNotRemoveClient is set, it also drops the Arms and
    /// Holding entry so that key grabs again.
    /// </summary>
    [ClientRpc]
    public void removeArmClientRpc(ulong armID, ulong id, bool doNotRemoveClient)
    {
        bool use_Left = NetworkManager.Singleton.SpawnManager.SpawnedObjects[armID].name.Split("_")[0] == "Left";

        if (RenderArm.ContainsKey((use_Left ? "Left" : "Right") + "_" + id.ToString()))
        {
            RenderArm.Remove((use_Left ? "Left" : "Right") + "_" + id.ToString());
        }

        if (localClientId == id && !doNotRemoveClient)
        {
            Arms.Remove(use_Left ? "Left" : "Right");
            Holding.Remove(use_Left ? "Left" : "Right");
        }
    }

    /// <summary>
    /// Runs on every client. It names the cubes by side and grabber id, strips the arm's collider
    /// and physics and the point's collider, and records the set in RenderArm. The grabber's own
    /// client also fills Arms and Holding, which starts the spring in FixedUpdate.
    /// </summary>
    [ClientRpc]
    private void createVisualClientRpc(ulong armID, ulong pointID, ulong holdID, ulong id, bool use_left, bool isKinematic)
    {
        if (!IsClient)
            return;

        NetworkObject _clientArm = NetworkManager.Singleton.SpawnManager.SpawnedObjects[armID];
        NetworkObject _serverPoint = NetworkManager.Singleton.SpawnManager.SpawnedObjects[pointID];
        NetworkObject _hitPoint = NetworkManager.Singleton.SpawnManager.SpawnedObjects[holdID];
        NetworkObject user = NetworkManager.Singleton.SpawnManager.GetPlayerNetworkObject(id);

        _clientArm.name = (use_left ? "Left" : "Right") + "_Arm" + "_" + id.ToString();    
        _serverPoint.name = (use_left ? "Left" : "Right") + "_Point" + "_" + id.ToString();    
        Destroy(_clientArm.gameObject.GetComponent<BoxCollider>());
        Destroy(_clientArm.gameObject.GetComponent<NetworkRigidbody>());
        Destroy(_clientArm.gameObject.GetComponent<Rigidbody>());
        Destroy(_serverPoint.gameObject.GetComponent<BoxCollider>());

        // "Left_Arm_5" splits into Left, Arm and 5, giving the key "Left_5", the same form
        // removeArmClientRpc removes; Add throws if that key is already present.
        RenderArm.Add(_clientArm.name.Split("_")[0] + "_" + _clientArm.name.Split("_")[2], new NetworkObject[] { _clientArm, _serverPoint, _hitPoint, user });

        if (localClientId == id)
        {
            Arms.Add(use_left ? "Left" : "Right", new GameObject[] { _clientArm.gameObject, _serverPoint.gameObject });
            Holding.Add(use_left ? "Left" : "Right", isKinematic);
        }
    }

    /// <summary>
    /// Stretches each recorded arm cube from its grabber's shoulder to its point cube.
    /// </summary>
    [ClientRpc]
    private void UpdateArmVisualClientRpc()
    {
        if (!IsClient)
            return;

        foreach (var pair in RenderArm)
        {
            var _client_Arm = pair.Value[0].gameObject;
            var _server_Point = pair.Value[1].gameObject;
            var _hit_Point = pair.Value[2].gameObject;
            var _user = pair.Value[3].gameObject;

            if (_client_Arm == null || _server_Point == null || _hit_Point == null || _user == null)
               continue;

            bool use_left = _client_Arm.name.Split("_")[0] == "Left";
            Vector3 _armStart = _user.transform.position;
            // The left arm starts armSize along the player's right vector and the right arm
            // armSize against it, matching the anchors in FixedUpdate.
            Vector3 shoulderOffset = _user.transform.right * (use_left ? armSize : -armSize);
            _armStart = _armStart + shoulderOffset;
            Vector3 _armEnd = _server_Point.transform.position;

            // The length covers the gap plus armSize; e.g. a shoulder at (0,0,0) and a point at
            // (0,0,4) with armSize 1 give scale (1,5,1), centred at (0,0,2).
            _client_Arm.transform.localScale = new Vector3(armSize, (_armEnd - _armStart).magnitude + armSize, armSize);
            _client_Arm.transform.position = (_armStart + _armEnd) / 2;

            // LookAt aims the cube's z-axis at the point, and the -90 degree turn about x lays its
            // y-axis, the axis scaled to the length, along that line.
            _client_Arm.transform.LookAt(_armEnd);
            _client_Arm.transform.Rotate(-90, 0, 0);
        }
    }

    /// <summary>
    /// The player stays kinematic, with movement enabled, when it holds nothing or holds only
    /// objects that were non-kinematic at grab time. Holding a kinematic object with either hand
    /// makes the player non-kinematic, so the spring can swing it. Where Holding is empty, the
    /// result is kinematic.
    /// </summary>
    [ClientRpc]
    private void UpdateKinematicClientRpc(ulong id)
    {
        if (!IsClient)
            return;

        playerRb.isKinematic = Holding.ContainsKey("Left") && !Holding.ContainsKey("Right") && !Holding["Left"] || Holding.ContainsKey("Right") && !Holding.ContainsKey("Left") && !Holding["Right"] || (Holding.ContainsKey("Left") && Holding.ContainsKey("Right")) && (!Holding["Right"] && !Holding["Left"]) || !Holding.ContainsKey("Right") && !Holding.ContainsKey("Left");
        playerMovement.MovementEnabled = playerRb.isKinematic;

        // While the player is kinematic, pitch and roll are cleared so it stands upright with yaw
        // only.
        if (playerRb.isKinematic)
        {
            player.transform.rotation = Quaternion.Euler(0, player.transform.rotation.eulerAngles.y, 0);
        }
    }

    /// <summary>
    /// On the owner only, pulls the player's shoulder and each held point together with a
    /// spring-damper.
    /// </summary>
    private void FixedUpdate()
    {
        if (!IsOwner)
            return;

        if (Arms.ContainsKey("Left"))
        {
            GameObject[] left_Arm = Arms["Left"];
            GameObject player_left_arm = left_Arm[0];
            GameObject hit_point_left = left_Arm[1];

            if (hit_point_left != null && player_left_arm != null)
            {
                Vector3 springPlayerPos = player.transform.position;
                Vector3 shoulderOffset = player.transform.right * armSize;
                springPlayerPos = springPlayerPos + shoulderOffset;
                Vector3 springHitPos = hit_point_left.transform.position;
                Vector3 playerDirection = springHitPos - springPlayerPos;
                float currentLength = playerDirection.magnitude;
                Vector3 normalizedDir = playerDirection.normalized;

                // E.g. Stiffness 1, freeLength 0.5 and a 3.5-unit gap give 3 units toward the
                // point; below freeLength the sign flips and pushes apart. Damping opposes the
                // relative velocity of player and point.
                Vector3 springForce = normalizedDir * Stiffness * (currentLength - freeLength);
                Vector3 damperForce = -(player.GetComponent<Rigidbody>().linearVelocity - hit_point_left.GetComponent<Rigidbody>().linearVelocity) * Damping;

                Vector3 totalForce = springForce + damperForce;

                // Equal and opposite: the point gets -totalForce and the player +totalForce, each
                // sent to the server and also applied locally.
                requestVelocityForceServerRpc(hit_point_left.GetComponent<NetworkObject>().NetworkObjectId, -totalForce);
                requestVelocityForceServerRpc(player.GetComponent<NetworkObject>().NetworkObjectId, totalForce);
                hit_point_left.GetComponent<Rigidbody>().AddForce(-totalForce);
                player.GetComponent<Rigidbody>().AddForce(totalForce);
            }
        }

        if (Arms.ContainsKey("Right"))
        {
            GameObject[] right_Arm = Arms["Right"];
            GameObject player_right_arm = right_Arm[0];
            GameObject hit_point_right = right_Arm[1];

            if (hit_point_right != null && player_right_arm != null)
            {
                Vector3 springPlayerPos = player.transform.position;
                // Mirrors the left arm, with the shoulder on the opposite side.
                Vector3 shoulderOffset = player.transform.right * -armSize;
                springPlayerPos = springPlayerPos + shoulderOffset;
                Vector3 springHitPos = hit_point_right.transform.position;
                Vector3 playerDirection = springHitPos - springPlayerPos;
                float currentLength = playerDirection.magnitude;
                Vector3 normalizedDir = playerDirection.normalized;

                Vector3 springForce = normalizedDir * Stiffness * (currentLength - freeLength);
                Vector3 damperForce = -(player.GetComponent<Rigidbody>().linearVelocity - hit_point_right.GetComponent<Rigidbody>().linearVelocity) * Damping;

                Vector3 totalForce = springForce + damperForce;

                requestVelocityForceServerRpc(hit_point_right.GetComponent<NetworkObject>().NetworkObjectId, -totalForce);
                requestVelocityForceServerRpc(player.GetComponent<NetworkObject>().NetworkObjectId, totalForce);
                hit_point_right.GetComponent<Rigidbody>().AddForce(-totalForce);
                player.GetComponent<Rigidbody>().AddForce(totalForce);
            }
        }
    }

    /// <summary>
    /// The server drives visuals and kinematic state for all clients every frame; only the owner
    /// reads the input below.
    /// </summary>
    private void Update()
    {
        if(IsServer)
        {
            UpdateArmVisualClientRpc();
            UpdateKinematicClientRpc(localClientId);
        }

        if (!IsOwner)
        {
            return;
        }

        // Input is ignored unless the cursor is locked.
        if(Cursor.lockState == CursorLockMode.Locked)
        {
            // A grab needs a ray hit within rayDistance on something with a NetworkObject; the
            // releases below do not.
            if (Physics.Raycast(playerCamera.transform.position, playerCamera.transform.forward, out HitInfo, rayDistance) && !once )
            {
                if (Input.GetKeyDown(KeyCode.E) && !Arms.ContainsKey("Left") && HitInfo.collider.gameObject.GetComponent<NetworkObject>())
                {
                    createArmsServerRpc(HitInfo.collider.gameObject.GetComponent<NetworkObject>().NetworkObjectId, HitInfo.point, true);
                    once = true;
                }

                if (Input.GetKeyDown(KeyCode.Q) && !Arms.ContainsKey("Right") && HitInfo.collider.gameObject.GetComponent<NetworkObject>())
                {
                    createArmsServerRpc(HitInfo.collider.gameObject.GetComponent<NetworkObject>().NetworkObjectId, HitInfo.point, false);
                    once = true;
                }  
            }

            // A grab this frame sets once and skips this step, and Arms gains the side only when
            // createVisualClientRpc arrives, so one press never grabs and releases together.
            if (Input.GetKeyDown(KeyCode.E) && Arms.ContainsKey("Left") && !once)
            {
                removeArmServerRpc(Arms["Left"][0].GetComponent<NetworkObject>().NetworkObjectId, Arms["Left"][1].GetComponent<NetworkObject>().NetworkObjectId);
                once = true;   
            }

            if (Input.GetKeyDown(KeyCode.Q) && Arms.ContainsKey("Right") && !once)
            {
                removeArmServerRpc(Arms["Right"][0].GetComponent<NetworkObject>().NetworkObjectId, Arms["Right"][1].GetComponent<NetworkObject>().NetworkObjectId);
                once = true;   
            }

            // Releasing either key re-arms both keys.
            if (Input.GetKeyUp(KeyCode.E) || Input.GetKeyUp(KeyCode.Q))
            {
                once = false;
            }
        }
    }
}
