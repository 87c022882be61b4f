/*
 * Static helpers that write holder-definition values into XmlDocument nodes and read them back
 * from XmlNode trees by XPath. Lengths are saved as millimetre numbers and read with millimetres
 * as the fallback unit. Offset matrices are written as a Matrix element with six named children
 * that ReadOffsetMatrix parses back, so each save and read pair must keep the same element names
 * and units. The number readers and SaveOffsetMatrix switch the thread to the invariant culture
 * while they parse or format, and restore the caller's culture in a finally block. Read methods
 * share one pattern: a missing node yields a default or null when optional, and otherwise an
 * exception carrying the caller's message. ReadVectorObjects builds on ReadLength, ReadAngle and
 * the attribute readers to turn shape elements into VectorObject instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Drawing;
using System.Xml;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Types;
using Maps.Common.Extensions;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using SalPosition = Rendario.Applications.SAL.Position;
using Length = Rendario.Types.Length;
using Angle = Rendario.Types.Angle;

namespace Rendario.Applications.Perseus.HolderManager
{
   public class DefinitionUtils
   {
      /// <summary>
      /// Element names for definition XML. Matrix and m11 through dy are used by SaveOffsetMatrix
      /// and ReadOffsetMatrix; the other names are public and are not referenced within this class.
      /// </summary>
      public const string CalibrationNodeName = "HolderCalibration";
      public const string HolderOffsetNodeName = "HolderOffset";
      public const string LocalOffsetNodeName = "LocalOffsetMatrix";
      public const string LocalOffsetOldNodeName = "LocalOffset";
      public const string AcquisitionParametersNodeName = "AcquisitionParameters";
      public const string MicroscopeDependentNodeName = "MicroscopeDependent";
      public const string MicroscopeTypeNodeName = "Microscope";
      /// <summary>
      /// Child of the offset element that marks the matrix form; when it is absent,
      /// ReadOffsetMatrix falls back to X, Y and R children.
      /// </summary>
      public const string MatrixNodeName = "Matrix";
      /// <summary>
      /// The six element names map, in order, to the WPF Matrix fields M11, M12, M21, M22, OffsetX
      /// and OffsetY.
      /// </summary>
      public const string MatrixElement11Name = "m11";
      public const string MatrixElement12Name = "m12";
      public const string MatrixElement21Name = "m21";
      public const string MatrixElement22Name = "m22";
      public const string MatrixElementDxName = "dx";
      public const string MatrixElementDyName = "dy";
      public const string LocationOffsetNodeName = "LocationOffset";

      internal static void SaveGuid(Guid guid, XmlDocument document, XmlNode definitionNode)
      {
         // Guid.ToString writes the hyphenated D format, which the Guid constructor in ReadGuid
         // accepts back.
         SaveText(guid.ToString(), "Guid", document, definitionNode);
      }

      internal static void SaveName(string name, XmlDocument document, XmlNode definitionNode)
      {
         SaveText(name, "Name", document, definitionNode);
      }

      /// <summary>
      /// Appends a new child element named nodeName, holding the text, to definitionNode; document
      /// only creates the element, so definitionNode must belong to that same document.
      /// </summary>
      internal static void SaveText(string text, string nodeName, XmlDocument document, XmlNode definitionNode)
      {
         var elementNode = document.CreateElement(nodeName);
         elementNode.InnerText = text;
         definitionNode.AppendChild(elementNode);
      }

      internal static void SaveLength(Length length, string nodeName, XmlDocument document, XmlNode definitionNode)
      {
         // Stores millimetres as a bare number with invariant formatting, for example 0.0125 m
         // becomes "12.5"; ReadLength treats unitless text as millimetres, so the value survives a
         // round trip.
         SaveText((length.Meters * 1000.0).ToString(CultureInfo.InvariantCulture), nodeName, document, definitionNode);
      }

      internal static void SavePoint(PointLength point, string nodeName, XmlDocument document, XmlNode definitionNode)
      {
         // Writes nodeName with X and Y children in millimetres, the same layout that ReadLocation
         // and the point readers in ReadVectorObjects expect.
         var elementNode = document.CreateElement(nodeName);
         SaveLength(point.X, "X", document, elementNode);
         SaveLength(point.Y, "Y", document, elementNode);
         definitionNode.AppendChild(elementNode);
      }
      
      internal static void SaveOffsetMatrix(System.Windows.Media.Matrix offsetMatrix, string nodeName, XmlDocument document, XmlNode definitionNode)
      {
         // double.ToString() without a culture uses the current thread culture, so the invariant
         // culture is set here to write '.' decimals that ReadDouble parses back under the same
         // culture; the finally block restores the caller's culture even if an XML call throws.
         var originalCulture = Thread.CurrentThread.CurrentCulture;
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
         try
         {
            var elementNode = document.CreateElement(nodeName);
            // Produces nodeName/Matrix/{m11,m12,m21,m22,dx,dy}; ReadOffsetMatrix looks for this
            // Matrix child first.
            var matrixNode = document.CreateElement(MatrixNodeName);
            
            var subElementNode = document.CreateElement(MatrixElement11Name);
            subElementNode.InnerText = offsetMatrix.M11.ToString();
            matrixNode.AppendChild(subElementNode);
            
            subElementNode = document.CreateElement(MatrixElement12Name);
            subElementNode.InnerText = offsetMatrix.M12.ToString();
            matrixNode.AppendChild(subElementNode);
            
            subElementNode = document.CreateElement(MatrixElement21Name);
            subElementNode.InnerText = offsetMatrix.M21.ToString();
            matrixNode.AppendChild(subElementNode);
            
            subElementNode = document.CreateElement(MatrixElement22Name);
            subElementNode.InnerText = offsetMatrix.M22.ToString();
            matrixNode.AppendChild(subElementNode);
            
            subElementNode = document.CreateElement(MatrixElementDxName);
            subElementNode.InnerText = offsetMatrix.OffsetX.ToString();
            matrixNode.AppendChild(subElementNode);
            
            subElementNode = document.CreateElement(MatrixElementDyName);
            subElementNode.InnerText = offsetMatrix.OffsetY.ToString();
            matrixNode.AppendChild(subElementNode);
            
            // The element is attached to definitionNode only after all six values are written, so
            // a failure partway through leaves the definition unchanged.
            elementNode.AppendChild(matrixNode);
            definitionNode.AppendChild(elementNode);
         }
         finally
         {
            Thread.CurrentThread.CurrentCulture = originalCulture;
         }
      }

      /// <summary>
      /// A missing optional node returns Guid.Empty. Text that is not a valid Guid makes the Guid
      /// constructor throw its own FormatException rather than the missing-node message.
      /// </summary>
      public static Guid ReadGuid(XmlNode definitionNode, string xpath, bool optional)
      {
         var node = definitionNode.SelectSingleNode(xpath);
         if (node == null)
         {
            if (optional)
               return Guid.Empty;

            throw new Exception("Guid node not defined.");
         }

         return new Guid(node.InnerText.Trim());
      }
      
      public static Guid ReadGuid(XmlNode definitionNode, bool optional)
      {
         return ReadGuid(definitionNode, "Guid", optional);
      }

      /// <summary>
      /// A missing optional node returns defaultValue. Present text must be "true" or "false",
      /// ignoring case and surrounding whitespace; otherwise bool.Parse throws FormatException,
      /// which is not wrapped.
      /// </summary>
      public static bool ReadBool(XmlNode definitionNode, string xpath, bool optional, bool defaultValue)
      {
         var originalCulture = Thread.CurrentThread.CurrentCulture;
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
         try
         {
            var node = definitionNode.SelectSingleNode(xpath);
            if (node == null)
            {
               if (optional)
                  return defaultValue;

               throw new Exception("Definition of " + xpath + "missing.");
            }

            return bool.Parse(node.InnerText.Trim());
         }
         finally
         {
            Thread.CurrentThread.CurrentCulture = originalCulture;
         }
      }

      /// <summary>
      /// The trimmed text is returned as is, so no culture switch is needed; a missing optional
      /// name yields null.
      /// </summary>
      public static string ReadName(XmlNode definitionNode, bool optional)
      {
         var node = definitionNode.SelectSingleNode("Name");
         if (node == null)
         {
            if (optional)
               return null;

            throw new Exception("Name is not defined.");
         }

         return node.InnerText.Trim();
      }

      public static PointLength ReadLocation(XmlNode definitionNode, bool optional)
      {
         // With optional set, a missing Location element returns null; once Location exists, both
         // X and Y are required, and each missing or bad value throws with its own message.
         if (optional && definitionNode.SelectSingleNode("Location") == null)
            return null;
         var x = ReadLength(definitionNode, "Location/X", "Location X not defined.", "Location X definition is invalid.");
         var y = ReadLength(definitionNode, "Location/Y", "Location Y not defined.", "Location Y definition is invalid.");
         return new PointLength(x, y);
      }

      public static SizeLength ReadSize(XmlNode definitionNode, bool optional)
      {
         // Same rule as ReadLocation, applied to PhysicalSize with required Width and Height
         // children.
         if (optional && definitionNode.SelectSingleNode("PhysicalSize") == null)
            return null;

         var width = ReadLength(definitionNode, "PhysicalSize/Width", "Size width not defined.", "Size width definition is invalid.");
         var height = ReadLength(definitionNode, "PhysicalSize/Height", "Size height not defined.", "Size height definition is invalid.");
         return new SizeLength(width, height);
      }
      
      /// <summary>
      /// Width, Height and Radius are each optional and come back null when absent. Only a
      /// non-optional read with all three missing is rejected; an optional read whose PhysicalSize
      /// exists but is empty still passes three nulls to ShapeSize.New.
      /// </summary>
      public static ShapeSize ReadShapeSize(XmlNode definitionNode, bool optional)
      {
         if (optional && definitionNode.SelectSingleNode("PhysicalSize") == null)
            return null;

         var width = ReadLength(definitionNode, "PhysicalSize/Width", "Size width not defined.", "Size width definition is invalid.", true);
         var height = ReadLength(definitionNode, "PhysicalSize/Height", "Size height not defined.", "Size height definition is invalid.", true);
         var radius = ReadLength(definitionNode, "PhysicalSize/Radius", "Size radius not defined.", "Size radius definition is invalid.", true);
         if (!optional && width == null && height == null && radius == null)
            throw new Exception("Size of sample area shape not defined.");

         return ShapeSize.New(width, height, radius);
      }

      /// <summary>
      /// Parses a FillColor attribute written as three comma-separated integers for red, green and
      /// blue, for example "255, 0, 128"; Color.FromArgb with three arguments gives full opacity.
      /// Parse errors and values outside 0 to 255 propagate as the framework's own exceptions.
      /// </summary>
      public static Color? ReadFillColorAttribute(XmlNode definitionNode)
      {
         var text = definitionNode.Attributes["FillColor"]?.Value;
         if (text != null)
         {
            var color = text.Split(',');
            return Color.FromArgb(int.Parse(color[0].Trim()), int.Parse(color[1].Trim()), int.Parse(color[2].Trim()));
         }

         return null;
      }

      /// <summary>
      /// Returns null when the attribute is absent so callers can choose their own default;
      /// ReadVectorObjects uses GetValueOrDefault, which treats absence as false.
      /// </summary>
      public static bool? ReadCloseFigureAttribute(XmlNode definitionNode)
      {
         var text = definitionNode.Attributes["CloseFigure"]?.Value;
         if (text != null)
         {
            bool closeFigure;
            if (bool.TryParse(text, out closeFigure))
               return closeFigure;

            throw new Exception("Incorrect CloseFigure value");
         }

         return null;
      }
      
      /// <summary>
      /// Shared length reader. A missing node returns defaultValue when optional and otherwise
      /// throws missingError. The text is parsed into a number and an optional unit; when no unit
      /// is parsed, the value is taken as millimetres, matching SaveLength, so "12.5" gives 12.5
      /// mm.
      /// </summary>
      public static Length ReadLength(XmlNode definitionNode, string xpath, string missingError, string valueError, bool optional = false, Length defaultValue = null)
      {
         var originalCulture = Thread.CurrentThread.CurrentCulture;
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
         try
         {
            var node = definitionNode.SelectSingleNode(xpath);
            if (node == null)
            {
               if (optional)
                  return defaultValue;

               throw new Exception(missingError);
            }

            try
            {
               double value;
               LinearUnit unit;
               Length.ParseForValueAndUnit(node.InnerText, out value, out unit);
               // A NaN result is turned into an exception so that it lands in the catch below and
               // surfaces as valueError, like any other parse failure.
               if (double.IsNaN(value))
                  throw new Exception();
               return new Length(value, unit ?? LinearUnit.Millimeters);
            }
            catch
            {
               throw new Exception(valueError);
            }
         }
         finally
         {
            Thread.CurrentThread.CurrentCulture = originalCulture;
         }
      }

      /// <summary>
      /// Mirrors ReadLength for angles, trimming the text first and using degrees when no unit is
      /// parsed; ReadVectorObjects passes a null missingError because it always reads angles as
      /// optional.
      /// </summary>
      public static Angle ReadAngle(XmlNode definitionNode, string xpath, string missingError, string valueError, bool optional, Angle defaultAngle = null)
      {
         var originalCulture = Thread.CurrentThread.CurrentCulture;
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
         try
         {
            var node = definitionNode.SelectSingleNode(xpath);
            if (node == null)
            {
               if (optional)
                  return defaultAngle;

               throw new Exception(missingError);
            }

            try
            {
               double value;
               AngleUnit unit;
               Angle.ParseForValueAndUnit(node.InnerText.Trim(), out value, out unit);
               if (double.IsNaN(value))
                  throw new Exception();
               return new Angle(value, unit ?? AngleUnit.Degrees);
            }
            catch
            {
               throw new Exception(valueError);
            }
         }
         finally
         {
            Thread.CurrentThread.CurrentCulture = originalCulture;
         }
      }

      /// <summary>
      /// A non-null defaultValue doubles as the optional flag: passing null makes the element
      /// required, which ReadOffsetMatrix relies on so that every .Value it takes is set.
      /// </summary>
      public static double? ReadDouble(XmlNode definitionNode, string xpath, string missingError, string valueError, double? defaultValue)
      {
         var node = definitionNode.SelectSingleNode(xpath);
         if (node == null)
         {
            if (defaultValue != null)
               return defaultValue.Value;

            throw new Exception(missingError);
         }

         return ReadDouble(node, valueError);
      }

      public static double? ReadDouble(XmlNode doubleNode, string valueError)
      {
         var originalCulture = Thread.CurrentThread.CurrentCulture;
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
         try
         {
            if (doubleNode == null)
               return null;

            try
            {
               return Convert.ToDouble(doubleNode.InnerText.Trim());
            }
            catch
            {
               throw new Exception(valueError);
            }
         }
         finally
         {
            Thread.CurrentThread.CurrentCulture = originalCulture;
         }
      }

      /// <summary>
      /// Follows the same rule as ReadDouble: a null defaultValue makes the element required, and a
      /// non-null one is returned when the element is missing.
      /// </summary>
      public static int? ReadInt(XmlNode definitionNode, string xpath, string missingError, string valueError, int? defaultValue)
      {
         var node = definitionNode.SelectSingleNode(xpath);
         if (node == null)
         {
            if (defaultValue != null)
               return defaultValue.Value;

            throw new Exception(missingError);
         }

         return ReadInt(node, valueError);
      }

      /// <summary>
      /// Convert.ToInt32 accepts only integer text, so "2.0" fails and is rethrown as valueError,
      /// while "007" yields 7.
      /// </summary>
      public static int? ReadInt(XmlNode intNode, string valueError)
      {
         var originalCulture = Thread.CurrentThread.CurrentCulture;
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
         try
         {
            if (intNode == null)
               return null;

            try
            {
               return Convert.ToInt32(intNode.InnerText.Trim());
            }
            catch
            {
               throw new Exception(valueError);
            }
         }
         finally
         {
            Thread.CurrentThread.CurrentCulture = originalCulture;
         }
      }

      public static Version ReadVersion(XmlNode definitionNode, string xpath, string missingError, string valueError, bool required)
      {
         var originalCulture = Thread.CurrentThread.CurrentCulture;
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
         try
         {
            Version version = null;
            var node = definitionNode.SelectSingleNode(xpath);
            if (node == null && required)
               throw new Exception(missingError);

            if (node != null)
            {
               try
               {
                  version = new Version(node.InnerText.Trim());
               }
               catch (Exception nex)
               {
                  throw new NullReferenceException(valueError, nex);
               }
            }

            return version;
         }
         finally
         {
            Thread.CurrentThread.CurrentCulture = originalCulture;
         }
      }

      /// <summary>
      /// Returns null for a null node, and otherwise a list of the recognised shapes among its
      /// children in document order. Children with other names, including text and comment nodes,
      /// are skipped, so an empty or unrecognised element gives an empty list.
      /// </summary>
      public static List<VectorObject> ReadVectorObjects(XmlNode vectorNode)
      {
         if (vectorNode != null)
         {
            var objects = new List<VectorObject>();
            foreach (XmlNode element in vectorNode.ChildNodes)
            {
               // A Line takes its vertices from Point children, each of which needs X and Y; a
               // Line with no Point children still yields an empty PolyLine.
               if (element.Name == "Line")
               {
                  var pline = new PolyLine();

                  foreach (XmlNode node in element.SelectNodes("Point"))
                  {
                     var x = ReadLength(node, "X", "Missing X specification of line point.",
                        "Invalid value of X specification of line point.");
                     var y = ReadLength(node, "Y", "Missing Y specification of line point.",
                        "Invalid value of Y specification of line point.");
                     pline.AddPoint(new PointLength(x, y));
                  }

                  pline.FillColor = ReadFillColorAttribute(element);
                  pline.CloseFigure = ReadCloseFigureAttribute(element).GetValueOrDefault();

                  objects.Add(pline);
               }
               else if (element.Name == "Circle")
               {
                  var x = ReadLength(element, "X", "Missing X specification of circle.",
                     "Invalid value of X specification of circle.");
                  var y = ReadLength(element, "Y", "Missing Y specification of circle.",
                     "Invalid value of Y specification of circle.");
                  var r = ReadLength(element, "R", "Missing R specification of circle.",
                     "Invalid value of R specification of circle.");
                  
                  // START and SWEEP are optional but must come as a pair; with neither, the
                  // Ellipse constructor defaults to a full 360-degree sweep.
                  var startAngle = ReadAngle(element, "START", null, "Invalid start angle specification", true, null);
                  var sweepAngle = ReadAngle(element, "SWEEP", null, "Invalid seep angle specification", true, null);
                  if ((startAngle == null && sweepAngle != null) || (startAngle != null && sweepAngle == null))
                     throw new Exception("Both start and sweep angles must be defined.");

                  // A circle is stored as an Ellipse whose rectangle is built from the X, Y point
                  // and a square of side 2R, so R = 5 mm gives a 10 mm by 10 mm size.
                  var d = r * 2.0;
                  var circle = new Ellipse(FovRectangleFactory.Create(new PointLength(x, y), new SizeLength(d, d)), startAngle, sweepAngle);
                  circle.FillColor = ReadFillColorAttribute(element);
                  circle.CloseFigure = ReadCloseFigureAttribute(element).GetValueOrDefault();
                  objects.Add(circle);
               }
               else if (element.Name == "Ellipse")
               {
                  // Same as Circle, except that the size comes straight from the W and H children.
                  var x = ReadLength(element, "X", "Missing X specification of ellipse.",
                     "Invalid value of X specification of ellipse.");
                  var y = ReadLength(element, "Y", "Missing Y specification of ellipse.",
                     "Invalid value of Y specification of ellipse.");
                  var w = ReadLength(element, "W", "Missing W specification of ellipse.",
                     "Invalid value of W specification of ellipse.");
                  var h = ReadLength(element, "H", "Missing H specification of ellipse.",
                     "Invalid value of H specification of ellipse.");

                  var startAngle = ReadAngle(element, "START", null, "Invalid start angle specification", true, null);
                  var sweepAngle = ReadAngle(element, "SWEEP", null, "Invalid seep angle specification", true, null);
                  if ((startAngle == null && sweepAngle != null) || (startAngle != null && sweepAngle == null))
                     throw new Exception("Both start and sweep angles must be defined.");

                  var ellipse = new Ellipse(FovRectangleFactory.Create(new PointLength(x, y), new SizeLength(w, h)), startAngle, sweepAngle);
                  ellipse.FillColor = ReadFillColorAttribute(element);
                  ellipse.CloseFigure = ReadCloseFigureAttribute(element).GetValueOrDefault();
                  objects.Add(ellipse);
               }
               else if (element.Name == "Curve")
               {
                  // Curves read only Point children; their FillColor and CloseFigure are not read
                  // here and keep the object's defaults.
                  var curve = new Curve();
                  foreach (XmlNode node in element.SelectNodes("Point"))
                  {
                     var x = ReadLength(node, "X", "Missing X specification of curve point.",
                        "Invalid value of X specification of curve point.");
                     var y = ReadLength(node, "Y", "Missing Y specification of curve point.",
                        "Invalid value of Y specification of curve point.");
                     curve.AddPoint(new PointLength(x, y));
                  }
                  objects.Add(curve);
               }
               else if (element.Name == "Path")
               {
                  // A Path recurses into this method for its own children, so paths can nest and
                  // may contain any of the shapes above; its attributes are set on the VectorPath
                  // itself, not on its children.
                  var path = new VectorPath();
                  var subObjects = ReadVectorObjects(element);
                  path.Add(subObjects);
                  path.FillColor = ReadFillColorAttribute(element);
                  path.CloseFigure = ReadCloseFigureAttribute(element).GetValueOrDefault();
                  objects.Add(path);
               }
            }
            return objects;
         }

         return null;
      }

      /// <summary>
      /// Reads X, Y and R children, all of which are required once the node exists; the third
      /// constructor argument is left at its default and the last two are null. A null node throws
      /// only when required, and otherwise returns defaultValue.
      /// </summary>
      public static Position? ReadPosition(XmlNode definitionNode, string errorMessage, bool required, Position? defaultValue)
      {
         if (definitionNode == null)
         {
            if (required) 
               throw new Exception(errorMessage + ": Missing definition");
            return defaultValue;
         }

         var x = ReadLength(definitionNode, "X", "Missing position X.", errorMessage).ToBaseType();
         var y = ReadLength(definitionNode, "Y", "Missing position Y.", errorMessage).ToBaseType();
         var r = ReadAngle(definitionNode, "R", "Missing position angle.", errorMessage, false, null).ToBaseType();
         return new Position(x, y, default(Rendario.Applications.Perseus.Base.Types.Length), r, null, null);
      }
      
      /// <summary>
      /// Uses the same layout as the other overload, but converts each value to the SAL quantity
      /// types and fills the third and fifth arguments with zero.
      /// </summary>
      public static SalPosition? ReadPosition(XmlNode definitionNode, string errorMessage, bool required, SalPosition? defaultValue)
      {
         if (definitionNode == null)
         {
            if (required) 
               throw new Exception(errorMessage + ": Missing definition");
            return defaultValue;
         }

         var x = ReadLength(definitionNode, "X", "Missing position X.", errorMessage).ToBaseType();
         var y = ReadLength(definitionNode, "Y", "Missing position Y.", errorMessage).ToBaseType();
         var r = ReadAngle(definitionNode, "R", "Missing position angle.", errorMessage, false, null).ToBaseType();
         return new SalPosition(x.ToQuantity(), y.ToQuantity(), new Rendario.Common.Quantities.Length(0.0), r.ToQuantity(), new Rendario.Common.Quantities.Angle(0.0));
      }

      /// <summary>
      /// Accepts two layouts under the xpath element: a Matrix child holding six numbers, taken as
      /// written, or X, Y and R children that CreateMatrix turns into a translate-then-rotate
      /// matrix. sourceDescription is inserted into every error message, and an absent element
      /// returns defaultValue unless required is set.
      /// </summary>
      public static System.Windows.Media.Matrix? ReadOffsetMatrix(XmlNode definitionNode, string xpath, string sourceDescription, bool required = false, string missingError = null, System.Windows.Media.Matrix? defaultValue = null)
      {
         var positionNode = definitionNode.SelectSingleNode(xpath);
         if (positionNode == null)
         {
            if (required)
               throw new Exception(missingError);

            return defaultValue;
         }

         var matrixNode = positionNode.SelectSingleNode(MatrixNodeName);
         if (matrixNode != null)
         {
            var m11 = ReadDouble(matrixNode, MatrixElement11Name, "Missing " + sourceDescription + " matrix element m11.", "Invalid " + sourceDescription + " matrix element m11.", null);
            var m12 = ReadDouble(matrixNode, MatrixElement12Name, "Missing " + sourceDescription + " matrix element m12.", "Invalid " + sourceDescription + " matrix element m12.", null);
            var m21 = ReadDouble(matrixNode, MatrixElement21Name, "Missing " + sourceDescription + " matrix element m21.", "Invalid " + sourceDescription + " matrix element m21.", null);
            var m22 = ReadDouble(matrixNode, MatrixElement22Name, "Missing " + sourceDescription + " matrix element m22.", "Invalid " + sourceDescription + " matrix element m22.", null);
            var m31 = ReadDouble(matrixNode, MatrixElementDxName, "Missing " + sourceDescription + " matrix element dx.", "Invalid " + sourceDescription + " matrix element dx.", null);
            var m32 = ReadDouble(matrixNode, MatrixElementDyName, "Missing " + sourceDescription + " matrix element dy.", "Invalid " + sourceDescription + " matrix element dy.", null);
            // The .Value calls cannot fail, because each ReadDouble above was given a null
            // default, which makes a missing element throw instead.
            return new System.Windows.Media.Matrix(m11.Value, m12.Value, m21.Value, m22.Value, m31.Value, m32.Value);
         }
         
         var x = ReadLength(positionNode, "X", "Missing " + sourceDescription + " offset X.", "Invalid " + sourceDescription + " offset X value.").ToBaseType();
         var y = ReadLength(positionNode, "Y", "Missing " + sourceDescription + " offset Y.", "Invalid " + sourceDescription + " offset Y value.").ToBaseType();
         var r = ReadAngle(positionNode, "R", "Missing " + sourceDescription + " offset angle.", "Invalid " + sourceDescription + " offset angle value.", false, null).ToBaseType();
         return CreateMatrix(x, y, r);
      }

      /// <summary>
      /// Starts from the identity matrix, appends the translation in metres, then appends a
      /// rotation in degrees about the origin, so points are shifted first and the shifted result
      /// is rotated. For example, an offset of (1 m, 0) with 90 degrees maps the origin to (0, 1
      /// m); swapping the two calls would map it to (1 m, 0).
      /// </summary>
      public static System.Windows.Media.Matrix CreateMatrix(Rendario.Applications.Perseus.Base.Types.Length xOffset, Rendario.Applications.Perseus.Base.Types.Length yOffset, Rendario.Applications.Perseus.Base.Types.Angle rotation)
      {
         var matrix = System.Windows.Media.Matrix.Identity;
         matrix.Translate(xOffset.Meters, yOffset.Meters);
         matrix.Rotate(rotation.Degrees);
         return matrix;
      }
      
      /// <summary>
      /// Same construction for a Position. X and Y must have values or .Value throws, while a
      /// missing R leaves the matrix as a pure translation.
      /// </summary>
      public static System.Windows.Media.Matrix CreateMatrix(Position offset)
      {
         var matrix = System.Windows.Media.Matrix.Identity;
         matrix.Translate(offset.X.Value.Meters, offset.Y.Value.Meters);
         if (offset.R != null)
            matrix.Rotate(offset.R.Value.Degrees);
         return matrix;
      }
   }
}
