#region lib
using System;
using System.Threading;
using System.Timers;
#endregion

namespace SOLNOTEC.Support
   {
   /// <summary>
   /// Analog value with press-and-hold raise/lower and timed ramps. Every change is reported
   /// through onAnalog.
   /// </summary>
   public class SOLNOTECAnalog : IDisposable
      {
      #region delegates
      public event SOLNOTECAnalogChanged onAnalog;
      #endregion

      #region crestron
      public const ushort Crestron0Percent = 0;
      public const ushort Crestron1Percent = 658;
      /// <summary>
      /// 658 * 99 = 65142, which fits in a ushort. 100% is mapped separately to 0xFFFF (65535).
      /// </summary>
      public const ushort Crestron99Percent = Crestron1Percent * 99;
      public const ushort Crestron100Percent = 0xFFFF;
      #endregion

      #region properties
      public ushort Min { get { return _min; } set { _min = value; } }
      public ushort Max { get { return _max; } set { _max = value; } }
      public ushort incrementTimer { get { return _incrementTimer; } set { _incrementTimer = value; } } // delay before auto increment (ms)
      public ushort startTimer { get { return _startTimer; } set { _startTimer = value; } } // delay before first auto increment (ms)
      #endregion

      #region variables
      ushort _min = 0;
      ushort _max = 100;
      ushort _incrementTimer = 100; // ms
      ushort _startTimer = 250; // ms
      ushort _value;
      System.Timers.Timer timer = null;
      int timerGeneration;                       // timer generation, bumped by abortTimer
      int notified, changes;                     // number of changes notified, number of changes made
      int notifying;                             // set while a thread is notifying
      readonly object _value_lock = new object(); // make uShortValue thread safe (MOD requirement)
      /// <summary>
      /// Reads and writes take the same lock as the timers, so a value is never read halfway
      /// through a ramp step.
      /// </summary>
      public ushort uShortValue { get { lock (_value_lock) return _value; } set { lock (_value_lock) _value = value; } } // Crestron plus MOD value
      public Action<string, Exception> onException;
      #endregion

      #region core
      public SOLNOTECAnalog() { Min = 0; Max = 100; incrementTimer = 100; startTimer = 250; }
      public override string ToString() { return String.Format("{0}.AValue={1}", base.ToString(), uShortValue); }
      #endregion

      #region interface
      public void Raise(bool press) { if (press) attemptAdjustment(true); else Stop(); }
      public void Lower(bool press) { if (press) attemptAdjustment(false); else Stop(); }
      /// <summary>
      /// The new value is stored under the lock, but fire() runs outside it, so onAnalog handlers
      /// never run while the lock is held.
      /// </summary>
      public void updateAnalog(ushort analog) { lock (_value_lock) requestAnalog(analog); fire(); }
      public void Stop() { lock (_value_lock) abortTimer(); }
      public void Dispose() { Stop(); }
      /// <summary>
      /// Any running timer is cancelled first. The aim is to reach the target in about 2 s.
      /// </summary>
      public void Ramp(ushort target)
         {
         lock (_value_lock)
            {
            abortTimer();
            ushort curr = _value;
            if (target == curr)
               {
               requestAnalog(target);
               }
            else
               {
               // For example, a distance of 10 gives 200 ms ticks of 1 step each. A distance of 40
               // gives 50 ms, which is raised to 150 ms with step = 3 + 1 = 4.
               double ms = 2000.0 / Math.Abs(target - curr); int step = 1;
               if (ms < 150) { step = (int)Math.Round(150 / ms) + 1; ms = 150; }
               bool up = target > curr;

               // The timer generation is captured. abortTimer bumps timerGeneration, so callbacks
               // from an older timer return without changing the value.
               int generation = timerGeneration;
               timer = new System.Timers.Timer(ms);
               timer.AutoReset = true;
               timer.Elapsed += delegate (object sender, ElapsedEventArgs args)
               {
                  int i;
                  ushort val;
                  lock (_value_lock)
                     {
                     if (timer == null || generation != timerGeneration) return;

                     i = step;
                     // Each step stops at the target, so an oversized step cannot overshoot it.
                     while (i-- > 0)
                        {
                        val = _value;
                        if (up) { if (val < target) val++; }
                        else { if (val > target) val--; }
                        requestAnalog(val);
                        }
                     // Once the target is reached the ramp stops, so it is reported only once.
                     if (_value == target) abortTimer();
                     }
                  fire();
               };
               timer.Start();
               return;
               }
            }
         fire();
         }
      #endregion

      #region conversion
      public static ushort ToCrestron(int percentage)
         {
         // Percentages at or below 0 and at or above 100 are clamped to the end values, so 100
         // maps to 65535 rather than 65800.
         if (percentage <= 0) return Crestron0Percent;
         if (percentage >= 100) return Crestron100Percent;
         // For example, 50 gives 50 * 658 = 32900.
         return (ushort)(percentage * Crestron1Percent);
         }
      public static ushort FromCrestron(ushort percentage)
         {
         if (percentage == Crestron100Percent) return 100;
         // For example, 32900 / 658 = 50, plus 0.5, truncated to 50. 65142 gives 99.
         return (ushort)((percentage / (float)Crestron1Percent) + 0.5f); // round to nearest
         }
      public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
         {
         // For example, Scale(50, 0, 100, 0, 1000) = 500.
         if (inHigh == inLow) return outLow; // guard - do not divide by zero
         return (short)((((float)(value - inLow))
               / (inHigh - inLow)) * (outHigh - outLow) + outLow);
         }
      public ushort IncrementCrestron(ushort percentage) { if (percentage < Max) percentage++; return percentage; } // maths overflow / underflow
      public ushort DecrementCrestron(ushort percentage) { if (percentage > Min) percentage--; return percentage; }
      #endregion

      #region query
      /// <summary>
      /// One step is applied at once. The timer only starts if the value has not yet reached Max or
      /// Min.
      /// </summary>
      void attemptAdjustment(bool up)
         {
         lock (_value_lock)
            {
            abortTimer();

            if (adjustToAttempt(up))
               {
               int generation = timerGeneration;
               // A startTimer of 0 is raised to 1 ms, since Timer rejects an interval of 0.
               timer = new System.Timers.Timer(Math.Max((int)startTimer, 1));
               timer.AutoReset = false;
               timer.Elapsed += delegate (object sender, ElapsedEventArgs args)
                  {
                  bool repeat;
                  lock (_value_lock)
                     {
                     if (timer == null || generation != timerGeneration) return;
                     repeat = adjustToAttempt(up);
                     // While held and not yet at Max or Min, step again every incrementTimer ms.
                     if (repeat) { timer.Interval = Math.Max((int)incrementTimer, 1); timer.Start(); }
                     }
                  fire();
                  };
               timer.Start();
               }
            }
         fire();
         }
      bool adjustToAttempt(bool up)
         {
         ushort val = _value;
         ushort next;
         if (up) next = val < Max ? (ushort)(val + 1) : Max;
         else next = val > Min ? (ushort)(val - 1) : Min;
         requestAnalog(next);
         // True while another step in the same direction is still possible.
         return up ? (next < Max) : (next > Min);
         }
      /// <summary>
      /// Every change is counted in changes. fire() compares it with notified to find out whether
      /// there is anything left to report.
      /// </summary>
      void requestAnalog(ushort value) { _value = value; changes++; }
      void abortTimer()
         {
         // Bumping timerGeneration invalidates every timer callback already queued, even if it runs
         // after the Stop below.
         timerGeneration++;
         if (timer != null)
            {
            timer.Stop();
            timer.Dispose();
            timer = null;
            }
         }
      #endregion

      #region events
      /// <summary>
      /// Only one thread reports at a time. Values changed while it is reporting are merged, so
      /// only the latest is reported.
      /// </summary>
      void fire()
         {
         for (; ; )
            {
            if (Interlocked.CompareExchange (ref notifying, 1, 0) != 0) return; // allow only one thread per service instance to fire
            try
               {
               for (; ; )
                  {
                  ushort value;
                  lock (_value_lock)
                     {
                     if (changes == notified) break; // nothing to notify
                     notified = changes;
                     value = _value;
                     }
                  if (onAnalog != null) try { onAnalog(value); } catch (Exception ex) { if (onException != null) onException("notify", ex); }
                  }
               }
            finally
               {
               Volatile.Write(ref notifying, 0);
               }
            // This checks again after releasing the flag, so a change made just before the release
            // is still reported.
            lock (_value_lock)
               {
               if (changes == notified) break; // nothing to notify
               }
            }
         }
      #endregion
      }
   }
