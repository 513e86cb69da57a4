/*
 * Compares y against x, so sorting with it yields largest-first order.
 */
using System;
using System.Collections.Generic;

namespace Ec2ConfigLibrary.Utils
{
    public class DescendingComparer<T> : IComparer<T> where T: IComparable<T>
    {
        public int Compare(T x, T y)
        {
            return y.CompareTo(x);
        }
    }
}
