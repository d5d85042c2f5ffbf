// Stand-in for UnityEvent, uGUI (Button, Toggle) and TextMeshPro (texts, input fields, dropdowns).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        event Action listeners;
        public void AddListener(Action call) => listeners += call;
        public void Invoke() => listeners?.Invoke();
    }

    public class UnityEvent<T>
    {
        event Action<T> listeners;
        public void AddListener(Action<T> call) => listeners += call;
        public void Invoke(T value) => listeners?.Invoke(value);
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Button : Component
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Toggle : Component
    {
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
        bool on;

        public bool isOn
        {
            get => on;
            set
            {
                if (on != (on = value))
                    onValueChanged.Invoke(value);
            }
        }
    }
}

namespace TMPro
{
    using UnityEngine.Events;

    public class TMP_Text : Component
    {
        public string text;
    }

    public class TMP_InputField : Component
    {
        /// <summary>
        /// Setting text raises no event here, unlike TMP_InputField, whose onValueChanged fires
        /// when its text changes.
        /// </summary>
        public string text = "";
    }

    public class TMP_Dropdown : Component
    {
        public List<string> options = new List<string>();
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();
        int current;

        public int value
        {
            get => current;
            set
            {
                if (current != (current = Math.Clamp(value, 0, Math.Max(options.Count - 1, 0))))
                    onValueChanged.Invoke(current);
            }
        }

        public void ClearOptions() => (options, current) = (new List<string>(), 0);
        public void AddOptions(List<string> names) => options.AddRange(names);
    }
}
