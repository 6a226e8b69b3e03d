/*
 * Holds one record with an id, a TvBrand device and three text fields.
 */
namespace calderex.Screens
{
    public class DeviceCommand
    {
        public int id;
        public TvBrand device;
        /// <summary>
        /// These strings start empty, not null, until assigned.
        /// </summary>
        public string input = "";
        public string output = "";
        public string port = "";
    }
}
