// Stand-in for UnityEngine.MonoBehaviour: a script component; the host drives Awake/OnEnable/Start/Update through Tick.
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private readonly System.Collections.Generic.List<Coroutine> _coroutines = new();
        private bool _awoken;
        private bool _started;

        public MonoBehaviour()
        {
        }

        public MonoBehaviour(IntPtr pointer) : base(pointer)
        {
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine, this);
            _coroutines.Add(coroutine);
            try
            {
                coroutine.Step();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                coroutine.Finished = true;
            }
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Finished = true;
                _coroutines.Remove(routine);
            }
        }

        internal override Object ShallowClone()
        {
            var clone = (MonoBehaviour)base.ShallowClone();
            typeof(MonoBehaviour).GetField(nameof(_coroutines), BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(clone, new System.Collections.Generic.List<Coroutine>());
            clone._awoken = false;
            clone._started = false;
            return clone;
        }

        internal void NotifyAwake()
        {
            if (_awoken || gameObject == null || !gameObject.activeInHierarchy)
            {
                return;
            }
            _awoken = true;
            CallMessage("Awake");
            if (enabled)
            {
                CallMessage("OnEnable");
            }
        }

        internal void CallMessage(string method, params object[] args)
        {
            for (var type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, args.Select(a => a?.GetType() ?? typeof(object)).ToArray(), null);
                if (m == null && args.Length == 0)
                {
                    continue;
                }
                if (m == null)
                {
                    m = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
                }
                if (m != null)
                {
                    try
                    {
                        m.Invoke(this, args);
                    }
                    catch (TargetInvocationException ex)
                    {
                        Debug.LogException(ex.InnerException ?? ex);
                    }
                    return;
                }
            }
        }

        private void TickOne(string method)
        {
            if (!isActiveAndEnabled)
            {
                return;
            }
            // Awake is only reached here once the behaviour is active and enabled, so a disabled
            // script on an active object never gets Awake from Tick, whereas Unity calls Awake on
            // it anyway.
            NotifyAwake();
            if (!_started)
            {
                _started = true;
                CallMessage("Start");
            }
            CallMessage(method);
            if (method == "Update")
            {
                // Coroutines of this behaviour advance right after its own Update, while Unity
                // resumes coroutines only after every Update of the frame has run.
                foreach (var c in _coroutines.ToList())
                {
                    try
                    {
                        c.Step();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                        c.Finished = true;
                    }
                    if (c.Finished)
                    {
                        _coroutines.Remove(c);
                    }
                }
            }
        }

        public static void Tick(string method = "Update")
        {
            foreach (var behaviour in LiveObjects().OfType<MonoBehaviour>())
            {
                if (behaviour)
                {
                    behaviour.TickOne(method);
                }
            }
        }
    }

    public class Coroutine : YieldInstruction
    {
        private readonly System.Collections.Generic.Stack<IEnumerator> _stack = new();
        private float _waitUntil = -1f;
        private CustomYieldInstruction _custom;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner)
        {
            Routine = routine;
            Owner = owner;
            if (routine != null)
            {
                _stack.Push(routine);
            }
            Finished = routine == null;
        }

        internal IEnumerator Routine { get; }

        internal MonoBehaviour Owner { get; }

        internal bool Finished { get; set; }

        internal void Step()
        {
            if (Finished)
            {
                return;
            }
            if (_waitUntil >= 0f && Time.time < _waitUntil)
            {
                return;
            }
            _waitUntil = -1f;
            if (_custom != null && _custom.keepWaiting)
            {
                return;
            }
            _custom = null;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    case Coroutine other:
                        if (!other.Finished)
                        {
                            return;
                        }
                        continue;
                    case WaitForSeconds wait:
                        _waitUntil = Time.time + wait.Seconds;
                        return;
                    // Time.time is scaled time, so realtime waits follow the time scale here,
                    // unlike Unity, where WaitForSecondsRealtime uses unscaled time.
                    case WaitForSecondsRealtime wait:
                        _waitUntil = Time.time + wait.Seconds;
                        return;
                    case CustomYieldInstruction custom:
                        if (custom.keepWaiting)
                        {
                            _custom = custom;
                            return;
                        }
                        continue;
                    // Any other yielded value just resumes on the next Update tick here, whereas
                    // Unity waits for instructions such as an AsyncOperation to complete.
                    default:
                        return;
                }
            }
            Finished = true;
        }
    }

    public class YieldInstruction : Il2CppSystem.Object
    {
    }

    public class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        public float Seconds { get; }
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        public WaitForSecondsRealtime(float seconds)
        {
            Seconds = seconds;
        }

        public float Seconds { get; }
    }

    public abstract class CustomYieldInstruction : Il2CppSystem.Object
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitWhile(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => _predicate();
    }
}
