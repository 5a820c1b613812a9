/*
 * Rebuilds the date dimension table `EB_DMTABLE_DATE`: it truncates the table, then inserts one
 * row for each day from `Fromdate` up to but not including `Todate`. The truncate and every insert
 * are collected into one list and passed to `TransRunQuery` in a single call. Each row holds year,
 * half-year, season, month, week-of-year, week-of-month, weekday and ten-day-period labels, their
 * numeric indices, and lunar calendar fields from `ChinaDate.getChinaDate`. `GetSeason`,
 * `getWeekNumInMonth`, `getWeekNumInYear`, `GetWeekDay` and `GetXun` supply those values, with
 * weeks starting on Monday. `FindNum`, `getShengXiao` and `GetAtomFromBirthday` are standalone
 * helpers that `DateRange` does not call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MibeLix.SqlParse;

namespace MibeLix
{
    public class DimensionTtable
    {
        public static void DateRange(string  Fromdate, string Todate)
        {
            using (DataAccess dataAccess = new DataAccess())
            {

                // `Convert.ToDateTime` parses with the current culture and throws on text it
                // cannot read.
                DateTime start = Convert.ToDateTime(Fromdate);
                DateTime end = Convert.ToDateTime(Todate);
                DateTime current = start;
             
                List<TransParams> transParams = new List<TransParams>();

                // The truncate is first in the list, so the inserts that follow rebuild the whole
                // table; with equal dates it still runs and no rows are added.
                transParams.Add(new TransParams("truncate table EB_DMTABLE_DATE"));

                // `end` is exclusive, and any time of day in `Fromdate` is carried into every
                // generated day.
                for (; current < end; current = current.AddDays(1))
                {

                   var week = getWeekNumInMonth(current);
                   var weekofyear = getWeekNumInYear(current);
                   var xun=  GetXun(current);
                   var season =  GetSeason(current.Month);
                   var weekdayinfo = GetWeekDay(current);
                   var ChinaDateinfo = ChinaDate.getChinaDate(current);

                    // Weeks start on Monday and the partial first week counts as week 1, so the
                    // Sunday in week 2 is the month's second Sunday; this overwrites whatever
                    // festival `ChinaDate` supplied.
                    if (current.Month == 5 && week == 2 && current.DayOfWeek == DayOfWeek.Sunday)
                    {
                        ChinaDateinfo.cnFtvs = "母亲节";
                    }
                    if (current.Month == 6 && week == 3 && current.DayOfWeek == DayOfWeek.Sunday)
                    {
                        ChinaDateinfo.cnFtvs = "父亲节";
                    }

                    // `EB_FROM` is midnight and `EB_TO` is one second before the next midnight;
                    // months 7 to 12 get the second half-year label, and the `_INDEX` columns
                    // repeat the numeric keys of the helper results.
                    transParams.Add(new TransParams("insert into EB_DMTABLE_DATE(EB_FROM,EB_TO,EB_YEAR,EB_HALFYEAR,EB_SEASON,EB_MONTH,EB_WEEKOFYEAR,EB_WEEKOFMONTH,EB_DATE,EB_DAYOFWEEK,EB_DAYOFYEAR,EB_XUN," +
                 " EB_MONTH_INDEX, EB_WEEKOFYEAR_INDEX, EB_SEASON_INDEX, EB_WEEKOFMONTH_INDEX, EB_DAYOFWEEK_INDEX, EB_DAYOFMONTH_INDEX, EB_DAYOFYEAR_INDEX, EB_XUN_INDEX, EB_DAYOFXUN_INDEX, " +
                 " EB_CN_YEAR, EB_CN_MONTH, EB_CN_DAY, EB_ZODIAC, EB_HOLIDAY, EB_CN_HOLIDAY, EB_CN_JIAZI, EB_CN_QIJIE, EB_CN_DAY_DESC)" +                 
                 "values(" + current.ToString().ToDateTime() + "," + current.AddDays(1).AddSeconds(-1).ToString().ToDateTime() + "," + current.Year.ToString().ToText() +
                 "," + (current.Month >= 7 ? current.Year.ToString() + "下半年" : current.Year.ToString() + "上半年").ToText() + "," + (current.Year.ToString() + "年" + season.Value).ToText()
                 + "," + (current.Year.ToString() + "年" + current.Month + "月").ToText() + "," + (current.Year.ToString() + "第" + weekofyear + "周").ToText() + "," +
                 (current.Year.ToString() + "年" + current.Month + "月第" + week + "周").ToText() + "," + current.ToString("yyyy-MM-dd").ToText()
                 + "," + (current.Year.ToString() + "年" + current.Month + "月第" + week + "周" + weekdayinfo["desci"]).ToText() + "," +
                 (current.Year.ToString() + "年第" + current.DayOfYear + "天").ToText() + "," + (current.Year.ToString() + "年" + current.Month + "月" + xun["desci"]).ToText() +

                 "," + current.Month + "," + weekofyear + "," + season.Key + "," + week + "," + weekdayinfo["index"] + "," + current.Day + "," + current.DayOfYear + "," + xun["xunindex"] + "," + xun["dayindex"] +
                 "," + ChinaDateinfo.cnIntYear + "," + ChinaDateinfo.cnIntMonth + "," + ChinaDateinfo.cnIntDay + "," + ChinaDateinfo.cnAnm.ToText() + "," + ChinaDateinfo.cnFtvs.Trim().ToText() + "," + ChinaDateinfo.cnFtvl.Trim().ToText()
                 + "," + ChinaDateinfo.cnStrYear.ToText() + "," + ChinaDateinfo.cnSolarTerm.ToText() + "," + ChinaDateinfo.cnStrDay.ToText()+ ")"));
                }



                dataAccess.TransRunQuery(transParams, CommandType.Text);
            }



        }

        /// <summary>
        /// 获取季度
        /// </summary>
        /// <param name="month"></param>
        /// <returns></returns>
        public static KeyValuePair<string,string> GetSeason(int month)
        {
            // Maps months 1–3, 4–6, 7–9 and everything else to quarters 1 to 4; the key is the
            // numeric index and the value is the label.
            if (month <= 3)
            {
                return new KeyValuePair<string, string>("1", "第1季度");
            }
            else if (month > 3 && month <= 6)
            {
                return new KeyValuePair<string, string>("2", "第2季度");
            }
            else if (month > 6 && month <= 9)
            {
                return new KeyValuePair<string, string>("3", "第3季度");
            }
            else
            {
                return new KeyValuePair<string, string>("4", "第4季度");
            }

        }

        /// <summary>
        /// 一个月的第N周
        /// </summary>
        /// <param name="daytime"></param>
        /// <returns></returns>
        public static int getWeekNumInMonth(DateTime daytime)
        {
            // Week 1 runs from day 1 through the first Sunday. If day 1 is a Wednesday, `fd` is 3
            // and `weeklimit` is 5, so days 1–5 give 1, days 6–12 give 2 and day 13 gives 3; the
            // `% 7` branch keeps the Sunday that ends a full week in that week.
            var day = daytime.Day;
            DateTime FirstDay = daytime.AddDays(1 - daytime.Day);
            var fd=  FirstDay.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)FirstDay.DayOfWeek;
            var weeklimit = 7 - (fd - 1);
            var newday = day - weeklimit;
            newday = newday > 0 ? newday : 1;
            int WeekOfMonth = newday % 7 == 0 ? newday / 7 - 1 : newday / 7;
            WeekOfMonth += 1;
            WeekOfMonth += day > weeklimit ? 1 : 0;

            return WeekOfMonth;
        }

        /// <summary>
        /// Same rule applied to `DayOfYear`: the year's first Monday-to-Sunday stretch, however
        /// short, is week 1.
        /// </summary>
        public static int getWeekNumInYear(DateTime daytime)
        {
            var day = daytime.DayOfYear;
            DateTime FirstDay = daytime.AddDays(1 - daytime.DayOfYear);
            var fd = FirstDay.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)FirstDay.DayOfWeek;
            var weeklimit = 7 - (fd - 1);
            var newday = day - weeklimit;
            newday = newday > 0 ? newday : 1;
            int WeekOfYear = newday % 7 == 0 ? newday / 7 - 1 : newday / 7;
            WeekOfYear += 1;
            WeekOfYear += day > weeklimit ? 1 : 0;

            return WeekOfYear;
        }
        /// <summary>
        /// 获取周几
        /// </summary>
        /// <param name="day"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetWeekDay(DateTime day)
        {
            // Returns the index 1 (Monday) to 7 (Sunday) and a label; the label is placed after
            // the week-of-month text in `EB_DAYOFWEEK`.
            if (day.DayOfWeek == DayOfWeek.Monday)
            {
                return new Dictionary<string, string>() { { "index", "1" }, { "desci", "星期一" } };
            }else
                if (day.DayOfWeek == DayOfWeek.Tuesday)
                {
                    return new Dictionary<string, string>() { { "index", "2" }, { "desci", "星期二" } };
                }else
                    if (day.DayOfWeek == DayOfWeek.Wednesday)
                    {
                        return new Dictionary<string, string>() { { "index", "3" }, { "desci", "星期三" } };
                    }
                    else if (day.DayOfWeek == DayOfWeek.Thursday)
                    {
                        return new Dictionary<string, string>() { { "index", "4" }, { "desci", "星期四" } };
                    }
                    else if (day.DayOfWeek == DayOfWeek.Friday)
                    {
                        return new Dictionary<string, string>() { { "index", "5" }, { "desci", "星期五" } };
                    }
                    else if (day.DayOfWeek == DayOfWeek.Saturday)
                    {
                        return new Dictionary<string, string>() { { "index", "6" }, { "desci", "星期六" } };
                    }
                    else
                    {
                        return new Dictionary<string, string>() { { "index", "7" }, { "desci", "星期天" } };
                    }
        }



        /// <summary>
        /// 获取旬
        /// </summary>
        /// <param name="day"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetXun(DateTime day)
        {
            // Splits the month into days 1–10, 11–20 and 21 to the end; `dayindex` is the position
            // inside that part, so day 15 gives index 2 and dayindex 5, and day 31 gives dayindex
            // 11.
            if (day.Day <= 10)
            {
                return new Dictionary<string, string>() { { "xunindex", "1" }, { "desci", "上旬" }, { "dayindex", day.Day.ToString() } };
            }
            else
                if (day.Day > 10 && day.Day <= 20)
                {
                    return new Dictionary<string, string>() { { "xunindex", "2" }, { "desci", "中旬" }, { "dayindex", (day.Day - 10).ToString() } };
                }
                else
                {
                    return new Dictionary<string, string>() { { "xunindex", "3" }, { "desci", "下旬" }, { "dayindex", (day.Day - 20).ToString() } };
                }
        }
 
        /// <summary>
        /// 寻找数字第二个数 为起点的数中间到最后的数字
        /// </summary>
        /// <param name="num"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static int FindNum(int num, int n)
        {
            // 声明一个10的n次方,用于数字计算的因子
            int factor = (int)Math.Pow(10, n);

            // Keeps the last `n` digits and shifts them so that the `n`-th digit from the right
            // remains: for 12345 and n = 3, 345 × 10 / 1000 = 3.
            return (num - (num / factor) * (factor)) * 10 / factor;
        }

        /// <summary>
        /// 根据birthday算出生肖. 必须是1900年之后
        /// </summary>
        /// <param name="birthday">生日</param>
        /// <returns></returns>
        public static String getShengXiao(DateTime birthday)
        {

            System.Globalization.ChineseLunisolarCalendar date = new System.Globalization.ChineseLunisolarCalendar();
            string shengXiaoStr = "鼠牛虎兔龙蛇马羊猴鸡狗猪";
            // The sexagenary year follows the lunar year, so dates before lunar new year take the
            // previous year's animal; dates outside the range supported by
            // `ChineseLunisolarCalendar` throw.
            int year = date.GetSexagenaryYear(birthday);
            // `GetTerrestrialBranch` returns 1 to 12, hence the `- 1` to index the
            // twelve-character string.
            string shengXiao = shengXiaoStr.Substring(date.GetTerrestrialBranch(year) - 1, 1);
            return shengXiao;

        
   
        }
 

        public static String GetAtomFromBirthday(DateTime birthday)
        {

            float birthValue = 0.00f;

            if (birthday.Month == 1 && birthday.Day < 20)
            {

                // January days before the 20th are encoded as 13.DD so they fall between the last
                // two boundaries, 12.22 and 13.20, instead of before 1.20.
                birthValue = float.Parse(string.Format("13.{0:00}", birthday.Day));

            }

            else
            {

                // Encodes the date as month.day, zero-padded, so that day 5 of month 11 becomes
                // 11.05 and compares correctly with the boundaries.
                birthValue = float.Parse(string.Format("{0}.{1:00}", birthday.Month, birthday.Day));

            }

            float[] days ={

                1.20f,2.20f,3.21f,4.21f,5.21f,6.22f,7.23f,8.23f,9.23f,10.23f,11.21f,12.22f,13.20f

            };

            string[] constellations={

                "水瓶座","双鱼座","白羊座","金牛座","双子座",

                "巨蟹座","狮子座","处女座","天秤座",

                "天蝎座","射手座","魔羯座"

            };

            //默认值
            string constellation = "未知星座";

            // Picks the interval `[days[i], days[i+1])` that contains the value; 11.05 lies
            // between 10.23 and 11.21, so it returns index 9, and 12.25 returns index 11.
            for (int i = 0; i < days.Length - 1; i++)
            {
                if (days[i] <= birthValue && days[i + 1] > birthValue)
                {

                    constellation = constellations[i];
                    break;
                }

            }
            return constellation;
        }
        
    }
}
