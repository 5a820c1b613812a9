/*
 * Converts a Gregorian date into lunar fields using .NET's ChineseLunisolarCalendar: lunar year,
 * month and day, the stem-branch year, the zodiac animal, the day name, solar and lunar festivals,
 * and the solar term falling on that day. getChinaDate is the public entry and fills a new
 * instance in one pass. It calls TermDay for the solar term and DayName for the day text. All
 * lookup tables are static and read-only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MibeLix
{
    /// <summary>
    /// 农历：农历年月日、生肖、干支、节气与节日（1901-2100）
    /// </summary>
    public class ChinaDate
    {
        /// <summary>
        /// 农历年、月（闰月记为所闰的月）、日
        /// </summary>
        public int cnIntYear, cnIntMonth, cnIntDay;
        /// <summary>
        /// 生肖
        /// </summary>
        public string cnAnm = "";
        /// <summary>
        /// 公历节日
        /// </summary>
        public string cnFtvs = "";
        /// <summary>
        /// 农历节日
        /// </summary>
        public string cnFtvl = "";
        /// <summary>
        /// 干支纪年，如 甲子
        /// </summary>
        public string cnStrYear = "";
        /// <summary>
        /// 当天的节气，没有为空串
        /// </summary>
        public string cnSolarTerm = "";
        /// <summary>
        /// 农历日，如 初一
        /// </summary>
        public string cnStrDay = "";

        /// <summary>
        /// One shared calendar instance serves every call.
        /// </summary>
        static readonly ChineseLunisolarCalendar calendar = new ChineseLunisolarCalendar();
        const string Stems = "甲乙丙丁戊己庚辛壬癸", Branches = "子丑寅卯辰巳午未申酉戌亥", Animals = "鼠牛虎兔龙蛇马羊猴鸡狗猪";
        static readonly string[] Terms = { "小寒", "大寒", "立春", "雨水", "惊蛰", "春分", "清明", "谷雨", "立夏", "小满", "芒种", "夏至", "小暑", "大暑", "立秋", "处暑", "白露", "秋分", "寒露", "霜降", "立冬", "小雪", "大雪", "冬至" };
        // 各节气距小寒的分钟数
        static readonly int[] TermMinutes = { 0, 21208, 42467, 63836, 85337, 107014, 128867, 150921, 173149, 195551, 218072, 240693, 263343, 285989, 308563, 331033, 353350, 375494, 397447, 419210, 440795, 462224, 483532, 504758 };
        static readonly Dictionary<string, string> SolarFestivals = new Dictionary<string, string>
        {
            { "0101", "元旦" }, { "0214", "情人节" }, { "0308", "妇女节" }, { "0312", "植树节" }, { "0401", "愚人节" }, { "0501", "劳动节" }, { "0504", "青年节" },
            { "0601", "儿童节" }, { "0701", "建党节" }, { "0801", "建军节" }, { "0910", "教师节" }, { "1001", "国庆节" }, { "1224", "平安夜" }, { "1225", "圣诞节" },
        };
        static readonly Dictionary<string, string> LunarFestivals = new Dictionary<string, string>
        {
            { "0101", "春节" }, { "0115", "元宵节" }, { "0505", "端午节" }, { "0707", "七夕" }, { "0715", "中元节" }, { "0815", "中秋节" }, { "0909", "重阳节" }, { "1208", "腊八节" },
        };

        public static ChinaDate getChinaDate(DateTime date)
        {
            date = date.Date;
            var cd = new ChinaDate();
            // GetMonth returns the month's position in the lunar year, counting a leap month.
            // GetLeapMonth returns the position of the leap month in that year, or 0 when there is
            // none.
            int year = calendar.GetYear(date), month = calendar.GetMonth(date), leap = calendar.GetLeapMonth(year);
            bool isLeap = leap > 0 && month == leap;
            cd.cnIntYear = year;
            // Positions at or after the leap one shift down by one. For example, with leap = 7,
            // position 7 (the leap month) and position 6 both report month 6, and position 8
            // reports month 7.
            cd.cnIntMonth = leap > 0 && month >= leap ? month - 1 : month;
            cd.cnIntDay = calendar.GetDayOfMonth(date);

            int sexagenary = calendar.GetSexagenaryYear(date);
            // GetCelestialStem and GetTerrestrialBranch are 1-based, hence the -1 before indexing
            // the 10-stem and 12-branch strings.
            cd.cnStrYear = Stems[calendar.GetCelestialStem(sexagenary) - 1].ToString() + Branches[calendar.GetTerrestrialBranch(sexagenary) - 1];
            cd.cnAnm = Animals[calendar.GetTerrestrialBranch(sexagenary) - 1].ToString();
            cd.cnStrDay = DayName(cd.cnIntDay);

            string solar;
            // Solar festivals are keyed by Gregorian MMdd, e.g. 1 October gives "1001".
            cd.cnFtvs = SolarFestivals.TryGetValue(date.ToString("MMdd"), out solar) ? solar : "";
            string lunar;
            // Lunar festivals match only in a regular month, so a leap month never repeats them.
            // The key pads month and day, e.g. month 8 day 15 gives "0815".
            if (!isLeap && LunarFestivals.TryGetValue(cd.cnIntMonth.ToString("00") + cd.cnIntDay.ToString("00"), out lunar))
            {
                cd.cnFtvl = lunar;
            }
            else if (calendar.GetMonth(date.AddDays(1)) == 1 && calendar.GetDayOfMonth(date.AddDays(1)) == 1)
            {
                cd.cnFtvl = "除夕";
            }

            // Each Gregorian month holds two solar terms, at indexes 2(m-1) and 2(m-1)+1. For
            // example, March checks 4 (惊蛰) and 5 (春分).
            for (int n = (date.Month - 1) * 2; n < date.Month * 2; n++)
            {
                if (TermDay(date.Year, n) == date.Day)
                {
                    cd.cnSolarTerm = Terms[n];
                }
            }
            return cd;
        }

        /// <summary>
        /// 某年第n个节气（0为小寒）在当月的日：以1900年小寒为起点按回归年推算
        /// </summary>
        static int TermDay(int year, int n)
        {
            // One tropical year in milliseconds times the years since 1900, plus the term's minute
            // offset, is added to the 1900 小寒 anchor. Only the day of the resulting date is
            // compared by the caller.
            double ms = 31556925974.7 * (year - 1900) + TermMinutes[n] * 60000.0;
            return new DateTime(1900, 1, 6, 2, 5, 0).AddMilliseconds(ms).Day;
        }

        static string DayName(int day)
        {
            const string digits = "一二三四五六七八九十";
            if (day == 10)
            {
                return "初十";
            }
            if (day == 20)
            {
                return "二十";
            }
            if (day == 30)
            {
                return "三十";
            }
            // For days 1–9 the prefix is 初, for 11–19 it is 十, and for 21–29 it is 廿. For example,
            // 23 gives index 23/10 = 2 (廿) and digit 23%10-1 = 2 (三), making 廿三. Multiples of ten
            // return earlier because day%10-1 would be -1.
            return new[] { "初", "十", "廿" }[day / 10] + digits[day % 10 - 1];
        }
    }
}
