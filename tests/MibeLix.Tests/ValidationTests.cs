/*
 * Tests the check extensions, which throw a plain Exception whose Data can carry ErrCode and
 * FriendlyMsg. It also tests CheckClassEmpty, which walks an object's PropertyConfig(false)
 * properties, including nested objects and list items. Empty properties are reported as
 * "Type.Property" in one message, or appended to a ref string instead of throwing.
 */
using System;
using System.Collections.Generic;
using MibeLix.Validation;
using Xunit;

namespace MibeLix.Tests
{
    public class ValidationTests
    {
        class Line
        {
            /// <summary>
            /// Properties marked PropertyConfig(false) are the ones reported when empty. Unmarked
            /// properties such as Note and Extra are never checked.
            /// </summary>
            [PropertyConfig(false)]
            public string Sku { get; set; }
        }

        class Order
        {
            [PropertyConfig(false)]
            public string Code { get; set; }
            [PropertyConfig(false)]
            public DateTime Date { get; set; }
            [PropertyConfig(false)]
            public List<Line> Lines { get; set; }
            [PropertyConfig(false)]
            public Line Main { get; set; }
            public string Note { get; set; }
            public Dictionary<string, Line> Extra { get; set; }
        }

        [Fact]
        public void ChecksThrowWithCodeAndFriendlyMessage()
        {
            // The first argument becomes the message, and the optional code and friendly text go
            // into ex.Data.
            var ex = Assert.Throws<Exception>(() => "".CheckEmpty("编码为空", "E01", "请输入编码"));
            Assert.Equal("编码为空", ex.Message);
            Assert.Equal("E01", ex.Data["ErrCode"]);
            Assert.Equal("请输入编码", ex.Data["FriendlyMsg"]);
            "x".CheckEmpty("不会抛出");

            // CheckProxy throws when the predicate is true and otherwise returns the value. Here 5
            // > 10 is false, so 5 comes back.
            Assert.Equal(5, 5.CheckProxy(v => v > 10, "太大"));
            // An exception thrown by the predicate itself comes back as a plain Exception.
            Assert.Throws<Exception>(() => "a".CheckProxy<string>(v => throw new InvalidOperationException(), "检查出错"));
            Assert.Throws<Exception>(() => ((string)null).ObjCheckNull("空对象"));
            Assert.Throws<Exception>(() => new List<int>().ListNullorEmpty("空集合"));
            Assert.Throws<Exception>(() => true.CheckExp("条件成立"));
            Assert.False(1.BoolCombo(true, false, true));

            string error = null;
            // With an error callback a failed conversion returns default(int), which is 0, and
            // passes the error to the callback. Without one it throws with ErrCode "1".
            Assert.Equal(0, "x".ConvertValue(int.Parse, e => error = e));
            Assert.NotNull(error);
            Assert.Equal("1", Assert.Throws<Exception>(() => "x".ConvertValue(int.Parse)).Data["ErrCode"]);
        }

        [Fact]
        public void CheckClassEmptyReportsEveryRequiredPropertyRecursively()
        {
            // Code is null and Date is DateTime.MinValue, and both count as empty. The one list
            // item has a null Sku, so Line.Sku is reported through the list. Main is filled, which
            // shows that only the item is at fault.
            var order = new Order { Lines = new List<Line> { new Line() }, Main = new Line { Sku = "s" } };
            var ex = Assert.Throws<Exception>(() => order.CheckClassEmpty("E02"));
            Assert.Contains("Order.Code", ex.Message);
            Assert.Contains("Order.Date", ex.Message);
            Assert.Contains("Line.Sku", ex.Message);
            Assert.DoesNotContain("Note", ex.Message);
            Assert.Equal("E02", ex.Data["ErrCode"]);

            var bad = new Order { Code = "c", Date = DateTime.Now };
            string msg = "";
            // The ref overload collects the messages without throwing. A null list and a null
            // nested object are both reported by property name.
            bad.CheckClassEmpty(ref msg);
            Assert.Contains("Order.Lines", msg);
            Assert.Contains("Order.Main", msg);

            // Every marked property is filled, so nothing is thrown.
            new Order { Code = "c", Date = DateTime.Now, Lines = new List<Line> { new Line { Sku = "a" } }, Main = new Line { Sku = "b" }, Extra = new Dictionary<string, Line>() }.CheckClassEmpty();
        }
    }
}
