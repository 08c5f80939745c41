using System;
using System.Collections.Generic;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// The kinematic module as the sensor, the cameras and their images use it: the calibration the sensor board
    /// is kept on, the camera parameters and the image corrections.
    /// </summary>
    public interface IPointKinModule
    {
        /// <summary>(temperature [degC], elevation offset [rad], range offset [m], tilt, camera offset from the laser [rad]).</summary>
        Tuple<double, double, double, Tilt, double> GetAllParameters();

        Kinematic.KinParams CorrectionParameters { get; }

        IEnumerable<Hardware.ExtCam.ExtCamParams> ExtCamParams { get; }

        void ImageDebayeringAndRectification(Data.Texture destination, Data.Texture source, bool rectify);

        void ImageColorCorrection(Data.Texture destination, Data.Texture source, Mathematics.Matrix colorMatrix);
    }
}
