namespace SOLNOTEC.SDK.Extension
   {
   /// <summary>
   /// A list of number buttons for an item on the host's UI, with the cover they are shown under.
   /// </summary>
   public class CPLLCSDKExtensionUIButtonList
      {
      public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int coverPercent, string item, int number)
         {
         this.owner = owner;
         this.coverType = coverType;
         this.coverPercent = coverPercent;
         this.item = item;
         this.number = number;
         }

      public ICPLLCOwner owner { get; }
      public string coverType { get; }
      public int coverPercent { get; }
      public string item { get; }
      public int number { get; }
      }

   /// <summary>
   /// A button list with one mode on at a time.
   /// </summary>
   public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
      {
      public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int coverPercent, string item, int number)
         : base(owner, coverType, coverPercent, item, number) { }

      /// <summary>
      /// The mode that is on: empty before any.
      /// </summary>
      public string Current { get; private set; } = string.Empty;

      /// <summary>
      /// Turns this mode on, and with it the one before off.
      /// </summary>
      public void setMode(string mode) { Current = mode; }
      }
   }
