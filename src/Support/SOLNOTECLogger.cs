#region lib
using System;
using System.Diagnostics;
using System.Globalization;
#endregion

namespace SOLNOTEC.Support
   {
   /// <summary>
   /// Writes log lines, stamped with the time and the module, to the trace listeners.
   /// </summary>
   public class SOLNOTECLogger
      {
      readonly string module;

      public SOLNOTECLogger(string module) { this.module = module; }

      public void Log(string line)
         {
         Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, module, line));
         }
      }
   }
