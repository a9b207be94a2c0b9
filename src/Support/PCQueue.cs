#region lib
using System;
using System.Collections.Generic;
using System.Threading;
#endregion

namespace SOLNOTEC.Support
   {
   /// <summary>
   /// Producer/consumer queue: one thread of the given name and priority hands each item, in
   /// order, to onDequeued.
   /// </summary>
   public class PCQueue<T> : IDisposable
      {
      public Action<T> onDequeued;

      readonly Queue<T> items = new Queue<T>();
      readonly int capacity;
      readonly Thread thread;
      bool disposed;

      public PCQueue(string name, ThreadPriority priority, int capacity)
         {
         this.capacity = capacity;
         thread = new Thread(consume) { Name = name, Priority = priority, IsBackground = true };
         thread.Start();
         }

      /// <summary>
      /// False when the queue is full or disposed.
      /// </summary>
      public bool TryEnqueue(T item)
         {
         lock (items)
            {
            if (disposed || items.Count >= capacity) return false;
            items.Enqueue(item);
            Monitor.Pulse(items);
            return true;
            }
         }

      /// <summary>
      /// Drops what waits; an item already handed on is not recalled.
      /// </summary>
      public void Clear()
         {
         lock (items) items.Clear();
         }

      public void Dispose()
         {
         lock (items)
            {
            disposed = true;
            items.Clear();
            Monitor.PulseAll(items);
            }
         if (Thread.CurrentThread != thread) thread.Join(5000);
         }

      void consume()
         {
         for (; ; )
            {
            T item;
            lock (items)
               {
               while (items.Count == 0 && !disposed) Monitor.Wait(items);
               if (disposed) return;
               item = items.Dequeue();
               }
            try { onDequeued?.Invoke(item); } catch (Exception) { } // one bad item does not end the consumer
            }
         }
      }
   }
