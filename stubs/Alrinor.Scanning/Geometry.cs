// Stand-in for the framework's geometry values. Angles are in radians.
// Sensor coordinates: azimuth, and elevation above the horizon in [-pi/2, pi/2], seen from face 1 or face 2.
// Ori (motor) coordinates: azimuth and elevation angles of the axes; the elevation runs the whole circle,
// face 1 where cos(El) >= 0, face 2 beyond the zenith (El in (pi/2, 3pi/2)); the same point is seen from the
// other face at (Az + pi, pi - El).
using System;

namespace Alrinor.Scanning
{
    public struct Angle
    {
        private readonly double radian;

        private Angle(double radian)
        {
            this.radian = radian;
        }

        public static Angle FromRadian(double radian) { return new Angle(radian); }

        public static Angle FromDegree(double degree) { return new Angle(degree * Math.PI / 180); }

        public double Radian { get { return radian; } }

        /// <summary>Normalised to [0, 2pi).</summary>
        public Angle UnsignedCircle
        {
            get { return new Angle(Mathematics.AngleHelper.ConvertToUnsignedRadian(radian)); }
        }

        /// <summary>Normalised to (-pi, pi].</summary>
        public Angle SignedCircle
        {
            get
            {
                double r = UnsignedCircle.radian;
                return new Angle(r > Math.PI ? r - 2 * Math.PI : r);
            }
        }

        public static Angle operator +(Angle a, Angle b) { return new Angle(a.radian + b.radian); }

        public static Angle operator -(Angle a, Angle b) { return new Angle(a.radian - b.radian); }

        public static Angle operator /(Angle a, int divisor) { return new Angle(a.radian / divisor); }

        public override string ToString() { return string.Format("{0:F5} deg", radian * 180 / Math.PI); }
    }

    public struct Distance
    {
        private readonly double meters;

        private Distance(double meters)
        {
            this.meters = meters;
        }

        public static Distance FromMeters(double meters) { return new Distance(meters); }

        public double Meters { get { return meters; } }

        public override string ToString() { return string.Format("{0:F4} m", meters); }
    }

    public enum Face { Face1 = 0, Face2 = 1, face_1 = 0, face_2 = 1, Frontside = 0, Backside = 1 }

    public class SensorDirection
    {
        public SensorDirection(double az, double el)
        {
            Az = az;
            El = el;
        }

        public SensorDirection(Angle az, Angle el) : this(az.Radian, el.Radian)
        {
        }

        public double Az { get; private set; }

        public double El { get; private set; }

        public override string ToString() { return string.Format("(Az {0}, El {1})", Angle.FromRadian(Az), Angle.FromRadian(El)); }
    }

    public class SensorWindow
    {
        public SensorWindow(SensorDirection center, double deltaAz, double deltaEl)
        {
            Center = center;
            DeltaAz = deltaAz;
            DeltaEl = deltaEl;
        }

        public SensorDirection Center { get; private set; }

        public double DeltaAz { get; private set; }

        public double DeltaEl { get; private set; }
    }

    public class SensorVector
    {
        public SensorVector(SensorDirection direction, double distance)
        {
            Direction = direction;
            Distance = distance;
        }

        public static SensorVector FromAzElDist(double az, double el, double distance)
        {
            return new SensorVector(new SensorDirection(az, el), distance);
        }

        public SensorDirection Direction { get; private set; }

        public double Distance { get; private set; }
    }

    public class OriDirection
    {
        public OriDirection(Angle az, Angle el)
        {
            Az = az;
            El = el;
        }

        public Angle Az { get; private set; }

        public Angle El { get; private set; }

        public Face Face
        {
            get { return Math.Cos(El.Radian) >= 0 ? Face.Face1 : Face.Face2; }
        }

        /// <summary>The same point seen from the other face.</summary>
        public OriDirection OppositeFace()
        {
            return new OriDirection((Az + Angle.FromRadian(Math.PI)).UnsignedCircle, (Angle.FromRadian(Math.PI) - El).UnsignedCircle);
        }

        public override string ToString() { return string.Format("(Az {0}, El {1})", Az, El); }
    }

    public class OriWindow
    {
        public OriWindow(OriDirection center, Angle deltaAz, Angle deltaEl)
        {
            Center = center;
            DeltaAz = deltaAz;
            DeltaEl = deltaEl;
        }

        public OriDirection Center { get; private set; }

        public Angle DeltaAz { get; private set; }

        public Angle DeltaEl { get; private set; }

        public Angle Top { get { return Center.El + DeltaEl / 2; } }

        public Angle Bottom { get { return Center.El - DeltaEl / 2; } }

        public override string ToString() { return string.Format("(Center {0}, DeltaAz {1}, DeltaEl {2})", Center, DeltaAz, DeltaEl); }
    }

    public class OriVector
    {
        private OriVector(OriDirection direction, Distance range)
        {
            Direction = direction;
            Range = range;
        }

        public static OriVector FromDirectionAndRange(OriDirection direction, Distance range)
        {
            return new OriVector(direction, range);
        }

        public OriDirection Direction { get; private set; }

        public Distance Range { get; private set; }
    }

    public class AngleSpan
    {
        private AngleSpan(Angle center, Angle span)
        {
            Center = center;
            Span = span;
        }

        public static AngleSpan FromCenterAndSpan(Angle center, Angle span)
        {
            return new AngleSpan(center, span);
        }

        public Angle Center { get; private set; }

        public Angle Span { get; private set; }

        /// <summary>Whether two intervals overlap on the circle (mod 2pi).</summary>
        public static bool HasCircleOverlap(AngleSpan a, AngleSpan b)
        {
            double distance = Math.Abs((a.Center - b.Center).SignedCircle.Radian);
            return Math.Abs(a.Span.Radian) / 2 + Math.Abs(b.Span.Radian) / 2 >= distance
                || Math.Abs(a.Span.Radian) >= 2 * Math.PI || Math.Abs(b.Span.Radian) >= 2 * Math.PI;
        }
    }

    public class AngularResolution
    {
        public AngularResolution(Distance spacing, Distance atRange)
        {
            Spacing = spacing;
            AtRange = atRange;
        }

        public Distance Spacing { get; private set; }

        public Distance AtRange { get; private set; }
    }

    public class AngularVelocity
    {
        public AngularVelocity(Angle velocity)
        {
            Velocity = velocity;
        }

        /// <summary>Per second.</summary>
        public Angle Velocity { get; private set; }
    }

    public struct Temperature : IEquatable<Temperature>
    {
        private readonly double celsius;

        private Temperature(double celsius)
        {
            this.celsius = celsius;
        }

        public static Temperature FromCelsius(double celsius) { return new Temperature(celsius); }

        public double Celsius { get { return celsius; } }

        public static Temperature operator -(Temperature a, Temperature b) { return new Temperature(a.celsius - b.celsius); }

        public static bool operator <(Temperature a, Temperature b) { return a.celsius < b.celsius; }

        public static bool operator >(Temperature a, Temperature b) { return a.celsius > b.celsius; }

        public static bool operator <=(Temperature a, Temperature b) { return a.celsius <= b.celsius; }

        public static bool operator >=(Temperature a, Temperature b) { return a.celsius >= b.celsius; }

        public bool Equals(Temperature other) { return celsius.Equals(other.celsius); }

        public override bool Equals(object obj) { return obj is Temperature && Equals((Temperature)obj); }

        public override int GetHashCode() { return celsius.GetHashCode(); }

        public override string ToString() { return string.Format("{0:F2} degC", celsius); }
    }

    /// <summary>The instrument's tilt: inclinations along and across the line of sight at an azimuth.</summary>
    public class Tilt
    {
        public enum Statuses { Valid = 0, FovExceeded = 1, Invalid = 2, Ok = 0, Warning = 1, Error = 2 }

        private static readonly Tilt outOfRange = new Tilt(Statuses.FovExceeded, 0, 0, 0, 0);

        public Tilt(Statuses status, long timeStamp, double inclinationLongitudinal, double inclinationCross, double azimuth)
        {
            Status = status;
            TimeStamp = timeStamp;
            InclinationLongitudinal = inclinationLongitudinal;
            InclinationCross = inclinationCross;
            Azimuth = azimuth;
        }

        /// <summary>No tilt correction.</summary>
        public static Tilt OutOfRange { get { return outOfRange; } }

        public Statuses Status { get; private set; }

        public long TimeStamp { get; private set; }

        public double InclinationLongitudinal { get; private set; }

        public double InclinationCross { get; private set; }

        public double Azimuth { get; private set; }

        public bool Valid { get { return Status == Statuses.Valid; } }

        /// <summary>Same status and values, whenever measured.</summary>
        public override bool Equals(object obj)
        {
            var other = obj as Tilt;
            return other != null && other.Status == Status && other.InclinationLongitudinal == InclinationLongitudinal
                && other.InclinationCross == InclinationCross && other.Azimuth == Azimuth;
        }

        public override int GetHashCode()
        {
            return InclinationLongitudinal.GetHashCode() ^ InclinationCross.GetHashCode() ^ (int)Status;
        }

        public override string ToString()
        {
            return string.Format("Tilt {0} (L {1:E3}, C {2:E3} rad at Az {3:F4})", Status, InclinationLongitudinal, InclinationCross, Azimuth);
        }
    }
}
