using System;
using System.Collections.Generic;
using Alrinor.Scanning.Hardware.ExtCam;

namespace Alrinor.Scanning.P20.Kinematic
{
    // The external camera's part of the kinematics (its calibrations and fisheye model).
    public partial class P20KinModuleThreadSafe
    {
        public IEnumerable<ExtCamParams> ExtCamParams
        {
            get { throw new NotImplementedException(); } // the Canon-camera developer fills this
        }

        public ExtCamFisheyeImageOrientation ExtCameraFisheyeModel(OriDirection laserOriDirection, ExtCamParams extCamParams)
        {
            throw new NotImplementedException(); // the Canon-camera developer fills this
        }
    }

    /// <summary>The external camera's fisheye model at an Ori direction.</summary>
    public class ExtCamFisheyeImageOrientation
    {
        public Mathematics.VCamera VCam { get; private set; }

        public Mathematics.Matrix RKin { get; private set; }

        public bool IsCamOriCalib { get; private set; }
    }
}
