/*
 * Describes a shape as either a rectangle (width and height) or a circle (radius), with the kind
 * worked out from which lengths are set. The kind is set on construction and again after
 * data-contract deserialization, and any other mix of lengths throws. ToSizeLength turns either
 * kind into a width-and-height pair.
 */
using Rendario.Types;
using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.HolderManager
{
    [DataContract(IsReference = true)]
    public class ShapeSize
    {
        [DataMember]
        public Length Height { get; set; }

        [DataMember]
        public Length Width { get; set; }

        [DataMember(Order = 0)]
        public Length Radius { get; set; }

        /// <summary>
        /// Not serialized; rebuilt from the lengths each time, so it cannot disagree with them.
        /// </summary>
        public ShapeTypeEnum ShapeType { get; set; }

        public ShapeSize(Length width, Length height, Length radius)
        {
            Height = height;
            Width = width;
            Radius = radius;
            EvaluateShapeType();
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            EvaluateShapeType();
        }

        /// <summary>
        /// Only height and width without radius, or radius alone, are accepted; all three null, or
        /// width with radius, throws.
        /// </summary>
        private void EvaluateShapeType()
        {
            if (Height != null && Width != null && Radius == null)
            {
                ShapeType = ShapeTypeEnum.Rectangle;
                return;
            }
            if (Height == null && Width == null && Radius != null)
            {
                ShapeType = ShapeTypeEnum.Circle;
                return;
            }
            else
            {
                throw new Exception($"The ShapeSize format was not expected. HasHeight: {Height != null}, HasWidth:{Width != null}, HasRadius:{Radius != null}");
            }
        }

        /// <summary>
        /// Omitted arguments stay null, so New(radius: r) gives a circle.
        /// </summary>
        public static ShapeSize New(Length width = null, Length height = null, Length radius = null)
        {
            return new ShapeSize(width, height, radius);
        }

        /// <summary>
        /// Translates this ShapeSize into an analogous SIZE description
        /// </summary>
        public SizeLength ToSizeLength()
        {
            switch (ShapeType)
            {
                case ShapeTypeEnum.Rectangle:
                    return new SizeLength(Width, Height);
                case ShapeTypeEnum.Circle:
                    // A circle of radius 5 becomes a 10 by 10 bounding square.
                    return new SizeLength(Radius * 2d, Radius * 2d);
                default:
                    throw new NotImplementedException("Method not implemented for this shape type: " + ShapeType.ToString());
            }
        }
    }

    [DataContract]
    public enum ShapeTypeEnum
    {
        [EnumMember]
        Rectangle = 0,
        [EnumMember]
        Circle = 1,
    }
}
