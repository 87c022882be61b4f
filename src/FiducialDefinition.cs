/*
 * Describes one fiducial of a holder: its location, physical size, user offset, up to four
 * reference images and optional XTSal and TillLa acquisition parameters. The XML constructor reads
 * these from a definition node and creates sub-definitions only for child elements that are
 * present. Save writes the values under a new Fiducial element and uses the same child names for
 * the images and parameter sets. Guid and Name come from the Definition base class and are read
 * first, so a later failure can report which fiducial it was.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

using Rendario.Types;

namespace Rendario.Applications.Perseus.HolderManager
{
   [DataContract( IsReference = true )]
	public class FiducialDefinition : Definition
	{		
		#region Public properties

      [DataMember]
	   public PointLength Location { get; private set; }

      [DataMember]
	   public SizeLength Size { get; private set; }

      /// <summary>
      /// When read from XML this is never null. It falls back to zero millimetres if no UserOffset
      /// element exists.
      /// </summary>
      [DataMember]
	   public PointLength UserOffset { get; private set; }

      [DataMember]
      public ReferenceImageDefinition XtSalReferenceImage { get; private set; }

      [DataMember]
      public ReferenceImageDefinition TillLaReferenceImage { get; private set; }

      [DataMember]
      public ReferenceImageDefinition GenericReferenceImage { get; private set; }

      [DataMember]
      public ReferenceImageDefinition GuidanceReferenceImage { get; private set; }

      /// <summary>
      /// These two have public setters, unlike the other properties, so callers can replace or
      /// clear a parameter set. Null means none, and Save skips it.
      /// </summary>
      [DataMember]
      public AcqusitionParametersDefinition XTSalAcquisitionParameters { get; set; }

      [DataMember]
      public AcqusitionParametersDefinition TillLaAcquisitionParameters { get; set; }

      #endregion

      #region CTOR

      public FiducialDefinition()
      {}

      /// <summary>
      /// Sets only the identity. Location, size, offset, images and parameters stay null until
      /// assigned.
      /// </summary>
      public FiducialDefinition( string name, Guid guid ) 
      {
         Name = name;
         Guid = guid;
      }

      /// <summary>
      /// The optional flag is passed only to the location and size readers. Guid and name are
      /// always read with true.
      /// </summary>
      public FiducialDefinition( XmlNode definitionNode, bool optional )
		{
			try
			{
				Guid = DefinitionUtils.ReadGuid( definitionNode, true );
				Name = DefinitionUtils.ReadName( definitionNode, true );

         Location = DefinitionUtils.ReadLocation( definitionNode, optional );

				Size = DefinitionUtils.ReadSize( definitionNode, optional );

            // Once a UserOffset element exists, both X and Y must be present. Only the element as
            // a whole is optional.
            if( definitionNode.SelectSingleNode( "UserOffset" ) != null )
            {
               Length x = DefinitionUtils.ReadLength( definitionNode, "UserOffset/X", "User offset X value not defined.",
                                                      "User offset X value definition is invalid.", false, null );
               Length y = DefinitionUtils.ReadLength( definitionNode, "UserOffset/Y", "User offset Y value not defined.",
                                                      "User offset Y value definition is invalid.", false, null );
               UserOffset = new PointLength( x, y );
            }
            else
            {
               UserOffset = new PointLength( 0.0, 0.0, LinearUnit.Millimeters );
            }

				// Each optional child is looked up by its path and left null when absent. A
				// fiducial without, for example, a TillLaReferenceImage element still loads.
				XmlNode xtNode = definitionNode.SelectSingleNode( "AcquisitionParameters/XTSal" );
				if( xtNode != null )
               XTSalAcquisitionParameters = new AcqusitionParametersDefinition( xtNode );
				else
               XTSalAcquisitionParameters = null;

            XmlNode tillLaNode = definitionNode.SelectSingleNode( "AcquisitionParameters/TillLa" );
            if( tillLaNode != null )
               TillLaAcquisitionParameters = new AcqusitionParametersDefinition( tillLaNode );
            else
               TillLaAcquisitionParameters = null;

            XmlNode xtRefImgNode = definitionNode.SelectSingleNode( "XTSalReferenceImage" );
            if( xtRefImgNode != null )
               XtSalReferenceImage = new ReferenceImageDefinition( xtRefImgNode );
            else
               XtSalReferenceImage = null;

            XmlNode tillRefImgNode = definitionNode.SelectSingleNode( "TillLaReferenceImage" );
            if( tillRefImgNode != null )
               TillLaReferenceImage = new ReferenceImageDefinition( tillRefImgNode );
            else
               TillLaReferenceImage = null;

            XmlNode genRefImgNode = definitionNode.SelectSingleNode( "GenericReferenceImage" );
            if( genRefImgNode != null )
               GenericReferenceImage = new ReferenceImageDefinition( genRefImgNode );
            else
               GenericReferenceImage = null;

            XmlNode guidRefImgNode = definitionNode.SelectSingleNode( "GuidanceReferenceImage" );
            if( guidRefImgNode != null )
               GuidanceReferenceImage = new ReferenceImageDefinition( guidRefImgNode );
            else
               GuidanceReferenceImage = null;
         }
			catch (Exception exception)
			{
				// Any failure above is rethrown as a plain Exception whose message names the
				// fiducial as far as it was read. An example is "Cannot read definition of
				// fiducial 'F1' [<guid>]. Invalid acqusition parameter specification." Only the
				// original message text is kept, not the exception itself.
				StringBuilder message = new StringBuilder( "Cannot read definition of fiducial" );

				// Name and Guid are checked because the failure may have happened before they were
				// read.
				if( Name != null )
					message.Append( " '" + Name + "'" );

				if( Guid != Guid.Empty )
					message.Append( " [" + Guid.ToString() + "]" );

				message.Append( ". " + exception.Message );

				throw (new Exception(message.ToString()));
			}
		}

		#endregion

      /// <summary>
      /// Location has a private setter, so this is the only way to change it after construction.
      /// </summary>
      public void SetFiducailLocation( PointLength location )
      {
         Location = location;
      }

      /// <summary>
      /// Appends a new Fiducial element under definitionNode rather than replacing an existing one.
      /// </summary>
      public void Save( XmlDocument document, XmlNode definitionNode )
		{
			XmlElement nodeFiducialElement = document.CreateElement( "Fiducial" );
			
			DefinitionUtils.SaveGuid( Guid, document, nodeFiducialElement );
			DefinitionUtils.SaveName( Name, document, nodeFiducialElement );

			// Null members are simply omitted. A fiducial built from only a name and Guid saves as
			// just its identity.
			if( Location != null )
				DefinitionUtils.SavePoint( Location, "Location", document, nodeFiducialElement );
			if( Size != null )
			{
				XmlElement nodeSizeElement = document.CreateElement( "PhysicalSize" );
				DefinitionUtils.SaveLength( Size.Width, "Width", document, nodeSizeElement );
				DefinitionUtils.SaveLength( Size.Height, "Height", document, nodeSizeElement );
				nodeFiducialElement.AppendChild( nodeSizeElement );
			}
			if( UserOffset != null )
				DefinitionUtils.SavePoint( UserOffset, "UserOffset", document, nodeFiducialElement );

			// The container is written only when at least one parameter set exists. Its children
			// are named XTSal and TillLa, the names the constructor reads back.
			if( XTSalAcquisitionParameters != null || TillLaAcquisitionParameters != null )
			{
				XmlElement nodeParametersElement = document.CreateElement( DefinitionUtils.AcquisitionParametersNodeName );
				if( XTSalAcquisitionParameters != null )
               XTSalAcquisitionParameters.Save( document, nodeParametersElement, "XTSal" );
				if( TillLaAcquisitionParameters != null )
               TillLaAcquisitionParameters.Save( document, nodeParametersElement, "TillLa" );

				nodeFiducialElement.AppendChild( nodeParametersElement );
			}

			// Each reference image is saved under the same element name the constructor reads it
			// from.
			if( XtSalReferenceImage != null )
				XtSalReferenceImage.Save( document, nodeFiducialElement, "XTSalReferenceImage" );
			if( TillLaReferenceImage != null )
				TillLaReferenceImage.Save( document, nodeFiducialElement, "TillLaReferenceImage" );
			if( GenericReferenceImage != null )
				GenericReferenceImage.Save( document, nodeFiducialElement, "GenericReferenceImage" );
			if( GuidanceReferenceImage != null )
				GuidanceReferenceImage.Save( document, nodeFiducialElement, "GuidanceReferenceImage" );

			definitionNode.AppendChild( nodeFiducialElement );
		}
	}
}
