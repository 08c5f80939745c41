/*
 * Drives the fan from the heat sink temperature, flags when the turret temperature leaves its
 * range, and schedules a shutdown when that danger goes unattended. Everything is wired through
 * ValueChanged handlers. Turret readings recompute OutOfTemperatureRange, and heat sink readings
 * set FanIntensity while automatic regulation is on. Any change to those three properties
 * re-evaluates the shutdown timer. The constructor must create all properties before
 * InitDependencies subscribes to them.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Alrinor.Scanning;
using Alrinor.Scanning.Control;

namespace Alrinor.Scanning.P20
{
  public class TemperatureManagement : ITemperatureManagement, IOverrideableParams
  {
    private readonly IP20BaseBoard               baseBoard;
    private readonly ITemperatureSensor          temperatureSensor;
    private readonly IPowerManagement            powerManagement;
    private readonly TraceSource                 tracer = new TraceSource("TemperatureManagement");
    /// <summary>
    /// Non-null only while a shutdown is pending; UpdateShutdownSentinel creates and disposes it.
    /// </summary>
    private Timer                                systemOutOfTemperatureRangesSentinel;

    private static readonly Temperature          fanIntensityMinTemp = Temperature.FromCelsius(40);
    private static readonly Temperature          fanIntensityMaxTemp = Temperature.FromCelsius(44);
    private static readonly Temperature          lowTemperatureRange = Temperature.FromCelsius(38);
    /// <summary>
    /// Converts degrees above 40 °C into fan percent: 99 / (44 − 40) = 24.75 per degree.
    /// </summary>
    private static readonly double               upperRange = (99.0/(fanIntensityMaxTemp - fanIntensityMinTemp).Celsius);
    /// <summary>
    /// Overridden upper limit in Celsius; null means ComputeOutOfTemperatureRange uses 80 °C.
    /// </summary>
    private double?                             outOfTemperatureRangeMaxTemp;

    #region Construction

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TemperatureManagement(IP20BaseBoard theBaseBoard, ITemperatureSensor temperatureSensor, IPowerManagement powerManagement)
    {
      this.baseBoard = theBaseBoard;
      this.temperatureSensor = temperatureSensor;
      this.powerManagement = powerManagement;

      InitOutOfTemperatureRange();
      InitFanIntensity();
      InitAutomaticFanIntensityRegulation();
      InitDependencies();

      // By default the CPU fan is on full speed.
      FanIntensity.Value = 100;
      // Enabling regulation after the manual 100% lets its handler replace that with a value from
      // the current heat sink reading, though between 38 and 40 °C the 100% stays.
      AutomaticFanIntensityRegulation.Value = true;
    }
    #endregion


    #region Initialisation

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitOutOfTemperatureRange()
    {
      OutOfTemperatureRange = new ComputedProperty<bool>(ComputeOutOfTemperatureRange)
      {
        Name = "Out Of Temperature Range",
        Tracer = tracer,
      };

      OutOfTemperatureRange.ValueChanged += (previous, outOfRange) => { if (outOfRange) tracer.TraceEvent(TraceEventType.Warning, 0, "Temperature is out of range {0}", temperatureSensor.TurretTemperature.Value);
                                                      };

      // Recompute the range flag whenever the turret reading changes.
      temperatureSensor.TurretTemperature.ValueChanged += (previous, current) => OutOfTemperatureRange.ForceRefresh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitAutomaticFanIntensityRegulation()
    {
      AutomaticFanIntensityRegulation = new ManualProperty<bool>(false)
      {
        Name = "Automatic Fan Intensity Regulation",
        Tracer = tracer,
      };

      AutomaticFanIntensityRegulation.ValueChanged += (previous, enabled) =>
        {
          if(tracer.Switch.ShouldTrace(TraceEventType.Verbose))
            tracer.TraceEvent(TraceEventType.Verbose, 0, "CPU fan regulation {0}", enabled ? "On" : "Off");

          if (enabled)
          {
            temperatureSensor.HeatSinkTemperature.ValueChanged += OnHeatSinkTemperatureChanged;
            // Calling the handler once with the current reading applies regulation at once instead
            // of waiting for the next heat sink change.
            OnHeatSinkTemperatureChanged(temperatureSensor.HeatSinkTemperature.Value, temperatureSensor.HeatSinkTemperature.Value);
          }
          else
            temperatureSensor.HeatSinkTemperature.ValueChanged -= OnHeatSinkTemperatureChanged;
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitFanIntensity()
    {
      // IsValidFanIntensity limits accepted values to 0–100.
      FanIntensity = new ManualProperty<int>
      {
        Name = "Fan Intensity",
        Tracer = tracer,
        ValueVerificationMethod = IsValidFanIntensity,
      };

      // Each accepted intensity is written through to the base board.
      FanIntensity.ValueChanged += (previous, intensity) => {baseBoard.FanIntensity = intensity;
                                              if(tracer.Switch.ShouldTrace(TraceEventType.Verbose))
                                                tracer.TraceEvent(TraceEventType.Verbose, 0, "CPU fan intensity set to {0}%", intensity);};
    }


    /// <summary>Initialisations which must be done after the dependent children have been initialised.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitDependencies()
    {
      // These run after the handlers registered earlier, so the out-of-range warning is traced
      // before the sentinel is updated.
      OutOfTemperatureRange.ValueChanged           += (a, v) => UpdateShutdownSentinel();
      AutomaticFanIntensityRegulation.ValueChanged += (a, v) => UpdateShutdownSentinel();
      FanIntensity.ValueChanged                    += (a, v) => UpdateShutdownSentinel();
    }
    #endregion


    #region Methods

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateShutdownSentinel()
    {
      // A shutdown is armed only when nothing is cooling an out-of-range turret. For example, with
      // regulation off, the fan at 3% and the turret at 85 °C, the timer starts.
      if (OutOfTemperatureRange.Value                 &&
          !AutomaticFanIntensityRegulation.Value      &&
          FanIntensity.Value < 5)
      {
        // A timer already running is kept, so repeated calls don't push back the five-second
        // deadline.
        if (systemOutOfTemperatureRangesSentinel == null)
        {
          tracer.TraceEvent(TraceEventType.Verbose, 0, "SystemOutOfTemperatureRange sentinel scheduled shutdown");
          var t = TimeSpan.FromSeconds(5);
          // A period of -1 ms makes the timer fire once, five seconds from now, on a thread-pool
          // thread.
          systemOutOfTemperatureRangesSentinel = new Timer(OnSentinelElapsed, null, t, TimeSpan.FromMilliseconds(-1));
        }
      }
      else
      {
        if (systemOutOfTemperatureRangesSentinel != null)
        {
          systemOutOfTemperatureRangesSentinel.Dispose();
          tracer.TraceEvent(TraceEventType.Verbose, 0, "SystemOutOfTemperatureRange sentinel cleared shutdown request");
        }
        // Any of the three conditions clearing cancels a pending shutdown.
        systemOutOfTemperatureRangesSentinel = null;
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHeatSinkTemperatureChanged(Temperature previous, Temperature newValue)
    {
      // Below 38 °C the fan stops. Between 38 and 40 °C no branch matches, so the fan keeps its
      // previous value, which avoids toggling near the threshold.
      if (newValue < lowTemperatureRange)
      {
        FanIntensity.Value = 0;
      }
      else if (newValue > fanIntensityMaxTemp)
      {
        FanIntensity.Value = 100;
      }
      else if (newValue >= fanIntensityMinTemp)
      {
        // At 42 °C this gives 1 + (int)(24.75 × 2) = 50%; 40 °C gives 1% and 44 °C gives 100%.
        FanIntensity.Value = 1 + (int)(upperRange * (newValue - fanIntensityMinTemp).Celsius);
      }
    }
    #endregion


    #region ITemperatureManagement and IOverrideable Members

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideParameter(OverrideParams parameter, double value)
    {
      switch (parameter)
      {
        case OverrideParams.AutomaticFanIntensityRegulation:
          // Any nonzero value turns regulation on.
          AutomaticFanIntensityRegulation.Value = Convert.ToBoolean(value);
          break;

        case OverrideParams.FanIntensity:
          // Convert.ToInt32 rounds to nearest with ties to even (2.5 becomes 2), and the result
          // still passes the 0–100 check.
          FanIntensity.Value = Convert.ToInt32(value);
          break;

        case OverrideParams.OutOfTemperatureRangeMaxTemp:
          outOfTemperatureRangeMaxTemp = value;
          // Refreshing applies the new limit at once rather than waiting for the next turret
          // reading.
          OutOfTemperatureRange.ForceRefresh();
          break;
      }
    }


    public ManualProperty<bool>                  AutomaticFanIntensityRegulation { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
    public ManualProperty<int>                   FanIntensity { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
    public ComputedProperty<bool>                OutOfTemperatureRange { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }


    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ComputeOutOfTemperatureRange(bool a)
    {
      // The range is -25 °C to 80 °C unless overridden, and readings exactly on either bound count
      // as in range.
      var maxTemp = outOfTemperatureRangeMaxTemp.HasValue ? Temperature.FromCelsius(outOfTemperatureRangeMaxTemp.Value) : Temperature.FromCelsius(80);

      var minTemp = Temperature.FromCelsius(-25);
      // The range flag uses the turret reading, while fan regulation follows the heat sink.
      var v       = temperatureSensor.TurretTemperature.Value > maxTemp || temperatureSensor.TurretTemperature.Value < minTemp;
      return v;
    }
    #endregion


    #region Utitlities

    /// <summary>
    /// Accepts 0 to 100 inclusive and ignores the previous value.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsValidFanIntensity(int _, int newValue)
      => newValue >= 0 && newValue <= 100;


    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSentinelElapsed(object _)
    {
      tracer.TraceEvent(TraceEventType.Verbose, 0, "SystemOutOfTemperatureRange sentinel shuts the system down");
      // Runs on the timer's thread, five seconds after the sentinel was armed.
      powerManagement.ShutDown();
    }
    #endregion
  }
}
