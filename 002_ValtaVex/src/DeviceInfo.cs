/*
 * Carries one device's stored settings as properties: serial, name, type, password, state, mac,
 * btkey with btkey_type, and device_no. IDb.getDevice returns it.
 */
using MQTTnet;
using System.Data.SqlClient;

namespace ValtaVex
{
    public class DeviceInfo : DataObject
    {
        public int id { get; set; }
        public string serial { get; set; }
        public string name { get; set; }
        public int type { get; set; }
        public string password { get; set; }
        public int state { get; set; }
        public string mac { get; set; }
        public string btkey { get; set; }
        public int btkey_type { get; set; }
        public int device_no { get; set; }
    }
}
