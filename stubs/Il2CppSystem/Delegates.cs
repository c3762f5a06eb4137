// Stand-in for Il2CppSystem's delegate types (Delegate, MulticastDelegate, Action, Action<T...>, Func<...>, Predicate<T>): wrap a managed delegate, combine with + and -, and invoke it.
namespace Il2CppSystem
{
    public class Delegate : Object
    {
        public Delegate(System.Delegate managed)
        {
            Managed = managed;
        }

        public System.Delegate Managed { get; protected set; }

        public static Delegate Combine(Delegate a, Delegate b)
        {
            if (a == null)
            {
                return b;
            }
            if (b == null)
            {
                return a;
            }
            var combined = (Delegate)a.MemberwiseClone();
            combined.Managed = System.Delegate.Combine(a.Managed, b.Managed);
            return combined;
        }

        public static Delegate Remove(Delegate source, Delegate value)
        {
            if (source == null || value == null)
            {
                return source;
            }
            var remaining = System.Delegate.Remove(source.Managed, value.Managed);
            if (remaining == null)
            {
                return null;
            }
            var result = (Delegate)source.MemberwiseClone();
            result.Managed = remaining;
            return result;
        }
    }

    public class MulticastDelegate : Delegate
    {
        public MulticastDelegate(System.Delegate managed) : base(managed)
        {
        }
    }

    public class Action : MulticastDelegate
    {
        public Action(System.Action action) : base(action)
        {
        }

        public Action(System.Delegate action) : base(action as System.Action ?? (() => action.DynamicInvoke()))
        {
        }

        public void Invoke() => ((System.Action)Managed)?.Invoke();

        public static implicit operator Action(System.Action action) => action == null ? null : new Action(action);

        public static Action operator +(Action a, Action b) => (Action)Combine(a, b);

        public static Action operator -(Action a, Action b) => (Action)Remove(a, b);
    }

    public class Action<T> : MulticastDelegate
    {
        public Action(System.Action<T> action) : base(action)
        {
        }

        public Action(System.Delegate action) : base(action as System.Action<T> ?? (a => action.DynamicInvoke(a)))
        {
        }

        public void Invoke(T arg) => ((System.Action<T>)Managed)?.Invoke(arg);

        public static implicit operator Action<T>(System.Action<T> action) => action == null ? null : new Action<T>(action);

        public static Action<T> operator +(Action<T> a, Action<T> b) => (Action<T>)Combine(a, b);

        public static Action<T> operator -(Action<T> a, Action<T> b) => (Action<T>)Remove(a, b);
    }

    public class Action<T1, T2> : MulticastDelegate
    {
        public Action(System.Action<T1, T2> action) : base(action)
        {
        }

        public Action(System.Delegate action) : base(action as System.Action<T1, T2> ?? ((a, b) => action.DynamicInvoke(a, b)))
        {
        }
    }

    public class Action<T1, T2, T3> : MulticastDelegate
    {
        public Action(System.Action<T1, T2, T3> action) : base(action)
        {
        }

        public Action(System.Delegate action) : base(action as System.Action<T1, T2, T3> ?? ((a, b, c) => action.DynamicInvoke(a, b, c)))
        {
        }
    }

    public class Func<TResult> : MulticastDelegate
    {
        public Func(System.Func<TResult> func) : base(func)
        {
        }

        public Func(System.Delegate func) : base(func as System.Func<TResult> ?? (() => (TResult)func.DynamicInvoke()))
        {
        }
    }

    public class Func<T, TResult> : MulticastDelegate
    {
        public Func(System.Func<T, TResult> func) : base(func)
        {
        }

        public Func(System.Delegate func) : base(func as System.Func<T, TResult> ?? (a => (TResult)func.DynamicInvoke(a)))
        {
        }
    }

    public class Predicate<T> : MulticastDelegate
    {
        public Predicate(System.Predicate<T> predicate) : base(predicate)
        {
        }

        public Predicate(System.Delegate predicate) : base(predicate as System.Predicate<T> ?? (a => (bool)predicate.DynamicInvoke(a)))
        {
        }
    }
}
