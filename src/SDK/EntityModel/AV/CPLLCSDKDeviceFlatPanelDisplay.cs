/*
 * Wraps one flat panel display as a host entity registered under the owner's entity. Link adds it
 * to the owner's Entities and publishes at once. Update copies power, audio level, mute, routes
 * and availability from the display's capabilities into read-only properties and raises one change
 * event. Each host command runs through command, which logs it, drops it while unlicensed and
 * sends any handler exception to onException. Dispose removes the entity from the owner again, so
 * Link and Dispose bracket its registration.
 */
#region lib
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
using SOLNOTEC.SDK.Extension;
#endregion

namespace SOLNOTEC.SDK.EntityModel.AV
   {
   /// <summary>
   /// The host entity of a flat panel display: publishes the display's power, level, mute, routes
   /// and availability, and turns the host's commands into the display's capability handlers.
   /// While unlicensed no command is handed on.
   /// </summary>
   public class CPLLCSDKDeviceFlatPanelDisplay : DriverEntity, IDisposable
      {
      public Action<string> onConsole;
      public Action<string, Exception> onException;

      readonly ICPLLCOwner owner;
      readonly SOLNOTECFlatPanelDisplayDevice display;
      /// <summary>
      /// Starts licensed, so commands pass until licenseStateChanged(false) arrives; volatile makes
      /// a value written on one thread visible to command on another.
      /// </summary>
      volatile bool licensed = true;

      /// <summary>
      /// The controller id joins the owner's id and the display number: an owner "ctl" with display
      /// 2 gives "ctl.display2". Link and Dispose use that id as the key in Entities.
      /// </summary>
      public CPLLCSDKDeviceFlatPanelDisplay(ICPLLCOwner owner, SOLNOTECFlatPanelDisplayDevice display)
         : base(owner.Entity.ControllerId + ".display" + display.Number)
         {
         this.owner = owner;
         this.display = display;
         }

      #region published
      public PowerState Power { get; private set; }
      public double Level { get; private set; }
      public bool IsMuted { get; private set; }
      public Dictionary<string, string> Routes { get; private set; } = new Dictionary<string, string>(); // sink -> source
      public bool IsOnline { get; private set; }
      #endregion

      /// <summary>
      /// Makes the display known to the host, under the owner's entity.
      /// </summary>
      public void Link()
         {
         onConsole?.Invoke("CPLLCSDKDeviceFlatPanelDisplay.Link " + ControllerId);
         // Indexer assignment, so linking twice, or another entity with the same id, replaces the
         // earlier entry rather than throwing.
         owner.Entity.Entities[ControllerId] = this;
         Update();
         }

      public void Update()
         {
         onConsole?.Invoke("CPLLCSDKDeviceFlatPanelDisplay.Update");
         // A failure while reading the capabilities goes to onException, and no change event is
         // raised for that update.
         try
            {
            var audio = display.Capabilities.audioLevel;
            // Built in a new dictionary and assigned whole, so Routes never holds half of an
            // update.
            var routes = new Dictionary<string, string>();
            var active = display.Capabilities.mediaDevice.activeRoutes;
            // Each sink maps to its video source, or to its audio source when video is null or
            // empty: Video "" with Audio "input2" publishes "input2". With no active routes, the
            // published map is empty.
            if (active != null) foreach (var pair in active) routes[pair.Key] = !string.IsNullOrEmpty(pair.Value.Video) ? pair.Value.Video : pair.Value.Audio;

            Power = display.Capabilities.devicePower.state == SOLNOTECDevicePowerState.On ? PowerState.On : PowerState.Off;
            // Without an audio level capability, the level reads 0 and mute reads false rather
            // than keeping the old values.
            Level = audio?.relative ?? 0;
            IsMuted = audio?.isMuted ?? false;
            Routes = routes;
            IsOnline = display.isAvailable;
            // Fires once per Update, whether or not anything changed; the tests count one event
            // for Link and one for each later Update.
            RaisePropertiesChangedEvent();
            }
         catch (Exception e) { onException?.Invoke("CPLLCSDKDeviceFlatPanelDisplay.Update", e); }
         }

      public void licenseStateChanged(bool state)
         {
         onConsole?.Invoke("CPLLCSDKDeviceFlatPanelDisplay.licenseStateChanged " + state);
         licensed = state;
         }

      public void Dispose()
         {
         onConsole?.Invoke("CPLLCSDKDeviceFlatPanelDisplay.Dispose");
         owner.Entity.Entities.Remove(ControllerId);
         }

      #region host commands
      public void PowerOn() { command("PowerOn", () => display.Capabilities.devicePower.onOn?.Invoke()); }
      public void PowerOff() { command("PowerOff", () => display.Capabilities.devicePower.onOff?.Invoke()); }
      public void PowerToggle() { command("PowerToggle", () => display.Capabilities.devicePower.onToggle?.Invoke()); }
      /// <summary>
      /// Pressed steps and repeats while held; released stops.
      /// </summary>
      public void LevelRaise(bool pressed) { command("LevelRaise", () => display.Capabilities.audioLevel?.onRaise?.Invoke(pressed ? SOLNOTECCommandFunction.High : SOLNOTECCommandFunction.Low)); }
      /// <summary>
      /// As with LevelRaise, pressed sends High to start stepping and released sends Low to stop. A
      /// display without an audio level capability ignores all level and mute commands.
      /// </summary>
      public void LevelLower(bool pressed) { command("LevelLower", () => display.Capabilities.audioLevel?.onLower?.Invoke(pressed ? SOLNOTECCommandFunction.High : SOLNOTECCommandFunction.Low)); }
      public void SetLevel(double relative) { command("SetLevel", () => display.Capabilities.audioLevel?.onSetRelative?.Invoke(relative)); }
      public void Mute() { command("Mute", () => display.Capabilities.audioLevel?.onMute?.Invoke()); }
      public void Unmute() { command("Unmute", () => display.Capabilities.audioLevel?.onUnmute?.Invoke()); }
      public void ToggleMute() { command("ToggleMute", () => display.Capabilities.audioLevel?.onToggleMute?.Invoke()); }
      /// <summary>
      /// Asks for the source on the sink.
      /// </summary>
      public void Route(string sink, string source)
         {
         // Sets one sink to the same source for video and audio; the dictionary is built before
         // the licence check, so it is built even for a dropped command.
         var routes = new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>() { { sink, new SOLNOTECMediaDeviceActiveRoute() { Video = source, Audio = source } } };
         command("Route", () => display.Capabilities.mediaDevice.onRoute?.Invoke(routes));
         }

      void command(string name, Action handler)
         {
         // Logs the command with the licence state before checking it, so dropped commands still
         // show in the console.
         onConsole?.Invoke("CPLLCSDKDeviceFlatPanelDisplay." + name + " " + licensed);
         if (!licensed) return;
         // A throwing handler, or a missing power capability, ends up in onException under the
         // command's name and never reaches the host.
         try { handler(); }
         catch (Exception e) { onException?.Invoke("CPLLCSDKDeviceFlatPanelDisplay." + name, e); }
         }
      #endregion
      }
   }
