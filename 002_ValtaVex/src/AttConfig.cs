namespace ValtaVex
{
    /// <summary>
    /// Attendance rules. The codes are the ones listed on each field, and in card_valid_time each
    /// of the six digits sets one option.
    /// </summary>
    public class AttConfig
    {
        /// <summary>
        /// 迟到
        /// 1普通迟到
        /// 2补脸迟到
        /// </summary>
        public int late_normal;
        /// <summary>
        /// 0补脸
        /// 1补考勤
        /// 2请假
        /// </summary>
        public int late_completion;
        /// <summary>
        /// 补考勤认定迟到天数
        /// </summary>
        public float late_completion_days;
        /// <summary>
        /// 早退
        /// 1普通早退
        /// 2补卡早退
        /// </summary>
        public int leave_normal;
        /// <summary>
        /// 0补脸
        /// 1补考勤
        /// 2请假
        /// </summary>
        public int leave_completion;
        /// <summary>
        /// 补考勤认定迟到天数
        /// </summary>
        public float leave_completion_days;
        /// <summary>
        /// 补考勤次数
        /// </summary>
        public int makeup_times;
        /// <summary>
        /// 加班：0不认定加班；1计算加班
        /// </summary>
        public int overtime;
        /// <summary>
        /// 有效考勤时间设置（6位，0为默认）
        /// 0是否启用
        /// 1刷卡记录是否有效（超过上下班时间刷卡记录无效）
        /// 2早超前刷卡时间
        /// 3晚超前刷卡时间
        /// 4上班后取消再次刷卡时间（即门不关闭）
        /// 5下班前取消再次刷卡时间（即门不关闭）
        /// </summary>
        public int card_valid_time;
    }
}
