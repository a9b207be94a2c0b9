#region lib
using System;
using System.Collections.Generic;
using System.Threading;
#endregion

namespace SOLNOTEC.Support
   {
   /// <summary>
   /// Calls onTimedout at once on Start, then every period (in seconds). Failed() doubles the
   /// interval up to backoffMaximum, Succeeded() returns to the period. Each poller belongs to the
   /// scope that was ambient when it was made, and release(scope) disposes them all.
   /// </summary>
   public class SOLNOTECPolling : IDisposable
      {
      #region scope
      static readonly List<SOLNOTECPolling> live = new List<SOLNOTECPolling>();
      public static object ambient;
      public static void release(object scope)
         {
         List<SOLNOTECPolling> ended = new List<SOLNOTECPolling>();
         lock (live)
            {
            ended.AddRange(live.FindAll(p => p.scope == scope));
            if (ambient == scope) ambient = null;
            }
         foreach (var p in ended) p.Dispose();
         }
      #endregion

      public Action onTimedout;
      public Action<string, Exception> onException;
      public object scope;
      public int backoffMaximum = 60; // seconds

      readonly object sync = new object();
      readonly Timer timer;
      int period, interval;              // seconds
      int starts;                        // Start calls, so a tick that a Start overtook sets no timeout
      bool running, disposed;

      public SOLNOTECPolling()
         {
         scope = ambient;
         timer = new Timer(tick, null, Timeout.Infinite, Timeout.Infinite);
         lock (live) live.Add(this);
         }

      /// <summary>
      /// (Re)starts at this period: the first timeout runs now.
      /// </summary>
      public void Start(int period)
         {
         lock (sync)
            {
            if (disposed) return;
            this.period = interval = period;
            running = true;
            starts++;
            timer.Change(0, Timeout.Infinite);
            }
         }

      public void Stop()
         {
         lock (sync)
            {
            running = false;
            if (!disposed) timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
         }

      /// <summary>
      /// Widens the interval of the next timeouts.
      /// </summary>
      public void Failed()
         {
         lock (sync) interval = Math.Max(period, Math.Min(interval * 2, backoffMaximum));
         }

      public void Succeeded()
         {
         lock (sync) interval = period;
         }

      public void Dispose()
         {
         lock (sync)
            {
            if (disposed) return;
            disposed = true;
            running = false;
            timer.Dispose();
            }
         lock (live) live.Remove(this);
         }

      void tick(object state)
         {
         int started;
         lock (sync)
            {
            if (!running) return;
            started = starts;
            }
         try { onTimedout?.Invoke(); }
         catch (Exception e) { onException?.Invoke("SOLNOTECPolling.onTimedout", e); }
         // The next timeout is set after this one, at the interval that holds now, unless a Start
         // came meanwhile and set its own.
         lock (sync) if (running && started == starts) timer.Change(interval * 1000, Timeout.Infinite);
         }
      }
   }
