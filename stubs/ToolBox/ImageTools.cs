// Replaces the maker's ToolBox library (not available): reads a JPEG's size and density from its own header.
using System;

namespace ToolBox
{
    public static class ImageTools
    {
        /// <summary>
        /// Reads the pixel size from the JPEG's SOF segment and the density from its JFIF segment.
        /// The density is 0 when the file names none in dots per inch or centimetre.
        /// </summary>
        /// <returns>false for bytes that are no JPEG or hold no frame header</returns>
        public static bool GetJpegHeaderInfo(byte[] data, out int width, out int height, out int dpiX, out int dpiY)
        {
            width = height = dpiX = dpiY = 0;
            if (data == null || data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
                return false;

            int pos = 2;
            while (pos + 4 <= data.Length && data[pos] == 0xFF)
            {
                byte marker = data[pos + 1];
                int length = (data[pos + 2] << 8) | data[pos + 3];
                int segment = pos + 4;
                if (marker == 0xE0 && segment + 12 <= data.Length && data[segment] == 'J' && data[segment + 1] == 'F' && data[segment + 2] == 'I' && data[segment + 3] == 'F')
                {
                    int units = data[segment + 7];
                    int x = (data[segment + 8] << 8) | data[segment + 9];
                    int y = (data[segment + 10] << 8) | data[segment + 11];
                    // Units: 1 dots per inch, 2 dots per centimetre, 0 only an aspect ratio.
                    if (units == 1) { dpiX = x; dpiY = y; }
                    else if (units == 2) { dpiX = (int)Math.Round(x * 2.54); dpiY = (int)Math.Round(y * 2.54); }
                }
                else if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    if (segment + 5 > data.Length)
                        return false;
                    height = (data[segment + 1] << 8) | data[segment + 2];
                    width = (data[segment + 3] << 8) | data[segment + 4];
                    return true;
                }
                pos += 2 + length;
            }
            return false;
        }
    }
}
