/*
 * Serializable copy of a fiducial reference image. It takes every value from an
 * IFiducialReferenceImage, including matching threshold, pixel size, rotation, location offset and
 * clipping limits.
 */
using System;
using System.Windows;
using System.Runtime.Serialization;

using Rendario.Applications.Perseus.Base.Types;

using Maps.Plugins.Interfaces;


namespace Rendario.Applications.Perseus.HolderManager
{
   [Serializable]
   public class LocalFiducialReferenceImageDefinition : IFiducialReferenceImage
   {
      public LocalFiducialReferenceImageDefinition( IFiducialReferenceImage definition )
      {
         ReferenceImageGuid = definition.ReferenceImageGuid;
         MatchingThreshold = definition.MatchingThreshold;
         PixelSizeWidth = definition.PixelSizeWidth;
         Rotation = definition.Rotation;
         FilePath = definition.FilePath;
         LocationOffset = definition.LocationOffset;

         MaxClippedWidth = definition.MaxClippedWidth;
         MaxClippedHeight = definition.MaxClippedHeight;
      }

      [DataMember]
      public Guid ReferenceImageGuid { get; private set; }

      /// <summary>
      /// Null when the source has no threshold; otherwise the value is copied unchanged.
      /// </summary>
      [DataMember]
      public double? MatchingThreshold { get; private set; }

      [DataMember]
      public Length PixelSizeWidth { get; private set; }

      [DataMember]
      public Angle Rotation { get; private set; }

      /// <summary>
      /// When serialized, Order places the offset after the unordered members, and Order 3 places
      /// the clipping limits after the offset.
      /// </summary>
      [DataMember( Order = 2 )]
      public Point LocationOffset { get; private set; }

      [DataMember( Order = 3 )]
      public int MaxClippedWidth { get; private set; }

      [DataMember( Order = 3 )]
      public int MaxClippedHeight { get; private set; }

      /// <summary>
      /// Publicly settable, unlike the other members, so the path can be changed after copying.
      /// </summary>
      [DataMember]
      public string FilePath { get; set; }
   }
}
