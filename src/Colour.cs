/*
 * Finds pixels close to reference colours and replaces them with the average of their neighbouring
 * pixels. A Colour built with a tolerance serves as a reference. One from the parameterless
 * constructor is an accumulator: TestAndAdd fills it with sums and a count, and StoreAverage turns
 * these into a mean.
 */
using System;
using System.Drawing.Imaging;

namespace MapTrimmer
{
    class Colour
    {
        int _r;
        int _g;
        int _b;
        byte _n;
        int _tolerance = 5000;

        internal Colour(byte r, byte g, byte b, int tolerance)
        {
            _r = r;
            _g = g;
            _b = b;
            _tolerance = tolerance;
        }

        internal Colour() {}

        /// <summary>
        /// Compares the pixel's bytes, in B, G, R memory order, with the reference by squared
        /// distance. With tolerance 500, a pixel of 255,245,0 tested against 255,255,0 gives 100
        /// and matches.
        /// </summary>
        internal unsafe bool Matches(byte* imagePointer)
        {
            int b = (*imagePointer) - _b;
            int g = (*(imagePointer + 1)) - _g;
            int r = (*(imagePointer + 2)) - _r;
            return b * b + g * g + r * r < _tolerance;
        }

        internal unsafe void TestAndAdd(byte* imagePointer, ColourList colours)
        {
            if (!colours.Contains(imagePointer))
            {
                _b += *imagePointer;
                _g += *(imagePointer + 1);
                _r += *(imagePointer + 2);
                ++_n;
            }
        }

        internal unsafe void StoreAverage(byte* imagePointer)
        {
            // If no neighbour was added, the pixel keeps its original bytes.
            if (_n > 0)
            {
                *imagePointer = (byte)(_b / _n);
                *(imagePointer + 1) = (byte)(_g / _n);
                *(imagePointer + 2) = (byte)(_r / _n);
            }
        }
    }

    class ColourList : System.Collections.Generic.List<Colour>
    {
        public unsafe bool Contains(byte* imagePointer)
        {
            bool result = false;
            foreach (Colour  c in this)
            {
                if (c.Matches(imagePointer))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }
    }
}
