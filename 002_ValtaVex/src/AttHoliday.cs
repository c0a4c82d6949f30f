/*
 * A named holiday running from date_start to date_end; ToString returns the name.
 */
using System;

namespace ValtaVex
{
    public class AttHoliday
    {
        public int id;
        public string name;
        public DateTime date_start;
        public DateTime date_end;
        public override string ToString()
        {
            return name;
        }
    }
}
