/*
 * Indexes receiver points A to F from 0; MaxPoints equals 6.
 */
namespace Alrinor.Scanning.P20
{
    public enum RcvPointId
    {
        PointA = 0,
        PointB,
        PointC,
        PointD,
        PointE,
        PointF,
        MaxPoints
    }
}
