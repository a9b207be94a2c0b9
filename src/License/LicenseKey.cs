#region lib
using System;
using System.Reflection;
#endregion

namespace SOLNOTEC.License
   {
   /// <summary>
   /// A product's licence: licensed only while the licence server accepts the key for the ID or
   /// the bundle. The key is checked when it is applied and again every given number of seconds;
   /// onLicensed is raised when isLicensed changes.
   /// </summary>
   public class LicenseKey : IDisposable
      {
      public Action onLicensed;

      readonly string product;
      readonly object sync = new object();
      readonly Support.SOLNOTECTimer timer;
      string id, bundle, key;
      bool licensed;

      public LicenseKey(Assembly assembly, int seconds)
         {
         product = assembly.GetName().Name;
         timer = new Support.SOLNOTECTimer(check, seconds * 1000, true, true);
         }

      public bool isLicensed { get { lock (sync) return licensed; } }

      public void setID(string id) { lock (sync) this.id = id; }
      public void setBundle(string bundle) { lock (sync) this.bundle = bundle; }

      /// <summary>
      /// For a pass that holds the key prompt (dependent): takes the key when it changed, and
      /// checks it.
      /// </summary>
      public void applyKey(bool dependent, bool changed, string key)
         {
         if (!dependent) return;
         if (changed) lock (sync) this.key = key;
         check();
         }

      public void Dispose() { timer.Dispose(); }

      void check()
         {
         bool now, was;
         lock (sync)
            {
            now = LicenseServer.validate(product, id, null, key) || (bundle != null && LicenseServer.validate(product, null, bundle, key));
            was = licensed;
            licensed = now;
            }
         if (now != was) onLicensed?.Invoke();
         }
      }
   }
