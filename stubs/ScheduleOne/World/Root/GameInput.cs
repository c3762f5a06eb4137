// Stand-in for Il2CppScheduleOne.GameInput: the exit (back) listeners by priority and the current input device.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne
{
    public class GameInput : PersistentSingleton<GameInput>
    {
        public class ExitDelegate : Il2CppSystem.Object
        {
            private readonly Action<ExitAction> _action;

            public ExitDelegate(Action<ExitAction> action)
            {
                _action = action;
            }

            public void Invoke(ExitAction exit) => _action?.Invoke(exit);

            public static implicit operator ExitDelegate(Action<ExitAction> action) => action == null ? null : new ExitDelegate(action);
        }

        public class ExitListener : Il2CppSystem.Object
        {
            public ExitDelegate listenerFunction;
            public int priority;
        }

        public static Il2CppSystem.Collections.Generic.List<ExitListener> exitListeners = new();

        public static bool IsGamepad { get; set; }

        /// <summary>
        /// In this stub the gamepad answer is just a settable static that starts false; the game
        /// instead reports the kind of device the player last used.
        /// </summary>
        public static bool GetCurrentInputDeviceIsGamepad() => IsGamepad;

        public static void RegisterExitListener(ExitDelegate listener, int priority = 0)
        {
            var entry = new ExitListener { listenerFunction = listener, priority = priority };
            var index = 0;
            while (index < exitListeners.Count && exitListeners[index].priority >= priority)
            {
                index++;
            }
            exitListeners.Insert(index, entry);
        }

        public static void DeregisterExitListener(ExitDelegate listener)
        {
            exitListeners.RemoveAll(l => l.listenerFunction == listener);
        }
    }

    public class ExitAction : Il2CppSystem.Object
    {
        public bool Used;
    }

    public class UISelectable : UnityEngine.MonoBehaviour
    {
    }
}
