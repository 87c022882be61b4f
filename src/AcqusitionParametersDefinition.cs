/*
 * Holds a fiducial's acquisition settings as name/value pairs, read from the Name and Value
 * attributes of a definition node's child elements. Save writes them back in the same shape: an
 * element named by the caller that holds one Parameter element per entry, which the XML
 * constructor can read again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Xml;

using Rendario.Types;

namespace Rendario.Applications.Perseus.HolderManager
{
   [DataContract( IsReference = true )]
	public class AcqusitionParametersDefinition : Definition
	{
		public const string ParameterNodeName = "Parameter";

		public const string UseAutoFocusTag = "UseAutoFocus";
		public const string PromptForUserTag = "PromptForUser";
		public const string RequiredStageAngleTag = "RequiredStageAngle";

		#region Public properties

      /// <summary>
      /// Values read from XML are stored as strings. Save turns each value into text with ToString,
      /// so every entry needs a non-null value when saved.
      /// </summary>
      [DataMember]
      public Dictionary<string, object> Parameters { get; private set; }

		#endregion

		#region CTOR

      public AcqusitionParametersDefinition()
		{
			Parameters = new Dictionary<string, object>();
		}

      public AcqusitionParametersDefinition( XmlNode definitionNode )
		{
			XmlNodeList parameterNodes = definitionNode.ChildNodes;
         Parameters = new Dictionary<string, object>( parameterNodes.Count );

			// Each child node is cast to XmlElement, so the definition node should contain only
			// elements. Element names are not checked.
			foreach( XmlElement parameterElement in parameterNodes )
			{
				string name = parameterElement.GetAttribute( "Name" );
				string value = parameterElement.GetAttribute( "Value" );

				// Both attributes must be non-empty. A parameter named Gain with no value fails
				// with "Invalid acqusition parameter 'Gain' specification.", while a missing name
				// gives the message without a quoted name.
				if( string.IsNullOrEmpty( name ) || string.IsNullOrEmpty( value ) )
					throw (new Exception( "Invalid acqusition parameter " + ( string.IsNullOrEmpty( name ) ? "" : "'" + name + "' " ) + "specification." ));

				// Add throws on a repeated name, so duplicate parameter names make the whole
				// definition unreadable.
				Parameters.Add( name, value );
			}
		}

		#endregion

      public void Save( XmlDocument document, XmlNode definitionNode, string parameterNodeName )
		{
			XmlElement nodeDefinitionElement = document.CreateElement( parameterNodeName );
			foreach( KeyValuePair<string, object> parameter in Parameters )
			{
				XmlElement nodeParameterElement = document.CreateElement( ParameterNodeName );

				nodeParameterElement.SetAttribute( "Name", parameter.Key );
				nodeParameterElement.SetAttribute( "Value", parameter.Value.ToString() );

				nodeDefinitionElement.AppendChild( nodeParameterElement );
			}

			definitionNode.AppendChild( nodeDefinitionElement );
		}
	}
}
