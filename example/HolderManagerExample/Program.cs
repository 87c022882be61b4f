/*
 * A console host that builds a service locator holding a folder-based holder definition manager,
 * constructs the holder manager over it with the app-data and any legacy folders, and registers it
 * as the global holder manager service. Main then prints each available holder with its bounds in
 * millimetres, followed by each local calibration's Guid and name.
 */
using System;
using System.Linq;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.HolderManager;

namespace HolderManagerExample
{
    /// <summary>
    /// Does the host application's part: creates the holder manager, registers it, and prints what it serves.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Creates the holder manager as the host does, over a folder of holder definitions, and registers it.
        /// </summary>
        public static HolderManager Start(string appDataFolder, string holderDefinitionsFolder, params string[] legacyAppDataFolders)
        {
            var locator = new ServiceLocator();
            // Adds the folder-backed definition manager to the locator before the locator is
            // passed to the HolderManager constructor.
            locator.Add<IHolderDefinitonManager>(new HolderDefinitionFolder(holderDefinitionsFolder));
            var holderManager = new HolderManager(locator, appDataFolder, legacyAppDataFolders);
            // Registration comes after construction, so the service registered is the finished
            // instance that is also returned.
            MapsServices.Register<IHolderManagerService>(holderManager);
            return holderManager;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: HolderManagerExample.exe <app-data folder> <holder definitions folder> [legacy app-data folder ...]");
                // Exit code 2 means too few arguments; a normal run returns 0.
                return 2;
            }

            // For arguments "a b c d", a is app data, b is definitions and [c, d] are legacy
            // folders. With exactly two arguments, the legacy array is empty.
            var holderManager = Start(args[0], args[1], args.Skip(2).ToArray());
            Console.WriteLine("Available holders:");
            foreach (var holder in holderManager.AvailableHolders.Values)
            {
                var bounds = holder.GetBounds();
                Console.WriteLine("  {0}  {1}  bounds: x {2} .. {3} mm, y {4} .. {5} mm", holder.Guid, holder,
                                  Millimeters(bounds.Left), Millimeters(bounds.Right), Millimeters(bounds.Bottom), Millimeters(bounds.Top));
            }

            Console.WriteLine("Local calibrations:");
            foreach (var calibration in holderManager.LocalCalibrations.Values)
                Console.WriteLine("  {0}  {1}", calibration.Guid, calibration.Name);
            return 0;
        }

        private static double Millimeters(Rendario.Types.Length length)
        {
            // Converts to the base length in metres, scales to millimetres and keeps three
            // decimals, so 0.0123456 m prints as 12.346.
            return Math.Round(length.ToBaseType().Meters * 1000.0, 3);
        }
    }
}
