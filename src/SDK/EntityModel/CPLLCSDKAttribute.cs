namespace SOLNOTEC.SDK.EntityModel
   {
   /// <summary>
   /// What a configuration pass did to one item.
   /// </summary>
   public class CPLLCSDKAttribute
      {
      public CPLLCSDKAttribute(bool changed) { Changed = changed; }

      public bool Changed { get; }
      }
   }
