/*
 * Keeps at most the last size items added, in FIFO order, by wrapping a Queue.
 */
using System.Collections.Generic;

namespace MelraRen.BookEditor.Controls.CS
{
    public class CircularBuffer<T>
    {
        private Queue<T> _queue;
        private int _size;

        public CircularBuffer(int size)
        {
            _queue = new Queue<T>(size);
            _size = size;
        }

        public void Add(T obj)
        {
            // When the buffer is full, the oldest item is dropped before the new one is added;
            // with size 3, adding a, b, c, d leaves b, c, d.
            if (_queue.Count == _size)
            {
                _queue.Dequeue();
                _queue.Enqueue(obj);
            }
            else
                _queue.Enqueue(obj);
        }

        /// <summary>
        /// Read removes the oldest item, while Peek only returns it. Both throw on an empty buffer.
        /// </summary>
        public T Read()
        {
            return _queue.Dequeue();
        }

        public T Peek()
        {
            return _queue.Peek();
        }
    }
}
