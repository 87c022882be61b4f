using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.HolderManager
{
   /// <summary>
   /// Definition of holders and their functionality.
   /// </summary>
   [DataContract(IsReference = true)]
   public abstract class Definition
   {
      /// <summary>
      /// Protected setter only limits code; DataContractSerializer still restores it on
      /// deserialization.
      /// </summary>
      [DataMember]
      public Guid Guid { get; protected set; }
      [DataMember]
      public string Name { get; protected set; }
   }
}
