/*
 * A fixed-size ring of object slots. Once it is full, Enqueue overwrites the oldest item and moves
 * head_ forward, so Count stays at capacity. One lock on the slot array serializes every member.
 * For example, with capacity 3 holding a, b, c, enqueuing d overwrites a, and Dequeue then returns
 * b.
 */
namespace SvcGuide
{
    /// <summary>
    /// 環狀佇列：容量固定，滿了以後新的項目蓋掉最舊的。Enqueue/Dequeue 可由不同執行緒呼叫。
    /// </summary>
    public class CycleQueue
    {
        private readonly object[] items_;
        private int head_;
        private int count_;

        public CycleQueue(int capacity)
        {
            items_ = new object[capacity];
        }

        public int Count
        {
            get { lock (items_) return count_; }
        }

        public void Enqueue(object item)
        {
            lock (items_)
            {
                items_[(head_ + count_) % items_.Length] = item;
                if (count_ == items_.Length)
                    head_ = (head_ + 1) % items_.Length;
                else
                    count_++;
            }
        }

        /// <summary>
        /// 取出最舊的項目；佇列是空的時傳回 null。
        /// </summary>
        public object Dequeue()
        {
            lock (items_)
            {
                if (count_ == 0)
                    return null;
                object item = items_[head_];
                // Clears the slot so the queue does not keep a reference to an item that has
                // already been taken out.
                items_[head_] = null;
                head_ = (head_ + 1) % items_.Length;
                count_--;
                return item;
            }
        }
    }
}
