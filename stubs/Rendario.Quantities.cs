// Stand-in for the host application's SDK (namespaces Rendario.Common.Quantities and Rendario.Applications.SAL),
// which can't be had here: quantities in SI units and the SAL stage position, written from how src/ calls them.
using System;

namespace Rendario.Common.Quantities
{
    /// <summary>
    /// A length in metres.
    /// </summary>
    [Serializable]
    public struct Length
    {
        public Length(double meters)
        {
            Value = meters;
        }

        public double Value { get; private set; }
    }

    /// <summary>
    /// An angle in radians.
    /// </summary>
    [Serializable]
    public struct Angle
    {
        public Angle(double radians)
        {
            Value = radians;
        }

        public double Value { get; private set; }
    }
}

namespace Rendario.Applications.SAL
{
    using Rendario.Common.Quantities;

    /// <summary>
    /// A stage position; z and t are axes that nothing here reads.
    /// </summary>
    [Serializable]
    public struct Position
    {
        public Position(Length x, Length y, Length z, Angle r, Angle t)
        {
            X = x;
            Y = y;
            R = r;
        }

        public Length X { get; private set; }

        public Length Y { get; private set; }

        public Angle R { get; private set; }
    }
}
