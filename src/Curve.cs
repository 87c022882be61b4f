/*
 * Holds a tension value and a list of points. Its bounds are computed from those points through
 * FovRectangleFactory and cached until AddPoint resets the cache.
 */
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.HolderManager
{
    [DataContract(IsReference = true)]
    public class Curve : VectorObject
    {

        [DataMember] List<PointLength> points;
        [DataMember] float tension;

        /// <summary>
        /// This field is not a data member, so a deserialized curve starts with no cached bounds
        /// and computes them on its first GetBounds call.
        /// </summary>
        private FovRectangle bounds = null;

        public Curve()
        {
            this.points = new List<PointLength>();
        }

        public Curve(List<PointLength> points, float tension = 1.0f)
        {
            // Stores the caller's list itself, not a copy, so later changes made to it by the
            // caller or through Points bypass AddPoint and leave any cached bounds unchanged.
            this.points = points;
            this.tension = tension;
        }

        public void AddPoint(PointLength point)
        {
            this.points.Add(point);
            this.bounds = null;
        }

        public List<PointLength> Points
        {
            get
            {
                return this.points;
            }
        }

        public float Tension
        {
            get { return this.tension; }
        }

        private void CalculateBounds()
        {
            bounds = FovRectangleFactory.Create(this.points.ToArray());
        }

        public override FovRectangle GetBounds()
        {
            if (bounds == null)
            {
                CalculateBounds();
            }
            return bounds;
        }
    }
}
