/*
 * Defines one attendance shift: up to three work periods, each with earliest and latest punch
 * times, and up to three rest breaks, all as time-of-day strings. times is the number of punch
 * points and defaults to 2, one start and one end. CalTimeLength adds the periods that times
 * covers and subtracts the breaks that rest_times covers, measuring each with CalTimeSpan, and
 * CalTimeLengthText formats that total.
 */
using System;

namespace ValtaVex
{
    public class AttOrder
    {
        public int id = 0;
        public string name;
        public int times = 2;
        /// <summary>
        /// 上班时间
        /// </summary>
        public string time1_start;
        /// <summary>
        /// 最早刷卡时间
        /// </summary>
        public string time1_earliest;
        /// <summary>
        /// 下班时间
        /// </summary>
        public string time1_end;
        /// <summary>
        /// 最迟刷卡时间
        /// </summary>
        public string time1_latest;
        public string time2_start;
        public string time2_earliest;
        public string time2_end;
        public string time2_latest;
        public string time3_start;
        public string time3_earliest;
        public string time3_end;
        public string time3_latest;
        /// <summary>
        /// 上班时长
        /// </summary>
        public int work_hours;
        /// <summary>
        /// 休息次数
        /// </summary>
        public int rest_times;
        /// <summary>
        /// 休息开始时间
        /// </summary>
        public string rest_time1_start;
        /// <summary>
        /// 休息结束时间
        /// </summary>
        public string rest_time1_end;
        public string rest_time2_start;
        public string rest_time2_end;
        public string rest_time3_start;
        public string rest_time3_end;

        /// <summary>
        /// 计算总班时长（去除多次休息时间为正常班时长）
        /// </summary>
        public int CalTimeLength()
        {
            // A single-point shift has no span to measure, so it reports a fixed eight hours (480).
            if (times == 1)
                return 480;
            // rest_times selects breaks cumulatively, so 2 subtracts the first and second.
            // Example: times 2 with 08:00–17:00 (540 minutes) and one 12:00–13:00 break (60)
            // returns 480.
            int resttime = 0;
            if (rest_times >= 1)
                resttime += CalTimeSpan(rest_time1_start, rest_time1_end);
            if (rest_times >= 2)
                resttime += CalTimeSpan(rest_time2_start, rest_time2_end);
            if (rest_times >= 3)
                resttime += CalTimeSpan(rest_time3_start, rest_time3_end);
            int worktime = 0;
            // Each period needs two punch points, so times 2, 4 and 6 add one, two and three
            // periods; an odd count acts like the even count below it.
            if (times >= 2)
                worktime += CalTimeSpan(time1_start, time1_end);
            if (times >= 4)
                worktime += CalTimeSpan(time2_start, time2_end);
            if (times >= 6)
                worktime += CalTimeSpan(time3_start, time3_end);

            return worktime - resttime;
        }
        /// <summary>
        /// 计算总班时长（去除多次休息时间为正常班时长）
        /// </summary>
        public string CalTimeLengthText()
        {
            int time = CalTimeLength();
            // Hours appear only above 60 minutes: 480 gives "8小时0分", while exactly 60 stays "60分".
            if (time > 60)
                return time / 60 + "小时" + time % 60 + "分";
            else
                return time + "分";
        }
        private int CalTimeSpan(string start, string end)
        {
            // An empty value or "00:00" at either end counts as unset and adds 0; otherwise both
            // times go on one fixed date with no wrap past midnight.
            if (!string.IsNullOrEmpty(start) && !string.IsNullOrEmpty(end))
            {
                if (start != "00:00" && end != "00:00")
                    return (int)(DateTime.Parse("2019-01-01 " + end) - DateTime.Parse("2019-01-01 " + start)).TotalMinutes;
            }
            return 0;
        }
        public override string ToString()
        {
            return name;
        }
    }
}
