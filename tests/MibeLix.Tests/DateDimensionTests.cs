/*
 * Checks DimensionTtable's date dimension. DateRange writes one EB_DMTABLE_DATE row per day, with
 * Gregorian fields and the lunar date, stem-branch year, zodiac, solar terms and holidays. A
 * second test covers the season, week, ten-day period, zodiac and star-sign helpers.
 */
using System;
using System.Linq;
using Xunit;

namespace MibeLix.Tests
{
    public class DateDimensionTests
    {
        [Fact]
        public void DateRangeFillsOneRowADayWithTheChineseCalendar()
        {
            // Feb 9 to Jun 22 2024 is 135 days counting both ends; the expected 134 rows means the
            // end date itself is not written.
            DimensionTtable.DateRange("2024-02-09", "2024-06-22");
            var ds = new DataAccess();
            Assert.Equal("134", ds.GetStringValue("select count(*) from EB_DMTABLE_DATE"));
            var rows = ds.GetDynamicList("select * from EB_DMTABLE_DATE").ToDictionary(o => o["EB_DATE"].ToString());

            var spring = rows["2024-02-10"];
            Assert.Equal(new object[] { 2024, 1, 1 }, new[] { spring["EB_CN_YEAR"], spring["EB_CN_MONTH"], spring["EB_CN_DAY"] });
            Assert.Equal("甲辰", spring["EB_CN_JIAZI"]);
            Assert.Equal("龙", spring["EB_ZODIAC"]);
            Assert.Equal("春节", spring["EB_CN_HOLIDAY"]);
            Assert.Equal("初一", spring["EB_CN_DAY_DESC"]);
            Assert.Equal("2024年第1季度", spring["EB_SEASON"]);
            // EB_TO is the last second of the row's day.
            Assert.Equal(new DateTime(2024, 2, 10, 23, 59, 59), spring["EB_TO"]);

            Assert.Equal("除夕", rows["2024-02-09"]["EB_CN_HOLIDAY"]);
            Assert.Equal("癸卯", rows["2024-02-09"]["EB_CN_JIAZI"]);
            Assert.Equal("三十", rows["2024-02-09"]["EB_CN_DAY_DESC"]);
            Assert.Equal("夏至", rows["2024-06-21"]["EB_CN_QIJIE"]);
            Assert.Equal("清明", rows["2024-04-04"]["EB_CN_QIJIE"]);
            // A solar term is named only on the day it falls; the following day is empty.
            Assert.Equal("", rows["2024-04-05"]["EB_CN_QIJIE"]);
            Assert.Equal("劳动节", rows["2024-05-01"]["EB_HOLIDAY"]);
            Assert.Equal("母亲节", rows["2024-05-12"]["EB_HOLIDAY"]);
            Assert.Equal("父亲节", rows["2024-06-16"]["EB_HOLIDAY"]);
            Assert.Equal("端午节", rows["2024-06-10"]["EB_CN_HOLIDAY"]);
            // 2023年闰二月：2023-03-22 为闰二月初一
            DimensionTtable.DateRange("2023-03-22", "2023-03-23");
            Assert.Equal("2|", ds.GetStringValue("select concat(EB_CN_MONTH,'|',EB_CN_HOLIDAY) from EB_DMTABLE_DATE where EB_DATE = '2023-03-22'"));
        }

        [Fact]
        public void CalendarHelpers()
        {
            // Month 9 maps to season key "3", and month 10 to the fourth-season label.
            Assert.Equal("3", DimensionTtable.GetSeason(9).Key);
            Assert.Equal("第4季度", DimensionTtable.GetSeason(10).Value);
            // May 5 2024 (a Sunday) is week 1 of the month and May 12 is week 2. Sunday Jan 7 is
            // still week 1 of the year and Monday Jan 8 opens week 2.
            Assert.Equal(2, DimensionTtable.getWeekNumInMonth(new DateTime(2024, 5, 12)));
            Assert.Equal(1, DimensionTtable.getWeekNumInMonth(new DateTime(2024, 5, 5)));
            Assert.Equal(1, DimensionTtable.getWeekNumInYear(new DateTime(2024, 1, 7)));
            Assert.Equal(2, DimensionTtable.getWeekNumInYear(new DateTime(2024, 1, 8)));
            Assert.Equal("星期天", DimensionTtable.GetWeekDay(new DateTime(2024, 5, 12))["desci"]);
            Assert.Equal("3", DimensionTtable.GetWeekDay(new DateTime(2024, 5, 15))["index"]);
            // May 25 is in the third ten-day period (21–31) as its fifth day.
            var xun = DimensionTtable.GetXun(new DateTime(2024, 5, 25));
            Assert.Equal(new[] { "3", "下旬", "5" }, new[] { xun["xunindex"], xun["desci"], xun["dayindex"] });
            Assert.Equal(3, DimensionTtable.FindNum(12345, 3));
            // The zodiac changes at the lunar new year: Feb 9 2024 is still the rabbit year, and
            // later dates are dragon.
            Assert.Equal("龙", DimensionTtable.getShengXiao(new DateTime(2024, 6, 1)));
            Assert.Equal("兔", DimensionTtable.getShengXiao(new DateTime(2024, 2, 9)));
            // At the sign boundaries, Oct 23 and Jan 20 already fall in the next sign, while Oct 5
            // and Jan 5 stay in the earlier one.
            Assert.Equal("天秤座", DimensionTtable.GetAtomFromBirthday(new DateTime(2000, 10, 5)));
            Assert.Equal("天蝎座", DimensionTtable.GetAtomFromBirthday(new DateTime(2000, 10, 23)));
            Assert.Equal("魔羯座", DimensionTtable.GetAtomFromBirthday(new DateTime(2000, 1, 5)));
            Assert.Equal("水瓶座", DimensionTtable.GetAtomFromBirthday(new DateTime(2000, 1, 20)));
        }
    }
}
