/*
 * Hosts a driver extension on the Crestron SDK and gives subclasses the shared setup for
 * debugging, licensing, configuration and linking. The constructor stores the device and settings,
 * creates the debug switch and license key, and sends any failure to onException instead of
 * throwing. Configuration steps pass through ApplyConfigurationItems, which filters steps, applies
 * the license key and returns the collected errors through handleApplyConfigurationItemsReturn. A
 * link poller guarded by _linkLock reruns a link action supplied by the subclass. linkAgain arms
 * it, doLinkTimedout runs the action, and linkDone or Dispose retire it by bumping a generation
 * counter so that stale callbacks do nothing.
 */
#region lib
using System; 
using System.Collections.Generic; 
using System.Reflection;
using System.Threading; 
using Crestron.DeviceDrivers.EntityModel; 
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Events;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using LicenseKey = SOLNOTEC.License.LicenseKey;
#endregion

namespace SOLNOTEC.SDK.Host
   {
   public class CPLLCSDKExtension : CPLLCSDKExtensionBase
      {
      #region license manager
      /// <summary>
      /// Stays null when the assembly is the license manager, which is why Dispose uses ?. and
      /// ApplyConfigurationItems checks isLicenseManager before using it.
      /// </summary>
      LicenseKey licenseKey;
      internal LicenseKey getLicenseKey() { return licenseKey; }
      internal void setLicenseKey(LicenseKey v) { licenseKey = v; }
      #endregion

      #region debug switch
      SOLNOTECDebugSwitch solnotecDebugSwitch;
      internal SOLNOTECDebugSwitch getSolnotecDebugSwitch() { return solnotecDebugSwitch; }
      internal void setSolnotecDebugSwitch(SOLNOTECDebugSwitch v) { solnotecDebugSwitch = v; }
      /// <summary>
      /// Goes through the debug switch without a null check, so it only works after the constructor
      /// has set the switch.
      /// </summary>
      internal SOLNOTECLogger getSolnotecLogger() { return getSolnotecDebugSwitch().Logger; }
      #endregion

      bool _isLicenseManager;
      public bool isLicenseManager { get { return _isLicenseManager; } }
      private void setIsLicenseManager(bool v) { _isLicenseManager = v; }

      bool _useNativePools;
      public bool useNativePools { get { return _useNativePools; } }
      private void setUseNativePools(bool v) { _useNativePools = v; }

      readonly object _linkLock = new object();        // lock around linking variables
      SOLNOTECPolling link;                               // link poller
      /// <summary>
      /// Only doneLinking increments this. A timeout callback whose captured generation no longer
      /// matches returns without running its action.
      /// </summary>
      int _generation;                                 // link generation
      Thread link_thread;                              // thread running the link
      int link_generation;                             // generation seen by the running link
      /// <summary>
      /// Only a disposing doneLinking sets this. Once it is true, linkAgain and doLinkTimedout
      /// return at once, so the poller can never be rearmed.
      /// </summary>
      volatile bool _dead;                             // link dispatch dead

      protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module)
         : base(args, resources, SOLNOTECKey.Decode ( - 1878563852))
         {
         // Set to this instance before the try block. Dispose later hands the same instance to
         // SOLNOTECPolling.release.
         SOLNOTECPolling.ambient = this;
         try
            {
            Entity = this;
            Base = this;
            Device = device;
            Settings = settings;
            _module = module;

            // nativePools returns false, so useNativePools is always false here.
            setUseNativePools(nativePools(args));
            setSolnotecDebugSwitch(new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting()));

            // logLine writes through the debug switch created on the line above, so these two
            // steps must stay in this order.
            onConsole = logLine;
            isTesting = getSolnotecDebugSwitch().isOn;
            Settings.isTesting = isTesting;
            if (!Settings.hasUi) removePropertiesUI();
            if (onConsole != null) onConsole(string.Format(SOLNOTECKey.Decode ( - 1878563904), isTesting));
            // Runs after Settings is assigned because it reads Settings.licenseKey and
            // Settings.licenseBundle. Any exception skips the remaining steps, so the object can
            // be left partly set up.
            establishLicense();
            establishDebugging();
            }
         catch (Exception e) { onException(SOLNOTECKey.Decode ( - 1878563914), e); }
         }

      public override void Dispose()
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878563990));
         getLicenseKey()?.Dispose();
         getSolnotecDebugSwitch()?.Dispose();
         // Passing dispose true sets _dead before the poller is disposed, so a link action still
         // running cannot create a new poller afterwards.
         doneLinking(dispose: true);
         SOLNOTECPolling.release(this);
         base.Dispose();
         }

      /// <summary>
      /// Creates the poller on the first call and starts it. On every call it rebinds onTimedout to
      /// the given action with the current generation, then calls Failed so the action runs again
      /// on a later poll. A call made from inside a link run whose generation another thread has
      /// already retired is ignored, so a finished link cannot rearm itself.
      /// </summary>
      protected void linkAgain(Action link)
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878564022));

         lock (_linkLock)
            {
            if (_dead) return;
            if (link_thread == Thread.CurrentThread && link_generation != _generation)
               {
               onConsole?.Invoke(SOLNOTECKey.Decode ( - 1878564056));
               return;
               }

            int generation = _generation;
            bool start = this.link == null;
            if (start)
               {
               this.link = new SOLNOTECPolling();
               this.link.scope = this;
               this.link.onException = onException;
               this.link.backoffMaximum = 15 * 60; // 15 minutes max for server issues
               }

            // The lambda captures the generation, so a timeout that fires after doneLinking has
            // incremented _generation is dropped in doLinkTimedout.
            this.link.onTimedout = () => doLinkTimedout(link, generation);
            if (start) this.link.Start(period: 60); // poll once a minute, this gives resiliency for dropped packets (mostly power cycle issues)
            this.link.Failed();
            }
         }

      /// <summary>
      /// Records the running thread and generation under the lock, then runs the action outside it
      /// so other threads calling linkAgain or linkDone are not held up. The finally block clears
      /// link_thread even if the action throws.
      /// </summary>
      private void doLinkTimedout(Action link, int generation)
         {
         if (onConsole != null) onConsole(string.Format(SOLNOTECKey.Decode ( - 1878561592), generation));

         lock (_linkLock)
            {
            if (_dead || generation != _generation) return;
            link_thread = Thread.CurrentThread;
            link_generation = generation;
            }
         try
            {
            link?.Invoke();
            }
         finally
            {
            lock (_linkLock) { link_thread = null; }
            }
         }

      protected void linkDone()
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878561619));

         doneLinking(dispose: false);
         }

      /// <summary>
      /// Example: a link runs with generation 3 and another thread calls linkDone, so _generation
      /// becomes 4. When that link then calls linkAgain, 3 is not 4 and the call is ignored. If the
      /// link calls linkDone itself, link_generation is moved to 4 and a later linkAgain from the
      /// same run is honoured. The poller is disposed outside the lock.
      /// </summary>
      private void doneLinking(bool dispose)
         {
         if (onConsole != null) onConsole(string.Format(SOLNOTECKey.Decode ( - 1878561662), dispose));
         SOLNOTECPolling link;
         lock (_linkLock)
            {
            if (dispose) _dead = true;

            ++_generation;
            if (link_thread == Thread.CurrentThread)
               {
               link_generation = _generation;
               }

            link = this.link;
            this.link = null;
            }
         link?.Dispose();
         }

      protected void establishDebugging()
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878561691));
         getSolnotecDebugSwitch().onException = onException;
         // Console output from the switch goes to toConsole only while testing. onChanged switches
         // it again whenever the state changes.
         getSolnotecDebugSwitch().onConsole = isTesting ? toConsole : null;
         getSolnotecDebugSwitch().onChanged = onChanged;
         getSolnotecDebugSwitch().alsoOn = alsoOn;
         getSolnotecDebugSwitch().Start();
         }

      /// <summary>
      /// Ignores its argument and rereads isOn from the switch. It then pushes that state to
      /// Settings, the switch console and nd's console (only when nd exists) before calling the
      /// debuggingChanged hook.
      /// </summary>
      void onChanged(bool on)
         {
         on = getSolnotecDebugSwitch().isOn;
         isTesting = on;

         Settings.isTesting = on;
         getSolnotecDebugSwitch().onConsole = on ? toConsole : null;
         if (onConsole != null) onConsole(string.Format(SOLNOTECKey.Decode ( - 1878561712), on, nd != null));
         if (nd != null) nd.onConsole = on ? toConsole : null;
         debuggingChanged(on);
         }

      /// <summary>
      /// Does nothing by default. Subclasses override it to follow debug state changes.
      /// </summary>
      public virtual void debuggingChanged(bool on)
         {
         return;
         }

      /// <summary>
      /// When the assembly name equals one decoded name, the assembly counts as the license manager
      /// and is licensed without a key. Otherwise a key is created from the settings, and its
      /// onLicensed callback reports later changes.
      /// </summary>
      protected void establishLicense()
         {
         string source = Assembly.GetExecutingAssembly().GetName().Name;
         setIsLicenseManager(source == SOLNOTECKey.Decode ( - 1878561791));
         if (onConsole != null) onConsole(string.Format(SOLNOTECKey.Decode ( - 1878561312), source, isLicenseManager));
         if (isLicenseManager)
            {
            isLicensed = true;
            return;
            }
         setLicenseKey(new LicenseKey(Assembly.GetExecutingAssembly(), 2 * 60 * 60)); // 2 hrs

         getLicenseKey().setID(Settings.licenseKey);
         getLicenseKey().setBundle(Settings.licenseBundle);
         isLicensed = getLicenseKey().isLicensed;
         getLicenseKey().onLicensed = new Action (licensed);
         }

      public override void onEnd(bool reset)
         {
         if (onConsole != null) onConsole(string.Format(SOLNOTECKey.Decode ( - 1878561324), reset, isLicensed));
         base.onEnd(reset);
         // An unlicensed extension gets onLicenseExpired at every end of configuration, after the
         // base handling has run.
         if (!isLicensed) onLicenseExpired();
         }

      bool firstCall;                        // set on first call
      bool processIt = true;                 // set to give values to remaining calls
      protected override ConfigurationItemErrors ApplyConfigurationItems( DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
         {
         if (onConsole != null) onConsole(string.Format(SOLNOTECKey.Decode ( - 1878561401), action, stepId));
         // firstCall can only be true on a First action while processIt is still set. Any action
         // other than MetadataChanged clears processIt unless it carries the one step id below.
         // That step id returns null (no errors) without further work, so once any other step is
         // applied, firstCall stays false.
         firstCall = processIt && action == DataDrivenConfigurationController.ApplyConfigurationAction.First; // first step
         if (action != DataDrivenConfigurationController.ApplyConfigurationAction.MetadataChanged && stepId != SOLNOTECKey.Decode ( - 1878590881)) processIt = false; // step by step
         if (stepId == SOLNOTECKey.Decode ( - 1878590881)) return null;

         base.ApplyConfigurationItems(action, stepId, values);
         // The key is applied only when no errors were collected. _licenseKey is reread from nd
         // only when that attribute has changed, otherwise the previous value is passed again.
         if (eDict.Count == 0 && !isLicenseManager)
            {
            bool dependent = Attributes.ContainsKey(SOLNOTECKey.Decode ( - 1878597396));
            bool changed = dependent && Attributes[SOLNOTECKey.Decode ( - 1878597396)].Changed;
            if (changed) _licenseKey = nd.getString(SOLNOTECKey.Decode ( - 1878597396));
            getLicenseKey().applyKey(dependent, changed,  _licenseKey);
            }

         
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878561469));
         return handleApplyConfigurationItemsReturn();
         }

      protected void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func) { establishConfiguration(func); }

      /// <summary>
      /// Uses nd, so nd must already exist when this runs. The definition items are filled in
      /// before the controller is built, and the same controller is stored both here and on nd.
      /// </summary>
      protected void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878561484));
         CPLLCIO.fillIn(nd.Args.Definition.Items);
         ConfigurationController = new DelegateDataDrivenConfigurationController(nd.Args, func);
         nd.ConfigurationController = ConfigurationController;
         }

      public static bool nativePools(DriverControllerCreationArgs args)
         {
         return false;
         }

      /// <summary>
      /// On the first call, while a poller exists, every error entry whose value equals one decoded
      /// text is dropped. The keys are collected first and removed afterwards, so the collection is
      /// not changed while it is being enumerated.
      /// </summary>
      public new ConfigurationItemErrors handleApplyConfigurationItemsReturn()
         {
         if (onConsole != null) onConsole(string.Format(SOLNOTECKey.Decode ( - 1878561049), firstCall));
         if (firstCall)
            {
            bool link;
            lock (_linkLock) link = this.link != null;
            if (link)
               {
               List<string> keys = new List<string>();
               foreach (var pair in eDict) if (pair.Value == SOLNOTECKey.Decode ( - 1878620661)) keys.Add(pair.Key);
               foreach (var key in keys) eDict.Remove(key);
               if (keys.Count > 0 && onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878561095));
               }
            }
         return base.handleApplyConfigurationItemsReturn();
         }

      /// <summary>
      /// This and the three helpers below pass eDict and nd to CPLLCIO, which records the matching
      /// configuration error.
      /// </summary>
      protected void invalidIPAddress()
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878561202));
         CPLLCIO.invalidIPAddress(eDict, nd); // IP address is bad
         }

      protected void invalidUsernamePassword()
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878561241));
         CPLLCIO.invalidUsernamePassword(eDict, nd); // UserName, Password are bad
         }

      protected void invalidToken()
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878561257));
         CPLLCIO.invalidToken(eDict, nd); // Token is wrong
         }

      protected void invalidURL()
         {
         if (onConsole != null) onConsole(SOLNOTECKey.Decode ( - 1878560824));
         CPLLCIO.invalidURL(eDict, nd); // URL is wrong
         }

      void logLine(string s) { getSolnotecDebugSwitch().Log(s); }
      /// <summary>
      /// Returns false when Resources or its InitLogger is null.
      /// </summary>
      bool alsoOn() { return Resources?.InitLogger?.DebugEnabled ?? false; }

      void licensed()
         {
         if (onConsole != null) onConsole(string.Format(SOLNOTECKey.Decode ( - 1878560849), getLicenseKey().isLicensed, isLicensed));
         // Returns early when nothing changed, so the hooks below run only when the license state
         // actually flips.
         if (isLicensed == getLicenseKey().isLicensed) return;
         isLicensed = getLicenseKey().isLicensed;
         if (isLicensed) onIsLicensed(); else onLicenseExpired();
         licenseStateChanged(isLicensed);
         }
      }
   }
