using System;

namespace Rendario.Applications.Perseus.HolderManager
{
   /// <summary>
   /// A holder definition or calibration that cannot be read, combined or saved.
   /// </summary>
   public class HolderDefinitionException : Exception
   {
      public HolderDefinitionException( string message )
         : base( message )
      { }

      /// <summary>
      /// Keeps the original failure as InnerException; callers also copy its message into this one.
      /// </summary>
      public HolderDefinitionException( string message, Exception innerException )
         : base( message, innerException )
      { }
   }
}
