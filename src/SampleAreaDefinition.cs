/*
 * Describes one sample area of a holder: its identity, corner location, shape, reference-point
 * flag and label placement. It is built either from an XML node or by data-contract
 * deserialization, where a hook turns the older "Size" member into a ShapeSize. GetCenter and the
 * ISampleAreaDefinition members derive the center and extents from Location and Shape, and handle
 * only circles and rectangles.
 */
using Maps.Common.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using Maps.Plugins.Interfaces;
using System;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Rendario.Applications.Perseus.HolderManager
{
    [DataContract(IsReference = true)]
    public class SampleAreaDefinition : Definition, ISampleAreaDefinition
    {
        /// <summary>
        /// Location of the sample area
        /// </summary>
        [DataMember]
        public PointLength Location { get; private set; }

        //backwards compatibility
        [DataMember(Name = "Size", EmitDefaultValue = false)]
        private SizeLength CompatibilitySize { get; set; }

        /// <summary>
        /// Is this sample area a reference point.
        /// Default: false
        /// </summary>
        [DataMember(Order = 1)]
        public bool IsReferencePoint { get; private set; }

        /// <summary>
        /// Label position relative to the sample area
        /// </summary>
        [DataMember(Order = 2)]
        private LabelPositioning? labelPosition;

        /// <summary>
        /// Gets or sets the shape size.
        /// </summary>
        /// <value>
        /// The shape size.
        /// </value>
        [DataMember(Order = 1)]
        public ShapeSize Shape { get; private set; }

        /// <summary>
        /// Label position relative to the sample area
        /// </summary>
        public LabelPositioning LabelPosition
        {
            get
            {
                // A null field reads as TopRight. This covers an XML node without LabelPosition
                // and stored data lacking the member.
                return labelPosition ?? LabelPositioning.TopRight;
            }

            private set
            {
                labelPosition = value;
            }
        }

        /// <summary>
        /// Gets shape type (see: Maps.Plugins.Interfaces.ISampleAreaDefinition.ShapeType)
        /// </summary>
        public ShapeTypeEnum ShapeType
        {
            get
            {
                // Reads through Shape, so a null Shape throws here. HolderDefinition's
                // deserialization hook replaces sample areas whose Shape is null.
                return this.Shape.ShapeType;
            }
        }

        public enum LabelPositioning
        {
            Left = 0,
            Top = 1,
            Right = 2,
            Bottom = 3,
            TopLeft = 4,
            TopRight = 5,
            BottomLeft = 6,
            BottomRight = 7,
        }

        public SampleAreaDefinition(XmlNode definitionNode)
        {
            try
            {
                Guid = DefinitionUtils.ReadGuid(definitionNode, true);
                Name = DefinitionUtils.ReadName(definitionNode, true);
                // A missing IsReferencePoint node yields false, per the optional flag and default
                // value passed here.
                IsReferencePoint = DefinitionUtils.ReadBool(definitionNode, "IsReferencePoint", true/*optional*/, false/*defaultValue*/);
                Location = DefinitionUtils.ReadLocation(definitionNode, false);
                Shape = DefinitionUtils.ReadShapeSize(definitionNode, false);

                XmlNode labelPositionNode = definitionNode.SelectSingleNode("LabelPosition");
                if (labelPositionNode != null)
                {
                    // Enum.Parse accepts a member name such as "BottomLeft" or its number such as
                    // "6", and compares names case-sensitively in this overload.
                    LabelPosition = (LabelPositioning)Enum.Parse(typeof(LabelPositioning), labelPositionNode.InnerText.Trim());
                }
            }
            catch (Exception ex)
            {
                // Prefixes the inner message with the area's name and Guid once they have been
                // read, giving "Cannot read definition of sample area 'Name' [guid]. " followed by
                // the inner message. HolderDefinition then adds its own prefix around this.
                StringBuilder errMsg = new StringBuilder("Cannot read definition of sample area");

                if (Name != null)
                {
                    errMsg.Append(" '" + Name + "'");
                }
                if (Guid != Guid.Empty)
                {
                    errMsg.Append(" [" + Guid.ToString() + "]");
                }
                errMsg.Append(". " + ex.Message);

                throw new Exception(errMsg.ToString(), ex);
            }
        }

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            if (CompatibilitySize != null)
            {
                // Converts the old width and height into a ShapeSize and clears the
                // reference-point flag. It then nulls CompatibilitySize, which together with
                // EmitDefaultValue false keeps "Size" out of newly saved data.
                Shape = new ShapeSize(CompatibilitySize.Width, CompatibilitySize.Height, null);
                IsReferencePoint = false;

                CompatibilitySize = null;
            }
        }

        public PointLength GetCenter()
        {
            // The center is reached by adding to X and subtracting from Y. With Location (10, 20)
            // mm, a circle of radius 3 mm gives (13, 17) and an 8 × 4 mm rectangle gives (14, 18).
            // Any other shape type throws.
            if (ShapeType == ShapeTypeEnum.Circle)
            {
                return new PointLength()
                {
                    X = this.Location.X + this.Shape.Radius,
                    Y = this.Location.Y - this.Shape.Radius
                };
            }
            else if (ShapeType == ShapeTypeEnum.Rectangle)
            {
                return new PointLength()
                {
                    X = this.Location.X + this.Shape.Width / 2,
                    Y = this.Location.Y - this.Shape.Height / 2
                };
            }
            else
            {
                throw new NotImplementedException("Shape Type is not handle by the code");
            }
        }

        #region ISampleAreaDefinition Members
        Rendario.Applications.Perseus.Base.Types.Position ISampleAreaDefinition.Location
        {
            get { return Location.ToBaseType(); }
        }

        Rendario.Applications.Perseus.Base.Types.Position ISampleAreaDefinition.Center
        {
            get
            {
                return this.GetCenter().ToBaseType();
            }
        }

        Rendario.Applications.Perseus.Base.Types.Length ISampleAreaDefinition.Height
        {
            get
            {
                // For a circle, both Height and Width report the radius, not the diameter.
                return IsCircular ? Shape.Radius.ToBaseType() : Shape.Height.ToBaseType();
            }
        }

        Rendario.Applications.Perseus.Base.Types.Length ISampleAreaDefinition.Width
        {
            get
            {
                return IsCircular ? Shape.Radius.ToBaseType() : Shape.Width.ToBaseType();
            }
        }

        /// <summary>
        /// Indicates whether the shape of sample area is circular.
        /// </summary>
        /// <returns>True if the shape is circular, otherwise false.</returns>
        public bool IsCircular
        {
            get
            {
                return this.ShapeType == ShapeTypeEnum.Circle;
            }
        }

        #endregion
    }
}
