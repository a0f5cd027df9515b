/*
 * Fills an existing array in place with one repeated value.
 */
namespace RaceManagement.Core.Extensions
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Overwrites every slot and returns the same array, so it can chain after new T[n].
        /// </summary>
        public static T[] InitializeWith<T>(this T[] a, T val)
        {
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = val;
            }

            return a;
        }
    }
}
