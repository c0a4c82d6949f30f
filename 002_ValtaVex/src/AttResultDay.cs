/*
 * One user's computed attendance for one date. For each of up to three punch pairs it records the
 * actual start and end and their late, leave and make-up values. It then carries day totals for
 * late and early-leave minutes, make-up, overtime with its start and end, and leave.
 */
using System;

namespace ValtaVex
{
    public class AttResultDay
    {
        public int id = 0;
        public long user_id;
        public string user_name;
        public string user_no;
        public DateTime date;
        /// <summary>
        /// 考勤结果
        /// </summary>
        public int type;
        public int times;
        public int times_real;
        public string time1_start;
        public string time1_end;
        public int time1_late;
        public int time1_leave;
        /// <summary>
        /// The make-up fields are float, like AttConfig's late_completion_days and
        /// leave_completion_days, so fractional amounts fit.
        /// </summary>
        public float time1_start_completion;
        public float time1_end_completion;
        public string time2_start;
        public string time2_end;
        public int time2_late;
        public int time2_leave;
        public float time2_start_completion;
        public float time2_end_completion;
        public string time3_start;
        public string time3_end;
        public int time3_late;
        public int time3_leave;
        public float time3_start_completion;
        public float time3_end_completion;
        public int holiday_id;
        /// <summary>
        /// 迟到分钟
        /// </summary>
        public int late;
        /// <summary>
        /// 早退分钟
        /// </summary>
        public int leave;
        /// <summary>
        /// 补卡
        /// </summary>
        public float completion;
        /// <summary>
        /// 加班
        /// </summary>
        public int overtime;
        public string overtime_start;
        public string overtime_end;
        public int ask_leave;
        public int ask_leave_times;
    }
}
