/*
 * Holds IP lookup data: address, host name, location fields and organization, with no logic of its
 * own.
 */
namespace SyriVia.ViewObject
{
    public class IP
    {
        public string ip { get; set; }
        public string hostname { get; set; }
        public string city { get; set; }
        public string region { get; set; }
        public string country { get; set; }
        public string loc { get; set; }
        public string org { get; set; }
    }
}
