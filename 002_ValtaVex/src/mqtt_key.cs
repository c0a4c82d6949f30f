/*
 * A key entry with no device link; numeric fields start at zero.
 */
namespace ValtaVex
{
    public class mqtt_key
    {
        public int id = 0;
        public string keyId;
        public string keyDate;
        public int keyType = 0;
        public long addTime = 0;
        public int addIndex = 0;
    }
}
