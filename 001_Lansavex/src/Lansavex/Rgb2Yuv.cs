/*
 * Converts packed RGB pixels into pairs of 16-bit YUV 4:2:2 words. Each pair of input pixels
 * shares one U and one V, both computed from the first pixel of the pair. The first output word
 * holds Y0 in its high byte and U in its low byte; the second holds Y1 and V.
 */
using System;

namespace Lansavex
{
    internal class Rgb2Yuv
    {
        internal uint[] Convert(uint[] pixelData)
        {
            uint[] convertedPixelData = new uint[pixelData.Length];

            // Steps two pixels at a time; bits above bit 23 of each input value are ignored.
            for (int numOfPixels = 0; numOfPixels < pixelData.Length; numOfPixels += 2)
            {
                byte RED0 = (byte)((pixelData[numOfPixels] >> 16) & 0xff);
                byte GREEN0 = (byte)((pixelData[numOfPixels] >> 8) & 0xff);
                byte BLUE0 = (byte)((pixelData[numOfPixels]) & 0xff);

                // For an odd count the last pixel pairs with itself, and only its Y0/U word is
                // written.
                uint pixel1 = numOfPixels + 1 < pixelData.Length ? pixelData[numOfPixels + 1] : pixelData[numOfPixels];
                byte RED1 = (byte)((pixel1 >> 16) & 0xff);
                byte GREEN1 = (byte)((pixel1 >> 8) & 0xff);
                byte BLUE1 = (byte)((pixel1) & 0xff);

                // Luma is offset by 16 and chroma by 128; black 0x000000 gives Y 16 and U 128, so
                // its first word is 0x1080.
                int Y0 = (int)(((0.257f * RED0) + (0.504f * GREEN0) + (0.098f * BLUE0)) + 16f);
                int U = (int)((-(0.148f * RED0) - (0.291f * GREEN0) + (0.439f * BLUE0)) + 128f);
                int V = (int)(((0.439f * RED0) - (0.368f * GREEN0) - (0.071f * BLUE0)) + 128f);
                int Y1 = (int)(((0.257f * RED1) + (0.504f * GREEN1) + (0.098f * BLUE1)) + 16f);

                // Clamping to 0..255 keeps each component within the byte it is shifted into.
                Y0 = (Y0 < 0) ? 0 : Y0;
                U = (U < 0) ? 0 : U;
                V = (V < 0) ? 0 : V;
                Y1 = (Y1 < 0) ? 0 : Y1;

                Y0 = (Y0 > 255) ? 255 : Y0;
                U = (U > 255) ? 255 : U;
                V = (V > 255) ? 255 : V;
                Y1 = (Y1 > 255) ? 255 : Y1;

                convertedPixelData[numOfPixels] = (uint)(Y0 << 8 | U);
                if (numOfPixels + 1 < pixelData.Length)
                    convertedPixelData[numOfPixels + 1] = (uint)(Y1 << 8 | V);
            }

            return convertedPixelData;
        }
    }
}
