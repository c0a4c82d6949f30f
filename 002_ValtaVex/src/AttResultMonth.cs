namespace ValtaVex
{
    /// <summary>
    /// One person's totals for a month, built from the daily results.
    /// </summary>
    public class AttResultMonth
    {
        public int id = 0;
        public long user_id;
        public string user_name;
        public string user_no;

        /// <summary>
        /// 应出勤天数
        /// </summary>
        public int work_days;
        /// <summary>
        /// 实际出勤天数
        /// </summary>
        public int work_days_real;
        /// <summary>
        /// 迟到次数
        /// </summary>
        public int late_times;
        /// <summary>
        /// 早退次数
        /// </summary>
        public int leave_times;
        /// <summary>
        /// 补卡次数
        /// </summary>
        public int card_times;
        /// <summary>
        /// 漏卡次数
        /// </summary>
        public int lost_card_times;
        /// <summary>
        /// 请假
        /// </summary>
        public int ask_leave;
        /// <summary>
        /// 出差
        /// </summary>
        public int trip;
        /// <summary>
        /// 补考勤
        /// </summary>
        public float completion;
        /// <summary>
        /// 加班
        /// </summary>
        public int overtime;
    }
}
