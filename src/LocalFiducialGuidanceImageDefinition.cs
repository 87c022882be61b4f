/*
 * Serializable copy of a fiducial guidance image that takes its Guid, file path and location
 * offset from any IFiducialGuidanceImage.
 */
using System;
using System.Windows;
using System.Runtime.Serialization;

using Maps.Plugins.Interfaces;


namespace Rendario.Applications.Perseus.HolderManager
{
   [Serializable]
   public class LocalFiducialGuidanceImageDefinition : IFiducialGuidanceImage
   {
      public LocalFiducialGuidanceImageDefinition( IFiducialGuidanceImage definition )
      {
         GuidanceImageGuid = definition.GuidanceImageGuid;
         FilePath = definition.FilePath;
         LocationOffset = definition.LocationOffset;
      }

      [DataMember]
      public Guid GuidanceImageGuid { get; private set; }

      /// <summary>
      /// This is the only public setter here, so the file path can be changed after copying.
      /// </summary>
      [DataMember]
      public string FilePath { get; set; }

      [DataMember( Order = 2 )]
      public Point LocationOffset { get; private set; }
   }
}
