namespace SOLNOTEC.SDK
   {
   /// <summary>
   /// What an extension is and offers, set by its createSettings.
   /// </summary>
   public class CPLLCSDKDeviceSettings
      {
      public bool isExtension;
      public bool isDevice;
      public bool isSerial;                  // talks through the host's serial transport: prompts for its channel
      public bool hasActions;
      public bool hasEvents;
      public bool hasEnableDisable;
      public bool hasUi;                     // false removes the host's properties UI
      public bool useSaveState;
      public bool promptPolling;
      public bool isTesting;
      public string licenseKey;              // the product ID the licence is for
      public string licenseBundle;           // the bundle that licenses it too, or null
      }
   }
