/*
 * Walks an IList from its last element to its first. One object is both the enumerator and the
 * enumerable, so every foreach over it shares a single position.
 */
using System;
using System.Collections;

namespace Velritix.Ixrinor
{
    public class ReverseEnumerator : IEnumerator, IEnumerable
    {
        private IList enumerable;
        private int current = -1;

        public ReverseEnumerator(IList enumerable)
        {
            this.enumerable = enumerable;
            // Starts one past the end so the first MoveNext lands on the last index. For example,
            // a Count of 3 yields indices 2, 1, 0.
            current = enumerable.Count;
        }

        public bool MoveNext()
        {
            current--;
            return current > -1 && current < enumerable.Count;
        }

        public void Reset()
        {
            current = enumerable.Count;
        }

        public Object Current
        {
            get
            {
                return enumerable[current];
            }
        }

        public IEnumerator GetEnumerator()
        {
            // Returns itself, so a later foreach resumes from the current position unless Reset is
            // called first.
            return this;
        }
    }
}
