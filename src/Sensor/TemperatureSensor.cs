/*
 * Exposes two temperatures as polled properties that refresh every ten seconds. One reads the
 * board sensor and the other reads the base board's heat sink value, each converted from Celsius
 * into a Temperature. Both properties log through one shared trace source. Consumers such as the
 * temperature manager react to their ValueChanged events instead of calling the read methods
 * themselves.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Hardware;

namespace Alrinor.Scanning.P20.Sensor
{
  public class TemperatureSensor : ITemperatureSensor
  {
    private readonly ISensor                            sensor;
    private readonly IP20BaseBoard                      baseBoard;
    private readonly TraceSource                        tracer = new TraceSource("TEMPSENS");

    #region Construction
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TemperatureSensor(ISensor sensor, IP20BaseBoard baseBoard)
    {
      this.sensor = sensor;
      this.baseBoard = baseBoard;

      // The read methods ignore the Temperature argument PolledProperty hands them and return a
      // fresh reading each time.
      TurretTemperature = new PolledProperty<Temperature>(TimeSpan.FromSeconds(10), ReadTurretTemperature) { Name = "Turret Temperature", Tracer = tracer };
      HeatSinkTemperature = new PolledProperty<Temperature>(TimeSpan.FromSeconds(10), ReadHeatSinkTemperature) { Name = "Heatsink Temperature", Tracer = tracer };
    }
    #endregion


    #region Properties

    public PolledProperty<Temperature> TurretTemperature { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
    public PolledProperty<Temperature> HeatSinkTemperature { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
    #endregion


    #region Methods

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Temperature ReadTurretTemperature(Temperature _)
      => Temperature.FromCelsius(sensor.GetTemperature(TemperatureSensorTypes.Board));
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Temperature ReadHeatSinkTemperature(Temperature _) { return Temperature.FromCelsius(baseBoard.HeatSinkTemperature); }
    #endregion

  }
}
