// Stand-in for the host application's SDK (namespaces Rendario.Applications.Perseus.Base.* and
// Rendario.Applications.Common), which can't be had here, written from how src/ calls them.
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Base.Types
{
    [Serializable]
    public struct Length
    {
        private double meters;

        public static Length FromMeters(double meters)
        {
            return new Length { meters = meters };
        }

        public double Meters
        {
            get { return meters; }
        }

        public static Length operator +(Length left, Length right)
        {
            return FromMeters(left.meters + right.meters);
        }

        public static Length operator -(Length left, Length right)
        {
            return FromMeters(left.meters - right.meters);
        }

        public static Length operator /(Length length, double divisor)
        {
            return FromMeters(length.meters / divisor);
        }

        public static bool operator <(Length left, Length right)
        {
            return left.meters < right.meters;
        }

        public static bool operator >(Length left, Length right)
        {
            return left.meters > right.meters;
        }
    }

    [Serializable]
    public struct Angle
    {
        public static readonly Angle Empty = FromDegrees(0.0);

        private double degrees;

        public static Angle FromDegrees(double degrees)
        {
            return new Angle { degrees = degrees };
        }

        public double Degrees
        {
            get { return degrees; }
        }
    }

    /// <summary>
    /// A stage position; z, t and b are axes that nothing here reads.
    /// </summary>
    [Serializable]
    public struct Position
    {
        public Position(Length? x, Length? y, Length? z, Angle? r, Angle? t, Angle? b)
        {
            X = x;
            Y = y;
            R = r;
        }

        public Length? X { get; private set; }

        public Length? Y { get; private set; }

        public Angle? R { get; private set; }
    }

    /// <summary>
    /// A rectangle by its centre and size; y grows upwards, so Top is above Bottom.
    /// </summary>
    [Serializable]
    public class FovRectangle
    {
        private Length centerX, centerY, width, height;

        public FovRectangle()
        {
        }

        public FovRectangle(Length centerX, Length centerY, Length width, Length height)
        {
            this.centerX = centerX;
            this.centerY = centerY;
            this.width = width;
            this.height = height;
        }

        public Rendario.Types.Length Left
        {
            get { return InMeters(centerX - width / 2); }
        }

        public Rendario.Types.Length Right
        {
            get { return InMeters(centerX + width / 2); }
        }

        public Rendario.Types.Length Top
        {
            get { return InMeters(centerY + height / 2); }
        }

        public Rendario.Types.Length Bottom
        {
            get { return InMeters(centerY - height / 2); }
        }

        private static Rendario.Types.Length InMeters(Length length)
        {
            return new Rendario.Types.Length(length.Meters, LinearUnit.Meters);
        }
    }
}

namespace Rendario.Applications.Perseus.Base.Interfaces.Extensions
{
    using Rendario.Applications.Perseus.Base.Types;

    public static class FovRectangleFactory
    {
        /// <summary>
        /// The smallest rectangle that holds all the points.
        /// </summary>
        public static FovRectangle Create(PointLength[] points)
        {
            var xs = points.Select(p => p.X.Meters).ToArray();
            var ys = points.Select(p => p.Y.Meters).ToArray();
            return Create(xs.Min(), ys.Min(), xs.Max(), ys.Max());
        }

        public static FovRectangle Create(PointLength center, SizeLength size)
        {
            var halfWidth = size.Width.Meters / 2;
            var halfHeight = size.Height.Meters / 2;
            return Create(center.X.Meters - halfWidth, center.Y.Meters - halfHeight, center.X.Meters + halfWidth, center.Y.Meters + halfHeight);
        }

        private static FovRectangle Create(double left, double bottom, double right, double top)
        {
            return new FovRectangle(Length.FromMeters((left + right) / 2), Length.FromMeters((bottom + top) / 2),
                                    Length.FromMeters(right - left), Length.FromMeters(top - bottom));
        }
    }
}

namespace Rendario.Applications.Common
{
    /// <summary>
    /// The six values of a matrix, as a data contract.
    /// </summary>
    [DataContract]
    public class SerializableMatrix
    {
        [DataMember]
        public double M11 { get; set; }
        [DataMember]
        public double M12 { get; set; }
        [DataMember]
        public double M21 { get; set; }
        [DataMember]
        public double M22 { get; set; }
        [DataMember]
        public double OffsetX { get; set; }
        [DataMember]
        public double OffsetY { get; set; }

        public static implicit operator SerializableMatrix(Matrix? matrix)
        {
            if (matrix == null)
                return null;
            var m = matrix.Value;
            return new SerializableMatrix { M11 = m.M11, M12 = m.M12, M21 = m.M21, M22 = m.M22, OffsetX = m.OffsetX, OffsetY = m.OffsetY };
        }

        public static explicit operator Matrix(SerializableMatrix matrix)
        {
            return new Matrix(matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.OffsetX, matrix.OffsetY);
        }
    }
}
