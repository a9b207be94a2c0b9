/*
 * Drives a serial display extension. The constructor builds a SharpDisplay with its SOLNOTECSharp
 * protocol object, connects that object's send, add and update callbacks, registers the
 * configuration prompts and subscribes to Transport.DataReceived so incoming text reaches
 * sharp.Received. When a configuration pass leaves no errors, ApplyConfigurationItems sets the
 * transport channel, polling period and input names and links the protocol object. Outgoing text
 * goes through send, which drops it while unlicensed or before a channel id is set. A license
 * change disables the protocol object and marks the display unavailable.
 */
#region lib
using SOLNOTEC.Devices;
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.Events;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.EntityModel.AV;
using SOLNOTEC.SDK.Host;

using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Support;
#endregion

namespace SOLNOTEC.SDK.Sharp.Aquos
   {
   public class Extension : CPLLCSDKExtension
      {
      #region device
      CPLLCSDKDeviceFlatPanelDisplay display;
      SharpDisplay disp;
      SOLNOTECSharp sharp;
      /// <summary>
      /// Stays empty until warm sets a channel. While it is empty, send drops all output and
      /// ApplyConfigurationItems skips sharp.Link.
      /// </summary>
      string channelId = string.Empty;
      #endregion

      /// <summary>
      /// Mirrors the license state through licenseStateChanged and starts as true.
      /// </summary>
      bool enabled = true;

      /// <summary>
      /// createDisplay and createSettings are static because they run as arguments to the base
      /// constructor, before this instance exists.
      /// </summary>
      public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources) 
         : base(args, resources, createDisplay(), createSettings(), SOLNOTECKey.Decode ( - 1878560870))
         {
         try
            {
            if (onConsole != null) onConsole(string.Format(SOLNOTECKey.Decode ( - 1878560917), SOLNOTECKey.Decode ( - 1878560870), isTesting));

            // Device is the object createDisplay returned, so this cast holds.
            disp = (SharpDisplay)Device;
            sharp = disp.sharp;
            sharp.setConsole(isTesting ? toConsole : null);
            sharp.onException = onException;
            sharp.onSend = send;
            sharp.onAdd = added;
            sharp.onUpdate = updated;
            disp.build();
            disp.media.nodes[SOLNOTECKey.Decode ( - 1878602229)].Entity = base.ControllerId;


            display = new CPLLCSDKDeviceFlatPanelDisplay(this, disp); // must allocate before standardPrompts, which could Link!
            display.onConsole = toConsole;
            display.onException = onException;


            standardPrompts();
            display.Link();


            // Subscribed last, and Dispose unsubscribes before disposing the protocol object, so
            // received never reaches a disposed sharp through this handler.
            if (Transport != null) Transport.DataReceived += received;
            }
         catch (Exception e) { onException(SOLNOTECKey.Decode ( - 1878560945), e); }
         }

      public override void Dispose()
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878560984));
         if (Transport != null) Transport.DataReceived -= received;
         sharp?.Dispose();
         display?.Dispose();
         base.Dispose();
         }

      public override void debuggingChanged(bool on)
         {
         if (onConsole != null) onConsole(string.Format(SOLNOTECKey.Decode ( - 1878560975), SOLNOTECKey.Decode ( - 1878560870), on));
         sharp?.setConsole(on ? toConsole : null);
         }

      /// <summary>
      /// Returns sharp.display, which is why the constructor can reach the protocol object through
      /// disp.sharp.
      /// </summary>
      static SharpDisplay createDisplay()
         {
         var sharp = new SOLNOTECSharp();
         var device = sharp.display;
         device.Name = SOLNOTECKey.Decode ( - 1878602342);
         device.URL = SOLNOTECKey.Decode ( - 1878561008);
         device.isAvailable = true;

         var context = new SOLNOTECMediaContentContext();
         context.hasMicrophone = false;
         context.hasVideoCamera = false;
         context.videoDisplay = SOLNOTECMediaContentContextSuitability.Primary;
         context.speaker = SOLNOTECMediaContentContextSuitability.Secondary;

         device.Capabilities.mediaContentContext = context;
         return device;
         }
      /// <summary>
      /// Settings for a serial extension without actions, events, enable/disable, saved state or
      /// polling prompt. The license key id comes from a decoded string.
      /// </summary>
      static CPLLCSDKDeviceSettings createSettings()
         {
         var settings = new CPLLCSDKDeviceSettings();
         settings.isExtension = true;
         settings.licenseKey = SOLNOTECKey.Decode ( - 1878562611);
         settings.isDevice = false;
         settings.hasActions = false;
         settings.hasEvents = false;
         settings.hasEnableDisable = false;
         settings.useSaveState = false;
         settings.promptPolling = false;
         settings.isSerial = true;
         return settings;
         }

      /// <summary>
      /// With state false, send drops all output, the protocol object is disabled and the display
      /// is reported unavailable, and display.Update publishes the change.
      /// </summary>
      public override void licenseStateChanged(bool state)
         {
         if (onConsole != null) onConsole(string.Format(SOLNOTECKey.Decode ( - 1878562606), SOLNOTECKey.Decode ( - 1878560870), state));

         enabled = state;

         sharp.enabled = state;

         disp.isAvailable = state;
         display.licenseStateChanged(state);
         display.Update();
         }

      /// <summary>
      /// Builds the prompts between beginExtension and endExtension. endExtension registers this
      /// class's ApplyConfigurationItems as the configuration delegate.
      /// </summary>
      void standardPrompts()
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878562640));

         beginExtension(true, true);
         standardPromptsExtension();
         nd.addPolling(30, 30, 3600, false, SOLNOTECKey.Decode ( - 1878562667), SOLNOTECKey.Decode ( - 1878562478));

         nd.addString(Tag(0), SOLNOTECKey.Decode ( - 1878562105), SOLNOTECKey.Decode ( - 1878562133), string.Empty);
         // This adds prompts 1 to 9 after prompt 0, giving ten mapping slots, Tag(0) to Tag(9),
         // which mapInputNames reads back in the same order.
         for (int i = 1; i <= SharpDisplay.cInputs; i++) nd.addString(Tag(i), string.Format(SOLNOTECKey.Decode ( - 1878561824), i), string.Format(SOLNOTECKey.Decode ( - 1878561803), i, i, i), string.Empty);

         endExtension(ApplyConfigurationItems);
         }
      static string Tag(int i) { return string.Format(SOLNOTECKey.Decode ( - 1878547981), SOLNOTECKey.Decode ( - 1878562023), i); }
      /// <summary>
      /// Returns the trimmed values of Tag(0) through Tag(9) in order, with unset prompts as empty
      /// strings, so list index i belongs to prompt Tag(i).
      /// </summary>
      List<string> mapInputNames()
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878562027));
         return Enumerable.Range(0, 10).Select(i => getInputName(i)).ToList();
         }

      /// <summary>
      /// The log line trims trailing carriage returns, but the text is sent unchanged.
      /// </summary>
      void send(string s)
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878559503) + s.TrimEnd('\r') + SOLNOTECKey.Decode ( - 1878605009));

         if (!enabled)
            {
            if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878559533));
            return;
            }

         if (Transport == null || string.IsNullOrEmpty(channelId))
            {
            if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878559609));
            return;
            }

         Transport.Send(s);
         }

      void received(object sender, GenericEventArgs<string> e)
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878559666) + (e?.Data ?? string.Empty).TrimEnd('\r') + SOLNOTECKey.Decode ( - 1878605009));
         // Null data is logged as empty but passed to sharp.Received as null.
         sharp.Received(e?.Data);
         }

      /// <summary>
      /// Switches the transport only when the trimmed id is non-empty and differs from channelId.
      /// For example, " 12 " sets channel "12" once, and a later pass with the same id does
      /// nothing.
      /// </summary>
      void warm()
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878559702));
         string id = (nd.getString(SOLNOTECKey.Decode ( - 1878598881)) ?? string.Empty).Trim();
         if (Transport == null || string.IsNullOrEmpty(id) || id == channelId) return; // nothing to do

         Transport.SetChannelId(id);
         channelId = id;
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878559690) + id);
         }

      /// <summary>
      /// Runs the base handling first, including the license key. warm runs on the First action or
      /// on one named step, and the rest runs only when eDict holds no errors. An exception is
      /// reported, and the result still comes from handleApplyConfigurationItemsReturn.
      /// </summary>
      protected override ConfigurationItemErrors ApplyConfigurationItems( DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
         {
         try
            {
            if (onConsole != null) onConsole(string.Format(SOLNOTECKey.Decode ( - 1878559725), SOLNOTECKey.Decode ( - 1878560870), action, stepId));

            // This step id returns null (no errors) before the base handling runs, matching the
            // base class.
            if (stepId == SOLNOTECKey.Decode ( - 1878590881)) return null;
            base.ApplyConfigurationItems(action, stepId, values);

            bool first = action == DataDrivenConfigurationController.ApplyConfigurationAction.First;
            bool exec = first || (action == DataDrivenConfigurationController.ApplyConfigurationAction.StepApplied && stepId == SOLNOTECKey.Decode ( - 1878598910));
            if (eDict.Count == 0 && exec) warm();
            if (eDict.Count == 0)
               {
               sharp.pollingSeconds = nd.getPollingSeconds();
               // Linking needs a transport channel, so it waits until warm has set channelId.
               if (!string.IsNullOrEmpty(channelId)) sharp.Link(mapInputNames());
               RaiseDefinitionChangedEvent(); // needed when you change the definitions causing the runtime to refresh them
               display.Update();
               onEnd();
               if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878559283));
               }
            }
         catch (Exception e) { onException(SOLNOTECKey.Decode ( - 1878559297), e); }
         return handleApplyConfigurationItemsReturn();
         }

      public override void onUpdate()
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878559340));
         display.Update();
         }



      void added(SOLNOTECBaseDevice d) { display?.Update(); } // any state change
      void updated(SOLNOTECBaseDevice d) { display?.Update(); } // any settings data change

      #region util
      /// <summary>
      /// A missing prompt value becomes an empty string.
      /// </summary>
      string getInputName(int i) { return (nd.getString(Tag(i)) ?? string.Empty).Trim(); }
      #endregion
      }
   }
