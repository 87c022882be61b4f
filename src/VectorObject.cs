/*
 * Vector shapes read from holder definitions, each carrying an optional fill colour and a
 * close-figure flag and able to report a bounding rectangle. PolyLine collects points and derives
 * its bounds lazily from them, caching the result until a point is added. Ellipse stores a fixed
 * rectangle plus an arc given by start and sweep angles, and reports that rectangle as its bounds.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Types;
using Maps.Common.Extensions;
using FovRectangle = Rendario.Applications.Perseus.Base.Types.FovRectangle;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;

namespace Rendario.Applications.Perseus.HolderManager
{
    /// <summary>
    /// Base of vector objects.
    /// </summary>
    [DataContract(IsReference = true)]
    public abstract class VectorObject
    {
        /// <summary>
        /// Null when no colour was given; ReadVectorObjects fills it from the FillColor attribute.
        /// </summary>
        [DataMember]
        public Color? FillColor { get; set; }
        [DataMember]
        public bool CloseFigure { get; set; }

        /// <summary>
        /// PolyLine computes its result on demand from its points, while Ellipse returns its stored
        /// rectangle.
        /// </summary>
        public abstract FovRectangle GetBounds();
    }

    /// <summary>
    /// Definition of polyline vector object.
    /// </summary>
    [DataContract(IsReference = true)]
    public class PolyLine : VectorObject
    {
        /// <summary>
        /// Serialized vertex list, kept in insertion order.
        /// </summary>
        [DataMember]
        private List<PointLength> points;

        /// <summary>
        /// Cached bounds that are not serialized; null means stale or never computed, so after
        /// deserialization or AddPoint the next GetBounds call rebuilds it.
        /// </summary>
        private FovRectangle BoundsRectangle;

        /// <summary>
        /// Creates polyline object. 
        /// </summary>
        public PolyLine()
        {
            points = new List<PointLength>();
        }

        /// <summary>
        /// Creates polyline object with given points. 
        /// </summary>
        /// <param name="points">List of points defining the polyline object.</param>
        public PolyLine(List<PointLength> points)
        {
            // Keeps the caller's list itself, so the caller and this object share the same points.
            this.points = points;
        }

        /// <summary>
        /// Adds given point into list of points defining the object.
        /// </summary>
        /// <param name="point">Point to be added to the polyline.</param>
        public void AddPoint(PointLength point)
        {
            points.Add(point);
            // Clears the cache so that GetBounds recomputes with the new point included.
            BoundsRectangle = null;
        }

        public List<PointLength> Points 
        {
            get { return points; }
        }

        private void CalculateBounds()
        {
            BoundsRectangle = FovRectangleFactory.Create(points.ToArray());
        }

        public override FovRectangle GetBounds()
        {
            if (BoundsRectangle == null)
                CalculateBounds();
            return BoundsRectangle;
        }
    }

   [DataContract(IsReference = true)]
    public class Ellipse : VectorObject
    {
        /// <summary>
        /// Rectangle given at construction, returned unchanged by GetBounds.
        /// </summary>
        [DataMember(Order = 2)]
        private FovRectangle newFov;
        [DataMember]
        private Angle startAngle;
        [DataMember]
        private Angle sweepAngle;
        
        public Ellipse()
        {
        }

        /// <summary>
        /// Without angles, the object is a full ellipse with start Angle.Empty and a 360-degree
        /// sweep; any given angles are converted from the Rendario.Types angle to the base type.
        /// </summary>
        public Ellipse(FovRectangle fov, Rendario.Types.Angle startAngle = null, Rendario.Types.Angle sweepAngle = null)
        {
            this.newFov = fov;
            this.startAngle = startAngle != null ? startAngle.ToBaseType() : Angle.Empty;
            this.sweepAngle = sweepAngle != null ? sweepAngle.ToBaseType() : Angle.FromDegrees(360.0);
        }

        public FovRectangle FovRectangle
        {
            get
            {
                return newFov;
            }
        }

        public Angle StartAngle
        {
            get { return startAngle; }
        }

        public Angle SweepAngle 
        {
            get { return sweepAngle; }
        }

        /// <summary>
        /// Returns the whole rectangle even when the sweep covers only part of the ellipse.
        /// </summary>
        public override FovRectangle GetBounds()
        {
            return newFov;
        }
    }
}
