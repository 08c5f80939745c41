using System;

namespace Alrinor.Scanning.P20
{
    public class P20SensorControlHelper
    {
        #region public methods
        public static OriWindow CropOriWindow(OriWindow windowOri, int numEl, bool targetAllDoubleScan = false)
        {
            // OF AUT does not crop the startOri and stopOri of window scan.  The P20 does.  Cropped ori to keep window within top of 90d and bottom of -55d (and end elevation +ve to 90d)

            Angle deltaEl = windowOri.DeltaEl / (numEl - 1);

            OriWindow windF1 = windowOri.Center.Face == Face.face_1 ? windowOri :
                new OriWindow(windowOri.Center.OppositeFace(),  windowOri.DeltaAz, windowOri.DeltaEl);    // guarantee face1

            Angle elTop = windF1.Top.SignedCircle;
            // The top limit is 90° less half a step, so the top line stays under the zenith. For
            // example, 10 lines over 45° give 5° steps and a top of at most 87.5°.
            Angle cropTop = Angle.FromRadian(Math.Min(elTop.Radian, (Angle.FromDegree(90) - deltaEl / 2).UnsignedCircle.Radian));

            Angle elBot = windF1.Bottom.SignedCircle;
            Angle cropBot = Angle.FromRadian(Math.Max(elBot.Radian, Angle.FromDegree(-55).SignedCircle.Radian));

            Angle deltaElAdj = cropTop - cropBot;
            Angle cropCenter = cropBot + deltaElAdj / 2;

            Angle cropAz = Angle.FromRadian(Math.Min(windowOri.DeltaAz.Radian, targetAllDoubleScan ? Angle.FromDegree(720 - 0.000001).Radian : Angle.FromDegree(360 - 0.000001).Radian));  // P20 max az deltaAz is currently 360 or 720

            // The centre is built on face 1 and flipped back only if the caller gave face 2.
            OriDirection centrCrop = new OriDirection(windF1.Center.Az, cropCenter);
            if (windowOri.Center.Face == Face.face_2)
                centrCrop = centrCrop.OppositeFace();   // set face as given

            return new OriWindow(centrCrop, cropAz, deltaElAdj);
        }

        #endregion
    }
}
