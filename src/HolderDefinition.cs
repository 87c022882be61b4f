/*
 * Describes a sample holder, loaded either from an XML definition node or by data-contract
 * deserialization, and writes part of it back to XML. The XML constructor reads identity,
 * acquisition parameters, sample areas, fiducials, metadata, offsets, supported plugins and two
 * vector-graphic sets in turn, and wraps any failure in one message that names the holder. After
 * deserialization, a hook restores the shapes of old sample areas from the holder manager's
 * current copy and rebuilds the offset matrices. A serialization hook clears the XT/SAL and LA
 * position offsets so that only their matrices carry values. Equality and emptiness both rest on
 * Guid alone.
 */
using Rendario.Applications.Common;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Types;
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using Angle = Rendario.Common.Quantities.Angle;
using Length = Rendario.Common.Quantities.Length;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.HolderManager
{
    [DataContract(IsReference = true)]
    [KnownType(typeof(PolyLine))]
    [KnownType(typeof(Ellipse))]
    [KnownType(typeof(Curve))]
    [KnownType(typeof(VectorPath))]
    public class HolderDefinition : Definition, IHolderInfo
    {

        #region Properties

        /// <summary>
        /// GUID of the holder definition. It is same as the Guid property, just issues interface issues.
        /// </summary>
        public Guid HolderGuid
        {
            get { return Guid; }
        }


        //this is set in the HolderDefinition reader
        public string SourceDefinitionFile
        {
            // Set only by the XML constructor. It has no DataMember, so a deserialized instance
            // leaves it null.
            get;
            private set;
        }

        [DataMember(Order = 5)]
        public Version DefinitionVersion
        {
            get;
            private set;
        }

        [DataMember]
        public String VersionNumber
        {
            get;
            private set;
        }

        [DataMember]
        public bool UserDefined
        {
            get;
            private set;
        }

        [DataMember]
        public String Manufacturer
        {
            get;
            private set;
        }

        [DataMember]
        public String MfrPartNumber
        {
            get;
            private set;
        }

        [DataMember]
        public DateTime TimeStamp
        {
            get;
            private set;
        }

        [DataMember(Order = 3)]
        public Position? HolderOffset
        {
            get;
            private set;
        }

        /// <summary>
        /// Not a data member. Both the XML constructor and OnDeserialized derive it from the X, Y
        /// and R of HolderOffset, so the two stay in step.
        /// </summary>
        public Matrix HolderOffsetMatrix { get; private set; }

        /// <summary>
        /// Only deserialized data supplies this. OnDeserialized turns it into TillLaOffsetMatrix
        /// when that matrix is absent, and OnSerializing clears it, so newly saved data carries no
        /// value here.
        /// </summary>
        [DataMember]
        public Position? TillLaOffset
        {
            get;
            private set;
        }

        /// <summary>
        /// Handled like TillLaOffset: converted to XtSalOffsetMatrix on deserialization when the
        /// matrix is missing, and cleared before serializing.
        /// </summary>
        [DataMember]
        public Position? XtSalOffset
        {
            get;
            private set;
        }

        [DataMember(Order = 2)]
        public SerializableMatrix TillLaOffsetMatrix
        {
            get;
            set;
        }

        [DataMember(Order = 2)]
        public SerializableMatrix XtSalOffsetMatrix
        {
            get;
            set;
        }

        /// <summary>
        /// Neither local offset is a data member, so both are lost across serialization. From XML,
        /// at most one of the two is set: the matrix from the current node, or the position from
        /// the older node.
        /// </summary>
        public Matrix? LocalOffsetMatrix { get; set; }

        public Position? LocalOffset { get; set; }

        [DataMember]
        public AcqusitionParametersDefinition XTSalAcquisitionParameters
        {
            get;
            set;
        }

        [DataMember]
        public AcqusitionParametersDefinition TillLaAcquisitionParameters
        {
            get;
            set;
        }

        [DataMember]
        public List<FiducialDefinition> FiducialDefinitions
        {
            get;
            private set;
        }

        [DataMember]
        public List<SampleAreaDefinition> SampleAreaDefinitons
        {
            get;
            private set;
        }
        /// <summary>
        /// Sample Area definitions of the holder in <seealso cref="HolderManager.HolderDefinition"/>. 
        /// The pupose is to overcome interface shortcomings.
        /// </summary>
        List<ISampleAreaDefinition> IHolderInfo.SampleAreaDefinitons
        {
            get
            {
                // Builds a fresh list on each call. Adding or removing through this interface view
                // leaves the stored list unchanged, while the elements themselves are shared.
                return SampleAreaDefinitons.Cast<ISampleAreaDefinition>().ToList();
            }
        }

        [DataMember]
        public List<VectorObject> VectorGraphics
        {
            get;
            private set;
        }

        /// <summary>
        /// Not a data member, so it is null after deserialization, and GetBounds then falls back to
        /// VectorGraphics.
        /// </summary>
        public List<VectorObject> VectorGraphicsEnhanced
        {
            get; private set;
        }

        /// <summary>
        /// After an XML load this is never null. It is empty when no SupportedPlugin nodes exist,
        /// which IsPluginSupported reads as every plugin being allowed.
        /// </summary>
        [DataMember(Order = 4)]
        public List<Guid> SupportedPluginGuids
        {
            get;
            private set;
        }

        #endregion Properties

        public bool HasFiducials
        {
            get { return FiducialDefinitions != null && FiducialDefinitions.Count > 0; }
        }

        public override string ToString()
        {
            return this.IsEmpty ? "none" : this.Name;
        }

        /// <summary>
        /// Metadata strings start empty so that nodes missing from the XML read as empty text
        /// rather than null. The collections are left null here, which is why AddFiducialDefinition
        /// creates its list on demand.
        /// </summary>
        public HolderDefinition()
        {
            VersionNumber = "";
            Manufacturer = "";
            MfrPartNumber = "";
            TillLaOffsetMatrix = null;
            XtSalOffsetMatrix = null;
        }

        public HolderDefinition(string name, Guid guid)
            : this()
        {
            Name = name;
            Guid = guid;
        }

        /// <summary>
        /// Chains with a null name and Guid.Empty so the error handler can tell which identity
        /// fields were read before a failure. The optional flag relaxes the timestamp requirement
        /// and is passed to each fiducial.
        /// </summary>
        public HolderDefinition(string definitionFilePath, XmlNode definitionNode, bool optional)
            : this(null, Guid.Empty)
        {
            SourceDefinitionFile = definitionFilePath;

            try
            {

                // Guid and Name are read first so that a failure in any later step can name the
                // holder in the error message.
                Guid = DefinitionUtils.ReadGuid(definitionNode, false);
                Name = DefinitionUtils.ReadName(definitionNode, false);

                XmlNode xtSalNode = definitionNode.SelectSingleNode("AcquisitionParameters/XTSal");
                if (xtSalNode != null)
                {
                    // Each acquisition block is optional. A null value here makes Save omit that
                    // block.
                    this.XTSalAcquisitionParameters = new AcqusitionParametersDefinition(xtSalNode);
                }
                else
                {
                    this.XTSalAcquisitionParameters = null;
                }

                XmlNode tillLaNode = definitionNode.SelectSingleNode("AcquisitionParameters/TillLa");
                if (tillLaNode != null)
                {
                    this.TillLaAcquisitionParameters = new AcqusitionParametersDefinition(tillLaNode);
                }
                else
                {
                    this.TillLaAcquisitionParameters = null;
                }



                //read sample area definitions
                List<SampleAreaDefinition> tmpSampleAreaDefinitions = new List<SampleAreaDefinition>();
                foreach (XmlNode sampleAreaNode in definitionNode.SelectNodes("SampleAreaDefinitions/SampleArea"))
                {
                    // Each SampleAreaDefinition wraps its own errors, so a failure here yields a
                    // message carrying both the sample-area prefix and the holder prefix.
                    tmpSampleAreaDefinitions.Add(new SampleAreaDefinition(sampleAreaNode));
                }
                SampleAreaDefinitons = tmpSampleAreaDefinitions;

                //read all fiducial definitions
                //if imported project is imported fiducial is not mandatory
                List<FiducialDefinition> tmpFiducialDefinitions = new List<FiducialDefinition>();
                foreach (XmlNode fiducialNode in definitionNode.SelectNodes("FiducialDefinitions/Fiducial"))
                {
                    // Passes the constructor's optional flag through, so fiducial requirements are
                    // relaxed together with the timestamp.
                    tmpFiducialDefinitions.Add(new FiducialDefinition(fiducialNode, optional));
                }
                FiducialDefinitions = tmpFiducialDefinitions;
                // Backward compatibility. Timestamp was not mandatory in old holder definitions
                XmlNode timeNode = definitionNode.SelectSingleNode("TimeStamp");
                // A missing TimeStamp node is accepted only when optional is true. A present but
                // malformed one fails either way.
                if (timeNode != null)
                {
                    try
                    {
                        // Requires exactly four-digit year, two-digit month, day, 24-hour hour,
                        // minute and second, separated as in the format string, parsed with the
                        // invariant culture after trimming whitespace.
                        this.TimeStamp = DateTime.ParseExact(timeNode.InnerText.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        // Any parse error is replaced by this format message. The outer catch then
                        // adds the holder prefix.
                        throw new Exception("Incorrect format of timestamp. Use yyyy-MM-dd HH:mm:ss.");
                    }
                }
                else if (!optional)
                {
                    throw new Exception("Timestamp not defined.");
                }

                this.DefinitionVersion = DefinitionUtils.ReadVersion(
                    definitionNode,
                    "DefinitionVersion",
                    "Definition version missing.",
                    "Incorrect specification of the definition version",
                    false);

                // VersionNumber, Manufacturer and MfrPartNumber are each optional. A missing node
                // keeps the empty string set by the default constructor.
                XmlNode versionNumberNode = definitionNode.SelectSingleNode("VersionNumber");
                if (versionNumberNode != null)
                {
                    this.VersionNumber = versionNumberNode.InnerText.Trim();
                }

                XmlNode manufacturerNode = definitionNode.SelectSingleNode("Manufacturer");
                if (manufacturerNode != null)
                {
                    this.Manufacturer = manufacturerNode.InnerText.Trim();
                }

                XmlNode mfrPartNumberNode = definitionNode.SelectSingleNode("MfrPartNumber");
                if (mfrPartNumberNode != null)
                {
                    this.MfrPartNumber = mfrPartNumberNode.InnerText.Trim();
                }

                XmlNode userDefinedNode = definitionNode.SelectSingleNode("UserDefined");
                try
                {
                    if (userDefinedNode != null)
                    {
                        // Convert.ToBoolean on a string accepts only true or false in any letter
                        // case, so "TRUE" passes while "yes" or "1" throw. A missing node leaves
                        // UserDefined false.
                        this.UserDefined = Convert.ToBoolean(userDefinedNode.InnerText.Trim());
                    }
                }
                catch
                {
                    throw new Exception("Invalid value of UserDefined property.");
                }

                //get the holder offset from XML
                XmlNode positionOffsetNode = definitionNode.SelectSingleNode(DefinitionUtils.HolderOffsetNodeName);

                // The offset is read as a full position with five components, and its Value is
                // dereferenced immediately below.
                this.HolderOffset = DefinitionUtils.ReadPosition(positionOffsetNode, "Holder offset definition error", false, new Position(new Length(0.0), new Length(0.0), new Length(0.0), new Angle(0.0), new Angle(0.0)));

                // Only X, Y and R feed the matrix, so Z and the second angle of the position do
                // not affect it.
                HolderOffsetMatrix = DefinitionUtils.CreateMatrix(HolderOffset.Value.X.ToBaseType(),
                                          HolderOffset.Value.Y.ToBaseType(),
                                          HolderOffset.Value.R.ToBaseType());

                // The LA and XT/SAL matrices are read under fixed node names, with "LA" and
                // "XT/SAL" as the labels passed alongside. The local offset uses the shared
                // node-name constant instead.
                TillLaOffsetMatrix = DefinitionUtils.ReadOffsetMatrix(definitionNode, "TillLaOffset", "LA", false);
                XtSalOffsetMatrix = DefinitionUtils.ReadOffsetMatrix(definitionNode, "XtSalOffset", "XT/SAL", false);
                LocalOffsetMatrix = DefinitionUtils.ReadOffsetMatrix(definitionNode, DefinitionUtils.LocalOffsetNodeName, "local");

                // When the current local-offset node yields no matrix, an older node holding
                // separate X, Y and R values is tried instead. It fills LocalOffset rather than
                // LocalOffsetMatrix.
                if (!LocalOffsetMatrix.HasValue)
                {
                    XmlNode localOffsetNode = definitionNode.SelectSingleNode(DefinitionUtils.LocalOffsetOldNodeName);
                    if (localOffsetNode != null)
                    {
                        Rendario.Types.Length x = DefinitionUtils.ReadLength(localOffsetNode, "X", "Missing local offset X.", "Invalid local offset X value.", false);
                        Rendario.Types.Length y = DefinitionUtils.ReadLength(localOffsetNode, "Y", "Missing local offset Y.", "Invalid local offset Y value.", false);
                        Rendario.Types.Angle r = DefinitionUtils.ReadAngle(localOffsetNode, "R", "Missing local offset angle.", "Invalid local offset angle value.", false);


                        // The X, Y and R values are converted to the quantity types. Z and the
                        // second angle are fixed at zero.
                        LocalOffset = new Position(x.ToQuantity(), y.ToQuantity(), new Length(0), r.ToQuantity(), new Angle(0));
                    }
                    else
                    {
                        LocalOffset = null;
                    }
                }

                // Runs after all offsets, so a missing or bad plugin Guid is also reported with
                // the holder prefix.
                ReadSupportedPlugins(definitionNode);

                XmlNode lowMagVectorGraphicsNode = definitionNode.SelectSingleNode("ViewerReferenceVectorGraphic");

                // Two independent graphic sets are read. GetBounds uses the "ViewerVectorGraphic"
                // set when it is not null, and otherwise this "ViewerReferenceVectorGraphic" set.
                this.VectorGraphics = DefinitionUtils.ReadVectorObjects(lowMagVectorGraphicsNode);

                XmlNode enhancedVectorGraphicsNode = definitionNode.SelectSingleNode("ViewerVectorGraphic");

                this.VectorGraphicsEnhanced = DefinitionUtils.ReadVectorObjects(enhancedVectorGraphicsNode);

            }
            catch (Exception ex)
            {
                // Produces "Cannot read definition of holder 'Name' [guid]. Error:", then a line
                // break and the inner message. The name and Guid parts are left out while they
                // still hold the null and Guid.Empty values from the chained constructor. The
                // original exception is kept as InnerException.
                StringBuilder errMsg = new StringBuilder("Cannot read definition of holder");

                if (Name != null)
                {
                    errMsg.Append(" '" + Name + "'");
                }
                if (Guid != Guid.Empty)
                {
                    errMsg.Append(" [" + Guid.ToString() + "]");
                }

                errMsg.Append(". Error:\r\n" + ex.Message);

                throw new Exception(errMsg.ToString(), ex);
            }
        }

        public static HolderDefinition GetEmptyHolderDefinition()
        {
            // Setting Guid explicitly makes IsEmpty true and ToString return "none", whatever Guid
            // the base class starts with.
            var holderDefinition = new HolderDefinition();
            holderDefinition.Guid = Guid.Empty;
            return holderDefinition;
        }

        public void AddFiducialDefinition(FiducialDefinition fiducialDefinition)
        {
            // The list may be null on default-constructed instances, so it is created on first
            // use.
            if (FiducialDefinitions == null)
            {
                FiducialDefinitions = new List<FiducialDefinition>();
            }
            FiducialDefinitions.Add(fiducialDefinition);
        }

        /// <summary>
        /// Performs a linear search and returns the first fiducial with that Guid. It returns null
        /// when there is no match or no list.
        /// </summary>
        public FiducialDefinition GetFiducialDefinition(Guid fiducialGuid)
        {
            if (FiducialDefinitions != null)
            {
                for (int i = 0; i < FiducialDefinitions.Count; i++)
                {
                    if (FiducialDefinitions[i].Guid == fiducialGuid)
                    {
                        return FiducialDefinitions[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same search by Name, using ordinal string equality. The first match wins if names
        /// repeat.
        /// </summary>
        public FiducialDefinition GetFiducialDefinition(String fiducialName)
        {
            if (FiducialDefinitions != null)
            {
                for (int i = 0; i < FiducialDefinitions.Count; i++)
                {
                    if (FiducialDefinitions[i].Name == fiducialName)
                    {
                        return FiducialDefinitions[i];
                    }
                }
            }
            return null;
        }

        public FiducialDefinition GetFiducialDefinition(Guid fiducialGuid, String fiducialName)
        {
            // Guid.Empty selects the name lookup. Any other Guid is looked up by Guid only, with
            // no fallback to the name when it is not found.
            if (fiducialGuid == Guid.Empty)
            {
                return GetFiducialDefinition(fiducialName);
            }

            return GetFiducialDefinition(fiducialGuid);
        }

        /// <summary>
        /// A null or empty list means no restriction, so every plugin Guid, including Guid.Empty,
        /// returns true. Otherwise the Guid must be listed.
        /// </summary>
        public bool IsPluginSupported(Guid pluginGuid)
        {
            if (this.SupportedPluginGuids == null)
            {
                //everything is supported
                return true;
            }

            if (this.SupportedPluginGuids.Count == 0)
            {
                //everything is supported
                return true;
            }

            //check if plugin is specificly supported
            return (this.SupportedPluginGuids.Contains(pluginGuid));
        }

        #region Properties

        /// <summary>
        /// True if the holder definition is empty
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return this.Guid == System.Guid.Empty;
            }
        }
        #endregion

        #region Overrides

        /// <summary>
        /// Indicates whether this instance and a specified
        /// object are equal.
        /// </summary>
        /// <param name="obj">
        /// Another object to compare to.
        /// </param>
        /// <returns>
        /// true if obj and this instance are the same
        /// type and represent the same value; otherwise, false.
        /// </returns>
        public override bool Equals(Object obj)
        {
            // Only Guid is compared, so two distinct instances with the same Guid are equal, and
            // so are any two empty holders.
            return (obj is HolderDefinition) && (((HolderDefinition)obj).Guid == this.Guid);
        }

        /// <summary>
        /// Determines whether the specified holder definitions are equal.
        /// </summary>
        /// <param name="left">The first holder definition.</param>
        /// <param name="right">The second holder definition.</param>
        /// <returns>True if equal, false if not.</returns>
        public static bool operator ==(HolderDefinition left, HolderDefinition right)
        {
            // The casts to object make these null checks compare references instead of calling
            // this operator again. Two nulls are equal, and null versus an instance is not.
            if ((object)left == null)
            {
                return ((object)right == null);
            }

            return left.Equals(right);
        }

        /// <summary>
        /// Determines whether the specified holder definitions are not equal.
        /// </summary>
        /// <param name="left">The first holder definition.</param>
        /// <param name="right">The second holder definition.</param>
        /// <returns>True if not equal, false if equal.</returns>
        public static bool operator !=(HolderDefinition left, HolderDefinition right)
        {
            // Mirrors the equality operator with the same reference-based null checks.
            if ((object)left == null)
            {
                return ((object)right != null);
            }

            return !left.Equals(right);
        }

        /// <summary>
        /// Gets holders' <c>FovRectangle</c> bounds, by checking all of the
        /// vector graphics enhanced or not enhanced.
        /// </summary>
        /// <returns>The <c>FovRectangle</c> indicating the holders dimensions.</returns>
        public FovRectangle GetBounds()
        {
            // The extremes start inverted, with left and bottom at 1 m and right and top at -1 m,
            // so graphic edges within that range replace them.
            Rendario.Applications.Perseus.Base.Types.Length left = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(1.0);
            Rendario.Applications.Perseus.Base.Types.Length bottom = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(1.0);
            Rendario.Applications.Perseus.Base.Types.Length right = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(-1.0);
            Rendario.Applications.Perseus.Base.Types.Length top = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(-1.0);

            // The ?? operator only falls back on null, so an enhanced list that exists but is
            // empty still wins over VectorGraphics.
            var vectorGraphic = this.VectorGraphicsEnhanced ?? this.VectorGraphics;
            if (vectorGraphic is null)
            {
                // Returns a default-constructed FovRectangle when neither graphic set exists.
                return new FovRectangle();
            }

            foreach (var graphic in vectorGraphic)
            {
                var rect = graphic.GetBounds();
                if (rect.Left.ToBaseType() < left)
                {
                    left = rect.Left.ToBaseType();
                }
                if (rect.Right.ToBaseType() > right)
                {
                    right = rect.Right.ToBaseType();
                }
                if (rect.Top.ToBaseType() > top)
                {
                    top = rect.Top.ToBaseType();
                }
                if (rect.Bottom.ToBaseType() < bottom)
                {
                    bottom = rect.Bottom.ToBaseType();
                }
            }

            // For example, graphics spanning left -0.03, right 0.05, bottom -0.01 and top 0.02 m
            // give a width of 0.08 and a height of 0.03.
            Rendario.Applications.Perseus.Base.Types.Length width = right - left;
            Rendario.Applications.Perseus.Base.Types.Length height = top - bottom;

            // FovRectangle takes a center and a size. The example above yields a center of (0.01,
            // 0.005) m.
            return new FovRectangle(left + width / 2, bottom + height / 2, width, height);
        }

        /// <summary>
        /// Gets the hash code for this instance.
        /// </summary>
        /// <returns>The hash code for this instance.</returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Retrieves a list of plugins supported by this holder.
        /// </summary>
        /// <param name="definitionNode">XML containing a list of plugins.</param>
        /// <returns>Empty list if everything is supported. List containing supported plugin otherwise.</returns>
        private void ReadSupportedPlugins(XmlNode definitionNode)
        {
            // Always replaces the list, so a repeated read never accumulates Guids from an earlier
            // load.
            SupportedPluginGuids = new List<Guid>();
            XmlNodeList plugins = definitionNode.SelectNodes("SupportedPlugin");
            if (plugins != null && plugins.Count > 0)
            {
                //this holder is limited to specified plugins
                foreach (XmlNode pluginNode in plugins)
                {
                    // Each SupportedPlugin node must carry a readable Guid. Otherwise the
                    // exception propagates to the constructor's wrapper.
                    Guid pluginGuid = DefinitionUtils.ReadGuid(pluginNode, false);
                    this.SupportedPluginGuids.Add(pluginGuid);
                }
            }
        }
        #endregion
        /// <summary>
        /// Saves the holder stage definition to a stage definition XML file.
        /// </summary>
        /// <param name="document">XmlDocument in which the definition is saved.</param>
        /// <param name="definitionNode">XmlNode where the stage definition is saved.</param>
        /// <remarks>
        /// Metadata is set by the Service.
        /// </remarks>
        public void Save(XmlDocument document, XmlNode definitionNode)
        {
            // Writes Guid, Name, the non-null offset matrices, acquisition parameters and
            // fiducials, in that order, under definitionNode.
            DefinitionUtils.SaveGuid(this.Guid, document, definitionNode);
            DefinitionUtils.SaveName(this.Name, document, definitionNode);


            if (LocalOffsetMatrix != null)
            {
                // Unwraps the nullable matrix; the null check above guarantees a value.
                DefinitionUtils.SaveOffsetMatrix((Matrix)LocalOffsetMatrix, DefinitionUtils.LocalOffsetNodeName, document, definitionNode);
            }
            if (XtSalOffsetMatrix != null)
            {
                DefinitionUtils.SaveOffsetMatrix((Matrix)XtSalOffsetMatrix, "XtSalOffset", document, definitionNode);
            }
            if (TillLaOffsetMatrix != null)
            {
                DefinitionUtils.SaveOffsetMatrix((Matrix)TillLaOffsetMatrix, "TillLaOffset", document, definitionNode);
            }
            // A single parent element holds both acquisition blocks. It is created and appended
            // only when at least one block exists, each under its own sub-name.
            if (this.XTSalAcquisitionParameters != null || this.TillLaAcquisitionParameters != null)
            {
                XmlElement acquisitionParametersNode = document.CreateElement(DefinitionUtils.AcquisitionParametersNodeName);
                if (this.XTSalAcquisitionParameters != null)
                {
                    this.XTSalAcquisitionParameters.Save(document, acquisitionParametersNode, "XTSal");
                }
                if (this.TillLaAcquisitionParameters != null)
                {
                    this.TillLaAcquisitionParameters.Save(document, acquisitionParametersNode, "TillLa");
                }
                definitionNode.AppendChild(acquisitionParametersNode);
            }
            // The FiducialDefinitions element is written only when at least one fiducial exists,
            // so an empty list produces no element.
            if (this.FiducialDefinitions != null && this.FiducialDefinitions.Count > 0)
            {
                XmlElement fiducialDefinitionsNode = document.CreateElement("FiducialDefinitions");
                foreach (FiducialDefinition fiducialDefinition in this.FiducialDefinitions)
                {
                    fiducialDefinition.Save(document, fiducialDefinitionsNode);
                }
                definitionNode.AppendChild(fiducialDefinitionsNode);
            }
        }

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {

            // Sample areas stored without a Shape cannot report their ShapeType. Each such area is
            // swapped for the area with the same Guid in the holder manager's current definition
            // of this holder, which requires that service to be reachable during deserialization.
            if (SampleAreaDefinitons != null)
            {
                //sample areas' types requires updated version of holder definition in program's memmory.
                //shapetype is used in constructor of sampleareadefinition and using old holder definition produces big trouble.
                for (int i = 0; i < SampleAreaDefinitons.Count; i++)
                {
                    SampleAreaDefinition sampleArea = SampleAreaDefinitons[i];

                    if (sampleArea.Shape == null)
                    {
                        HolderDefinition currentHolderDefinition = MapsServices.GetService<IHolderManagerService>().GetHolderManager().GetHolderTypeByGuid(Guid);
                        // Throws when the holder manager has no non-empty definition under this
                        // Guid, since the missing shapes cannot be recovered.
                        if (currentHolderDefinition == null || currentHolderDefinition.IsEmpty)
                        {
                            //This would require project update to fix issues. 
                            throw new Exception("The project contains incompatible holder definition which cannot be reloaded from local holder definitions.");
                        }
                        SampleAreaDefinition currentSampleArea = currentHolderDefinition.SampleAreaDefinitons.FirstOrDefault(
                            sampleAreaDefinition => sampleAreaDefinition.Guid == sampleArea.Guid);

                        if (currentSampleArea == null)
                        {
                            //This would require project update to fix issues.
                            throw new Exception("The project contains incompatible data in its stored holder definition which cannot be realoaded from local definitions.");
                        }

                        // Replaces the whole entry, so the stored area's other values give way to
                        // the current definition's.
                        SampleAreaDefinitons[i] = currentSampleArea;
                    }
                }
            }


            // The old position form is converted only when no matrix was stored, so a stored
            // matrix always takes precedence.
            if (XtSalOffset.HasValue && XtSalOffsetMatrix == null)
            {
                XtSalOffsetMatrix = DefinitionUtils.CreateMatrix(XtSalOffset.Value.X.ToBaseType(),
                                          XtSalOffset.Value.Y.ToBaseType(),
                                          XtSalOffset.Value.R.ToBaseType());
            }
            if (TillLaOffset.HasValue && TillLaOffsetMatrix == null)
            {
                TillLaOffsetMatrix = DefinitionUtils.CreateMatrix(TillLaOffset.Value.X.ToBaseType(),
                                          TillLaOffset.Value.Y.ToBaseType(),
                                          TillLaOffset.Value.R.ToBaseType());

            }
            // old holder definitions (4.1.8 and older) do NOT have position offset as mandatory
            // so need to deal with it
            if (!HolderOffset.HasValue)
            {
                // Older data may lack HolderOffset, so it defaults to an all-zero position.
                HolderOffset = new Position(new Length(0.0), new Length(0.0), new Length(0.0), new Angle(0.0), new Angle(0.0));
            }

            // HolderOffsetMatrix is not serialized, so it is rebuilt from X, Y and R on every
            // deserialization.
            HolderOffsetMatrix = DefinitionUtils.CreateMatrix(HolderOffset.Value.X.ToBaseType(),
                                          HolderOffset.Value.Y.ToBaseType(),
                                          HolderOffset.Value.R.ToBaseType());

        }

        [OnSerializing]
        void OnSerializing(StreamingContext context)
        {
            // Clears the values on this live instance, not just in the output. They stay null
            // after serialization, while the matrices keep the offset.
            XtSalOffset = null;
            TillLaOffset = null;
        }
    }
}
