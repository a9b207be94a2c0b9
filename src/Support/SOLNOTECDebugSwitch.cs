/*
 * Debug logging for one module: Log passes a line to the logger and onConsole only while isOn,
 * which holds when testing is set or alsoOn returns true. Start checks at once and then every 500
 * ms through a SOLNOTECTimer, raising onChanged when isOn differs from last, and Dispose stops
 * that timer.
 */
#region lib
using System;
using System.Reflection;
#endregion

namespace SOLNOTEC.Support
   {
   /// <summary>
   /// Debug logging for one module: on while testing or while alsoOn says so (the host's debug
   /// flag). Start() watches for a change and raises onChanged.
   /// </summary>
   public class SOLNOTECDebugSwitch : IDisposable
      {
      public Action<string> onConsole;
      public Action<bool> onChanged;
      public Action<string, Exception> onException;
      public Func<bool> alsoOn;

      readonly bool testing;
      readonly object sync = new object();
      SOLNOTECTimer watch;
      /// <summary>
      /// The state last reported; it starts at testing, so a first check with alsoOn false raises
      /// nothing.
      /// </summary>
      bool last;

      public SOLNOTECDebugSwitch(Assembly assembly, string module, bool testing)
         {
         this.testing = testing;
         last = testing;
         Logger = new SOLNOTECLogger(assembly.GetName().Name + "." + module);
         }

      public SOLNOTECLogger Logger { get; }

      public bool isOn { get { return testing || (alsoOn?.Invoke() ?? false); } }

      public void Log(string line)
         {
         if (!isOn) return;
         Logger.Log(line);
         onConsole?.Invoke(line);
         }

      /// <summary>
      /// Looks now, then twice a second.
      /// </summary>
      public void Start()
         {
         lock (sync)
            {
            watch?.Dispose();
            watch = new SOLNOTECTimer(check, 500, true, true);
            }
         // Runs on the calling thread, so onChanged can fire before Start returns.
         check();
         }

      public void Dispose()
         {
         lock (sync)
            {
            watch?.Dispose();
            watch = null;
            }
         }

      void check()
         {
         try
            {
            bool on = isOn;
            lock (sync)
               {
               // Compared and set under the lock so each flip is reported once; onChanged runs
               // outside it.
               if (on == last) return;
               last = on;
               }
            onChanged?.Invoke(on);
            }
         catch (Exception e) { onException?.Invoke("SOLNOTECDebugSwitch.check", e); }
         }
      }
   }
