/*
 * String and iteration helpers: joining an array's elements into one string, and a round-robin
 * reader over a copied list.
 */
using System.Collections.Generic;
using System.Text;

namespace launcher.Framework.Collections
{
    public static class CollectionExtensions
    {
        public static string ToArrayString<T>(this T[] array, string saporator = null)
        {
            StringBuilder builder = new StringBuilder();
            // A null or whitespace-only separator joins with nothing, so [1,2,3] with " " gives
            // 123 while ", " gives 1, 2, 3. A null element throws on ToString.
            if (string.IsNullOrWhiteSpace(saporator))
            {
                foreach (var c in array)
                {
                    builder.Append(c.ToString());
                }
            }
            else
            {
                for (int i = 0, count = array.Length; i < count; ++i)
                {
                    if (i != 0)
                    {
                        builder.Append(saporator);
                    }
                    builder.Append(array[i].ToString());
                }
            }
            return builder.ToString();
        }


    }

    public class LoopEnumerator<T>
    {
        private int _currentIndex;
        private int _count;

        private List<T> _list;

        public int Count
        {
            get
            {
                return _count;
            }
        }


        /// <summary>
        /// Copies items once, so later changes to the source are not seen.
        /// </summary>
        public LoopEnumerator(IEnumerable<T> items)
        {
            _list = new List<T>(items);
            _count = _list.Count;
        }


        /// <summary>
        /// Returns the items in order and wraps, so three items come back as positions 0, 1, 2, 0
        /// and so on; an empty list gives default(T).
        /// </summary>
        public T Next()
        {
            if (_count <= 0)
                return default(T);

            var item = _list[_currentIndex];
            _currentIndex = ++_currentIndex % _count;
            return item;
        }
    };
}
