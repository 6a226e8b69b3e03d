/*
 * Gives the current UTC time as whole Unix seconds; the long cast drops any fraction.
 */
namespace calderex.Utils
{
    public static class GalnonorTime
    {
        /// <summary>
        /// Segundos Unix (UTC).
        /// </summary>
        public static long getTimestamp()
        {
            return (long)galnonorSystem.Utils.ConvertToUnixTimestamp(System.DateTime.UtcNow);
        }
    }
}
