using System;

namespace Alrinor.Scanning.P20.Kinematic
{
    // The internal camera's part of the kinematics (image positions, pinhole model, image corrections).
    public partial class P20KinModuleThreadSafe
    {
        public Control.ImagePosition[] GetImagePositions(SensorWindow window)
        {
            throw new NotImplementedException(); // the imaging developer fills this
        }

        public Tuple<Mathematics.ExteriorOrientation, Mathematics.InteriorOrientation> CameraPinholeModel(SensorDirection center, Face face, int width, int height)
        {
            throw new NotImplementedException(); // the imaging developer fills this
        }

        public void ImageDebayeringAndRectification(Data.Texture destination, Data.Texture source, bool rectify)
        {
            throw new NotImplementedException(); // the imaging developer fills this
        }

        public void ImageColorCorrection(Data.Texture destination, Data.Texture source, Mathematics.Matrix colorMatrix)
        {
            throw new NotImplementedException(); // the imaging developer fills this
        }
    }
}
