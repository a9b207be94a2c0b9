#region lib
using System;
using System.Threading;
#endregion

namespace SOLNOTEC.Support
   {
   /// <summary>
   /// Calls back after the given milliseconds, and again every period when it repeats. Nothing is
   /// called after Dispose returns, but for a call already running.
   /// </summary>
   public class SOLNOTECTimer : IDisposable
      {
      readonly Action callback;
      readonly Timer timer;
      volatile bool disposed;

      public SOLNOTECTimer(Action callback, int milliseconds, bool repeat, bool start)
         {
         this.callback = callback;
         timer = new Timer(elapsed, null, start ? milliseconds : Timeout.Infinite, repeat ? milliseconds : Timeout.Infinite);
         }

      public void Dispose()
         {
         disposed = true;
         timer.Dispose();
         }

      void elapsed(object state)
         {
         if (!disposed) callback?.Invoke();
         }
      }
   }
