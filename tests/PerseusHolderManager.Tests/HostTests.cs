/*
 * Starts the holder manager over a temporary folder through HostTest and checks what it serves:
 * the catalogue of holders and what it refuses, lookups by guid and by plug-in, the move of
 * calibrations out of legacy app data folders, saving and loading calibrations, copying a holder
 * into a project, and the paths of a plug-in's own files. Each test writes its files before
 * calling Start, as the started manager is expected to find them there.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.HolderManager;
using Xunit;
using static PerseusHolderManager.Tests.TestData;

namespace PerseusHolderManager.Tests
{
    /// <summary>
    /// What the started holder manager serves.
    /// </summary>
    public class HostTests : HostTest
    {
        private static readonly Guid OpenGuid = new Guid("6f1c0000-0000-0000-0000-000000000002");

        private static string Calibration(Guid guid, string name)
        {
            // A minimal calibration with only a guid, in its default hyphenated form, and a name.
            return "<HolderCalibration><Guid>" + guid + "</Guid><Name>" + name + "</Name></HolderCalibration>";
        }

        [Fact]
        public void CatalogueHoldsTheEmptyHolderThoseBesideTheAssemblyAndThoseOfTheHost()
        {
            // A definition placed beside the test assembly; the finally block removes it because
            // other tests write their own holder with OpenGuid and expect it once.
            var besideAssembly = Path.Combine(Path.GetDirectoryName(typeof(HolderManager).Assembly.Location), HolderManager.HolderDefinitionLocation, "open.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(besideAssembly));
            File.WriteAllText(besideAssembly, Holder(OpenGuid, "Open"));
            try
            {
                var hostFile = Write("definitions/full.xml", FullHolder);
                var manager = Start();

                // Comparing the key sequence also fixes the order: the empty holder, then the one
                // beside the assembly, then the host's.
                Assert.Equal(new[] { Guid.Empty, OpenGuid, HolderGuid }, manager.AvailableHolders.Keys);
                Assert.Equal(hostFile, manager.AvailableHolders[HolderGuid].SourceDefinitionFile);
                Assert.Same(manager, manager.GetHolderManager());
                // The definition manager lists only the host folder's file, not the one beside the
                // assembly.
                Assert.Equal(new[] { hostFile }, manager.GetHolderDefinitionManager().GetHolderDefinitionFiles());
            }
            finally
            {
                File.Delete(besideAssembly);
            }
        }

        /// <summary>
        /// The first case repeats the guid of full.xml, as its expected message says; the second
        /// has another root element. Only the end of each message is fixed.
        /// </summary>
        [Theory]
        [InlineData("<HolderDefinition><Guid>6f1c0000-0000-0000-0000-000000000001</Guid><Name>Copy</Name><TimeStamp>2024-01-01 00:00:00</TimeStamp></HolderDefinition>",
                    "Holder with GUID 6f1c0000-0000-0000-0000-000000000001 found multiple times.")]
        [InlineData("<HolderCalibration><Guid>6f1c0000-0000-0000-0000-000000000002</Guid></HolderCalibration>", "missing HolderDefinition node.")]
        public void CatalogueRefusesARepeatedGuidOrAnotherRoot(string secondFile, string message)
        {
            Write("definitions/full.xml", FullHolder);
            Write("definitions/second.xml", secondFile);

            var exception = Assert.Throws<HolderDefinitionException>(() => Start());
            Assert.EndsWith(message, exception.Message);
        }

        [Fact]
        public void LooksUpHoldersByGuidAndByPlugin()
        {
            Write("definitions/full.xml", FullHolder);
            Write("definitions/open.xml", Holder(OpenGuid, "Open"));
            var manager = Start();

            var full = manager.GetHolderTypeByGuid(HolderGuid);
            Assert.Equal("Full holder", full.ToString());
            Assert.False(full.IsEmpty);
            var unknown = manager.GetHolderTypeByGuid(Guid.NewGuid());
            // An unknown guid gives an empty holder that prints as "none", not null.
            Assert.True(unknown.IsEmpty);
            Assert.Equal("none", unknown.ToString());
            // The full holder is offered only to PluginGuid, the empty and open holders to any
            // plug-in; keys are sorted so their order is not checked.
            Assert.Equal(new[] { Guid.Empty, HolderGuid, OpenGuid }, manager.GetHoldersAvailableToPlugin(PluginGuid).Keys.OrderBy(g => g));
            Assert.Equal(new[] { Guid.Empty, OpenGuid }, manager.GetHoldersAvailableToPlugin(Guid.NewGuid()).Keys.OrderBy(g => g));
            // Equality goes by guid alone: another name with the same guid is equal, while null or
            // a string is not, and comparing with null does not throw.
            Assert.True(full == new HolderDefinition("Other name", HolderGuid));
            Assert.True(full != manager.GetHolderTypeByGuid(OpenGuid));
            Assert.False(full == null);
            Assert.False(full.Equals("Full holder"));
        }

        [Fact]
        public void LocalCalibrationsAreMigratedCleanedAndRead()
        {
            Write("definitions/full.xml", FullHolder);
            Write("legacy1/readme.txt", "no calibrations here");
            Write("legacy2/HolderCalibrations/Calibration_Full holder.xml", Calibration(HolderGuid, "Full holder"));
            Write("legacy2/HolderCalibrations/" + HolderGuid + "/plugin.cal", "plug-in calibration");
            var obsolete = new[] { "Calibration_3mm Grid Holder.xml", "Calibration_Mono Coverslip Carrier.xml", "Calibration_Slide-carrier.xml" };
            foreach (var name in obsolete)
                Write("legacy2/HolderCalibrations/" + name, Calibration(Guid.NewGuid(), name));
            Write("legacy3/HolderCalibrations/Calibration_Open.xml", Calibration(OpenGuid, "Open"));

            // Of the three legacy folders, legacy1 has no HolderCalibrations, legacy2's are copied
            // with their subfolders, and legacy3's Open calibration does not arrive, as the
            // assertions below show.
            var manager = Start(At("legacy1"), At("legacy2"), At("legacy3"));

            var folder = At("appdata/HolderCalibrations");
            Assert.True(File.Exists(Path.Combine(folder, HolderGuid.ToString(), "plugin.cal")));
            // The three calibrations with obsolete holder names are gone after the copy, leaving
            // only the full holder's file.
            Assert.Equal(new[] { "Calibration_Full holder.xml" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            Assert.Equal(new[] { HolderGuid }, manager.LocalCalibrations.Keys);
            var full = manager.GetHolderTypeByGuid(HolderGuid);
            // The calibration served for a holder is the instance held in LocalCalibrations.
            Assert.Same(manager.LocalCalibrations[HolderGuid], manager.GetLocalCalibration(full));
            // The legacy lookup goes by the holder's name, as in Calibration_Full holder.xml; a
            // holder without such a file gives null.
            Assert.Equal("Full holder", manager.LoadLegacyLocalCalibration(full).Name);
            Assert.Null(manager.LoadLegacyLocalCalibration(new HolderDefinition("Unknown", Guid.NewGuid())));

            // the folder exists now: no legacy folder is copied again
            Assert.Equal(new[] { HolderGuid }, Start(At("legacy3")).LocalCalibrations.Keys);

            // Written after Start, so the legacy load reads the folder when called; the unreadable
            // guid comes back as a HolderDefinitionException naming the holder.
            Write("appdata/HolderCalibrations/Calibration_Broken.xml", "<HolderCalibration><Guid>not a guid</Guid></HolderCalibration>");
            var exception = Assert.Throws<HolderDefinitionException>(() => manager.LoadLegacyLocalCalibration(new HolderDefinition("Broken", Guid.NewGuid())));
            Assert.StartsWith("Cannot read the calibration file for Broken holder:", exception.Message);
        }

        [Fact]
        public void SavedCalibrationLoadsBack()
        {
            var manager = Start();
            var holder = Read(FullHolder);
            // A 90° turn with offsets 0.5 and 0.25, so every matrix element is checked after the
            // round trip.
            holder.LocalOffsetMatrix = new Matrix(0, 1, -1, 0, 0.5, 0.25);
            var path = At("appdata/HolderCalibrations/Calibration_Full holder.xml");

            manager.SaveDefinition(holder, path);
            var loaded = manager.LoadHolderDefinition(path);

            Assert.Equal("HolderCalibration", System.Xml.Linq.XDocument.Load(path).Root.Name);
            Assert.Equal(new object[] { HolderGuid, "Full holder" }, new object[] { loaded.Guid, loaded.Name });
            Assert.Equal(holder.LocalOffsetMatrix, loaded.LocalOffsetMatrix);
            AssertMatrix((Matrix)holder.XtSalOffsetMatrix, (Matrix)loaded.XtSalOffsetMatrix);
            AssertMatrix((Matrix)holder.TillLaOffsetMatrix, (Matrix)loaded.TillLaOffsetMatrix);
            Assert.Equal(holder.XTSalAcquisitionParameters.Parameters, loaded.XTSalAcquisitionParameters.Parameters);
            Assert.Equal(holder.TillLaAcquisitionParameters.Parameters, loaded.TillLaAcquisitionParameters.Parameters);
            var fiducial = loaded.FiducialDefinitions.Single();
            // PromptForUser comes back as the string "false" in the fiducial's parameters.
            Assert.Equal(new object[] { FiducialGuid, "Cross", "false" },
                         new object[] { fiducial.Guid, fiducial.Name, fiducial.XTSalAcquisitionParameters.Parameters["PromptForUser"] });
            // In millimetres: location 3 by 4, size 0.5 by 0.25, user offset 0.1 and −0.2, and a
            // pixel width of 0.002 mm, that is 2 µm.
            Assert.Equal(new[] { 3.0, 4.0, 0.5, 0.25, 0.1, -0.2, 0.002 },
                         new[] { fiducial.Location.X, fiducial.Location.Y, fiducial.Size.Width, fiducial.Size.Height, fiducial.UserOffset.X,
                                 fiducial.UserOffset.Y, fiducial.XtSalReferenceImage.PixelSizeWidth }.Select(length => Math.Round(length.Meters * 1000, 6)));
            var images = new[] { fiducial.XtSalReferenceImage, fiducial.TillLaReferenceImage, fiducial.GenericReferenceImage, fiducial.GuidanceReferenceImage };
            Assert.Equal(new[] { "xt.png", "la.png", "generic.png", "guidance.png" }, images.Select(image => image.FilePath));
            // The TillLa image had no threshold and comes back null, not zero.
            Assert.Equal(new object[] { new Guid("6f1c0000-0000-0000-0000-0000000000b1"), 0.75, 45.0, null },
                         new object[] { images[0].Guid, images[0].Threshold, images[0].Rotation.Degrees, images[1].Threshold });

            // A plain file stands where the save needs a folder, so the save fails, and the
            // failure has to come as a HolderDefinitionException.
            Write("file", "");
            Assert.Throws<HolderDefinitionException>(() => manager.SaveDefinition(holder, At("file/Calibration_Full holder.xml")));
        }

        [Fact]
        public void ProjectHolderIsCopiedIntoTheProjectAndReadBack()
        {
            Write("definitions/full.xml", FullHolder);
            Write("project/Holder/stale.xml", Holder(OpenGuid, "Open"));
            var manager = Start();
            var project = At("project");

            Assert.Equal(Path.Combine(project, "Holder"), manager.DetermineProjectHolderPath(project));
            // Saving copies the holder's source file into project/Holder under its own name and
            // removes what was there, here stale.xml.
            manager.SaveProjectHolderDefinition(manager.GetHolderTypeByGuid(HolderGuid), project);

            Assert.Equal(new[] { "full.xml" }, Directory.GetFiles(Path.Combine(project, "Holder")).Select(Path.GetFileName));
            var loaded = manager.LoadProjectHolderDefinition(project);
            Assert.Equal(HolderGuid, loaded.Guid);
            Assert.Equal(2, loaded.SampleAreaDefinitons.Count);
            // A project without a holder folder gives null.
            Assert.Null(manager.LoadProjectHolderDefinition(At("no project")));
            // A holder built in code has no source file, so nothing is written and not even the
            // project folder is created.
            manager.SaveProjectHolderDefinition(new HolderDefinition("Not from a file", OpenGuid), At("other project"));
            Assert.False(Directory.Exists(At("other project")));
        }

        private class Provider : IHolderProvider
        {
            public string DeterminePluginCalibrationFilePath(string holderCalibrationFolder, IHolderInfo holderInfo)
            {
                // Naming the file by the number of sample areas shows which holder the provider
                // was given: the full holder has two, hence 2.cal.
                return Path.Combine(holderCalibrationFolder, holderInfo.SampleAreaDefinitons.Count + ".cal");
            }

            public string DeterminePluginOffsetFilePath(string holderCalibrationFolder, IHolderInfo holderInfo)
            {
                return Path.Combine(holderCalibrationFolder, "offset.xml");
            }
        }

        [Fact]
        public void PluginFilesLieInTheHoldersCalibrationFolder()
        {
            Write("definitions/full.xml", FullHolder);
            var manager = Start();
            var holder = manager.GetHolderTypeByGuid(HolderGuid);
            // A holder's plug-in files lie in a subfolder of the app data calibrations named by
            // its guid; the provider only picks the file name.
            var folder = At("appdata/HolderCalibrations/" + HolderGuid);

            Assert.Equal(Path.Combine(folder, "2.cal"), manager.DeterminePluginCalibrationFilePath(holder, new Provider()));
            Assert.Equal(Path.Combine(folder, "offset.xml"), manager.DeterminePluginOffsetFilePath(holder, new Provider()));
        }
    }
}
