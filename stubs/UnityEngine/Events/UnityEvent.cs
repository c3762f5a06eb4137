// Stand-in for UnityEngine.Events (UnityAction, UnityEvent and their generic forms): events that really invoke their listeners.
namespace UnityEngine.Events
{
    /// <summary>
    /// A class wrapping an Action in this stub, whereas in Unity UnityAction is a delegate type.
    /// </summary>
    public class UnityAction : Il2CppSystem.Object
    {
        public UnityAction(Action action)
        {
            Action = action;
        }

        public UnityAction(Delegate action)
        {
            Action = action as Action ?? (() => action.DynamicInvoke());
        }

        public Action Action { get; }

        public void Invoke() => Action?.Invoke();

        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);
    }

    public class UnityAction<T0> : Il2CppSystem.Object
    {
        public UnityAction(Action<T0> action)
        {
            Action = action;
        }

        public UnityAction(Delegate action)
        {
            Action = action as Action<T0> ?? (a => action.DynamicInvoke(a));
        }

        public Action<T0> Action { get; }

        public void Invoke(T0 arg0) => Action?.Invoke(arg0);

        public static implicit operator UnityAction<T0>(Action<T0> action) => action == null ? null : new UnityAction<T0>(action);
    }

    public class UnityAction<T0, T1> : Il2CppSystem.Object
    {
        public UnityAction(Action<T0, T1> action)
        {
            Action = action;
        }

        public UnityAction(Delegate action)
        {
            Action = action as Action<T0, T1> ?? ((a, b) => action.DynamicInvoke(a, b));
        }

        public Action<T0, T1> Action { get; }

        public void Invoke(T0 arg0, T1 arg1) => Action?.Invoke(arg0, arg1);
    }

    public abstract class UnityEventBase : Il2CppSystem.Object
    {
        public PersistentCallGroup m_PersistentCalls { get; set; } = new();

        public abstract int GetListenerCount();

        public abstract void RemoveAllListeners();

        internal UnityEventBase CloneEmpty()
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType());
            foreach (var call in m_PersistentCalls?.m_Calls?.ToArray() ?? Array.Empty<PersistentCall>())
            {
                copy.m_PersistentCalls.m_Calls.Add(call);
            }
            return copy;
        }

        protected void InvokePersistent(params object[] eventArgs)
        {
            foreach (var call in m_PersistentCalls?.m_Calls?.ToArray() ?? Array.Empty<PersistentCall>())
            {
                call?.Invoke(eventArgs);
            }
        }
    }

    public class PersistentCallGroup : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<PersistentCall> m_Calls { get; set; } = new();
    }

    public class PersistentCall : Il2CppSystem.Object
    {
        public Object m_Target { get; set; }

        public string m_MethodName { get; set; }

        public PersistentListenerMode m_Mode { get; set; }

        public ArgumentCache m_Arguments { get; set; } = new();

        public UnityEventCallState m_CallState { get; set; } = UnityEventCallState.RuntimeOnly;

        internal void Invoke(object[] eventArgs)
        {
            if (m_CallState == UnityEventCallState.Off || !m_Target || string.IsNullOrEmpty(m_MethodName))
            {
                return;
            }
            object[] args = m_Mode switch
            {
                PersistentListenerMode.Void => Array.Empty<object>(),
                PersistentListenerMode.Object => new object[] { m_Arguments?.m_ObjectArgument },
                PersistentListenerMode.Int => new object[] { m_Arguments?.m_IntArgument ?? 0 },
                PersistentListenerMode.Float => new object[] { m_Arguments?.m_FloatArgument ?? 0f },
                PersistentListenerMode.String => new object[] { m_Arguments?.m_StringArgument },
                PersistentListenerMode.Bool => new object[] { m_Arguments?.m_BoolArgument ?? false },
                _ => eventArgs,
            };
            // This stub picks the first method with the stored name and the right parameter count,
            // ignoring parameter types, unlike Unity, which binds persistent calls by argument
            // type.
            var method = m_Target.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == m_MethodName && m.GetParameters().Length == args.Length);
            method?.Invoke(m_Target, args);
        }
    }

    public class ArgumentCache : Il2CppSystem.Object
    {
        public Object m_ObjectArgument { get; set; }

        public int m_IntArgument { get; set; }

        public float m_FloatArgument { get; set; }

        public string m_StringArgument { get; set; }

        public bool m_BoolArgument { get; set; }
    }

    public enum PersistentListenerMode
    {
        EventDefined,
        Void,
        Object,
        Int,
        Float,
        String,
        Bool,
    }

    public enum UnityEventCallState
    {
        Off,
        EditorAndRuntime,
        RuntimeOnly,
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly System.Collections.Generic.List<UnityAction> _listeners = new();

        public void AddListener(UnityAction call)
        {
            if (call != null)
            {
                _listeners.Add(call);
            }
        }

        public void AddListener(Action call) => AddListener(new UnityAction(call));

        public void RemoveListener(UnityAction call)
        {
            var index = _listeners.FindIndex(l => ReferenceEquals(l, call) || (call != null && l.Action == call.Action));
            if (index >= 0)
            {
                _listeners.RemoveAt(index);
            }
        }

        public override void RemoveAllListeners() => _listeners.Clear();

        public override int GetListenerCount() => _listeners.Count;

        public void Invoke()
        {
            InvokePersistent();
            foreach (var listener in _listeners.ToList())
            {
                listener.Invoke();
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly System.Collections.Generic.List<UnityAction<T0>> _listeners = new();

        public void AddListener(UnityAction<T0> call)
        {
            if (call != null)
            {
                _listeners.Add(call);
            }
        }

        public void AddListener(Action<T0> call) => AddListener(new UnityAction<T0>(call));

        public void RemoveListener(UnityAction<T0> call)
        {
            var index = _listeners.FindIndex(l => ReferenceEquals(l, call) || (call != null && l.Action == call.Action));
            if (index >= 0)
            {
                _listeners.RemoveAt(index);
            }
        }

        public override void RemoveAllListeners() => _listeners.Clear();

        public override int GetListenerCount() => _listeners.Count;

        public void Invoke(T0 arg0)
        {
            InvokePersistent(arg0);
            foreach (var listener in _listeners.ToList())
            {
                listener.Invoke(arg0);
            }
        }
    }

    /// <summary>
    /// This stub has no AddListener, RemoveListener or Invoke, unlike Unity's two-argument
    /// UnityEvent.
    /// </summary>
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        private readonly System.Collections.Generic.List<UnityAction<T0, T1>> _listeners = new();

        public override void RemoveAllListeners() => _listeners.Clear();

        public override int GetListenerCount() => _listeners.Count;
    }
}
