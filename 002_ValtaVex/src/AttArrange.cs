/*
 * Holds an attendance arrangement's name, order_id, and its workingday, holiday, depart and
 * employee values as strings; ToString returns name.
 */
namespace ValtaVex
{
    public class AttArrange
    {
        public int id;
        public int order_id;
        public string name;
        /// <summary>
        /// 1,2,3,4,5,6,7
        /// </summary>
        public string workingday;
        public string holiday;
        public string depart;
        public string employee;
        public override string ToString()
        {
            return name;
        }
    }
}
