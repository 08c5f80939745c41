using System;
using System.ServiceModel;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.Hardware.ExtCam;
using Alrinor.Scanning.Measurement;
using Alrinor.Scanning.P20.Display;
using Alrinor.Scanning.P20.ExtCam;
using Alrinor.Scanning.P20.Kinematic;
using Alrinor.Scanning.P20.Lancero;
using Alrinor.Scanning.P20.Sensor;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// The plug-in's start: the host creates it, and it creates the sensor control's parts in the order
    /// their constructors need, joins them and hands them to the host through the framework's interfaces.
    /// </summary>
    public class P20SensorPlugin : IDisposable
    {
        private readonly Accelerometer accelerometer;
        private readonly IProcMan procMan;
        private readonly PowerManagementBase powerManagement;
        private readonly PXXBluetoothManager bluetooth;
        private readonly PxxGeoCom geoCom;
        private readonly P20Sensor sensor;
        private readonly P20SensorStream sensorStream;
        private readonly CanonExtCameraMsg canonCamera;
        private readonly ExtCamera extCamera;

        /// <summary>The host hands in the PCIe driver and the internal camera's driver.</summary>
        public P20SensorPlugin(ILanceroDriver lancero, IVectorCamera vectorCamera)
        {
            try
            {
                BaseBoard = new P20BaseBoard();
                UserInterface = new UserInterface(BaseBoard);
                LaserPlummet = new LaserPlummet(BaseBoard);
                accelerometer = new Accelerometer(BaseBoard);
                procMan = ProcmanFactory.Create();
                Licensing = new LicenseManagement.LicenseManagement(BaseBoard, procMan);
                // One thread-safe wrapper serves as both the licence and the feature manager.
                var licence = new LicenseManagement.LicenseManagementThreadSafe(Licensing);
                LicenseManager = licence;
                FeatureManager = licence;
                // the P30 family: the scanner types of HDSP30, HDSP40 and HDSP50 licences
                var scannerType = LicenseManager.ScannerType;
                // The power management type depends on the licence's scanner type, so licensing
                // has to be built before this line.
                powerManagement = scannerType == ScannerType.HDS7000 || scannerType == ScannerType.HDS7100 || scannerType == ScannerType.HDS7000FA
                    ? (PowerManagementBase)new P30PowerManagement(BaseBoard) : new P20PowerManagement(BaseBoard);
                bluetooth = new PXXBluetoothManager(LicenseManager, BaseBoard);
                // Initialize catches and traces its own failures, so a missing Bluetooth module
                // does not abort the plug-in's construction.
                bluetooth.Initialize(P20.Bluetooth.BluetoothComm.DefaultComPortNr);

                // the sensor board on COM2 and the parts over it; the kinematics follow the turret's temperature and the tilt
                geoCom = new PxxGeoCom(2);
                KinModule = new P20KinModuleThreadSafe();
                sensor = new P20Sensor(geoCom, KinModule, FeatureManager, LicenseManager);
                // This subscribes before Open, so any raise while the sensor opens reaches the
                // feature manager.
                sensor.AngleRingBoardTypesAvailable += FeatureManager.AngleRingBoardTypeAvailableEventHandler;
                sensor.Open();
                MotorControl = new MotorControl(sensor);
                AngleSensor = new AngleSensor(sensor);
                TimeBase = new P20TimeBase();
                TiltSensor = new TiltSensor(sensor, TimeBase, AngleSensor);
                KinModule.TiltSensor = TiltSensor;
                PpsControl = new PpsControl(sensor);
                TemperatureSensor = new TemperatureSensor(sensor, BaseBoard);
                // This seeds the current turret temperature so the kinematics have a value before
                // the first change arrives; the handler below keeps it current after that.
                KinModule.Temperature = TemperatureSensor.TurretTemperature.Value;
                TemperatureSensor.TurretTemperature.ValueChanged += (previous, current) => KinModule.Temperature = current;
                TemperatureManagement = new TemperatureManagement(BaseBoard, TemperatureSensor, PowerManagement);

                // the cameras: the internal one through its driver, the Canon camera through its SDK
                ImageGrabber = new P20ImageGrabber(vectorCamera, KinModule, new DebugManager(), FeatureManager);
                canonCamera = new CanonExtCameraMsg();
                extCamera = new ExtCamera(canonCamera, KinModule);
                // the sensor control over them, with the scan data from the PCIe driver the host hands in
                sensorStream = new P20SensorStream(lancero, geoCom);
                SensorControl = new P20SensorControl(sensor, sensorStream, ImageGrabber, KinModule, TimeBase, LicenseManager, FeatureManager, TiltSensor, AngleSensor,
                    PowerManagement, extCamera);

                // the display, the touch panel and the assembly (service) façade over the parts above
                DisplayControl = new DisplayControl();
                var touchPanel = new P20TouchPanel();
                TouchPanel = touchPanel;
                AssemblySensorControl = new AssemblySensorControl(sensor, KinModule, BaseBoard, PowerManagement, TemperatureManagement, (P20SensorControl)SensorControl,
                    touchPanel, procMan);
            }
            catch
            {
                // Dispose runs on a partly built object here, so every field it touches may still
                // be null; the null-conditional calls there allow for that.
                Dispose();   // what was opened, for a retry
                throw;
            }
        }

        public IP20BaseBoard BaseBoard { get; private set; }

        public IP20UserInterface UserInterface { get; private set; }

        public ILaserPlummet LaserPlummet { get; private set; }

        public I20Accelerometer Accelerometer
        {
            get { return accelerometer; }
        }

        /// <summary>
        /// The same accelerometer object is also exposed as the upside-down detector.
        /// </summary>
        public IUpsideDownDetector UpsideDownDetector
        {
            get { return accelerometer; }
        }

        public ILicenseManager LicenseManager { get; private set; }

        public IFeatureManager FeatureManager { get; private set; }

        /// <summary>The licence manager itself, for the key clearing the interfaces do not offer.</summary>
        public LicenseManagement.LicenseManagement Licensing { get; private set; }

        public IPowerManagement PowerManagement
        {
            get { return powerManagement; }
        }

        public IBluetoothManager Bluetooth
        {
            get { return bluetooth; }
        }

        public ISensor Sensor
        {
            get { return sensor; }
        }

        public P20KinModuleThreadSafe KinModule { get; private set; }

        public IMotorControl MotorControl { get; private set; }

        public IAngleSensor AngleSensor { get; private set; }

        public ITimeBase TimeBase { get; private set; }

        public ITiltSensor TiltSensor { get; private set; }

        public IPpsControl PpsControl { get; private set; }

        public ITemperatureSensor TemperatureSensor { get; private set; }

        public ITemperatureManagement TemperatureManagement { get; private set; }

        public ISensorControl SensorControl { get; private set; }

        public IDisplayControl DisplayControl { get; private set; }

        public ITouchPanel TouchPanel { get; private set; }

        /// <summary>The assembly (production and service) façade; its contract can not name the project's KinParams.</summary>
        public AssemblySensorControl AssemblySensorControl { get; private set; }

        public IImageGrabber ImageGrabber { get; private set; }

        public IExtCamera ExtCamera
        {
            get { return extCamera; }
        }

        /// <summary>
        /// Disposes in roughly reverse order of use: temperature monitoring stops first, then the
        /// cameras, the scan stream and the sensor. The base board goes last, through power
        /// management when that exists.
        /// </summary>
        public void Dispose()
        {
            AssemblySensorControl?.StopTemperatureMonitoring();
            extCamera?.Dispose();
            canonCamera?.Dispose();
            sensorStream?.Dispose();
            sensor?.Dispose();
            bluetooth?.Dispose();
            // procMan may be a WCF channel; Abort ends it at once and, unlike Close, does not
            // throw on a faulted channel.
            var channel = procMan as ICommunicationObject;
            if (channel != null) channel.Abort();
            accelerometer?.Dispose();
            ((IDisposable)powerManagement ?? BaseBoard)?.Dispose();   // and with it the base board
        }
    }
}
