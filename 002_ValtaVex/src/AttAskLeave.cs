/*
 * One leave request for user_id: a type, start and end DateTime, a remark and consumerName.
 */
using System;

namespace ValtaVex
{
    public class AttAskLeave
    {
        public int id;
        public long user_id;
        public int type;
        public DateTime time_start;
        public DateTime time_end;
        public string remark;
        public string consumerName;
    }
}
