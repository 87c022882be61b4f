using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.HolderManager
{
    /// <summary>
    /// Adds persistence and boots service for the IHolderManager
    /// </summary>
    public interface IHolderManagerService
    {
        /// <summary>
        /// Returns an instance of the IHolderManager
        /// </summary>
        IHolderManager GetHolderManager();

        /// <summary>
        /// Returns an instance of the IHolderDefinitonManager
        /// </summary>
        IHolderDefinitonManager GetHolderDefinitionManager();

        /// <summary>
        /// Returns the appropriate FilePath for a Plugin-specific Holder Calibration file
        /// </summary>
        /// <param name="holderInfo">HolderInfo, identifies the HolderDefinition</param>
        /// <param name="holderProvider">HolderProvider, identifies the PluginId</param>
        /// <returns>Absolute path to calibration file</returns>
        string DeterminePluginCalibrationFilePath(IHolderInfo holderInfo, IHolderProvider holderProvider);

        /// <summary>
        /// Returns the appropriate FilePath for a Plugin-specific Holder Offset file
        /// </summary>
        /// <param name="holderInfo">HolderInfo, identifies the HolderDefinition</param>
        /// <param name="holderProvider">HolderProvider, identifies the PluginId</param>
        /// <returns>Absolute path to offset file</returns>
        string DeterminePluginOffsetFilePath(IHolderInfo holderInfo, IHolderProvider holderProvider);

        /// <summary>
        /// Saves a definition to the specified file path.
        /// </summary>
        /// <param name="localHolderDefinition">Definition to be saved</param>
        /// <param name="filePath">File destination for holder definition</param>
        void SaveDefinition(HolderDefinition localHolderDefinition, string filePath);

        /// <summary>
        /// Loads a definition from the specified file path
        /// </summary>
        /// <param name="filePath">File path for holder file</param>
        /// <returns>Holder Definition built from holder file</returns>
        HolderDefinition LoadHolderDefinition(string filePath);

        /// <summary>
        /// Returns the appropriate FilePath for a Project-specific Holder Calibration file
        /// </summary>
        /// <param name="projectPath">Absolute path to a project directory</param>
        /// <returns>Absolute path to calibration file</returns>
        string DetermineProjectHolderPath(string projectPath);

        /// <summary>
        /// Loads Project Holder Compensation
        /// </summary>
        /// <param name="projectPath">Absolute path to a project directory</param>
        /// <returns>HolderDefinition loaded for the project</returns>
        HolderDefinition LoadProjectHolderDefinition(string projectPath);

        /// <summary>
        /// Saves Project Holder Calibration
        /// </summary>
        /// <param name="holderDefinition">Definition to be saved</param>
        /// <param name="projectPath">Absolute path to a project directory</param>
        void SaveProjectHolderDefinition(HolderDefinition holderDefinition, string projectPath);
    }
}
