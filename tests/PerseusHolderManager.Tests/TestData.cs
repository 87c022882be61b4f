/*
 * Provides shared data and helpers for the holder tests: fixed Guids, a builder for holder XML,
 * one holder using every supported field, a Read that parses XML into a HolderDefinition, and
 * assertions for doubles and matrices. Other tests read FullHolder directly, change it by text
 * replacement, or serialize it. Parallel runs are turned off for the assembly, so the definition
 * file that SerializationTests writes and deletes is never used by two tests at once.
 */
using System;
using System.Xml;
using Rendario.Applications.Perseus.HolderManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PerseusHolderManager.Tests
{
    /// <summary>
    /// Holder definitions as the host's files hold them.
    /// </summary>
    internal static class TestData
    {
        /// <summary>
        /// The Guids differ only in their last characters, and the expected error messages in
        /// ReadingTests spell them out in lowercase: a1 and a2 for the areas, f1 for the fiducial,
        /// c1 for the plug-in, and b1 to b4 for the reference images.
        /// </summary>
        public static readonly Guid HolderGuid = new Guid("6f1c0000-0000-0000-0000-000000000001");
        public static readonly Guid RectangleAreaGuid = new Guid("6f1c0000-0000-0000-0000-0000000000a1");
        public static readonly Guid CircleAreaGuid = new Guid("6f1c0000-0000-0000-0000-0000000000a2");
        public static readonly Guid FiducialGuid = new Guid("6f1c0000-0000-0000-0000-0000000000f1");
        public static readonly Guid PluginGuid = new Guid("6f1c0000-0000-0000-0000-0000000000c1");

        /// <summary>
        /// Guid, Name and TimeStamp are always written first, the timestamp in the yyyy-MM-dd
        /// HH:mm:ss form the reader accepts. The body follows them inside the root.
        /// </summary>
        public static string Holder(Guid guid, string name, string body = "")
        {
            return "<HolderDefinition><Guid>" + guid + "</Guid><Name>" + name + "</Name><TimeStamp>2024-05-06 07:08:09</TimeStamp>"
                   + body + "</HolderDefinition>";
        }

        /// <summary>
        /// The image Guid ends in b plus the digit, so each of the four images gets its own Guid.
        /// Every image gets a 2 um pixel width and a file path, and more is appended for optional
        /// fields.
        /// </summary>
        private static string ReferenceImage(string digit, string fileName, string more = "")
        {
            return "<Guid>6f1c0000-0000-0000-0000-0000000000b" + digit + "</Guid><PixelSizeWidth>2 um</PixelSizeWidth><FilePath>"
                   + fileName + "</FilePath>" + more;
        }

        private static string Point(string x, string y)
        {
            return "<Point><X>" + x + "</X><Y>" + y + "</Y></Point>";
        }

        /// <summary>
        /// Every field a holder definition can have; its vector graphics span x -30..30 mm and y -17..21 mm.
        /// </summary>
        public static readonly string FullHolder = Holder(HolderGuid, "Full holder",
            "<DefinitionVersion>1.2</DefinitionVersion><VersionNumber>7</VersionNumber><Manufacturer>Acme</Manufacturer>"
            + "<MfrPartNumber>AC-1</MfrPartNumber><UserDefined>true</UserDefined>"
            + "<HolderOffset><X>1</X><Y>2</Y><R>90</R></HolderOffset>"
            + "<TillLaOffset><X>1 mm</X><Y>2 mm</Y><R>90</R></TillLaOffset>"
            + "<XtSalOffset><Matrix><m11>1</m11><m12>0</m12><m21>0</m21><m22>1</m22><dx>0.003</dx><dy>-0.004</dy></Matrix></XtSalOffset>"
            + "<LocalOffset><X>5 um</X><Y>6 um</Y><R>0.5 rad</R></LocalOffset>"
            + "<SupportedPlugin><Guid>" + PluginGuid + "</Guid></SupportedPlugin>"
            + "<AcquisitionParameters><XTSal><Parameter Name=\"UseAutoFocus\" Value=\"true\"/></XTSal>"
            + "<TillLa><Parameter Name=\"RequiredStageAngle\" Value=\"30\"/></TillLa></AcquisitionParameters>"
            + "<SampleAreaDefinitions><SampleArea><Guid>" + RectangleAreaGuid + "</Guid><Name>Slot</Name>"
            + "<Location><X>2</X><Y>8</Y></Location><PhysicalSize><Width>4</Width><Height>2</Height></PhysicalSize>"
            + "<LabelPosition>Left</LabelPosition><IsReferencePoint>true</IsReferencePoint></SampleArea>"
            + "<SampleArea><Guid>" + CircleAreaGuid + "</Guid><Name>Grid</Name><Location><X>10 mm</X><Y>300 um</Y></Location>"
            + "<PhysicalSize><Radius>1.5</Radius></PhysicalSize></SampleArea></SampleAreaDefinitions>"
            + "<FiducialDefinitions><Fiducial><Guid>" + FiducialGuid + "</Guid><Name>Cross</Name>"
            + "<Location><X>3</X><Y>4</Y></Location><PhysicalSize><Width>0.5</Width><Height>0.25</Height></PhysicalSize>"
            + "<UserOffset><X>0.1</X><Y>-0.2</Y></UserOffset>"
            + "<AcquisitionParameters><XTSal><Parameter Name=\"PromptForUser\" Value=\"false\"/></XTSal></AcquisitionParameters>"
            + "<XTSalReferenceImage>" + ReferenceImage("1", "xt.png", "<Threshold>0.75</Threshold><Rotation>45</Rotation>") + "</XTSalReferenceImage>"
            + "<TillLaReferenceImage>" + ReferenceImage("2", "la.png") + "</TillLaReferenceImage>"
            + "<GenericReferenceImage>" + ReferenceImage("3", "generic.png") + "</GenericReferenceImage>"
            + "<GuidanceReferenceImage>" + ReferenceImage("4", "guidance.png") + "</GuidanceReferenceImage>"
            + "</Fiducial></FiducialDefinitions>"
            + "<ViewerReferenceVectorGraphic>"
            + "<Line FillColor=\"255,0,0\" CloseFigure=\"true\">" + Point("-20", "-10") + Point("20", "0") + Point("0", "10") + "</Line>"
            + "<Circle CloseFigure=\"false\"><X>25</X><Y>0</Y><R>5</R></Circle>"
            + "<Ellipse><X>0</X><Y>-15</Y><W>10</W><H>4</H><START>90</START><SWEEP>180</SWEEP></Ellipse>"
            + "<Curve>" + Point("-30", "0") + Point("-25", "12") + "</Curve>"
            + "<Path FillColor=\"0,0,255\" CloseFigure=\"true\"><Line>" + Point("0", "20") + Point("1", "21") + "</Line>"
            + "<Circle><X>0</X><Y>20</Y><R>1</R></Circle></Path>"
            + "</ViewerReferenceVectorGraphic>");

        /// <summary>
        /// Reads a holder definition the way HolderManager reads the files of its catalogue.
        /// </summary>
        public static HolderDefinition Read(string xml, string path = "holder.xml")
        {
            // The definition is read from the root HolderDefinition element, and path is only
            // passed through to the constructor.
            var document = new XmlDocument();
            document.LoadXml(xml);
            return new HolderDefinition(path, document.SelectSingleNode("HolderDefinition"), false);
        }

        public static void Near(double expected, double actual)
        {
            // Both values are rounded to nine decimal places before comparing, so a difference
            // under about 5e-10 passes while 1 um (1e-6 m) still counts.
            Assert.Equal(expected, actual, 9);
        }

        /// <summary>
        /// (1 mm, 0) moved by (1 mm, 2 mm) is (2 mm, 2 mm); turned by 90 degrees it is (-2 mm, 2 mm).
        /// </summary>
        public static void AssertTranslatesThenRotates(System.Windows.Media.Matrix matrix)
        {
            // Matrix.Transform applies the linear part and then the offset. A matrix that rotated
            // first would map (1 mm, 0) to (0, 1 mm) and then to (1 mm, 3 mm), so this check tells
            // the two orders apart.
            var point = matrix.Transform(new System.Windows.Point(0.001, 0));
            Near(-0.002, point.X);
            Near(0.002, point.Y);
        }

        public static void AssertMatrix(System.Windows.Media.Matrix expected, System.Windows.Media.Matrix actual)
        {
            // Compares all six elements through Near rather than through Matrix equality, so tiny
            // rounding differences after a round trip don't fail the check.
            var expectedValues = new[] { expected.M11, expected.M12, expected.M21, expected.M22, expected.OffsetX, expected.OffsetY };
            var actualValues = new[] { actual.M11, actual.M12, actual.M21, actual.M22, actual.OffsetX, actual.OffsetY };
            for (var i = 0; i < expectedValues.Length; i++)
                Near(expectedValues[i], actualValues[i]);
        }
    }
}
