/*
 * Loads, caches and saves holder definitions and their local calibrations. When the current
 * calibration folder is missing, the constructor first copies calibrations from the first legacy
 * data folder that has them, then removes three fixed calibration files. It then reads two
 * Guid-keyed dictionaries: holder definitions (the built-in empty holder, XML files in a Holders
 * folder beside the assembly, and files from the definition manager) and the top-level calibration
 * files. Both dictionaries are assigned only in the constructor and are served by the lookup
 * methods. Each XML parse or save switches the thread to the invariant culture and restores it in
 * a finally block, so culture-sensitive parsing and formatting do not depend on the user's locale.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;

using Rendario.Applications.Perseus.Base.Types;

using Maps.Common;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;



namespace Rendario.Applications.Perseus.HolderManager
{
   public class HolderManager : IHolderManager, IHolderManagerService
   {
      public const string ProjectHolderDirectoryName = "Holder";
      public const string HolderDefinitionLocation = "Holders";
      public const string CalibrationsDirectoryName = "HolderCalibrations";

      public const string CalibrationNodeName = "HolderCalibration";

      private readonly string appDataFolderPath;
      /// <summary>
      /// Obtained from the service locator in the constructor. It supplies extra holder definition
      /// files and is returned by GetHolderDefinitionManager.
      /// </summary>
      private readonly IHolderDefinitonManager holderDefinitionManager;

      /// <summary>
      /// Keyed by holder Guid. Besides the definitions read from files, it always contains the
      /// empty holder definition.
      /// </summary>
      private Dictionary<Guid, HolderDefinition> availableHolders;
      /// <summary>
      /// Keyed by the Guid of each calibration read from Calibration_*.xml files directly in the
      /// calibration folder.
      /// </summary>
      private Dictionary<Guid, HolderDefinition> localCalibrations;

      public HolderManager( IServiceLocator serviceLocator, string appDataPath, IEnumerable<string> legacyAppDataPaths )
      {
         holderDefinitionManager = serviceLocator.GetService<IHolderDefinitonManager>();

         // Must be set before migration and the path building below, since every calibration path
         // is built from it.
         this.appDataFolderPath = appDataPath;

         // Migration runs before the reads so that copied calibration files are picked up by
         // ReadLocalCalibrations.
         MigrateCalibrationsIfNeeded( legacyAppDataPaths );

         string gridHolderCalibrationPath = Path.Combine( DetermineCalibrationFolderPath(), "Calibration_3mm Grid Holder.xml" );
         string coverslipCarrierCalibrationPath = Path.Combine( DetermineCalibrationFolderPath(), "Calibration_Mono Coverslip Carrier.xml" );
         string slideCarrierCalibrationPath = Path.Combine( DetermineCalibrationFolderPath(), "Calibration_Slide-carrier.xml" );
         // These three fixed calibration files are deleted if present before calibrations are
         // read, so they never reach localCalibrations.
         if( File.Exists( gridHolderCalibrationPath ) )
            File.Delete( gridHolderCalibrationPath );
         if( File.Exists( coverslipCarrierCalibrationPath ) )
            File.Delete( coverslipCarrierCalibrationPath );
         if( File.Exists( slideCarrierCalibrationPath ) )
            File.Delete( slideCarrierCalibrationPath );

         availableHolders = ReadAvailableHolderDefinitions();
         localCalibrations = ReadLocalCalibrations();
      }

      /// <summary>
      /// Migration happens only when the calibration folder does not yet exist. The folder is
      /// created even if no legacy path has one, so later starts skip the search.
      /// </summary>
      private void MigrateCalibrationsIfNeeded( IEnumerable<string> legacyAppDataPaths )
      {
         string calibFolder = DetermineCalibrationFolderPath();
         if( !Directory.Exists( calibFolder ) )
         {
            Directory.CreateDirectory( calibFolder );
            foreach( string legacyPath in legacyAppDataPaths )
            {
               string legacyCalibrationFolder = Path.Combine( legacyPath, CalibrationsDirectoryName );
               if( Directory.Exists( legacyCalibrationFolder ) )
               {
                  // Only the first legacy path with a calibration folder is copied; the break ends
                  // the search there.
                  CopyDirectory( legacyCalibrationFolder, calibFolder );
                  break;
               }
            }
         }
      }

      /// <summary>
      /// Copies files and subfolders recursively. File.Copy is called without overwrite, so a
      /// same-named file already in the target makes the copy throw.
      /// </summary>
      private void CopyDirectory( string sourcePath, string targetPath )
      {
         Directory.CreateDirectory( targetPath );

         DirectoryInfo sourceDir = new DirectoryInfo( sourcePath );

         foreach( FileInfo file in sourceDir.GetFiles() )
            File.Copy( file.FullName, Path.Combine( targetPath, file.Name ) );

         foreach( DirectoryInfo dir in sourceDir.GetDirectories() )
            CopyDirectory( dir.FullName, Path.Combine( targetPath, dir.Name ) );
      }

      private string DetermineCalibrationFolderPath()
      {
         return Path.Combine( appDataFolderPath, CalibrationsDirectoryName );
      }

      /// <summary>
      /// Each holder gets its own subfolder named by its Guid, for example
      /// HolderCalibrations/&lt;guid&gt;.
      /// </summary>
      private string DetermineHolderCalibrationFolderPath( IHolderInfo holderInfo )
      {
         return Path.Combine( DetermineCalibrationFolderPath(), holderInfo.HolderGuid.ToString() );
      }

      /// <summary>
      /// Legacy calibrations are named after the holder. A holder named Slide maps to
      /// Calibration_Slide.xml directly in the calibration folder.
      /// </summary>
      private string DetermineLegacyCalibrationFilePath( HolderDefinition holderDefinition )
      {
         return Path.Combine( DetermineCalibrationFolderPath(), string.Format( "Calibration_{0}.xml", holderDefinition.Name ) );
      }

      public IHolderManager GetHolderManager()
      {
         return this;
      }

      public IHolderDefinitonManager GetHolderDefinitionManager()
      {
         return holderDefinitionManager;
      }

      public string DetermineProjectHolderPath( string projectPath )
      {
         return (Path.Combine( projectPath, ProjectHolderDirectoryName ));
      }

      /// <summary>
      /// The manager supplies only the holder's calibration folder; the provider builds the file
      /// path inside it.
      /// </summary>
      public string DeterminePluginCalibrationFilePath( IHolderInfo holderInfo, IHolderProvider holderProvider )
      {
         return holderProvider.DeterminePluginCalibrationFilePath( DetermineHolderCalibrationFolderPath( holderInfo ), holderInfo );
      }

      public string DeterminePluginOffsetFilePath( IHolderInfo holderInfo, IHolderProvider holderProvider )
      {
         return holderProvider.DeterminePluginOffsetFilePath( DetermineHolderCalibrationFolderPath( holderInfo ), holderInfo );
      }


      /// <summary>
      /// Writes the definition under a HolderCalibration root, the node the calibration loader
      /// looks for. A missing directory is created and an existing file is deleted first. Any
      /// failure is rethrown as HolderDefinitionException naming the holder, with the original
      /// exception as inner exception.
      /// </summary>
      public void SaveDefinition( HolderDefinition localHolderDefinition, string filePath )
      {
         CultureInfo oldCultureInfo = Thread.CurrentThread.CurrentCulture;
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
         try
         {
            XmlDocument document = new XmlDocument();

            XmlNode node = document.CreateNode( XmlNodeType.Element, CalibrationNodeName, null );
            document.AppendChild( node );

            localHolderDefinition.Save( document, node );

            string directory = Path.GetDirectoryName( filePath );
            if( !Directory.Exists( directory ) )
               Directory.CreateDirectory( directory );
            if( File.Exists( filePath ) )
               File.Delete( filePath );

            document.Save( filePath );
         }
         catch( Exception exception )
         {
            throw new HolderDefinitionException( "Cannot save the calibration file for " + localHolderDefinition.Name + " holder:\r\n" + exception.Message, exception );
         }
         finally
         {
            Thread.CurrentThread.CurrentCulture = oldCultureInfo;
         }
      }

      /// <summary>
      /// Returns null when no legacy file exists. A file that exists but cannot be read raises
      /// HolderDefinitionException instead.
      /// </summary>
      public HolderDefinition LoadLegacyLocalCalibration( HolderDefinition holderDefinition )
      {
         string calibrationFilePath = DetermineLegacyCalibrationFilePath( holderDefinition );
         try
         {
            if( File.Exists( calibrationFilePath ) )
            {
               return LoadCalibrationHolderDefinition( calibrationFilePath ).Value;
            }
         }
         catch( Exception exception )
         {
            throw new HolderDefinitionException( "Cannot read the calibration file for " + holderDefinition.Name + " holder:\r\n" + exception.Message, exception );
         }

         return (null);
      }

      /// <summary>
      /// Unlike LoadCalibrationHolderDefinition, this takes the document element whatever its name.
      /// The null check only catches a document without a root.
      /// </summary>
      public HolderDefinition LoadHolderDefinition( string filePath )
      {
         CultureInfo oldCultureInfo = Thread.CurrentThread.CurrentCulture;
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
         try
         {
            XmlDocument document = new XmlDocument();
            document.Load( filePath );
            XmlNode node = document.DocumentElement;
            if( node == null )
               throw new HolderDefinitionException( "Incorrect format of the definiton. Missing HolderCalibration node." );

            return( new HolderDefinition( filePath, node, true ) );
         }
         finally
         {
            Thread.CurrentThread.CurrentCulture = oldCultureInfo;
         }
      }

      /// <summary>
      /// Returns null when the project has no Holder folder or the folder holds no .xml file.
      /// SaveProjectHolderDefinition leaves a single .xml file there, so the first match is
      /// normally that file.
      /// </summary>
      public HolderDefinition LoadProjectHolderDefinition( string projectPath )
      {
         string projectHolderPath = DetermineProjectHolderPath( projectPath );
         if( Directory.Exists( projectHolderPath ) )
         {
            var projDirInfo = new DirectoryInfo( projectHolderPath );
            FileInfo[] definitionFiles = projDirInfo.GetFiles( "*.xml" );
            if( definitionFiles.Length > 0 )
            {
               return LoadHolderDefinition( definitionFiles[0].FullName );
            }
         }
         return( null );
      }

      /// <summary>
      /// Does nothing when the definition has no source file. Otherwise it copies the source into
      /// the project's Holder folder, overwriting a same-named file, then deletes every other .xml
      /// file there so only one definition remains.
      /// </summary>
      public void SaveProjectHolderDefinition( HolderDefinition holderDefinition, string projectPath )
      {
         if( holderDefinition.SourceDefinitionFile != null )
         {
            string projectHolderPath = DetermineProjectHolderPath( projectPath );
            string holderDefinitionFile = Path.GetFileName( holderDefinition.SourceDefinitionFile );

            Directory.CreateDirectory( projectHolderPath );
            File.Copy( holderDefinition.SourceDefinitionFile, Path.Combine( projectHolderPath, holderDefinitionFile ), true );

            var projDirInfo = new DirectoryInfo( projectHolderPath );
            foreach( FileInfo file in projDirInfo.GetFiles( "*.xml" ) )
            {
               if( file.Name != holderDefinitionFile )
                  file.Delete();
            }
         }
      }


      /// <summary>
      /// Any unreadable file or repeated Guid throws and stops the whole read. This includes a file
      /// whose Guid equals the empty holder's Guid.
      /// </summary>
      private Dictionary<Guid, HolderDefinition> ReadAvailableHolderDefinitions()
      {
         var holderDefinitions = new Dictionary<Guid, HolderDefinition>();

         HolderDefinition emptyHolderType = HolderDefinition.GetEmptyHolderDefinition();
         holderDefinitions.Add( emptyHolderType.Guid, emptyHolderType );

         var holderDefinitionFiles = new List<string>();

         // Built-in definitions are looked for in a Holders folder next to the executing assembly;
         // if that folder is absent, it is not an error.
         string definitionLocation = Path.Combine( Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ), HolderDefinitionLocation );
         if( Directory.Exists( definitionLocation ) )
         {
            var holderDefinitionDir = new DirectoryInfo( definitionLocation );

            FileInfo[] holderDefinitionsAsFiles = holderDefinitionDir.GetFiles( "*.xml" );
            foreach( FileInfo fileInfo in holderDefinitionsAsFiles )
               holderDefinitionFiles.Add( fileInfo.FullName );
         }

         holderDefinitionFiles.AddRange( holderDefinitionManager.GetHolderDefinitionFiles() );

         CultureInfo oldCultureInfo = Thread.CurrentThread.CurrentCulture;
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

         try
         {
            foreach( string definitionFile in holderDefinitionFiles )
            {
               HolderDefinition holderDefinition = ReadHolderDefinition( definitionFile );
               if( holderDefinitions.ContainsKey( holderDefinition.Guid ) )
                  throw new HolderDefinitionException( "Holder with GUID " + holderDefinition.Guid.ToString() + " found multiple times." );

               holderDefinitions.Add( holderDefinition.Guid, holderDefinition );
            }
         }
         finally
         {
            Thread.CurrentThread.CurrentCulture = oldCultureInfo;
         }

         return( holderDefinitions );
      }

      private HolderDefinition ReadHolderDefinition( string definitionFilePath )
      {
         XmlDocument document = new XmlDocument();
         document.Load( definitionFilePath );

         // The root must be HolderDefinition. The definition is built with false here, while
         // calibration files are built with true.
         XmlNode definitionNode = document.SelectSingleNode( "HolderDefinition" );
         if( definitionNode != null )
            return (new HolderDefinition( definitionFilePath, definitionNode, false ));
         else
            throw new HolderDefinitionException( "Cannot read holder definition file '" + definitionFilePath + "', missing HolderDefinition node." );
      }

      /// <summary>
      /// Returns an empty dictionary when the folder is missing. Only top-level files matching
      /// Calibration_*.xml are read, not the per-holder Guid subfolders, and two files with the
      /// same Guid make Add throw.
      /// </summary>
      private Dictionary<Guid, HolderDefinition> ReadLocalCalibrations()
      {
         var calibrations = new Dictionary<Guid, HolderDefinition>();

         string calibrationsPath = DetermineCalibrationFolderPath();

         CultureInfo oldCultureInfo = Thread.CurrentThread.CurrentCulture;
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
         try
         {
            if( Directory.Exists( calibrationsPath ) )
            {
               var calibrationDirectory = new DirectoryInfo( calibrationsPath );
               foreach( FileInfo fileInfo in calibrationDirectory.GetFiles( "Calibration_*.xml" ) )
               {
                  // The loader switches culture again and restores the invariant culture set here,
                  // so the nested switch leaves this loop unaffected.
                  KeyValuePair<Guid, HolderDefinition> holderDefinitionKvp = LoadCalibrationHolderDefinition( fileInfo.FullName );
                  calibrations.Add( holderDefinitionKvp.Key, holderDefinitionKvp.Value );
               }
            }
         }
         finally
         {
            Thread.CurrentThread.CurrentCulture = oldCultureInfo;
         }

         return( calibrations );
      }

      /// <summary>
      /// Requires a HolderCalibration root element. Returns the definition paired with its Guid,
      /// ready to add as a dictionary entry.
      /// </summary>
      private KeyValuePair<Guid, HolderDefinition> LoadCalibrationHolderDefinition( string filePath )
      {
         CultureInfo oldCultureInfo = Thread.CurrentThread.CurrentCulture;
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
         try
         {
            XmlDocument document = new XmlDocument();
            document.Load( filePath );

            XmlNode node = document.SelectSingleNode( CalibrationNodeName );
            if( node == null )
               throw new Exception( "Incorrect format of the definiton. Missing HolderCalibration node." );

            HolderDefinition holderDefinition = new HolderDefinition( filePath, node, true );

            return( new KeyValuePair<Guid, HolderDefinition>( holderDefinition.Guid, holderDefinition ) );
         }
         finally
         {
            Thread.CurrentThread.CurrentCulture = oldCultureInfo;
         }
      }

      /// <summary>
      /// Returns the internal dictionary itself, so a caller's changes affect this manager's
      /// lookups.
      /// </summary>
      public Dictionary<Guid, HolderDefinition> AvailableHolders
      {
         get
         {
            return (availableHolders);
         }
      }

      public Dictionary<Guid, HolderDefinition> LocalCalibrations
      {
         get
         {
            return (localCalibrations);
         }
      }

      /// <summary>
      /// An unknown Guid yields the empty holder definition rather than null or an exception.
      /// </summary>
      public HolderDefinition GetHolderTypeByGuid( Guid guid )
      {
         if( availableHolders.ContainsKey( guid ) )
            return availableHolders[guid];
         return( HolderDefinition.GetEmptyHolderDefinition() );
      }

      /// <summary>
      /// The indexer throws KeyNotFoundException when no calibration with this holder's Guid was
      /// loaded.
      /// </summary>
      public HolderDefinition GetLocalCalibration( HolderDefinition holderDefinition )
      {
         return (localCalibrations[holderDefinition.Guid]);
      }

      /// <summary>
      /// Builds a new dictionary of the holders whose definition reports support for the plugin.
      /// The empty holder is included only if it reports support too.
      /// </summary>
      public Dictionary<Guid, HolderDefinition> GetHoldersAvailableToPlugin( Guid pluginGuid )
      {
         return availableHolders.Where( pair => pair.Value.IsPluginSupported( pluginGuid ) )
                                .ToDictionary( pair => pair.Key, pair => pair.Value );
      }
   }
}
