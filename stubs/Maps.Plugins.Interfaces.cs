// Stand-in for the host application's SDK (namespaces Maps.Plugins.Interfaces.*), which can't be had here:
// the interfaces between the holder manager and the plug-ins, with the members that src/ uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces
{
    public interface IHolderInfo
    {
        Guid HolderGuid { get; }

        List<ISampleAreaDefinition> SampleAreaDefinitons { get; }
    }

    public interface ISampleAreaDefinition
    {
        Position Location { get; }

        Position Center { get; }

        Length Height { get; }

        Length Width { get; }

        bool IsCircular { get; }
    }

    /// <summary>
    /// A plug-in's own handling of holders.
    /// </summary>
    public interface IHolderProvider
    {
        string DeterminePluginCalibrationFilePath(string holderCalibrationFolder, IHolderInfo holderInfo);

        string DeterminePluginOffsetFilePath(string holderCalibrationFolder, IHolderInfo holderInfo);
    }

    public interface IHolderDefinition
    {
        string Name { get; }

        Guid HolderGuid { get; }

        DateTime DefinitionTimeStamp { get; }

        Version DefinitionVersion { get; }

        IDictionary<Guid, IFiducialDefition> FiducialDefinitions { get; }

        Position HolderOffset { get; }
    }

    public interface IFiducialInfo
    {
        Guid FiducialGuid { get; }
    }

    public interface IFiducialDefition
    {
        string Name { get; }

        Guid FiducialGuid { get; }

        object FiducialParameters { get; }

        bool PromptForUser { get; }

        IFiducialGuidanceImage GuidanceImage { get; }

        IFiducialReferenceImage ReferenceImage { get; }

        Angle? RequiredStageAngle { get; }
    }

    public interface IFiducialGuidanceImage
    {
        Guid GuidanceImageGuid { get; }

        string FilePath { get; }

        Point LocationOffset { get; }
    }

    public interface IFiducialReferenceImage
    {
        Guid ReferenceImageGuid { get; }

        double? MatchingThreshold { get; }

        Length PixelSizeWidth { get; }

        Angle Rotation { get; }

        string FilePath { get; }

        Point LocationOffset { get; }

        int MaxClippedWidth { get; }

        int MaxClippedHeight { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public interface IHolderDefinitonManager
    {
        IEnumerable<string> GetHolderDefinitionFiles();
    }

    /// <summary>
    /// A plain stand-in for the host's holder definition manager: it names the *.xml files of one folder.
    /// </summary>
    public class HolderDefinitionFolder : IHolderDefinitonManager
    {
        private readonly string folder;

        public HolderDefinitionFolder(string folder)
        {
            this.folder = folder;
        }

        public IEnumerable<string> GetHolderDefinitionFiles()
        {
            return Directory.GetFiles(folder, "*.xml");
        }
    }
}
