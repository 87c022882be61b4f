using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.HolderManager
{
    /// <summary>
    /// Interface for central holder management. Anyone holder related type of functionality
    /// should go through here.
    /// </summary>
    public interface IHolderManager
    {
        /// <summary>
        /// List of holders that the system knows about.
        /// </summary>
        Dictionary<Guid, HolderDefinition> AvailableHolders { get; }

        /// <summary>
        /// List of local calibration corrections for various holders
        /// </summary>
        Dictionary<Guid, HolderDefinition> LocalCalibrations { get; }

        /// <summary>
        /// Returns all available holders whose definitions have the pluginGuid listed in their VisibleToPlugins list, or whose VisibleToPlugins list is empty
        /// </summary>
        /// <param name="pluginGuid"></param>
        /// <returns></returns>
        Dictionary<Guid, HolderDefinition> GetHoldersAvailableToPlugin(Guid pluginGuid);

        /// <summary>
        /// Gets holder based on holder guid
        /// </summary>
        /// <param name="guid">Holder guid</param>
        /// <returns>First holder with matching guid</returns>
        HolderDefinition GetHolderTypeByGuid(Guid guid);

        /// <summary>
        /// Gets local calibration
        /// </summary>
        /// <param name="holderDefinition">Custom definition of holder type dataset needed</param>
        /// <returns> Holder type dataset with local calibration information</returns>
        HolderDefinition GetLocalCalibration(HolderDefinition holderDefinition);

        /// <summary>
        /// Loads legacy local calibration from database
        /// </summary>
        /// <param name="holderDefinition"></param>
        /// <returns>Upgraded local calibration</returns>
        HolderDefinition LoadLegacyLocalCalibration(HolderDefinition holderDefinition);
    }
}
