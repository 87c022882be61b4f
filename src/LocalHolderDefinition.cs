/*
 * Serializable snapshot of a holder definition. It copies identity, timestamp, version and offset
 * from any IHolderDefinition. Optionally, it also converts each of the source's fiducials into a
 * LocalFiducialDefinition keyed by fiducial Guid.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Rendario.Applications.Perseus.Base.Types;

using Maps.Plugins.Interfaces;


namespace Rendario.Applications.Perseus.HolderManager
{
   [Serializable]
   public class LocalHolderDefinition : IHolderDefinition
   {
      public LocalHolderDefinition( IHolderDefinition definition )
         : this( definition, true )
      { }

      /// <summary>
      /// With initializeFiducials false, the fiducial dictionary is created empty, though sized to
      /// the source's fiducial count.
      /// </summary>
      public LocalHolderDefinition( IHolderDefinition definition, bool initializeFiducials )
      {
         Name = definition.Name;
         HolderGuid = definition.HolderGuid;
         DefinitionTimeStamp = definition.DefinitionTimeStamp;
         DefinitionVersion = definition.DefinitionVersion;
         HolderOffset = definition.HolderOffset;

         FiducialDefinitions = new Dictionary<Guid, IFiducialDefition>( definition.FiducialDefinitions.Count );
         if( initializeFiducials )
         {
            // Keys come from each fiducial's own FiducialGuid, so two fiducials with the same Guid
            // make Add throw.
            foreach( IFiducialDefition fiducialDefinition in definition.FiducialDefinitions.Values )
               FiducialDefinitions.Add( fiducialDefinition.FiducialGuid, new LocalFiducialDefinition( fiducialDefinition ) );
         }
      }

      [DataMember]
      public string Name { get; private set; }

      [DataMember]
      public Guid HolderGuid { get; private set; }

      [DataMember]
      public DateTime DefinitionTimeStamp { get; private set; }

      [DataMember]
      public Version DefinitionVersion { get; private set; }

      [DataMember]
      public IDictionary<Guid, IFiducialDefition> FiducialDefinitions { get; private set; }

      [DataMember]
      public Position HolderOffset { get; private set; }
   }
}
