using System;

namespace Utilities.Numbers
{
    public static class NumbersHelper
    {
        private static readonly Random m_Random = new Random();

        /// <summary>
        /// A number from lower up to, not including, upper.
        /// </summary>
        public static int GetRandomNumber(int lower, int upper)
        {
            lock (m_Random)
                return m_Random.Next(lower, upper);
        }
    }
}
