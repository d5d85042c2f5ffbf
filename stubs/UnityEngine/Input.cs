// Stand-in for Unity's input and cursor: the start sets the held keys and the mouse motion of each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None, Space, A, D, E, Q, S, W, Escape, LeftShift, LeftControl }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class Input
    {
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        public static float mouseX, mouseY;
        static readonly HashSet<KeyCode> before = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !held.Contains(key) && before.Contains(key);
        public static bool GetButton(string name) => name == "Jump" && GetKey(KeyCode.Space);

        /// <summary>
        /// Keys give exactly -1, 0 or 1, and any other name gives 0, unlike Unity, which smooths
        /// key axes and throws for an axis that is not set up.
        /// </summary>
        public static float GetAxis(string name) => name switch
        {
            "Vertical" => (GetKey(KeyCode.W) ? 1 : 0) - (GetKey(KeyCode.S) ? 1 : 0),
            "Horizontal" => (GetKey(KeyCode.D) ? 1 : 0) - (GetKey(KeyCode.A) ? 1 : 0),
            "Mouse X" => mouseX,
            "Mouse Y" => mouseY,
            _ => 0
        };

        internal static void EndFrame()
        {
            before.Clear();
            before.UnionWith(held);
        }
    }
}
