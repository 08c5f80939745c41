/*
 * Manages the power sources of a P20 device through an IP20BaseBoard. It reads the primary,
 * secondary and DCIn sources every 10 seconds, or at once when the baseboard sends a power source
 * notification, and turns each reading into PowerSourceInfo entries. When the polled value
 * changes, as judged by AllPowerSourceInfosEqual, three handlers run on the new infos: one raises
 * PowerInfosChanged and traces, one derives ActivePowerSource, and one shuts down when no source
 * has usable capacity. ShutDown and Restart share two pending flags under a lock, so only the
 * first request of either kind raises its event. Holding the power button for one second also
 * leads to ShutDown, and register 0x36 holds one power bit per switchable system part.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Alrinor;
using Alrinor.Scanning;
using Alrinor.Scanning.Measurement;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// Base class for P20
    /// </summary>
    public class PowerManagementBase : IPowerManagement, IDisposable
    {
        #region fields

        /// <summary>
        /// Baseboard
        /// </summary>
        protected readonly IP20BaseBoard BaseBoard;

        /// <summary>
        /// tracesource
        /// </summary>
        protected readonly TraceSource Tracer = new TraceSource("PowerManagement");

        /// <summary>
        /// Polled infos of all power sources
        /// </summary>
        protected PolledProperty<Dictionary<PowerSourceId, PowerSourceInfo>> PolledPowerSourceInfos;

        /// <summary>
        /// One PowerSource per id, filled once by the constructor; PollPowerSourcesInfos hands each
        /// to the baseboard for updating, so every polled dictionary holds exactly these three ids.
        /// </summary>
        private readonly Dictionary<PowerSourceId, PowerSource> PowerSources = new Dictionary<PowerSourceId, PowerSource>();
        /// <summary>
        /// Starts at None and keeps its last value whenever SetActivePower cannot decide;
        /// ReportActivePowerSourceChanged traces each change.
        /// </summary>
        private readonly ManualProperty<PowerSourceSelectedId> _activePowerSource = new ManualProperty<PowerSourceSelectedId>(PowerSourceSelectedId.None);

        /// <summary>
        /// Cached copy of the selection last written to the baseboard; the SelectedPowerSource
        /// setter compares against it to skip writes of the same value.
        /// </summary>
        private PowerSourceSelectedId selectedPowerSource;
        /// <summary>
        /// Belongs to the most recent power button press; each press replaces it, so a release
        /// cancels only the latest timer.
        /// </summary>
        private System.Threading.CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Scratch values for register 0x36: REG54old holds the read-modify-write value of
        /// SetSystemPartPower, REG54 the bit mask tested by GetSystemPartPowerState.
        /// </summary>
        private int REG54old;
        private int REG54;
        #endregion

        #region construction
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="baseBoard"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected PowerManagementBase(IP20BaseBoard baseBoard)
        {
            this.BaseBoard = baseBoard;
            // All three ids must be present, because HandleShutdownRequest and SetActivePower
            // index the polled dictionary by each of them without checking.
            this.PowerSources.Add(PowerSourceId.Primary, new PowerSource(PowerSourceId.Primary));
            this.PowerSources.Add(PowerSourceId.Secondary, new PowerSource(PowerSourceId.Secondary));
            this.PowerSources.Add(PowerSourceId.DCIn, new PowerSource(PowerSourceId.DCIn));

            // Polls every 10 seconds; the comparer decides whether a new reading counts as a
            // change and so whether the ValueChanged handlers below run.
            this.PolledPowerSourceInfos = new PolledProperty<Dictionary<PowerSourceId, PowerSourceInfo>>(TimeSpan.FromSeconds(10), PollPowerSourcesInfos)
                {
                    Name = "PowerSourceInfos",
                    EqualityComparerMethod = AllPowerSourceInfosEqual
                };
            // Baseboard notifications force an immediate re-read instead of waiting for the next
            // 10 second tick.
            this.BaseBoard.PowerSourceNotificationReceived += BaseBoard_PowerSourceNotificationReceived;
            // Handlers are attached in this order: notify and trace, then derive the active
            // source, then check for an empty-battery shutdown.
            this.PolledPowerSourceInfos.ValueChanged += HandlePowerInfosChanged;
            this.PolledPowerSourceInfos.ValueChanged += ReportPowerInfosChanged;
            this.PolledPowerSourceInfos.ValueChanged += PowerInfosChangedCheckShutdown;
            this._activePowerSource.ValueChanged += ReportActivePowerSourceChanged;
            this.BaseBoard.PowerButtonChanged += baseBoard_PowerButtonChanged;
            this.BaseBoard.PowerSupervisorIntervention += baseBoard_PowerSupervisorIntervention;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void baseBoard_PowerButtonChanged(bool isPressed)
        {
            // A press arms a one second timer on a separate task; releasing before it expires
            // cancels it, while holding through leads to a beep and ShutDown.
            if (isPressed)
            {
                this.cancellationTokenSource = new System.Threading.CancellationTokenSource();
                System.Threading.CancellationToken token = this.cancellationTokenSource.Token;
                var task = new System.Threading.Tasks.Task(() =>
                {
                    var counter = 0;
                    // The wait is ten slices of 100 ms so a release is noticed quickly; e.g.
                    // releasing after 350 ms is seen at the check after the fourth sleep, around
                    // 400 ms.
                    do
                    {
                        if (token.IsCancellationRequested)
                        {                            
                            return;
                        }
                        System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(100));
                        counter++;
                    //maximum 1 seconds to start the shutdown dialogue
                    } while (counter < 10);
                    // Reached only if none of the ten checks saw a release; ShutDown itself
                    // ignores the call if a shutdown or restart is already pending.
                    this.BaseBoard.Beep(25, 10);                     
                    this.ShutDown();
                }, this.cancellationTokenSource.Token);

                task.Start();
            }
            else
            {
                // Null-conditional because a release can arrive before any press has created a
                // token source.
                this.cancellationTokenSource?.Cancel();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void baseBoard_PowerSupervisorIntervention()
        {
            // Only the cached value is reset and nothing is written to the baseboard, so the next
            // SelectedPowerSource assignment of any value other than None reaches the board again,
            // even if it equals the selection before the intervention.
            this.selectedPowerSource = PowerSourceSelectedId.None;
        }
        #endregion
        #region properties
        /// <summary>
        /// Power source selected at the baseboard
        /// </summary>
        protected PowerSourceSelectedId SelectedPowerSource
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.selectedPowerSource;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Unchanged values are not sent to the board; this relies on selectedPowerSource
                // matching the board's selection, which an intervention resets to None.
                if (value == this.selectedPowerSource)
                {
                    return;
                }
                this.selectedPowerSource = value;
                this.BaseBoard.SelectPowerSource = this.selectedPowerSource;
            }
        }

        /// <summary>
        /// Available batteries
        /// </summary>
        public Dictionary<PowerSourceId, PowerSourceInfo> PowerSourceInfos
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Returns whatever the poller last stored rather than reading the baseboard.
                return this.PolledPowerSourceInfos.Value;
            }
        }

        /// <summary>
        /// Current Power Source
        /// </summary>
        public INotifyProperty<PowerSourceSelectedId> ActivePowerSource
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Callers get the INotifyProperty view of the ManualProperty that SetActivePower
                // writes.
                return _activePowerSource;
            }
        }

        /// <summary>
        /// Check batteries if available and charged
        /// </summary>
        /// <param name="sources"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleShutdownRequest(Dictionary<PowerSourceId, PowerSourceInfo> sources)
        {
            // True only when no DCIn power supply is connected and every source is unavailable or
            // has RemainingCapacity of 1 or less; e.g. an available primary at capacity 1 counts
            // as empty, at capacity 2 it blocks the shutdown.
            Func<bool> check = () =>
            {
                lock (this)
                {
                    var primary = sources[PowerSourceId.Primary];
                    var secondary = sources[PowerSourceId.Secondary];
                    var dc = sources[PowerSourceId.DCIn];

                    // A missing info for any source means no shutdown decision.
                    if (primary == null || secondary == null || dc == null)
                    {
                        return false;
                    }

                    // do not power down system when there is a power supply connected
                    var dcConnected = dc.Available && dc.Type == PowerSourceType.PowerSupplyUnit;
                    // An attached power supply unit rules out a shutdown whatever the batteries
                    // report.
                    if (dcConnected)
                    {
                        return false;
                    }

                    var primaryEmpty = !primary.Available || !(primary.RemainingCapacity > 1);
                    var secondaryEmpty = !secondary.Available || !(secondary.RemainingCapacity > 1);
                    var dcEmpty = !dc.Available || !(dc.RemainingCapacity > 1);

                    return primaryEmpty && secondaryEmpty && dcEmpty;
                }
            };

            // The check must report empty twice, 500 ms apart, before ShutDown is called.
            var emptyUndConnect = check();
            if (emptyUndConnect)
            {
                System.Threading.Thread.Sleep(500);
                emptyUndConnect = check();
            }
            if (emptyUndConnect)
            {
                this.Tracer.TraceInformation("Batteries Empty - Shutdown system");
                ShutDown();
            }
        }
        /// <summary>
        /// change current power status
        /// </summary>
        /// <param name="sources"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetActivePower(Dictionary<PowerSourceId, PowerSourceInfo> sources)
        {
            PowerSourceInfo power1, power2, power3;
            lock (this)
            {
                power1 = sources[PowerSourceId.Primary];
                power2 = sources[PowerSourceId.Secondary];
                power3 = sources[PowerSourceId.DCIn];
            }

            // DCIn takes precedence: when it is active the result is External regardless of the
            // batteries; otherwise the two battery flags map to Primary, Secondary or Both.
            if (power3.Active)
            {
                _activePowerSource.Value = PowerSourceSelectedId.External;
            }
            else if (power1.Active && !power2.Active)
            {
                _activePowerSource.Value = PowerSourceSelectedId.Primary;
            }
            else if (!power1.Active && power2.Active)
            {
                _activePowerSource.Value = PowerSourceSelectedId.Secondary;
            }
            else if (power1.Active && power2.Active)
            {
                _activePowerSource.Value = PowerSourceSelectedId.Both;
            }
            else
            {
                // With no source active the previous ActivePowerSource value is kept, so no change
                // is reported.
                this.Tracer.TraceEvent(TraceEventType.Warning, 0, "Can not determine active power source");
            }
        }
        #endregion
        #region events
        /// <summary>
        /// Event signaling, that a shutdown is possible or required
        /// </summary>
        public event Action ShutDownInitiated;
        /// <summary>
        /// Event signaling, that a restart is required
        /// </summary>
        public event Action RestartInitiated;
        #endregion
        #region public functions

        /// <summary>
        /// Dispose the baseboard
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Disposes the baseboard passed to the constructor.
            this.BaseBoard.Dispose();
        }
        /// <summary>
        /// Request a shutdown of the system
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShutDown()
        {
            // The test and the flag set happen under one lock so concurrent callers, such as the
            // power button task and the shutdown check, yield one request; ShutdownRequested is
            // raised inside the lock, ShutDownInitiated after it.
            lock (this)
            {
                // The setters are private and nothing in this class clears the flags, so after the
                // first ShutDown or Restart every later request of either kind is ignored.
                if (this.ShutDownRequestPending || this.RestartRequestPending)
                {
                    return;
                }
                this.ShutDownRequestPending = true;
                OnShutdownRequested();
            }
            if (this.ShutDownInitiated != null)
            {
                this.ShutDownInitiated();
            }
        }

        /// <summary>
        /// Request a restart of real time kernel
        /// </summary>        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Restart()
        {
            // Shares the pending flags with ShutDown, so a pending shutdown blocks a restart and
            // the reverse; unlike ShutDown it raises no ShutdownRequested.
            lock (this)
            {
                if (this.ShutDownRequestPending || this.RestartRequestPending)
                {
                    return;
                }
                this.RestartRequestPending = true;
            }

            if (this.RestartInitiated != null)
            {
                this.RestartInitiated();
            }
        }

        /// <summary>
        /// Is a ShutDownRequest pending?
        /// </summary>
        public bool ShutDownRequestPending { get; private set; }

        /// <summary>
        /// Is a RestartRequest pending
        /// </summary>
        public bool RestartRequestPending { get; private set; }

        /// <summary>
        /// Event handler triggered as soon as the Batteries changed
        /// </summary>
        public event EventHandler<EventArgs> PowerInfosChanged;

        /// <summary>
        /// Event triggered on shutdown request
        /// </summary>
        public event EventHandler ShutdownRequested;

        #endregion

        #region IP20PowerManagment Members

        /// <summary>
        /// Return the actual current consumption of the system
        /// </summary>
        /// <returns>Current in Ampere</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetActualCurrent()
        {
            return this.BaseBoard.GetActualCurrent();
        }

        /// <summary>
        /// Get the power state of the given system part.
        /// </summary>
        /// <param name="aPowerableSystemPart">System part to get the power state for</param>
        /// <returns>true if the system part is powered, otherwise false</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetSystemPartPowerState(PowerableSystemParts aPowerableSystemPart)
        {
            // Each part maps to its own bit in register 0x36, and All to 0x130F, the union of all
            // seven bits.
            switch (aPowerableSystemPart)
            {
                case PowerableSystemParts.Electronics:
                    REG54 = 0x01;
                    break;
                case PowerableSystemParts.XYZLights:
                    REG54 = 0x02;
                    break;
                case PowerableSystemParts.MAPrecisionGalvo:
                    REG54 = 0x04;
                    break;
                case PowerableSystemParts.MASpeedGalvo:
                    REG54 = 0x08;
                    break;
                case PowerableSystemParts.LaserPowerMeter1:
                    REG54 = 0x0100;
                    break;
                case PowerableSystemParts.LaserPowerMeter2:
                    REG54 = 0x0200;
                    break;
                case PowerableSystemParts.MachineControlTcpIpBridge:
                    REG54 = 0x1000;
                    break;
                case PowerableSystemParts.All:
                    REG54 = 0x130F;
                    break;
                default:
                    REG54 = 0;  // no switch of its own here (SetSystemPartPower leaves it on)
                    break;
            }
            // True only if every bit of the mask is set; e.g. a register value of 0x0107 gives
            // true for Electronics (0x0107 & 0x01 = 0x01) but false for All (0x0107 & 0x130F =
            // 0x0107). With mask 0 the comparison always yields true.
            return (BaseBoard.ReadRegister(0x36) & REG54) == REG54;
        }

        /// <summary>
        /// Set the power state of the given system part.
        /// </summary>
        /// <param name="aSystemPart">System part to set the power state for</param>
        /// <param name="setPowerOn">if true, the system part is powered, otherwise it is switched off</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSystemPartPower(PowerableSystemParts aSystemPart, bool setPowerOn)
        {
            // Read-modify-write: the bits of other parts are kept as read and only the chosen
            // part's bit changes.
            REG54old = BaseBoard.ReadRegister(0x36);

            if (setPowerOn)
            {
                switch (aSystemPart)
                {
                    case PowerableSystemParts.LaserPowerMeter1:
                        this.REG54old |= 0x0100;
                        break;
                    case PowerableSystemParts.LaserPowerMeter2:
                        this.REG54old |= 0x0200;
                        break;
                    case PowerableSystemParts.MachineControlTcpIpBridge:
                        this.REG54old |= 0x1000;
                        break;
                    case PowerableSystemParts.XYZLights:
                        this.REG54old |= 0x0002;
                        break;
                    case PowerableSystemParts.MAPrecisionGalvo:
                        this.REG54old |= 0x0004;
                        break;
                    case PowerableSystemParts.MASpeedGalvo:
                        this.REG54old |= 0x0008;
                        break;
                    case PowerableSystemParts.Electronics:
                        this.REG54old |= 0x0001;
                        break;
                    case PowerableSystemParts.All:
                        this.REG54old |= 0x130F;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // Clearing uses the complement mask; e.g. register 0x1303 with XYZLights switched
                // off becomes 0x1303 & ~0x0002 = 0x1301.
                switch (aSystemPart)
                {
                    case PowerableSystemParts.LaserPowerMeter1:
                        this.REG54old &= ~0x0100;
                        break;
                    case PowerableSystemParts.LaserPowerMeter2:
                        this.REG54old &= ~0x0200;
                        break;
                    case PowerableSystemParts.MachineControlTcpIpBridge:
                        this.REG54old &= ~0x1000;
                        break;
                    case PowerableSystemParts.XYZLights:
                        this.REG54old &= ~0x0002;
                        break;
                    case PowerableSystemParts.MAPrecisionGalvo:
                        this.REG54old &= ~0x0004;
                        break;
                    case PowerableSystemParts.MASpeedGalvo:
                        this.REG54old &= ~0x0008;
                        break;
                    case PowerableSystemParts.Electronics:
                        this.REG54old &= ~0x0001;
                        break;
                    case PowerableSystemParts.All:
                        this.REG54old &= ~0x130F;
                        break;
                    default:
                        break;
                }
            }
            // Written back in every case, including the default branches, where the value equals
            // what was read.
            BaseBoard.WriteRegister(0x36, this.REG54old);
        }

        /// <summary>
        /// Set or get the auto run flag
        /// </summary>
        /// <value>set true if the system should start automatically after powering or pushing the on switch for longer than 1 second!</value>
        public bool AutoRunFlag
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Passes the baseboard flag through unchanged.
                return this.BaseBoard.AutoRun ? true : false;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.BaseBoard.AutoRun = value;
            }
        }
        #endregion IP20PowerManagment Members

        #region events

        /// <summary>
        /// Trigger the event when the Batteries changed
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnPowerInfosChanged()
        {
            // Raised from HandlePowerInfosChanged on each polled change.
            if (this.PowerInfosChanged != null)
            {
                this.PowerInfosChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Trigger the event when a shutdown is requested
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnShutdownRequested()
        {
            // Called by ShutDown while it still holds the lock, so subscribers run inside that
            // lock.
            if (this.ShutdownRequested != null)
            {
                this.ShutdownRequested(this, EventArgs.Empty);
            }
        }

        #endregion

        #region polling

        /// <summary>
        /// Read the state of all power sources from the baseboard
        /// </summary>
        /// <param name="previous">previously polled infos</param>
        /// <returns>current infos</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Dictionary<PowerSourceId, PowerSourceInfo> PollPowerSourcesInfos(Dictionary<PowerSourceId, PowerSourceInfo> previous)
        {
            // A fresh dictionary per poll, so the old and new readings passed to the comparer and
            // handlers are separate objects.
            var infos = new Dictionary<PowerSourceId, PowerSourceInfo>();
            foreach (var pair in this.PowerSources)
            {
                var id = pair.Key;
                var source = pair.Value;
                // The baseboard fills in the source's current readings through the ref parameter.
                this.BaseBoard.UpdatePowerSource(ref source);
                // A source counts as available when detected, or, when not detected, if it is a
                // one-wire device whose voltage is not low.
                var available = source.Detected || (!source.Detected && source.IsOneWireDevice && !source.VoltageLow);
                // Active is reported only for a source that is also ready to use.
                var active = source.Active && source.ReadyToUse;
                var info = new PowerSourceInfo(source.Type, available, source.ReadyToUse, active, source.RemainingCapacity, 0, source.Cold);
                infos.Add(id, info);
            }
            return infos;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool AllPowerSourceInfosEqual(Dictionary<PowerSourceId, PowerSourceInfo> first, Dictionary<PowerSourceId, PowerSourceInfo> second)
        {
            // A null first set is never equal to anything; otherwise each entry of first is
            // compared with the entry under the same key in second.
            return first != null && first.All(pair => pair.Value.Equals(second[pair.Key]));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BaseBoard_PowerSourceNotificationReceived()
        {
            this.Tracer.TraceEvent(TraceEventType.Verbose, 0, "Re-reading power infos because of baseboard notification");
            // ForceRefresh runs on a separate task so the notification handler returns without
            // waiting for the re-read; a fault is passed to TraceRefreshFault.
            var task = new Task(this.PolledPowerSourceInfos.ForceRefresh);
            task.ContinueWith(TraceRefreshFault, TaskContinuationOptions.OnlyOnFaulted);
            task.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandlePowerInfosChanged(Dictionary<PowerSourceId, PowerSourceInfo> oldInfos, Dictionary<PowerSourceId, PowerSourceInfo> newInfos)
        {
            // Subscribers are notified before the trace level check, so they hear of every change
            // even with verbose tracing off.
            OnPowerInfosChanged();
            if (!this.Tracer.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                return;
            }
            // With no previous reading only the new values are traced; otherwise each line shows
            // old=>new per source.
            if (oldInfos == null)
            {
                foreach (var pair in newInfos)
                {
                    var info = pair.Value;
                    this.Tracer.TraceEvent(TraceEventType.Verbose, 0,
                        "Power source status {0} active({1}) readyToUse({2}) cold({3}) remCapac({4})",
                        pair.Key, info.Active, info.ReadyToUse, info.Cold, info.RemainingCapacity);
                }
                return;
            }
            foreach (var pair in newInfos)
            {
                var info = pair.Value;
                // Indexes the old set by the new keys; both come from PollPowerSourcesInfos and so
                // hold the same three ids.
                var oldInfo = oldInfos[pair.Key];
                this.Tracer.TraceEvent(TraceEventType.Verbose, 0,
                    "Power source status {0} active({1}=>{2}) readyToUse({3}=>{4}) cold({5}=>{6}) remCapac({7}=>{8})",
                    pair.Key, oldInfo.Active, info.Active, oldInfo.ReadyToUse, info.ReadyToUse,
                    oldInfo.Cold, info.Cold, oldInfo.RemainingCapacity, info.RemainingCapacity);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReportPowerInfosChanged(Dictionary<PowerSourceId, PowerSourceInfo> oldInfos, Dictionary<PowerSourceId, PowerSourceInfo> newInfos)
        {
            // Keeps ActivePowerSource in step with each changed reading.
            SetActivePower(newInfos);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PowerInfosChangedCheckShutdown(Dictionary<PowerSourceId, PowerSourceInfo> oldInfos, Dictionary<PowerSourceId, PowerSourceInfo> newInfos)
        {
            // Each changed reading can end in ShutDown when HandleShutdownRequest finds all
            // sources empty.
            HandleShutdownRequest(newInfos);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReportActivePowerSourceChanged(PowerSourceSelectedId oldSource, PowerSourceSelectedId newSource)
        {
            this.Tracer.TraceEvent(TraceEventType.Information, 0, "Active power source changed from {0} to {1}", oldSource, newSource);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TraceRefreshFault(Task task)
        {
            // Registered with OnlyOnFaulted, so it runs only when ForceRefresh threw.
            if (task.Exception != null)
            {
                this.Tracer.TraceException(task.Exception);
            }
        }

        #endregion
    }
}
