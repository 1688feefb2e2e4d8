/*
 * Compares doubles with an absolute tolerance, so values that differ only by rounding count as
 * equal. Each comparison has one overload that takes a tolerance and one that uses
 * StandardTolerance. GetMinNonZeroValue picks the smallest nonzero input.
 */
using System;

namespace FloatMathUtils
{
    public static class FloatMath
    {
        public const double StandardTolerance = .0001;

        public static bool Feq(double val1, double val2, double tolerance)
        {
            return (Math.Abs(val1 - val2) <= tolerance);
        }


        public static bool Fne(double val1, double val2, double tolerance)
        {
            return (Math.Abs(val1 - val2) > tolerance);
        }


        public static bool Fgt(double val1, double val2, double tolerance)
        {
            // Greater only beyond the tolerance band: with tolerance .0001, 1.00005 is not greater
            // than 1.0, but 1.0002 is.
            return (val1 > (val2 + tolerance));
        }


        public static bool Flt(double val1, double val2, double tolerance)
        {
            return (val1 < (val2 - tolerance));
        }


        public static bool Fge(double val1, double val2, double tolerance)
        {
            // A value within tolerance counts as equal, so Fge(0.99995, 1.0) is true. For non-NaN
            // inputs, Fge is the negation of Flt at the same tolerance.
            return (val1 >= (val2 - tolerance));
        }


        public static bool Fle(double val1, double val2, double tolerance)
        {
            return (val1 <= (val2 + tolerance));
        }

        public static bool Feq(double val1, double val2)
        {
            return Feq(val1, val2, StandardTolerance);
        }

        public static bool Fne(double val1, double val2)
        {
            return Fne(val1, val2, StandardTolerance);
        }

        public static bool Fgt(double val1, double val2)
        {
            return Fgt(val1, val2, StandardTolerance);
        }

        public static bool Flt(double val1, double val2)
        {
            return Flt(val1, val2, StandardTolerance);
        }

        public static bool Fge(double val1, double val2)
        {
            return Fge(val1, val2, StandardTolerance);
        }

        public static bool Fle(double val1, double val2)
        {
            return Fle(val1, val2, StandardTolerance);
        }

        /// <summary>
        /// Only exact zeros are skipped, and negatives still count, so (0, 3, -2) gives -2. With no
        /// nonzero input, or no input at all, it returns 0.0 rather than double.MaxValue.
        /// </summary>
        public static double GetMinNonZeroValue(params double[] values)
        {
            double minValue = double.MaxValue;
            bool isSet = false;
            foreach(double value in values)
            {
                if (value != 0)
                {
                    minValue = Math.Min(minValue, value);
                    isSet = true;
                }
            }
            return isSet ? minValue : 0.0;
        }



    }
}
