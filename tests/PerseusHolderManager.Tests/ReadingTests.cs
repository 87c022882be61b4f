/*
 * Checks how HolderDefinition parses holder XML. One test reads FullHolder from TestData and
 * checks its parsed values, including how unitless lengths become millimetres, unitless angles
 * become degrees and RGB text becomes Color values. The other test corrupts or removes one
 * fragment at a time and checks the exception message. That message names the holder and its Guid,
 * then each nested element passed through on the way, such as the fiducial and its reference
 * image, and then the specific error.
 */
using System;
using System.Drawing;
using System.Linq;
using Rendario.Applications.Perseus.HolderManager;
using Xunit;
using static PerseusHolderManager.Tests.TestData;

namespace PerseusHolderManager.Tests
{
    /// <summary>
    /// Reading a holder definition.
    /// </summary>
    public class ReadingTests
    {
        [Fact]
        public void ReadsEveryFieldOfAHolderDefinition()
        {
            var holder = Read(FullHolder, "/defs/full.xml");

            Assert.Equal(HolderGuid, holder.Guid);
            Assert.Equal("Full holder", holder.Name);
            Assert.Equal("/defs/full.xml", holder.SourceDefinitionFile);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), holder.TimeStamp);
            Assert.Equal(new Version(1, 2), holder.DefinitionVersion);
            Assert.Equal(new[] { "7", "Acme", "AC-1" }, new[] { holder.VersionNumber, holder.Manufacturer, holder.MfrPartNumber });
            Assert.True(holder.UserDefined);
            // HolderOffset carries no units: 1 and 2 are taken as millimetres (0.001 m, 0.002 m),
            // and 90 as degrees, stored in radians as π/2.
            Near(0.001, holder.HolderOffset.Value.X.Value);
            Near(0.002, holder.HolderOffset.Value.Y.Value);
            Near(Math.PI / 2, holder.HolderOffset.Value.R.Value);
            // TillLaOffset becomes a matrix that translates by (1 mm, 2 mm) and then rotates by
            // 90°, so its offset is (0.001, 0.002) turned to (−0.002, 0.001). XtSalOffset is given
            // as a matrix already and keeps its dx and dy.
            Near(-0.002, holder.TillLaOffsetMatrix.OffsetX);
            Near(0.001, holder.TillLaOffsetMatrix.OffsetY);
            Near(0.003, holder.XtSalOffsetMatrix.OffsetX);
            Near(-0.004, holder.XtSalOffsetMatrix.OffsetY);
            // LocalOffset is kept as a position with its explicit units (5 um, 6 um, 0.5 rad), but
            // no local matrix is built from it.
            Assert.Null(holder.LocalOffsetMatrix);
            Near(5e-6, holder.LocalOffset.Value.X.Value);
            Near(6e-6, holder.LocalOffset.Value.Y.Value);
            Near(0.5, holder.LocalOffset.Value.R.Value);
            Assert.Equal(new[] { PluginGuid }, holder.SupportedPluginGuids);
            Assert.Equal("true", holder.XTSalAcquisitionParameters.Parameters["UseAutoFocus"]);
            Assert.Equal("30", holder.TillLaAcquisitionParameters.Parameters["RequiredStageAngle"]);

            // Areas keep document order. The rectangle's unitless values are millimetres (8 →
            // 0.008 m), while the circle's location carries its own units (10 mm, 300 um) and its
            // lone Radius makes it a circle.
            var rectangle = holder.SampleAreaDefinitons[0];
            Assert.Equal(new object[] { RectangleAreaGuid, "Slot", true, SampleAreaDefinition.LabelPositioning.Left, ShapeTypeEnum.Rectangle },
                         new object[] { rectangle.Guid, rectangle.Name, rectangle.IsReferencePoint, rectangle.LabelPosition, rectangle.ShapeType });
            Near(0.002, rectangle.Location.X.Meters);
            Near(0.008, rectangle.Location.Y.Meters);
            Near(0.004, rectangle.Shape.Width.Meters);
            Near(0.002, rectangle.Shape.Height.Meters);
            var circle = holder.SampleAreaDefinitons[1];
            // The circle area has no LabelPosition or IsReferencePoint element, so it shows the
            // defaults TopRight and false.
            Assert.Equal(new object[] { CircleAreaGuid, false, SampleAreaDefinition.LabelPositioning.TopRight, ShapeTypeEnum.Circle },
                         new object[] { circle.Guid, circle.IsReferencePoint, circle.LabelPosition, circle.ShapeType });
            Near(0.01, circle.Location.X.Meters);
            Near(0.0003, circle.Location.Y.Meters);
            Near(0.0015, circle.Shape.Radius.Meters);

            var fiducial = holder.FiducialDefinitions.Single();
            Assert.Equal(FiducialGuid, fiducial.Guid);
            Assert.Equal("Cross", fiducial.Name);
            Near(0.003, fiducial.Location.X.Meters);
            Near(0.004, fiducial.Location.Y.Meters);
            Near(0.0005, fiducial.Size.Width.Meters);
            Near(0.00025, fiducial.Size.Height.Meters);
            Near(0.0001, fiducial.UserOffset.X.Meters);
            Near(-0.0002, fiducial.UserOffset.Y.Meters);
            Assert.Equal("false", fiducial.XTSalAcquisitionParameters.Parameters["PromptForUser"]);
            // Only XTSal parameters are given for the fiducial, so the TillLa set is null rather
            // than empty.
            Assert.Null(fiducial.TillLaAcquisitionParameters);
            Assert.Equal(0.75, fiducial.XtSalReferenceImage.Threshold);
            // Rotation 45 has no unit and is read as degrees, while PixelSizeWidth carries its own
            // '2 um'. Images without Threshold or Rotation get null and 0.
            Near(45, fiducial.XtSalReferenceImage.Rotation.Degrees);
            Near(2e-6, fiducial.XtSalReferenceImage.PixelSizeWidth.Meters);
            Assert.Equal(new[] { "xt.png", "la.png", "generic.png", "guidance.png" },
                         new[] { fiducial.XtSalReferenceImage, fiducial.TillLaReferenceImage, fiducial.GenericReferenceImage, fiducial.GuidanceReferenceImage }
                            .Select(image => image.FilePath));
            Assert.Null(fiducial.TillLaReferenceImage.Threshold);
            Near(0, fiducial.TillLaReferenceImage.Rotation.Degrees);

            var graphics = holder.VectorGraphics;
            // Each child of ViewerReferenceVectorGraphic becomes one object, in order. Circle and
            // Ellipse both yield Ellipse, and Path yields a VectorPath holding its own children.
            Assert.Equal(new[] { typeof(PolyLine), typeof(Ellipse), typeof(Ellipse), typeof(Curve), typeof(VectorPath) }, graphics.Select(g => g.GetType()));
            var line = (PolyLine)graphics[0];
            // FillColor "255,0,0" is read as red, green, blue, and a shape without FillColor keeps
            // null.
            Assert.Equal(Color.FromArgb(255, 0, 0), line.FillColor);
            Assert.True(line.CloseFigure);
            Assert.Equal(3, line.Points.Count);
            var circleGraphic = (Ellipse)graphics[1];
            Assert.Null(circleGraphic.FillColor);
            // A Circle becomes a full ellipse with start 0° and sweep 360°, while an Ellipse takes
            // its START and SWEEP values.
            Assert.Equal(new[] { 0.0, 360.0 }, new[] { circleGraphic.StartAngle.Degrees, circleGraphic.SweepAngle.Degrees });
            var ellipse = (Ellipse)graphics[2];
            Assert.Equal(new[] { 90.0, 180.0 }, new[] { ellipse.StartAngle.Degrees, ellipse.SweepAngle.Degrees });
            Assert.Equal(2, ((Curve)graphics[3]).Points.Count);
            var path = (VectorPath)graphics[4];
            Assert.Equal(new[] { typeof(PolyLine), typeof(Ellipse) }, path.VectorObjects.Select(g => g.GetType()));
            Assert.Equal(Color.FromArgb(0, 0, 255), path.FillColor);
            Assert.True(path.CloseFigure);
            Assert.Null(holder.VectorGraphicsEnhanced);
        }

        /// <summary>
        /// These are the prefixes of errors raised inside nested elements, with the Guids in the
        /// lowercase form that Guid.ToString writes. ReferenceImage stops before the last hex
        /// digit, so each case appends the image's digit (1 for the XT/SAL image, 2 for TillLa) and
        /// the closing bracket.
        /// </summary>
        private const string Fiducial = "Cannot read definition of fiducial 'Cross' [6f1c0000-0000-0000-0000-0000000000f1]. ";
        private const string SampleArea = "Cannot read definition of sample area 'Grid' [6f1c0000-0000-0000-0000-0000000000a2]. ";
        private const string ReferenceImage = "Cannot read definition of reference image [6f1c0000-0000-0000-0000-0000000000b";

        /// <summary>
        /// Each case replaces one fragment of FullHolder (an empty replacement deletes it) and
        /// gives the text expected after the holder prefix. String.Replace changes every
        /// occurrence, and each fragment here occurs once, so Value="true" hits only UseAutoFocus
        /// and not CloseFigure="true".
        /// </summary>
        [Theory]
        [InlineData("<Threshold>0.75</Threshold>", "<Threshold>1.5</Threshold>",
                    Fiducial + ReferenceImage + "1]. Invalid treshold definition. It must be a double value between 0.0 and 1.0.")]
        [InlineData("<FilePath>la.png</FilePath>", "", Fiducial + ReferenceImage + "2]. Missing file path.")]
        [InlineData("<Location><X>3</X>", "<Location><X>3 feet</X>", Fiducial + "Location X definition is invalid.")]
        [InlineData("<PhysicalSize><Radius>1.5</Radius></PhysicalSize>", "", SampleArea + "Size of sample area shape not defined.")]
        [InlineData("<Radius>1.5</Radius>", "<Width>1</Width><Radius>1.5</Radius>",
                    SampleArea + "The ShapeSize format was not expected. HasHeight: False, HasWidth:True, HasRadius:True")]
        [InlineData("<R>5</R></Circle>", "<R>5</R><START>10</START></Circle>", "Both start and sweep angles must be defined.")]
        [InlineData("<START>90</START>", "", "Both start and sweep angles must be defined.")]
        [InlineData("CloseFigure=\"false\"", "CloseFigure=\"no\"", "Incorrect CloseFigure value")]
        [InlineData("<HolderOffset><X>1</X>", "<HolderOffset><X>one</X>", "Holder offset definition error")]
        [InlineData("<m11>1</m11>", "", "Missing XT/SAL matrix element m11.")]
        [InlineData("<TillLaOffset><X>1 mm</X>", "<TillLaOffset>", "Missing LA offset X.")]
        [InlineData("<R>0.5 rad</R>", "<R>half</R>", "Invalid local offset angle value.")]
        [InlineData("2024-05-06 07:08:09", "06.05.2024", "Incorrect format of timestamp. Use yyyy-MM-dd HH:mm:ss.")]
        [InlineData("<TimeStamp>2024-05-06 07:08:09</TimeStamp>", "", "Timestamp not defined.")]
        [InlineData("<DefinitionVersion>1.2</DefinitionVersion>", "<DefinitionVersion>one</DefinitionVersion>",
                    "Incorrect specification of the definition version")]
        [InlineData("<UserDefined>true</UserDefined>", "<UserDefined>yes</UserDefined>", "Invalid value of UserDefined property.")]
        [InlineData("Value=\"true\"", "Value=\"\"", "Invalid acqusition parameter 'UseAutoFocus' specification.")]
        public void ABadOrMissingFieldNamesWhereItIs(string field, string replacement, string message)
        {
            // Fails the case at once if FullHolder no longer contains the fragment, rather than
            // later at the missing exception.
            Assert.Contains(field, FullHolder);

            // xUnit's Assert.Throws matches the exact type, so the reader must throw
            // System.Exception itself, not a subclass.
            var exception = Assert.Throws<Exception>(() => Read(FullHolder.Replace(field, replacement)));

            // The outer message ends the holder line with 'Error:' and a CRLF before the nested
            // text.
            Assert.Equal("Cannot read definition of holder 'Full holder' [6f1c0000-0000-0000-0000-000000000001]. Error:\r\n" + message,
                         exception.Message);
        }
    }
}
