// Stand-in for Unity's InputSystem package: actions bound to one control path each, and the one
// host-side call that presses a control.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public class InputAction
    {
        public struct CallbackContext
        {
        }

        private readonly string bindingPath;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            bindingPath = binding;
        }

        public event Action<CallbackContext> performed;

        public void Enable() => InputSystem.EnabledActions.Add(this);

        public void Disable() => InputSystem.EnabledActions.Remove(this);

        internal void Press(string path)
        {
            if (string.Equals(bindingPath, path, StringComparison.OrdinalIgnoreCase))
                performed?.Invoke(new CallbackContext());
        }
    }

    public static class InputSystem
    {
        internal static readonly HashSet<InputAction> EnabledActions = new HashSet<InputAction>();

        // Host side: presses a control such as "<Keyboard>/f1", firing the enabled actions bound to it
        public static void Press(string path)
        {
            foreach (InputAction action in EnabledActions.ToArray())
                action.Press(path);
        }
    }
}
