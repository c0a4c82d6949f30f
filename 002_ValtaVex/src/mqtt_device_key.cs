/*
 * A key entry tied to a device by deviceId, with numeric fields starting at zero.
 */
namespace ValtaVex
{
    public class mqtt_device_key
    {
        public int id = 0;
        public int deviceId = 0;
        public string keyId;
        public int keyType = 0;
        public long addTime = 0;
        public string keyDate;
        public int addIndex = 0;
    }
}
