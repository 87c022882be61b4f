/*
 * Describes one reference image of a fiducial: its Guid, file path, pixel width, optional matching
 * threshold and rotation. The XML constructor requires the Guid, the pixel size and a non-blank
 * file path. It accepts an optional threshold from 0.0 to 1.0 and defaults rotation to 0 degrees.
 * Save writes the same fields under an element named by the caller.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Xml;
using System.Text;
using System.Runtime.Serialization;

using Rendario.Types;


namespace Rendario.Applications.Perseus.HolderManager
{
   [DataContract( IsReference = true )]
   public class ReferenceImageDefinition : Definition
   {
      #region Public properties

      [DataMember]
      public string FilePath { get; private set; }

      [DataMember]
      public Length PixelSizeWidth { get; private set; }

      /// <summary>
      /// Null when no Threshold element was read; otherwise between 0.0 and 1.0 inclusive.
      /// </summary>
      [DataMember]
      public double? Threshold { get; private set; }

      [DataMember]
      public Angle Rotation { get; private set; }

      #endregion

      #region CTOR

      public ReferenceImageDefinition()
      { }

      public ReferenceImageDefinition( XmlNode definitionNode )
      {
         try
         {
            Guid = DefinitionUtils.ReadGuid( definitionNode, true );
            PixelSizeWidth = DefinitionUtils.ReadLength( definitionNode, "PixelSizeWidth", "Missing pixel size definition.",
                                                         "Invalid pixel size value.", false, null);

            XmlNode filePathNode = definitionNode.SelectSingleNode( "FilePath" );
            if( filePathNode == null )
               throw new Exception( "Missing file path." );
            // The text is trimmed first, so a path made only of whitespace counts as missing.
            FilePath = filePathNode.InnerText.Trim();
            if( string.IsNullOrEmpty( FilePath ) )
               throw new Exception( "Missing file path" );

            XmlNode thresholdNode = definitionNode.SelectSingleNode( "Threshold" );
            Threshold = null;
            if( thresholdNode != null )
            {
               // Any failure here, from parsing or the range check, is replaced by one message.
               // For example, 1.5 or -0.1 fails, while 0.0 and 1.0 pass.
               try
               {
                  Threshold = DefinitionUtils.ReadDouble( thresholdNode, "" );
                  if( Threshold < 0.0 || Threshold > 1.0 )
                     throw new Exception();
               }
               catch
               {
                  throw new Exception( "Invalid treshold definition. It must be a double value between 0.0 and 1.0." );
               }
            }

            // Rotation is optional and defaults to 0 degrees when absent.
            Rotation = DefinitionUtils.ReadAngle( definitionNode, "Rotation", "", "Invalid Rotation value", true, new Angle( 0, AngleUnit.Degrees ) );
         }
         catch( Exception exception )
         {
            // The Guid is added when it was read before the failure, as in "Cannot read definition
            // of reference image [<guid>]. Missing file path." Only the message of the original
            // exception is kept.
            StringBuilder message = new StringBuilder( "Cannot read definition of reference image" );
            if( Guid != Guid.Empty )
               message.Append( " [" + Guid.ToString() + "]" );
            message.Append( ". " + exception.Message );

            throw( new Exception( message.ToString() ) );
         }
      }
      #endregion

      public void Save( XmlDocument document, XmlNode definitionNode, string imageNodeName )
      {
         XmlElement nodeImageElement = document.CreateElement( imageNodeName );

         DefinitionUtils.SaveGuid( Guid, document, nodeImageElement );
         DefinitionUtils.SaveLength( PixelSizeWidth, "PixelSizeWidth", document, nodeImageElement );
         DefinitionUtils.SaveText( FilePath, "FilePath", document, nodeImageElement );
         // Threshold is written only when set, so an unset threshold stays absent from the XML and
         // reads back as null.
         if( Threshold != null )
            DefinitionUtils.SaveText( Threshold.Value.ToString( CultureInfo.InvariantCulture ), "Threshold", document, nodeImageElement );
         // Threshold and rotation use the invariant culture, so a value such as 0.85 is written
         // with a dot whatever the thread's culture.
         DefinitionUtils.SaveText( Rotation.Degrees.ToString( CultureInfo.InvariantCulture ), "Rotation", document, nodeImageElement );

         definitionNode.AppendChild( nodeImageElement );
      }
   }
}
