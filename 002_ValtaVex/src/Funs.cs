/*
 * Time-of-day arithmetic for attendance shifts, working on "HH:mm" strings that each method pins
 * to one fixed calendar date, so only the clock part counts. TimeAdd, TimeDel and TimeDiff move or
 * compare single times and wrap past midnight. CalMinutes turns a start and end time into second
 * values and hands them to CalMinutesInt, which measures the span and takes out up to three rest
 * breaks. CalDays counts the midnights a shift's punch sequence crosses, and CalNewDate and
 * CalNewDateInt push a date forward by that count.
 */
using System;

namespace ValtaVex
{
    public sealed class Funs
    {
        /// <summary>
        /// 时间相加
        /// </summary>
        public static string TimeAdd(string time, int minutes)
        {
            // Only the clock part of the result is kept, so adding past midnight wraps: "23:30"
            // plus 45 gives "00:15".
            DateTime dt = DateTime.Parse("2019-01-01 " + time);
            dt = dt.AddMinutes(minutes);
            return dt.ToString("HH:mm");
        }
        /// <summary>
        /// 时间相减
        /// </summary>
        public static string TimeDel(string time, int minutes)
        {
            DateTime dt = DateTime.Parse("2019-01-01 " + time);
            // Subtracting past midnight lands on the previous day's clock: "00:10" minus 20 gives
            // "23:50".
            dt = dt.AddMinutes(-minutes);
            return dt.ToString("HH:mm");
        }
        /// <summary>
        /// 计算时间差（time2-time1）
        /// </summary>
        public static int TimeDiff(string time1, string time2)
        {
            DateTime dt1 = DateTime.Parse("2019-01-01 " + time1);
            DateTime dt2 = DateTime.Parse("2019-01-01 " + time2);
            // A second time earlier than the first is taken as the next day, so TimeDiff("22:00",
            // "06:00") is 480; equal times give 0, never a full day.
            if (dt2 < dt1) dt2 = dt2.AddDays(1);
            return (int)(dt2 - dt1).TotalMinutes;
        }

        public static int CalMinutes(string time_start, string time_end, int rest_times, string rest_time1_start, string rest_time1_end,
            string rest_time2_start, string rest_time2_end, string rest_time3_start, string rest_time3_end)
        {
            string dayDate = "2019-01-01 " + time_start;
            string endDate = "2019-01-01 " + time_end;
            // string.Compare on zero-padded "HH:mm" values orders them as clock times, so an end
            // sorting before the start marks an overnight span: "22:00" to "06:00" moves the end
            // to the next day, giving 480 minutes. Equal times stay on one day and give 0.
            if (string.Compare(time_start, time_end) > 0)
            {
                DateTime dt = DateTime.Parse(endDate);
                dt = dt.AddDays(1);
                endDate = dt.ToString("yyyy-MM-dd HH:mm");
            }
            // Both ends are converted with Util.GetUTCSeconds and cast to int; CalMinutesInt then
            // does the rest-break arithmetic.
            return CalMinutesInt((int)Util.GetUTCSeconds(DateTime.Parse(dayDate)), (int)Util.GetUTCSeconds(DateTime.Parse(endDate)),
                rest_times, rest_time1_start, rest_time1_end, rest_time2_start, rest_time2_end, rest_time3_start, rest_time3_end);
        }
        /// <summary>
        /// Returns the minutes from time_start to time_end minus the parts of up to rest_times
        /// breaks that fall inside. The breaks are "HH:mm" strings placed on the start's date or a
        /// later one. Example: 08:00 to 17:00 is 540 minutes, and a 12:00–13:00 break leaves 480.
        /// </summary>
        public static int CalMinutesInt(int time_start, int time_end, int rest_times, string rest_time1_start, string rest_time1_end,
            string rest_time2_start, string rest_time2_end, string rest_time3_start, string rest_time3_end)
        {
            // An end before the start yields 0 rather than a negative span.
            if (time_start > time_end)
                return 0;

            // The "yyyy-MM-dd HH:mm" strings are fixed width, so the string.Compare calls below
            // order them chronologically. Rest times must be zero-padded too, or "8:00" would sort
            // after "10:00".
            string dayDate = Util.UtcSecondsToDateTime(time_start).ToString("yyyy-MM-dd");
            string startDate = Util.UtcSecondsToDateTime(time_start).ToString("yyyy-MM-dd HH:mm");
            string endDate = Util.UtcSecondsToDateTime(time_end).ToString("yyyy-MM-dd HH:mm");
            // Integer division drops any leftover seconds.
            int minutes = (time_end - time_start) / 60;

            //处理第1次休息时间
            int flag = 1;
            if (rest_times >= 1)
            {
                string dt1 = dayDate + " " + rest_time1_start;
                // A break whose clock time sorts before the shift start belongs to the next day.
                // Example: for a 22:00–06:00 shift, a 02:00–02:30 break lands on the second day,
                // lies inside the shift and leaves 450 minutes.
                if (string.Compare(dt1, startDate) < 0)
                {
                    DateTime dt2 = DateTime.Parse(dayDate);
                    dt2 = dt2.AddDays(1);
                    dayDate = dt2.ToString("yyyy-MM-dd");
                }
                string dt1_start = dayDate + " " + rest_time1_start;
                string dt1_end = dayDate + " " + rest_time1_end;
                //处理1次休息跨越凌晨
                if (string.Compare(rest_time1_end, rest_time1_start) < 0)
                {
                    // A break ending before it starts, such as 23:30–00:30, gets its end moved to
                    // the next day and counts 60 minutes. dayDate moves with it, so later breaks
                    // are placed from that day on.
                    DateTime dt2 = DateTime.Parse(dayDate);
                    dt2 = dt2.AddDays(1);
                    dayDate = dt2.ToString("yyyy-MM-dd");
                    dt2 = DateTime.Parse(dt1_end);
                    dt2 = dt2.AddDays(1);
                    dt1_end = dt2.ToString("yyyy-MM-dd HH:mm");
                }
                // For a break starting inside the shift, the deduction stops at the shift end: a
                // 16:30–17:30 break in an 08:00–17:00 shift takes off 30 minutes, not 60.
                if (string.Compare(dt1_start, startDate) >= 0)
                {
                    if (string.Compare(dt1_start, endDate) < 0)
                    {
                        if(string.Compare(dt1_end, endDate)<=0)
                            minutes -= (int)(DateTime.Parse(dt1_end) - DateTime.Parse(dt1_start)).TotalMinutes;
                        else
                            minutes -= (int)(DateTime.Parse(endDate) - DateTime.Parse(dt1_start)).TotalMinutes;
                    }
                    else
                    {
                        flag = 0;
                    }
                }
                else
                {
                    if (string.Compare(dt1_end, startDate) > 0)
                    {
                        if (string.Compare(dt1_end, endDate) <= 0)
                            minutes -= (int)(DateTime.Parse(dt1_end) - DateTime.Parse(startDate)).TotalMinutes;
                        else
                        {
                            minutes -= (int)(DateTime.Parse(endDate) - DateTime.Parse(startDate)).TotalMinutes;
                            flag = 0;
                        }
                    }
                }
            }
            //处理第2次休息时间
            if (flag == 1 && rest_times >= 2)
            {
                // The second rest starts from the dayDate the first rest left, and one that reads as
                // earlier than the start belongs to the next day, as the first rest.
                if (string.Compare(dayDate + " " + rest_time2_start, startDate) < 0)
                {
                    DateTime dt2 = DateTime.Parse(dayDate);
                    dt2 = dt2.AddDays(1);
                    dayDate = dt2.ToString("yyyy-MM-dd");
                }
                string dt1_start = dayDate + " " + rest_time2_start;
                string dt1_end = dayDate + " " + rest_time2_end;
                //处理2次休息跨越凌晨
                if (string.Compare(rest_time2_end, rest_time2_start) < 0)
                {
                    DateTime dt2 = DateTime.Parse(dayDate);
                    dt2 = dt2.AddDays(1);
                    dayDate = dt2.ToString("yyyy-MM-dd");
                    dt2 = DateTime.Parse(dt1_end);
                    dt2 = dt2.AddDays(1);
                    dt1_end = dt2.ToString("yyyy-MM-dd HH:mm");
                }
                if (string.Compare(dt1_start, startDate) >= 0)
                {
                    if (string.Compare(dt1_start, endDate) < 0)
                    {
                        if (string.Compare(dt1_end, endDate) <= 0)
                            minutes -= (int)(DateTime.Parse(dt1_end) - DateTime.Parse(dt1_start)).TotalMinutes;
                        else
                            minutes -= (int)(DateTime.Parse(endDate) - DateTime.Parse(dt1_start)).TotalMinutes;
                    }
                    else
                    {
                        flag = 0;
                    }
                }
                else
                {
                    if (string.Compare(dt1_end, startDate) > 0)
                    {
                        if (string.Compare(dt1_end, endDate) <= 0)
                            minutes -= (int)(DateTime.Parse(dt1_end) - DateTime.Parse(startDate)).TotalMinutes;
                        else
                        {
                            minutes -= (int)(DateTime.Parse(endDate) - DateTime.Parse(startDate)).TotalMinutes;
                            flag = 0;
                        }
                    }
                }
            }
            //处理第3次休息时间
            if (flag == 1 && rest_times >= 3)
            {
                if (string.Compare(dayDate + " " + rest_time3_start, startDate) < 0)
                {
                    DateTime dt2 = DateTime.Parse(dayDate);
                    dt2 = dt2.AddDays(1);
                    dayDate = dt2.ToString("yyyy-MM-dd");
                }
                string dt1_start = dayDate + " " + rest_time3_start;
                string dt1_end = dayDate + " " + rest_time3_end;
                //处理3次休息跨越凌晨
                if (string.Compare(rest_time3_end, rest_time3_start) < 0)
                {
                    DateTime dt2 = DateTime.Parse(dayDate);
                    dt2 = dt2.AddDays(1);
                    dayDate = dt2.ToString("yyyy-MM-dd");
                    dt2 = DateTime.Parse(dt1_end);
                    dt2 = dt2.AddDays(1);
                    dt1_end = dt2.ToString("yyyy-MM-dd HH:mm");
                }
                if (string.Compare(dt1_start, startDate) >= 0)
                {
                    if (string.Compare(dt1_start, endDate) < 0)
                    {
                        if (string.Compare(dt1_end, endDate) <= 0)
                            minutes -= (int)(DateTime.Parse(dt1_end) - DateTime.Parse(dt1_start)).TotalMinutes;
                        else
                            minutes -= (int)(DateTime.Parse(endDate) - DateTime.Parse(dt1_start)).TotalMinutes;
                    }
                    else
                    {
                        flag = 0;
                    }
                }
                else
                {
                    if (string.Compare(dt1_end, startDate) > 0)
                    {
                        if (string.Compare(dt1_end, endDate) <= 0)
                            minutes -= (int)(DateTime.Parse(dt1_end) - DateTime.Parse(startDate)).TotalMinutes;
                        else
                        {
                            minutes -= (int)(DateTime.Parse(endDate) - DateTime.Parse(startDate)).TotalMinutes;
                            flag = 0;
                        }
                    }
                }
            }
            // Clamped at 0, so breaks adding up to more than the span never give a negative total.
            if (minutes < 0)
                minutes = 0;
            return minutes;
        }
        /// <summary>
        /// 按班次次数计算向后推移天数
        /// </summary>
        /// <returns>向后推移天数</returns>
        public static int CalDays(int times, string time1_start, string time1_end, string time2_start, string time2_end, string time3_start, string time3_end)
        {
            // Walks start1, end1, start2, end2, start3, end3 as far as times reaches, adding a day
            // each time a value sorts before the one before it. Example: times 6 with 20:00–23:00,
            // 01:00–05:00, 06:00–10:00 gives 1, from 23:00 to 01:00; times 1 always gives 0.
            int days = 0;
            if (times >= 2)
            {
                if (string.Compare(time1_start, time1_end) > 0)
                {
                    days++;
                }
            }
            if (times >= 4)
            {
                if (string.Compare(time1_end, time2_start) > 0)
                {
                    days++;
                }
                if (string.Compare(time2_start, time2_end) > 0)
                {
                    days++;
                }
            }
            if (times >= 6)
            {
                if (string.Compare(time2_end, time3_start) > 0)
                {
                    days++;
                }
                if (string.Compare(time3_start, time3_end) > 0)
                {
                    days++;
                }
            }
            return days;
        }
        public static string CalNewDate(string date, int times, string time1_start, string time1_end, string time2_start, string time2_end, string time3_start, string time3_end)
        {
            int days = CalDays(times, time1_start, time1_end, time2_start, time2_end, time3_start, time3_end);
            // With no crossing, the input string comes back unchanged, not reformatted. Otherwise
            // it is parsed and returned as "yyyy-MM-dd", so "2019-03-01" with a 22:00–06:00 shift
            // becomes "2019-03-02".
            if (days == 0)
                return date;
            DateTime dt = DateTime.Parse(date);
            dt = dt.AddDays(days);
            return dt.ToString("yyyy-MM-dd");
        }
        public static long CalNewDateInt(string date, int times, string time1_start, string time1_end, string time2_start, string time2_end, string time3_start, string time3_end)
        {
            // Same shift of date as CalNewDate, returned as Util.GetUTCSeconds of the parsed date
            // plus those days.
            int days = CalDays(times, time1_start, time1_end, time2_start, time2_end, time3_start, time3_end);
            if (days == 0)
                return Util.GetUTCSeconds(DateTime.Parse(date));
            return Util.GetUTCSeconds(DateTime.Parse(date).AddDays(days));
        }
    }
}
