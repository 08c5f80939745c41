using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Alrinor.Scanning.Measurement;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// Provides access to the P20 and P30 power management.
    /// </summary>
    public class P30PowerManagement : PowerManagementBase
    {
        #region Lifecycle Management

        /// <summary>
        /// Initializes a new instance of the <see cref="P30PowerManagement" /> class.
        /// </summary>
        /// <param name="baseBoard">The base board.</param>
        public P30PowerManagement(IP20BaseBoard baseBoard)
            : base(baseBoard)
        {
            // Subscribe before forcing the first refresh so the initial poll result already runs
            // the source selection.
            this.PolledPowerSourceInfos.ValueChanged += this.OnPowerSourceInfosChanged;
            this.PolledPowerSourceInfos.ForceRefresh();
        }
        #endregion

        #region Implementation
        /// <summary>
        /// Tries to find a power source to select
        /// </summary>
        /// <param name="powerSourceInfos">The new values of the power source infos</param>
        /// <returns>True if ready to use else false</returns>
        private bool CalculcatePowerSource(Dictionary<PowerSourceId, PowerSourceInfo> powerSourceInfos)
        {
            // Serializes selection so overlapping ValueChanged callbacks cannot interleave writes
            // to SelectedPowerSource.
            lock (this)
            {
                // The indexer throws KeyNotFoundException if any of the three sources is missing
                // from the polled values.
                var battery1 = powerSourceInfos[PowerSourceId.Battery1];
                var battery2 = powerSourceInfos[PowerSourceId.Battery2];
                var acPower = powerSourceInfos[PowerSourceId.AcPower];

                // a connected ac source is top priority 
                if (acPower.ReadyToUse)
                {
                    this.SelectedPowerSource = PowerSourceSelectedId.AcPower;
                    return true;
                }

                // change to cable-packs when at least one battery is cold 
                if (battery1.ReadyToUse && battery2.ReadyToUse)
                {
                    // This check sits after the AC check and before the capacity rules. AC still
                    // wins, but a cold battery overrides every battery choice while both are
                    // ready.
                    if (battery1.Cold || battery2.Cold)
                    {
                        this.SelectedPowerSource = PowerSourceSelectedId.CablePacks;
                        return true;
                    }
                }

                // if we have 2 active batteries the one with less remaining capacity has priority
                if (battery1.Active && battery2.Active)
                {
                    // A positive difference means Battery2 holds less capacity. A tie selects
                    // Battery1.
                    var capa = battery1.RemainingCapacity - battery2.RemainingCapacity;
                    this.SelectedPowerSource = capa > 0 ? PowerSourceSelectedId.Battery2 : PowerSourceSelectedId.Battery1;
                    return true;
                }

                // a readyToUse battery must not be active 
                if (battery1.ReadyToUse && battery2.ReadyToUse)
                {
                    var capaDiff = battery1.RemainingCapacity - battery2.RemainingCapacity;
                    // Only a gap above 30 overrides the Battery1 preference below. For example, 80
                    // vs 40 selects Battery2, while 60 vs 40 falls through to Battery1.
                    if (Math.Abs(capaDiff) > 30)
                    {
                        this.SelectedPowerSource = capaDiff > 0 ? PowerSourceSelectedId.Battery2 : PowerSourceSelectedId.Battery1;
                        return true;
                    }
                }
                if (battery1.ReadyToUse)
                {
                    this.SelectedPowerSource = PowerSourceSelectedId.Battery1;
                    return true;
                }

                if (battery2.ReadyToUse)
                {
                    this.SelectedPowerSource = PowerSourceSelectedId.Battery2;
                    return true;
                }

                // when nothing is active (ActivePowerSource == None)
                if (this.ActivePowerSource.Value == PowerSourceSelectedId.None)
                {
                    if (acPower.ReadyToUse)
                    {
                        this.SelectedPowerSource = PowerSourceSelectedId.AcPower;
                        return true;
                    }
                    if (battery1.ReadyToUse)
                    {
                        this.SelectedPowerSource = PowerSourceSelectedId.Battery1;
                        return true;
                    }
                    if (battery2.ReadyToUse)
                    {
                        this.SelectedPowerSource = PowerSourceSelectedId.Battery2;
                        return true;
                    }
                }
            }
            // Reached when no source is ReadyToUse and the two batteries are not both Active.
            // SelectedPowerSource then keeps its previous value.
            return false;
        }

        private void OnPowerSourceInfosChanged(
            Dictionary<PowerSourceId, PowerSourceInfo> oldValue,
            Dictionary<PowerSourceId, PowerSourceInfo> newValue)
        {
            if (this.CalculcatePowerSource(newValue))
            {
                if (Tracer.Switch.ShouldTrace(TraceEventType.Verbose))
                {
                    Tracer.TraceEvent(TraceEventType.Verbose, 0, "Power policy changed active source");
                }
                // After each selection, poll again 100 ms later. If the values have changed by
                // then, another ValueChanged runs the selection again.
                var task = new Task(
                    () =>
                    {
                        // sleep for a while to debounce changes
                        System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(100));
                        this.PolledPowerSourceInfos.ForceRefresh();
                    });
                // Faults are only traced, not rethrown. The continuation is attached before Start.
                task.ContinueWith(t => { if (t.Exception != null) { Tracer.TraceException(t.Exception); } }, TaskContinuationOptions.OnlyOnFaulted);
                task.Start();
            }
        }
        #endregion
    }
}
