using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Alrinor.Scanning.Hardware.ExtCam;
using Alrinor.Scanning.Mathematics;

namespace Alrinor.Scanning.P20.Kinematic
{
    /// <summary>The external camera's part of the kinematics: its calibrations and its fisheye model.</summary>
    public partial class P20KinModuleThreadSafe
    {
        private const string ExtCamParamsFile = "extCamParams.txt";
        private ExtCamParams[] extCamParams;

        /// <summary>
        /// The external cameras' calibrations, from extCamParams.txt in the user's machine configuration, else the factory's:
        /// one per line, "serial;isCamOriCalib;user name;focal length [pixels/rad];omega;phi;kappa [rad]".
        /// </summary>
        public IEnumerable<ExtCamParams> ExtCamParams
        {
            get
            {
                // Parsed once and cached, including the empty result when no file exists. Later
                // changes to the file are not seen.
                if (extCamParams != null) return extCamParams;
                string user = Path.Combine(ScannerEnvironment.Instance.UserMachineConfigFolder, ExtCamParamsFile);
                // The user's file replaces the factory's file as a whole; the two are not merged.
                string path = File.Exists(user) ? user : Path.Combine(ScannerEnvironment.Instance.FactoryMachineConfigFolder, ExtCamParamsFile);
                // Invariant culture, so a decimal point is read whatever the machine's locale.
                Func<string, double> number = text => double.Parse(text, CultureInfo.InvariantCulture);
                // Blank lines are skipped. A line with fewer than seven fields, or a bad number or
                // bool, throws on first access.
                return extCamParams = !File.Exists(path) ? new ExtCamParams[0] : File.ReadAllLines(path).Where(line => line.Trim().Length > 0)
                    .Select(line => line.Split(';'))
                    .Select(f => new ExtCamParams(f[0], bool.Parse(f[1]), f[2], number(f[3]), number(f[4]), number(f[5]), number(f[6]))).ToArray();
            }
        }

        /// <summary>
        /// The external camera with the head at the laser's Ori direction: RKin turns the head's frame by the azimuth into
        /// the scanner's; the camera model carries the calibration's focal length and, when calibrated, its rotation on the
        /// head. Without a calibration there is no camera model.
        /// </summary>
        public ExtCamFisheyeImageOrientation ExtCameraFisheyeModel(OriDirection laserOriDirection, ExtCamParams extCamParams)
        {
            double c = Math.Cos(laserOriDirection.Az.Radian), s = Math.Sin(laserOriDirection.Az.Radian);
            // Rotation about z by the head's azimuth.
            var rKin = new Matrix(new[,] { { c, -s, 0 }, { s, c, 0 }, { 0, 0, 1.0 } });
            // Without a calibration the model has no camera and is not orientation-calibrated.
            if (extCamParams == null) return new ExtCamFisheyeImageOrientation(null, rKin, false);
            bool oriented = extCamParams.IsCamOriCalib;
            // Without an orientation calibration the rotation angles are zero and only the focal
            // length is used.
            var camera = new VCamera(extCamParams.FocalLength, oriented ? extCamParams.Omega : 0, oriented ? extCamParams.Phi : 0, oriented ? extCamParams.Kappa : 0);
            return new ExtCamFisheyeImageOrientation(camera, rKin, oriented);
        }
    }

    /// <summary>The external camera's fisheye model at an Ori direction.</summary>
    public class ExtCamFisheyeImageOrientation
    {
        public ExtCamFisheyeImageOrientation(VCamera vCam, Matrix rKin, bool isCamOriCalib)
        {
            VCam = vCam;
            RKin = rKin;
            IsCamOriCalib = isCamOriCalib;
        }

        public VCamera VCam { get; private set; }

        public Matrix RKin { get; private set; }

        public bool IsCamOriCalib { get; private set; }
    }
}
