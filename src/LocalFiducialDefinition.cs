/*
 * Serializable snapshot of a fiducial definition. The first constructor copies every value from
 * another IFiducialDefition and wraps its images in local copies. The second records only a
 * fiducial Guid and its acquisition parameters.
 */
using System;
using System.Runtime.Serialization;

using Rendario.Applications.Perseus.Base.Types;

using Maps.Plugins.Interfaces;


namespace Rendario.Applications.Perseus.HolderManager
{
   [Serializable]
   public class LocalFiducialDefinition : IFiducialDefition
   {
      public LocalFiducialDefinition( IFiducialDefition definition )
      {
         Name = definition.Name;
         FiducialGuid = definition.FiducialGuid;
         // The parameters object is assigned as is, so both definitions share it when it is a
         // reference type.
         FiducialParameters = definition.FiducialParameters;
         PromptForUser = definition.PromptForUser;
         // A null guidance image stays null. The reference image is always wrapped, so the source
         // must provide one.
         GuidanceImage = definition.GuidanceImage == null ? null : new LocalFiducialGuidanceImageDefinition( definition.GuidanceImage );
         ReferenceImage = new LocalFiducialReferenceImageDefinition( definition.ReferenceImage );
         RequiredStageAngle = definition.RequiredStageAngle;
      }

      /// <summary>
      /// Name stays null, PromptForUser false, and both images and the stage angle null.
      /// </summary>
      public LocalFiducialDefinition( IFiducialInfo fiducial, object acquisitionParameters )
      {
         FiducialGuid = fiducial.FiducialGuid;
         FiducialParameters = acquisitionParameters;
      }

      [DataMember]
      public string Name { get; private set; }

      [DataMember]
      public Guid FiducialGuid { get; private set; }

      [DataMember]
      public object FiducialParameters { get; private set; }

      [DataMember]
      public bool PromptForUser { get; private set; }

      [DataMember]
      public IFiducialGuidanceImage GuidanceImage { get; private set; }

      [DataMember]
      public IFiducialReferenceImage ReferenceImage { get; private set; }

      [DataMember]
      public Angle? RequiredStageAngle { get; private set; }
   }
}
