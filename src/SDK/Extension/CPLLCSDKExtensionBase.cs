#region lib
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.Support;
#endregion

namespace SOLNOTEC.SDK.Extension
   {
   /// <summary>
   /// The host entity of an extension: what the host handed it (args, resources, transport), its
   /// device and settings, its prompts (nd) and the errors and changes of the current
   /// configuration pass.
   /// </summary>
   public class CPLLCSDKExtensionBase : DriverEntity, ICPLLCOwner, IDisposable
      {
      #region host
      public DriverControllerCreationArgs Args { get; }
      public DriverImplementationResources Resources { get; }
      public DriverTransport Transport { get; }
      public DataDrivenConfigurationController ConfigurationController { get; protected set; }
      #endregion

      #region extension
      public DriverEntity Entity { get; protected set; }
      public CPLLCSDKExtensionBase Base { get; protected set; }
      public SOLNOTECBaseDevice Device { get; protected set; }
      public CPLLCSDKDeviceSettings Settings { get; protected set; }
      public Action<string> onConsole { get; protected set; }
      protected string _module;
      public bool isTesting;
      public bool isLicensed;
      #endregion

      #region configuration
      public CPLLCSDKExtensionDefinition nd;
      public readonly Dictionary<string, string> eDict = new Dictionary<string, string>(); // item id -> error message
      public Dictionary<string, CPLLCSDKAttribute> Attributes { get; private set; } = new Dictionary<string, CPLLCSDKAttribute>();
      protected string _licenseKey;
      #endregion

      public CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string controllerId) : base(controllerId)
         {
         Args = args;
         Resources = resources;
         Transport = resources?.Transport;
         }

      public virtual void Dispose()
         {
         Entities.Clear();
         ConfigurationController = null;
         if (nd != null) nd.ConfigurationController = null;
         }

      /// <summary>
      /// Always written, debugging or not.
      /// </summary>
      public void toConsole(string s) { Console.WriteLine("{0} {1}", _module, s); }

      public void onException(string where, Exception e) { toConsole(string.Format("{0} {1}: {2}", where, e.GetType().Name, e.Message)); }

      protected void removePropertiesUI() { Args.Definition.HasPropertiesUi = false; }

      #region prompts
      /// <summary>
      /// Starts the prompts anew, with the items and errors cleared as asked.
      /// </summary>
      protected void beginExtension(bool clearItems, bool clearErrors)
         {
         if (clearItems) Args.Definition.Items.Clear();
         if (clearErrors) eDict.Clear();
         nd = new CPLLCSDKExtensionDefinition(Args);
         nd.onConsole = isTesting ? toConsole : null;
         }

      /// <summary>
      /// The licence key prompt, and the channel prompt when the extension is serial.
      /// </summary>
      protected void standardPromptsExtension()
         {
         nd.addString(SOLNOTECKey.Decode ( - 1878597396), "Licence key", "The key that licenses this driver.", string.Empty);
         if (Settings.isSerial) nd.addString(SOLNOTECKey.Decode ( - 1878598881), "Channel", "The host's serial channel the device is attached to.", string.Empty);
         }
      #endregion

      #region configuration pass
      /// <summary>
      /// Takes the pass's values into nd; Attributes tells which of them changed.
      /// </summary>
      protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
         {
         eDict.Clear();
         Attributes = nd.take(values);
         return handleApplyConfigurationItemsReturn();
         }

      /// <summary>
      /// The pending errors as the host's, or null when there are none.
      /// </summary>
      public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
         {
         if (eDict.Count == 0) return null;
         var errors = new ConfigurationItemErrors();
         foreach (var pair in eDict) errors[pair.Key] = pair.Value;
         return errors;
         }

      public void onEnd() { onEnd(false); }

      /// <summary>
      /// The end of a configuration pass; reset forgets what the pass changed.
      /// </summary>
      public virtual void onEnd(bool reset) { if (reset) Attributes.Clear(); }
      #endregion

      #region licence and state
      protected void onLicenseExpired()
         {
         onConsole?.Invoke("CPLLCSDKExtensionBase.onLicenseExpired");
         licenseStateChanged(false);
         }

      protected void onIsLicensed()
         {
         onConsole?.Invoke("CPLLCSDKExtensionBase.onIsLicensed");
         onUpdate();
         }

      public virtual void licenseStateChanged(bool state) { }
      public virtual void onUpdate() { }
      #endregion
      }
   }
