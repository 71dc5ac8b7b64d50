/*
 * Holds two small static helpers: one makes a connection name usable as a filename, the other
 * appends a triple of control, output and input values to a list.
 */
namespace Lansavex
{
    using System.Collections.Generic;
    using System.Linq;

    internal class Helper
    {
        /// <summary>
        /// Replaces every prohibited filename character with the first allowed character, so a name
        /// made only of allowed characters is returned unchanged.
        /// </summary>
        public static string CreateFilename(string connectionName)
        {
            var filenameCharsReplaced = connectionName;

            // ReSharper disable once TooWideLocalVariableScope
            var escapeChar = WildCards.FilenameAllowedChars.First();

            foreach (var prohibitedChar in WildCards.FilenameProhibitedChars)
            {
                filenameCharsReplaced = filenameCharsReplaced.Replace(prohibitedChar, escapeChar);
            }

            return filenameCharsReplaced;
        }

        /// <summary>
        /// Appends ctrl, output and input as three consecutive entries in that order.
        /// </summary>
        public static void SetLine(ICollection<int> writeList, int ctrl, int output, int input)
        {
            writeList.Add(ctrl);
            writeList.Add(output);
            writeList.Add(input);
        }
    }
}
