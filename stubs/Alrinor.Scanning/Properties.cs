// Stand-in for the framework's observable property family: a value with a change event
// (ValueChanged(old, new)), read by polling, lazily, computed or set by hand.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Alrinor.Scanning
{
    public interface INotifyProperty<T>
    {
        T Value { get; }

        event Action<T, T> ValueChanged;
    }

    /// <summary>Holds the value, compares with the comparer and raises ValueChanged on a change.</summary>
    public abstract class PropertyBase<T> : INotifyProperty<T>
    {
        protected readonly object Sync = new object();
        protected T CurrentValue;

        protected PropertyBase(T initialValue)
        {
            CurrentValue = initialValue;
            EqualityComparerMethod = (a, b) => EqualityComparer<T>.Default.Equals(a, b);
        }

        public string Name { get; set; }

        public TraceSource Tracer { get; set; }

        /// <summary>(old, new): true when equal.</summary>
        public Func<T, T, bool> EqualityComparerMethod { get; set; }

        public event Action<T, T> ValueChanged;

        public virtual T Value
        {
            get { lock (Sync) return CurrentValue; }
        }

        /// <summary>Stores the value; raises ValueChanged (outside the lock) when it differs.</summary>
        protected void Update(T newValue)
        {
            T oldValue;
            lock (Sync)
            {
                oldValue = CurrentValue;
                CurrentValue = newValue;
                if (EqualityComparerMethod(oldValue, newValue)) return;
            }
            ValueChanged?.Invoke(oldValue, newValue);
        }

        /// <summary>Computes the new value from the current one (one computation at a time) and stores it.</summary>
        protected void Refresh(Func<T, T> function, ref bool refreshed)
        {
            T newValue;
            lock (function)
            {
                lock (Sync) newValue = CurrentValue;
                newValue = function(newValue);
                refreshed = true;
            }
            Update(newValue);
        }

        protected void Trace(Exception e)
        {
            if (Tracer != null) Tracer.TraceEvent(TraceEventType.Error, 0, "{0}: {1}", Name, e);
        }
    }

    /// <summary>Polled on its own timer; ForceRefresh polls at once on the caller's thread.</summary>
    public class PolledProperty<T> : PropertyBase<T>
    {
        private readonly Func<T, T> poll;
        private readonly Timer timer;
        private bool suspended, polled;

        public PolledProperty(TimeSpan pollingInterval, Func<T, T> poll) : this(pollingInterval, poll, default(T), false)
        {
        }

        public PolledProperty(TimeSpan pollingInterval, Func<T, T> poll, T initialValue) : this(pollingInterval, poll, initialValue, true)
        {
        }

        private PolledProperty(TimeSpan pollingInterval, Func<T, T> poll, T initialValue, bool hasInitialValue) : base(initialValue)
        {
            this.poll = poll;
            polled = hasInitialValue;
            timer = new Timer(_ => OnTimer(), null, pollingInterval, pollingInterval);
        }

        public bool SuspendPolling
        {
            set { suspended = value; }
        }

        public TimeSpan PollingInterval
        {
            set { timer.Change(value, value); }
        }

        public override T Value
        {
            get
            {
                if (!polled) ForceRefresh();
                return base.Value;
            }
        }

        public void ForceRefresh()
        {
            Refresh(poll, ref polled);
        }

        private void OnTimer()
        {
            if (suspended || !Monitor.TryEnter(timer)) return;
            try
            {
                ForceRefresh();
            }
            catch (Exception e)
            {
                Trace(e);
            }
            finally
            {
                Monitor.Exit(timer);
            }
        }
    }

    /// <summary>Read on demand on the caller's thread when the cached value is older than the maximum age.</summary>
    public class LazyProperty<T> : PropertyBase<T>
    {
        private readonly TimeSpan maxAge;
        private readonly Func<T, T> read;
        private DateTime readAt = DateTime.MinValue;

        public LazyProperty(TimeSpan maxAge, Func<T, T> read) : base(default(T))
        {
            this.maxAge = maxAge;
            this.read = read;
        }

        public LazyProperty(TimeSpan maxAge, Func<T, T> read, T initialValue) : this(maxAge, read)
        {
            CurrentValue = initialValue;
        }

        public override T Value
        {
            get
            {
                lock (read)
                {
                    if (DateTime.UtcNow - readAt >= maxAge)
                    {
                        Update(read(base.Value));
                        readAt = DateTime.UtcNow;
                    }
                    return base.Value;
                }
            }
        }
    }

    /// <summary>Set by hand; a verification method may refuse a new value.</summary>
    public class ManualProperty<T> : PropertyBase<T>
    {
        public ManualProperty() : base(default(T))
        {
        }

        public ManualProperty(T initialValue) : base(initialValue)
        {
        }

        /// <summary>(old, new): false refuses the new value.</summary>
        public Func<T, T, bool> ValueVerificationMethod { get; set; }

        public new T Value
        {
            get { return base.Value; }
            set
            {
                if (ValueVerificationMethod == null || ValueVerificationMethod(base.Value, value)) Update(value);
            }
        }
    }

    /// <summary>Computed from the previous value when first read, on ForceRefresh, or on each read if so set.</summary>
    public class ComputedProperty<T> : PropertyBase<T>
    {
        private readonly Func<T, T> compute;
        private bool computed;

        public ComputedProperty(Func<T, T> compute) : base(default(T))
        {
            this.compute = compute;
        }

        public bool ForceRefreshOnEachGet { get; set; }

        public override T Value
        {
            get
            {
                if (ForceRefreshOnEachGet || !computed) ForceRefresh();
                return base.Value;
            }
        }

        public void ForceRefresh()
        {
            Refresh(compute, ref computed);
        }
    }
}
