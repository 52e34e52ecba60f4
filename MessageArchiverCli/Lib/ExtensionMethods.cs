using System.IO;

namespace MessageArchiverCli.Lib
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Replaces each character that can't stand in a file or folder name with an underscore.
        /// </summary>
        public static string PathSafe(this string pValue)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                pValue = pValue.Replace(c, '_');
            }
            return pValue;
        }

        /// <summary>
        /// Zero when the string isn't a whole number.
        /// </summary>
        public static int ToInt(this string pValue)
        {
            int.TryParse(pValue, out var parsed);
            return parsed;
        }

        public static int ToInt(this bool pValue)
        {
            return pValue ? 1 : 0;
        }

        /// <summary>
        /// Reads "1" (as bool.ToInt() stores it) or "true" as true, anything else as false.
        /// </summary>
        public static bool ToBool(this string pValue)
        {
            return pValue == "1" || pValue.Equals("true", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Zero when the string isn't a whole number.
        /// </summary>
        public static long ToLong(this string pValue)
        {
            long.TryParse(pValue, out var parsed);
            return parsed;
        }
    }
}
