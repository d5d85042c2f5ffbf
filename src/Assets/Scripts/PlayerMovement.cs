/*
 * First-person controller for the owning player. Update reads keyboard and mouse only while the
 * cursor is locked. It moves a CharacterController and turns the body, or, with MovementEnabled
 * off, turns only the camera. With MovementEnabled off, FixedUpdate disables the controller,
 * pushes the Rigidbody and records its position, so Update can put the controller back there when
 * movement resumes. Escape unlocks the cursor and shows the menu; fromMenu undoes that.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(CharacterController))]
public class PlayerMovement : NetworkBehaviour
{
    [Header("Speed Settings")]
    public float walkSpeed = 6.0f;
    public float runSpeed = 12.0f;
    public float crouchSpeed = 3.0f;
    [Header("Gravity Settings")]
    public float jumpPower = 7.0f;
    public float gravity = 10.0f;

    /// <summary>
    /// Kept across frames; its y holds vertical velocity, so gravity accumulates and a jump carries
    /// over.
    /// </summary>
    private Vector3 moveDirection = Vector3.zero;

    [Header("Camera Settings")]
    public float lookSpeed = 2.0f;
    public float lookXLimit = 45.0f;
    public float defaultHeight = 2.0f;
    public float crouchHeight = 1.0f;

    private float rotationX = 0;
    private bool canMove = true;

    [Header("Movement Settings")]
    public bool MovementEnabled = true;

    CharacterController characterController;
    public Camera playerCamera;

    [Header("Component Settings")]
    public GameObject mainMenu;
    /// <summary>
    /// Only the owner locks the cursor; every other player's camera is turned off on this instance.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        characterController = GetComponent<CharacterController>();
        if (IsOwner)
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        if (!IsOwner)
        {
            playerCamera.enabled = false;
            playerCamera.gameObject.SetActive(false);
        }
    }


    private Vector3 savedPosition = Vector3.zero;

    /// <summary>
    /// Yaw used while MovementEnabled is off: the camera turns by it, and it is applied to the body
    /// when normal movement resumes.
    /// </summary>
    Quaternion cameraYaw;

    public void fromMenu()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        playerCamera.gameObject.SetActive(true);
        playerCamera.enabled = true;
    }

    void FixedUpdate()
    {
        if (!IsOwner) return;

        // For example, holding Jump sets y to 7, so with no other input the Rigidbody gets an
        // upward force of 15.75 each physics step.
        if (!MovementEnabled)
        {

            if (Input.GetButton("Jump"))
                moveDirection.y = jumpPower;


            characterController.enabled = false;
            GetComponent<Rigidbody>().AddForce(moveDirection * 2.25f);
            savedPosition = GetComponent<Rigidbody>().position;
        }

    }
    public Dictionary<int, GameObject> chunks = new Dictionary<int, GameObject>();
    void Update()
    {
        if (!IsOwner) return;
        // The lock check makes Escape act only while playing. The menu panel is moved to the
        // player's height.
        if (Input.GetKeyDown(KeyCode.Escape) && Cursor.lockState == CursorLockMode.Locked)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            playerCamera.gameObject.SetActive(false);
            playerCamera.enabled = false;
            mainMenu.SetActive(true);
           
            mainMenu.transform.position = new Vector3(mainMenu.transform.position.x, gameObject.transform.position.y, mainMenu.transform.position.z);

            
        }

        if (Cursor.lockState == CursorLockMode.Locked)
        {

            Vector3 forward = transform.TransformDirection(Vector3.forward);
            Vector3 right = transform.TransformDirection(Vector3.right);
            bool isRunning = Input.GetKey(KeyCode.LeftShift);
            float curSpeedX = canMove ? (isRunning ? runSpeed : walkSpeed) * Input.GetAxis("Vertical") : 0;
            float curSpeedY = canMove ? (isRunning ? runSpeed : walkSpeed) * Input.GetAxis("Horizontal") : 0;
            // Vertical velocity is saved because moveDirection is rebuilt from input on the next
            // line.
            float movementDirectionY = moveDirection.y;
            moveDirection = (forward * curSpeedX) + (right * curSpeedY);

            if (MovementEnabled)
            {
                if (!characterController.enabled)
                {
                    transform.position = savedPosition;

                    transform.rotation *= Quaternion.Euler(0, cameraYaw.eulerAngles.y, 0);

                    characterController.enabled = true;
                }

                if (Input.GetButton("Jump") && canMove && characterController.isGrounded)
                {
                    moveDirection.y = jumpPower;
                }
                else
                {
                    moveDirection.y = movementDirectionY;
                }

                if (!characterController.isGrounded)
                {
                    // For example, gravity 10 at a 0.02 s frame takes 0.2 off the vertical speed
                    // each airborne frame.
                    moveDirection.y -= gravity * Time.deltaTime;
                }

                if (Input.GetKey(KeyCode.LeftControl) && canMove)
                {
                    characterController.height = crouchHeight;
                    // Crouching overwrites the speed fields, and releasing resets them to 6 and 12
                    // rather than to the inspector values.
                    walkSpeed = crouchSpeed;
                    runSpeed = crouchSpeed;

                }
                else
                {
                    characterController.height = defaultHeight;
                    walkSpeed = 6;
                    runSpeed = 12;
                }


                // Move the controller
                characterController.Move(moveDirection * Time.deltaTime);
            }


            if (canMove)
            {
                rotationX += -Input.GetAxis("Mouse Y") * lookSpeed;
                // Pitch stays within plus or minus lookXLimit, 45 degrees by default.
                rotationX = Mathf.Clamp(rotationX, -lookXLimit, lookXLimit);
                if (MovementEnabled)
                {
                    playerCamera.transform.localRotation = Quaternion.Euler(rotationX, 0, 0);
                    transform.rotation *= Quaternion.Euler(0, Input.GetAxis("Mouse X") * lookSpeed, 0);
                    cameraYaw = Quaternion.Euler(0, transform.rotation.y, 0);
                }
                else
                {
                    playerCamera.transform.localRotation = Quaternion.Euler(rotationX, cameraYaw.eulerAngles.y, 0);

                    cameraYaw *= Quaternion.Euler(0, Input.GetAxis("Mouse X") * lookSpeed, 0);

                }
                
            }
        }
    }
}
