/*
 * Checks the two persisted forms of holders. A HolderDefinition read from XML is written with
 * DataContractSerializer and read back. An older stored form, lacking offset matrices, a holder
 * offset or area shapes, is upgraded on load, partly by taking a shape from the definition the
 * running manager holds. Plug-in holders handed in through IHolderDefinition are copied into
 * LocalHolderDefinition objects, which must survive a BinaryFormatter round trip. Store and Load
 * turn objects into an XmlDocument and back so the stored XML can be edited in between, and
 * SetPrivate reaches properties the public API doesn't set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Types;
using Xunit;
using static PerseusHolderManager.Tests.TestData;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using SalPosition = Rendario.Applications.SAL.Position;

namespace PerseusHolderManager.Tests
{
    /// <summary>
    /// A holder definition stored in a project, and the local copies of a plug-in's definitions.
    /// </summary>
    public class SerializationTests : HostTest
    {
        /// <summary>
        /// This is the namespace DataContractSerializer writes HolderManager types in, and both the
        /// XPath queries and the replacement elements must use it.
        /// </summary>
        private const string ContractNamespace = "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.HolderManager";

        /// <summary>
        /// Serializes into memory and parses the bytes as UTF-8, giving a document whose nodes can
        /// be edited before Load reads it.
        /// </summary>
        private static XmlDocument Store(object value, DataContractSerializer serializer)
        {
            var stream = new MemoryStream();
            serializer.WriteObject(stream, value);
            var document = new XmlDocument();
            document.LoadXml(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
            return document;
        }

        private static HolderDefinition Load(XmlDocument document)
        {
            return (HolderDefinition)new DataContractSerializer(typeof(HolderDefinition)).ReadObject(new XmlNodeReader(document));
        }

        /// <summary>
        /// Sets a property by reflection, whether public or not. GetProperty returns null for an
        /// unknown name, so a misspelt name fails with NullReferenceException.
        /// </summary>
        private static void SetPrivate(object target, string property, object value)
        {
            target.GetType().GetProperty(property, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                  .SetValue(target, value);
        }

        [Fact]
        public void HolderDefinitionRoundTripsThroughTheDataContractSerializer()
        {
            // The copy is compared on values kept in different stored forms: matrices, the
            // parameter dictionary, area shapes, reference image data, and vector graphic types
            // and colours.
            var holder = Read(FullHolder);

            var copy = Load(Store(holder, new DataContractSerializer(typeof(HolderDefinition))));

            Assert.Equal(new object[] { HolderGuid, "Full holder", holder.TimeStamp, holder.DefinitionVersion, "Acme", true },
                         new object[] { copy.Guid, copy.Name, copy.TimeStamp, copy.DefinitionVersion, copy.Manufacturer, copy.UserDefined });
            Assert.Equal(holder.SupportedPluginGuids, copy.SupportedPluginGuids);
            AssertMatrix(holder.HolderOffsetMatrix, copy.HolderOffsetMatrix);
            AssertMatrix((Matrix)holder.XtSalOffsetMatrix, (Matrix)copy.XtSalOffsetMatrix);
            AssertMatrix((Matrix)holder.TillLaOffsetMatrix, (Matrix)copy.TillLaOffsetMatrix);
            Assert.Equal(holder.XTSalAcquisitionParameters.Parameters, copy.XTSalAcquisitionParameters.Parameters);
            Assert.Equal(new[] { ShapeTypeEnum.Rectangle, ShapeTypeEnum.Circle }, copy.SampleAreaDefinitons.Select(area => area.ShapeType).ToArray());
            Assert.Equal(SampleAreaDefinition.LabelPositioning.Left, copy.SampleAreaDefinitons[0].LabelPosition);
            // The circle area's center X is its location plus its radius: 10 mm + 1.5 mm = 11.5
            // mm.
            Near(0.0115, copy.SampleAreaDefinitons[1].GetCenter().X.Meters);
            Assert.Equal(0.75, copy.GetFiducialDefinition(FiducialGuid).XtSalReferenceImage.Threshold);
            Assert.Equal(holder.VectorGraphics.Select(g => g.GetType()), copy.VectorGraphics.Select(g => g.GetType()));
            Assert.Equal(holder.VectorGraphics[0].FillColor, copy.VectorGraphics[0].FillColor);
            Assert.Equal(holder.GetBounds().Left.Meters, copy.GetBounds().Left.Meters);
            Assert.Equal(90.0, ((Ellipse)copy.VectorGraphics[2]).StartAngle.Degrees);
        }

        [Fact]
        public void OldStoredFormsAreUpgradedOnLoad()
        {
            // Writes the definition and starts the manager. Load later takes the shape-less circle
            // area from the manager's definition of this holder.
            Write("definitions/full.xml", FullHolder);
            var manager = Start();
            var holder = Read(FullHolder);
            // Rebuilds an older stored form: no offset matrices or holder offset, a rectangle
            // sized only by CompatibilitySize, and a circle with no shape or size at all.
            holder.XtSalOffsetMatrix = null;
            holder.TillLaOffsetMatrix = null;
            SetPrivate(holder, "HolderOffset", null);
            var oldArea = holder.SampleAreaDefinitons[0];
            SetPrivate(oldArea, "Shape", null);
            SetPrivate(oldArea, "CompatibilitySize", new SizeLength(new Rendario.Types.Length(6, LinearUnit.Millimeters), new Rendario.Types.Length(1, LinearUnit.Millimeters)));
            SetPrivate(holder.SampleAreaDefinitons[1], "Shape", null);
            var document = Store(holder, new DataContractSerializer(typeof(HolderDefinition)));
            var namespaces = new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("h", ContractNamespace);
            // The older form stored XtSalOffset and TillLaOffset as SAL positions, here 1 mm, 2 mm
            // and π/2 rad. Each position is serialized under the same element name and namespace
            // and swapped in for the matrix element.
            var position = new SalPosition(new Rendario.Common.Quantities.Length(0.001), new Rendario.Common.Quantities.Length(0.002), default(Rendario.Common.Quantities.Length),
                                           new Rendario.Common.Quantities.Angle(Math.PI / 2), default(Rendario.Common.Quantities.Angle));
            foreach (var name in new[] { "XtSalOffset", "TillLaOffset" })
            {
                var stored = Store(position, new DataContractSerializer(typeof(SalPosition), name, ContractNamespace));
                var old = document.DocumentElement.SelectSingleNode("h:" + name, namespaces);
                // ImportNode makes a deep copy owned by this document, because a node from another
                // XmlDocument can't be inserted directly.
                old.ParentNode.ReplaceChild(document.ImportNode(stored.DocumentElement, true), old);
            }

            var copy = Load(document);

            // Each position becomes a matrix that translates and then rotates, like a TillLaOffset
            // read from XML.
            AssertTranslatesThenRotates((Matrix)copy.XtSalOffsetMatrix);
            AssertTranslatesThenRotates((Matrix)copy.TillLaOffsetMatrix);
            // A missing holder offset loads as zero with an identity matrix.
            Near(0, copy.HolderOffset.Value.X.Value);
            Assert.True(copy.HolderOffsetMatrix.IsIdentity);
            // The rectangle's shape comes from CompatibilitySize (6 mm × 1 mm) at location (2 mm,
            // 8 mm): center X = 2 + 6/2 = 5 mm and center Y = 8 − 1/2 = 7.5 mm.
            var upgraded = copy.SampleAreaDefinitons[0];
            Assert.Equal(ShapeTypeEnum.Rectangle, upgraded.ShapeType);
            Near(0.006, upgraded.Shape.Width.Meters);
            Near(0.001, upgraded.Shape.Height.Meters);
            Near(0.005, upgraded.GetCenter().X.Meters);
            Near(0.0075, upgraded.GetCenter().Y.Meters);
            // The circle area is replaced by the very instance from the manager's definition of
            // this holder, not by a copy.
            Assert.Same(manager.GetHolderTypeByGuid(HolderGuid).SampleAreaDefinitons[1], copy.SampleAreaDefinitons[1]);

            // With the file deleted and Start called again, the shape-less area can't be resolved
            // and Load fails. GetBaseException takes the innermost exception, so the check holds
            // however the serializer wraps it.
            File.Delete(At("definitions/full.xml"));
            Start();
            Assert.Equal("The project contains incompatible holder definition which cannot be reloaded from local holder definitions.",
                         Record.Exception(() => Load(document)).GetBaseException().Message);
        }

        /// <summary>
        /// One class stands in for a plug-in fiducial, its info and both image interfaces, so one
        /// instance can act as both guidance image and reference image.
        /// </summary>
        [Serializable]
        private class PluginFiducial : IFiducialDefition, IFiducialInfo, IFiducialGuidanceImage, IFiducialReferenceImage
        {
            public string Name { get; set; }
            public Guid FiducialGuid { get; set; }
            public object FiducialParameters { get; set; }
            public bool PromptForUser { get; set; }
            public IFiducialGuidanceImage GuidanceImage { get; set; }
            public IFiducialReferenceImage ReferenceImage { get; set; }
            public Angle? RequiredStageAngle { get; set; }
            public Guid GuidanceImageGuid { get; set; }
            public Guid ReferenceImageGuid { get; set; }
            public double? MatchingThreshold { get; set; }
            public Length PixelSizeWidth { get; set; }
            public Angle Rotation { get; set; }
            public string FilePath { get; set; }
            public Point LocationOffset { get; set; }
            public int MaxClippedWidth { get; set; }
            public int MaxClippedHeight { get; set; }
        }

        /// <summary>
        /// This type has no [Serializable], and BinaryFormatter throws on such a type in the graph.
        /// The round trip below therefore also shows that the local copy keeps no serialized
        /// reference to it.
        /// </summary>
        private class PluginHolder : IHolderDefinition
        {
            public string Name { get; set; }
            public Guid HolderGuid { get; set; }
            public DateTime DefinitionTimeStamp { get; set; }
            public Version DefinitionVersion { get; set; }
            public IDictionary<Guid, IFiducialDefition> FiducialDefinitions { get; set; }
            public Position HolderOffset { get; set; }
        }

        [Fact]
        public void LocalCopiesKeepWhatThePluginHandsIn()
        {
            // images serves as both guidance image and reference image of the first fiducial,
            // while bare has only a reference image.
            var images = new PluginFiducial
            {
                GuidanceImageGuid = Guid.NewGuid(), ReferenceImageGuid = Guid.NewGuid(), MatchingThreshold = 0.5, PixelSizeWidth = Length.FromMeters(1e-6),
                Rotation = Angle.FromDegrees(30), FilePath = "image.png", LocationOffset = new Point(3, 4), MaxClippedWidth = 640, MaxClippedHeight = 480
            };
            var fiducial = new PluginFiducial
            {
                Name = "Cross", FiducialGuid = FiducialGuid, FiducialParameters = "parameters", PromptForUser = true,
                GuidanceImage = images, ReferenceImage = images, RequiredStageAngle = Angle.FromDegrees(52)
            };
            var bare = new PluginFiducial { Name = "Bare", FiducialGuid = Guid.NewGuid(), ReferenceImage = images };
            var plugin = new PluginHolder
            {
                Name = "Plug-in holder", HolderGuid = HolderGuid, DefinitionTimeStamp = new DateTime(2024, 1, 2), DefinitionVersion = new Version(2, 1),
                HolderOffset = new Position(Length.FromMeters(0.001), Length.FromMeters(0.002), null, Angle.FromDegrees(5), null, null),
                FiducialDefinitions = new Dictionary<Guid, IFiducialDefition> { { fiducial.FiducialGuid, fiducial }, { bare.FiducialGuid, bare } }
            };

            // Rewinds first, because Serialize leaves the position at the end of the stream.
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, new LocalHolderDefinition(plugin));
            stream.Position = 0;
            var local = (LocalHolderDefinition)new BinaryFormatter().Deserialize(stream);

            Assert.Equal(new object[] { "Plug-in holder", HolderGuid, plugin.DefinitionTimeStamp, plugin.DefinitionVersion, 0.001, 5.0 },
                         new object[] { local.Name, local.HolderGuid, local.DefinitionTimeStamp, local.DefinitionVersion, local.HolderOffset.X.Value.Meters, local.HolderOffset.R.Value.Degrees });
            var copy = (LocalFiducialDefinition)local.FiducialDefinitions[FiducialGuid];
            Assert.Equal(new object[] { "Cross", "parameters", true, 52.0 }, new object[] { copy.Name, copy.FiducialParameters, copy.PromptForUser, copy.RequiredStageAngle.Value.Degrees });
            // The copies are local image types rather than the plug-in object, and each takes the
            // members of its own interface from images.
            var guidance = Assert.IsType<LocalFiducialGuidanceImageDefinition>(copy.GuidanceImage);
            Assert.Equal(new object[] { images.GuidanceImageGuid, "image.png", new Point(3, 4) }, new object[] { guidance.GuidanceImageGuid, guidance.FilePath, guidance.LocationOffset });
            var reference = Assert.IsType<LocalFiducialReferenceImageDefinition>(copy.ReferenceImage);
            Assert.Equal(new object[] { images.ReferenceImageGuid, 0.5, 1e-6, 30.0, "image.png", new Point(3, 4), 640, 480 },
                         new object[] { reference.ReferenceImageGuid, reference.MatchingThreshold, reference.PixelSizeWidth.Meters, reference.Rotation.Degrees,
                                        reference.FilePath, reference.LocationOffset, reference.MaxClippedWidth, reference.MaxClippedHeight });
            // A fiducial with no guidance image gets none in its copy.
            Assert.Null(local.FiducialDefinitions[bare.FiducialGuid].GuidanceImage);

            // With false as the second argument, no fiducials are copied. A fiducial built from
            // IFiducialInfo takes its parameters from the extra argument.
            Assert.Empty(new LocalHolderDefinition(plugin, false).FiducialDefinitions);
            var fromInfo = new LocalFiducialDefinition((IFiducialInfo)fiducial, "acquisition");
            Assert.Equal(new object[] { FiducialGuid, "acquisition" }, new object[] { fromInfo.FiducialGuid, fromInfo.FiducialParameters });
        }
    }
}
