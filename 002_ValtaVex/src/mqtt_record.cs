/*
 * Extends Consumer with a record's device serial, key id, key type, time and status.
 */
namespace ValtaVex
{
    public class mqtt_record : Consumer
    {
        public string serial;
        public string keyId;
        public int keyType = 0;
        public long addTime = 0;
        public int status = 0;
    }
}
