/*
 * An id, 0 by default, and a name that ToString returns.
 */
namespace ValtaVex
{
    public class Workingday
    {
        public int id = 0;
        public string name;
        public override string ToString()
        {
            return name;
        }
    }
}
