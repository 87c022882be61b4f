// Stand-in for the host application's SDK (namespace Rendario.Types), which can't be had here:
// lengths and angles with their units, written from how src/ calls them.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rendario.Types
{
    /// <summary>
    /// A unit: its symbol and how many base units (metres, degrees) one of it is.
    /// </summary>
    [Serializable]
    public abstract class Unit
    {
        protected Unit(string symbol, double factor)
        {
            Symbol = symbol;
            Factor = factor;
        }

        public string Symbol { get; private set; }

        public double Factor { get; private set; }

        /// <summary>
        /// Reads "12.5", "12.5 mm" or "12.5mm": the number, and the unit of the given ones (null where the text has none).
        /// </summary>
        internal static double Parse<T>(string text, T[] units, out T unit) where T : Unit
        {
            var match = Regex.Match(text.Trim(), @"^(.+?)\s*([a-z]*)$");
            var symbol = match.Groups[2].Value;
            unit = symbol.Length == 0 ? null : units.FirstOrDefault(u => u.Symbol == symbol);
            if (symbol.Length > 0 && unit == null)
                throw new FormatException("Unknown unit '" + symbol + "'.");
            return double.Parse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    [Serializable]
    public class LinearUnit : Unit
    {
        public static readonly LinearUnit Meters = new LinearUnit("m", 1.0);
        public static readonly LinearUnit Millimeters = new LinearUnit("mm", 1e-3);
        public static readonly LinearUnit Micrometers = new LinearUnit("um", 1e-6);
        public static readonly LinearUnit Nanometers = new LinearUnit("nm", 1e-9);
        internal static readonly LinearUnit[] All = { Meters, Millimeters, Micrometers, Nanometers };

        private LinearUnit(string symbol, double meters)
            : base(symbol, meters)
        {
        }
    }

    [Serializable]
    public class AngleUnit : Unit
    {
        public static readonly AngleUnit Degrees = new AngleUnit("deg", 1.0);
        public static readonly AngleUnit Radians = new AngleUnit("rad", 180.0 / Math.PI);
        internal static readonly AngleUnit[] All = { Degrees, Radians };

        private AngleUnit(string symbol, double degrees)
            : base(symbol, degrees)
        {
        }
    }

    /// <summary>
    /// A value in a unit.
    /// </summary>
    [Serializable]
    public abstract class Quantity<TUnit> where TUnit : Unit
    {
        protected Quantity(double value, TUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; private set; }

        public TUnit Unit { get; private set; }

        /// <summary>
        /// The value in metres or degrees.
        /// </summary>
        protected double InBaseUnits
        {
            get { return Value * Unit.Factor; }
        }
    }

    [Serializable]
    public class Length : Quantity<LinearUnit>
    {
        public Length(double value, LinearUnit unit)
            : base(value, unit)
        {
        }

        public double Meters
        {
            get { return InBaseUnits; }
        }

        public static void ParseForValueAndUnit(string text, out double value, out LinearUnit unit)
        {
            value = Types.Unit.Parse(text, LinearUnit.All, out unit);
        }

        public static Length operator +(Length left, Length right)
        {
            return new Length(left.Value + right.Meters / left.Unit.Factor, left.Unit);
        }

        public static Length operator -(Length left, Length right)
        {
            return left + right * -1.0;
        }

        public static Length operator *(Length length, double factor)
        {
            return new Length(length.Value * factor, length.Unit);
        }

        public static Length operator /(Length length, double divisor)
        {
            return length * (1.0 / divisor);
        }
    }

    [Serializable]
    public class Angle : Quantity<AngleUnit>
    {
        public Angle(double value, AngleUnit unit)
            : base(value, unit)
        {
        }

        public double Degrees
        {
            get { return InBaseUnits; }
        }

        public static void ParseForValueAndUnit(string text, out double value, out AngleUnit unit)
        {
            value = Types.Unit.Parse(text, AngleUnit.All, out unit);
        }
    }

    [Serializable]
    public class PointLength
    {
        public PointLength()
        {
        }

        public PointLength(Length x, Length y)
        {
            X = x;
            Y = y;
        }

        public PointLength(double x, double y, LinearUnit unit)
            : this(new Length(x, unit), new Length(y, unit))
        {
        }

        public Length X { get; set; }

        public Length Y { get; set; }
    }

    [Serializable]
    public class SizeLength
    {
        public SizeLength(Length width, Length height)
        {
            Width = width;
            Height = height;
        }

        public Length Width { get; private set; }

        public Length Height { get; private set; }
    }
}
