// Stand-in for the external camera: a Canon EOS body with a fisheye lens on the scanner's USB port, driven through
// the EDSDK stand-in (EDSDKLib). It keeps its properties (mode dial, shutter speed, where pictures go, live-view
// output), takes JPEG pictures of the synthetic scene with the exposure set, gives live-view frames, and can be
// plugged in and out. Tv codes are Canon's: 0x38 is 1 s, each 8 one stop, +3 and +5 the thirds between.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Alrinor.Scanning.Devices
{
    public class CanonCameraDevice
    {
        public const uint PropSaveTo = 0x0B, PropAEMode = 0x400, PropTv = 0x406, PropEvfOutputDevice = 0x500;
        public const uint ModeProgram = 0, ModeManual = 3, SaveToHost = 2, EvfToPc = 2;
        public const int PictureWidth = 1920, PictureHeight = 1280, LiveWidth = 480, LiveHeight = 320;

        /// <summary>The shutter speed the camera chooses itself outside manual mode, and the one a grey card needs.</summary>
        public static readonly TimeSpan AutoExposure = TimeSpan.FromMilliseconds(8);

        /// <summary>The one camera on the port.</summary>
        public static readonly CanonCameraDevice Camera = new CanonCameraDevice();

        private readonly Dictionary<uint, uint> properties = new Dictionary<uint, uint>();

        public CanonCameraDevice()
        {
            Model = "Canon EOS 80D";
            Serial = "083021001234";
            Connected = true;
            properties[PropSaveTo] = 1;
            properties[PropAEMode] = ModeManual;
            properties[PropTv] = 0x70;
            properties[PropEvfOutputDevice] = 1;
        }

        /// <summary>The camera was plugged in (true) or out (false).</summary>
        public event Action<bool> ConnectionChanged;

        /// <summary>A property changed (its id).</summary>
        public event Action<uint> PropertyChanged;

        public string Model { get; set; }
        public string Serial { get; set; }
        public bool Connected { get; private set; }

        /// <summary>Shots fail (focus not found, no card) while set.</summary>
        public bool CaptureFails { get; set; }

        /// <summary>Picture transfers break off (a USB bus error) while set.</summary>
        public bool TransferFails { get; set; }

        /// <summary>The camera answers the shutter command only once the picture was handed over, while set.</summary>
        public bool AnswersAfterTransfer { get; set; }

        public int PicturesTaken { get; private set; }

        /// <summary>Where the lens looks (the host joins it to the head); the horizon at azimuth 0 unless set.</summary>
        public Func<SensorDirection> Direction { get; set; }

        /// <summary>Sits on the sensor's head, looking out level at the head's azimuth.</summary>
        public void MountOn(SensorBoardDevice board)
        {
            Direction = () =>
            {
                double az, el;
                board.GetAngles(out az, out el);
                return new SensorDirection(az, 0);
            };
        }

        /// <summary>The shutter speeds of the dial: 30 s to 1/8000 s in thirds of a stop.</summary>
        public static IEnumerable<uint> TvCodes
        {
            get { return Enumerable.Range(0x10, 0xA0 - 0x10 + 1).Where(c => c % 8 == 0 || c % 8 == 3 || c % 8 == 5).Select(c => (uint)c); }
        }

        public static TimeSpan TvExposure(uint code)
        {
            // Exact powers of two, unlike the speeds the camera marks: 0x70 gives 7 stops, 1/128
            // s, where the dial reads 1/125, and 0x10 gives 32 s, where it reads 30 s.
            double stops = (int)(code / 8) - 7 + (code % 8 == 3 ? 1 / 3.0 : code % 8 == 5 ? 2 / 3.0 : 0);
            return TimeSpan.FromTicks((long)(TimeSpan.TicksPerSecond * Math.Pow(2, -stops)));
        }

        public uint? this[uint propertyId]
        {
            get
            {
                lock (properties) return properties.ContainsKey(propertyId) ? properties[propertyId] : (uint?)null;
            }
        }

        /// <summary>Sets a property as the SDK or the mode dial does; false for a value the camera does not take.</summary>
        public bool Set(uint propertyId, uint value)
        {
            lock (properties)
            {
                if (!properties.ContainsKey(propertyId) || (propertyId == PropTv && !TvCodes.Contains(value))) return false;
                if (properties[propertyId] == value) return true;
                properties[propertyId] = value;
            }
            var changed = PropertyChanged;
            if (changed != null) changed(propertyId);
            return true;
        }

        public void PlugIn()
        {
            Plug(true);
        }

        public void Unplug()
        {
            Plug(false);
        }

        /// <summary>The exposure of the next shot: the Tv set in manual mode, else the camera's own.</summary>
        public TimeSpan Exposure
        {
            // Outside manual mode this stub always exposes for 8 ms, whereas the camera meters the
            // scene and picks its own speed.
            get { return this[PropAEMode] == ModeManual ? TvExposure(this[PropTv].Value) : AutoExposure; }
        }

        /// <summary>Exposes and develops a picture (JPEG).</summary>
        public byte[] Shoot()
        {
            var exposure = Exposure;
            Thread.Sleep(exposure);
            PicturesTaken++;
            return Render(PictureWidth, PictureHeight, exposure);
        }

        public byte[] LiveFrame()
        {
            return Render(LiveWidth, LiveHeight, AutoExposure);
        }

        private byte[] Render(int width, int height, TimeSpan exposure)
        {
            var direction = Direction != null ? Direction() : new SensorDirection(0, 0);
            var rgb = SyntheticScene.Render(direction.Az, direction.El, 0, width / Math.PI, 0, true, width, height);
            return SyntheticScene.Jpeg(rgb, width, height, exposure.TotalMilliseconds / AutoExposure.TotalMilliseconds);
        }

        private void Plug(bool connected)
        {
            if (Connected == connected) return;
            Connected = connected;
            var changed = ConnectionChanged;
            if (changed != null) changed(connected);
        }
    }
}
