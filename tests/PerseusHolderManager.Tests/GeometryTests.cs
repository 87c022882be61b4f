/*
 * Checks the geometry of holders read from XML test data: the bounds of holders, vector graphics,
 * paths, polylines and curves, the sizes of sample areas, the offset matrices, and finding and
 * adding fiducials. Lengths are compared in millimetres rounded to six decimals, so noise from
 * converting through metres cannot fail a test.
 */
using System;
using System.Linq;
using System.Windows.Media;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Types;
using Xunit;
using static PerseusHolderManager.Tests.TestData;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace PerseusHolderManager.Tests
{
    /// <summary>
    /// Holder geometry and the fiducials of a holder.
    /// </summary>
    public class GeometryTests
    {
        /// <summary>
        /// Takes the expected edges in the order left, right, bottom, top, turns each actual edge
        /// into millimetres through metres, and compares all four as one sequence.
        /// </summary>
        private static void AssertBounds(double left, double right, double bottom, double top, FovRectangle bounds)
        {
            Assert.Equal(new[] { left, right, bottom, top },
                         new[] { bounds.Left, bounds.Right, bounds.Bottom, bounds.Top }.Select(edge => Math.Round(edge.ToBaseType().Meters * 1000, 6)));
        }

        [Fact]
        public void BoundsCentresAndSizes()
        {
            var holder = Read(FullHolder);

            // The holder's bounds are the union of its graphics below: left −30 comes from
            // graphics[3], right 30 from graphics[1], bottom −17 from graphics[2] and top 21 from
            // graphics[4].
            AssertBounds(-30, 30, -17, 21, holder.GetBounds());
            var graphics = holder.VectorGraphics;
            AssertBounds(-20, 20, -10, 10, graphics[0].GetBounds());
            AssertBounds(20, 30, -5, 5, graphics[1].GetBounds());
            AssertBounds(-5, 5, -17, -13, graphics[2].GetBounds());
            AssertBounds(-30, -25, 0, 12, graphics[3].GetBounds());
            AssertBounds(-1, 1, 19, 21, graphics[4].GetBounds());
            // A path's bounds grow with each graphic added: first the box of graphics[1], then a
            // box spanning −5 to 30 across and −17 to 5 up.
            var path = new VectorPath();
            path.Add(graphics[1]);
            AssertBounds(20, 30, -5, 5, path.GetBounds());
            path.Add(graphics[2]);
            AssertBounds(-5, 30, -17, 5, path.GetBounds());
            var line = new PolyLine();
            var curve = new Curve();
            line.AddPoint(new PointLength(0, 0, LinearUnit.Millimeters));
            curve.AddPoint(new PointLength(0, 0, LinearUnit.Millimeters));
            // One point gives a zero-size shape; these calls assert nothing and only have to
            // return without throwing.
            line.GetBounds();
            curve.GetBounds();
            line.AddPoint(new PointLength(1, 2, LinearUnit.Millimeters));
            curve.AddPoint(new PointLength(-1, -2, LinearUnit.Millimeters));
            AssertBounds(0, 1, 0, 2, line.GetBounds());
            AssertBounds(-1, 0, -2, 0, curve.GetBounds());
            var enhanced = Read(Holder(Guid.NewGuid(), "Enhanced",
                "<ViewerReferenceVectorGraphic><Circle><X>0</X><Y>0</Y><R>50</R></Circle></ViewerReferenceVectorGraphic>"
                + "<ViewerVectorGraphic><Circle><X>1</X><Y>2</Y><R>3</R></Circle></ViewerVectorGraphic>"));
            // Only the viewer circle at (1, 2) with radius 3 sets the bounds, 1±3 and 2±3; the
            // reference circle of radius 50 does not widen them.
            AssertBounds(-2, 4, -1, 5, enhanced.GetBounds());
            AssertBounds(0, 0, 0, 0, Read(Holder(Guid.NewGuid(), "Bare")).GetBounds());

            ISampleAreaDefinition rectangle = holder.SampleAreaDefinitons[0];
            Assert.False(rectangle.IsCircular);
            // Location is the upper-left corner: centre x 4 minus half the width 2 gives 2, and
            // centre y 7 plus half the height 1 gives 8, as y grows upwards.
            Assert.Equal(new[] { 2.0, 8.0, 4.0, 7.0, 4.0, 2.0 },
                         new[] { rectangle.Location.X, rectangle.Location.Y, rectangle.Center.X, rectangle.Center.Y, rectangle.Width, rectangle.Height }
                            .Select(length => Math.Round(length.Value.Meters * 1000, 6)));
            var circle = holder.SampleAreaDefinitons[1];
            Assert.True(circle.IsCircular);
            // Through the interface the circle reports 1.5 mm for width and height, half the 3 mm
            // its shape gives below.
            Near(0.0115, circle.GetCenter().X.Meters);
            Near(-0.0012, circle.GetCenter().Y.Meters);
            Near(0.0015, ((ISampleAreaDefinition)circle).Width.Meters);
            Near(0.0015, ((ISampleAreaDefinition)circle).Height.Meters);

            var rectangleSize = holder.SampleAreaDefinitons[0].Shape.ToSizeLength();
            var circleSize = circle.Shape.ToSizeLength();
            Assert.Equal(new[] { 4.0, 2.0, 3.0, 3.0 },
                         new[] { rectangleSize.Width, rectangleSize.Height, circleSize.Width, circleSize.Height }.Select(length => Math.Round(length.Meters * 1000, 6)));
        }

        [Fact]
        public void OffsetMatricesTranslateThenRotate()
        {
            var holder = Read(FullHolder);
            var offset = new Position(Length.FromMeters(0.001), Length.FromMeters(0.002), default(Length), Angle.FromDegrees(90), null, null);

            AssertTranslatesThenRotates(holder.HolderOffsetMatrix);
            AssertTranslatesThenRotates((Matrix)holder.TillLaOffsetMatrix);
            AssertTranslatesThenRotates(DefinitionUtils.CreateMatrix(offset));

            // With no rotation the matrix is a pure translation by the offset in metres.
            var unturned = DefinitionUtils.CreateMatrix(new Position(Length.FromMeters(0.001), Length.FromMeters(0.002), default(Length), null, null, null));
            AssertMatrix(new Matrix(1, 0, 0, 1, 0.001, 0.002), unturned);
        }

        [Fact]
        public void FindsAndAddsFiducials()
        {
            var holder = Read(FullHolder);
            var cross = holder.GetFiducialDefinition(FiducialGuid);

            Assert.Equal("Cross", cross.Name);
            Assert.Same(cross, holder.GetFiducialDefinition("Cross"));
            Assert.Same(cross, holder.GetFiducialDefinition(Guid.Empty, "Cross"));
            // A non-empty guid that matches nothing gives null although the name matches, so the
            // name does not override a given guid.
            Assert.Null(holder.GetFiducialDefinition(Guid.NewGuid(), "Cross"));
            Assert.Null(holder.GetFiducialDefinition("Other"));

            var plain = new HolderDefinition("Plain", Guid.NewGuid());
            Assert.False(plain.HasFiducials);
            Assert.Null(plain.GetFiducialDefinition(FiducialGuid, "Cross"));
            var added = new FiducialDefinition("Added", Guid.NewGuid());
            plain.AddFiducialDefinition(added);
            Assert.True(plain.HasFiducials);
            // The added fiducial is found by its guid although the name passed is another.
            Assert.Same(added, plain.GetFiducialDefinition(added.Guid, "Other"));

            var location = new PointLength(1, 2, LinearUnit.Millimeters);
            added.SetFiducailLocation(location);
            // The location is kept as the same instance.
            Assert.Same(location, added.Location);
        }
    }
}
