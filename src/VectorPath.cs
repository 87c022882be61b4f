/*
 * Groups child vector objects and reports as its bounds the smallest rectangle covering every
 * child's bounds. The result is cached, and both Add overloads reset the cache so the next
 * GetBounds call recomputes it.
 */
using Maps.Common.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Rendario.Applications.Perseus.HolderManager
{
    [DataContract(IsReference = true)]
    public class VectorPath : VectorObject
    {
        [DataMember] List<VectorObject> vectorObjects;
        [DataMember] List<PointLength> points = new List<PointLength>();

        private FovRectangle bounds = null;

        public List<VectorObject> VectorObjects
        {
            get
            {
                return vectorObjects;
            }
        }

        public VectorPath()
        {
            this.vectorObjects = new List<VectorObject>();
        }

        public void Add(VectorObject vectorObject)
        {
            this.vectorObjects.Add(vectorObject);
            this.bounds = null;
        }

        /// <summary>
        /// Appends the items one by one and resets the cached bounds once after the loop.
        /// </summary>
        public void Add(List<VectorObject> vectorRange)
        {
            foreach (VectorObject vo in vectorRange)
            {
                this.vectorObjects.Add(vo);
            }
            this.bounds = null;
        }

        public override FovRectangle GetBounds()
        {
            if (bounds == null)
            {
                CalculateBounds();
            }
            return bounds;
        }

        private void CalculateBounds()
        {

            // The extremes start inverted, left and bottom at 1 m and right and top at -1 m, so
            // child edges within that range replace them. For example, children spanning x from
            // -0.02 to 0.01 m and from 0.00 to 0.03 m give left -0.02, right 0.03, width 0.05 and
            // a center x of 0.005 m.
            Length left = Length.FromMeters(1.0);
            Length bottom = Length.FromMeters(1.0);
            Length right = Length.FromMeters(-1.0);
            Length top = Length.FromMeters(-1.0);

            Length width, height;

            foreach (VectorObject vectorObject in this.VectorObjects)
            {
                FovRectangle rect = vectorObject.GetBounds();

                if (rect.Left.ToBaseType() < left)
                {
                    left = rect.Left.ToBaseType();
                }
                if (rect.Right.ToBaseType() > right)
                {
                    right = rect.Right.ToBaseType();
                }
                if (rect.Top.ToBaseType() > top)
                {
                    top = rect.Top.ToBaseType();
                }
                if (rect.Bottom.ToBaseType() < bottom)
                {
                    bottom = rect.Bottom.ToBaseType();
                }

            }
            width = right - left;
            height = top - bottom;

            // FovRectangle is built from a center and a size, hence the half-width and half-height
            // offsets from left and bottom.
            this.bounds = new FovRectangle(left + width / 2, bottom + height / 2, width, height);

        }
    }
}
