using System.Collections.Generic;

namespace CommonDSLib
{
   /// <summary>A queue safe across threads, read with Peek then Remove.</summary>
   public class xMsgQueue<T>
   {
      private readonly List<T> m_items = new List<T>();

      public bool isEmpty
      {
         get { lock (m_items) return m_items.Count == 0; }
      }

      public void Add(T item)
      {
         lock (m_items) m_items.Add(item);
      }

      /// <summary>The head, or default when empty.</summary>
      public T Peek()
      {
         lock (m_items) return m_items.Count == 0 ? default(T) : m_items[0];
      }

      public void Remove(T item)
      {
         lock (m_items) m_items.Remove(item);
      }
   }
}
