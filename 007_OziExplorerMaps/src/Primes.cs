using System;
using System.Collections.Generic;

namespace OziExplorerMaps
{
	/// <summary>
	/// Common dividers of image sides, for a tile size that cuts the image without a rest.
	/// </summary>
	internal static class Primes
	{
		/// <summary>
		/// Largest tile side that FindBiggestDivider gives.
		/// </summary>
		private const int MaxDivider = 1024;

		/// <summary>
		/// The prime factors that all the numbers share, each as often as it divides all of them,
		/// smallest first: for 1000 and 600 it gives 2, 2, 2, 5, 5. Their product is the greatest
		/// common divider.
		/// </summary>
		public static int[] FindCommonDividers(int[] numbers)
		{
			List<int> dividers = new List<int>();
			int[] rest = (int[])numbers.Clone();
			for (int prime = 2; ; prime++)
			{
				bool all = true;
				foreach (int n in rest)
				{
					if (n < prime || n % prime != 0)
						all = false;
				}
				if (all)
				{
					dividers.Add(prime);
					for (int i = 0; i < rest.Length; i++)
						rest[i] /= prime;
					prime--;
					continue;
				}
				// No common divider is left once the smallest rest is passed.
				if (prime > Min(rest))
					break;
			}
			return dividers.ToArray();
		}

		/// <summary>
		/// The biggest divider of all the numbers that is at most 1024, made from their common
		/// prime factors.
		/// </summary>
		public static int FindBiggestDivider(int[] numbers, int[] dividers)
		{
			int gcd = 1;
			foreach (int d in dividers)
				gcd *= d;
			for (int d = Math.Min(gcd, MaxDivider); d > 1; d--)
			{
				if (gcd % d == 0)
					return d;
			}
			return 1;
		}

		private static int Min(int[] numbers)
		{
			int min = int.MaxValue;
			foreach (int n in numbers)
				min = Math.Min(min, n);
			return min;
		}
	}
}
