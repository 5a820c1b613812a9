/*
 * Three nested data classes with no behaviour: an FC_Attribute lists FC_Feature entries in
 * Feature_li, and each FC_Feature lists FC_Target entries in Target_li. Each level carries its
 * Field name, and the lower two also carry a Value and a Count.
 */
using System.Collections.Generic;

namespace MibeLix.Forecast
{
    /// <summary>
    /// 属性（列）及其取值
    /// </summary>
    public class FC_Attribute
    {
        public string Field { get; set; }
        public int FieldID { get; set; }
        public List<FC_Feature> Feature_li { get; set; }
    }

    /// <summary>
    /// 属性的一个取值及各目标值计数
    /// </summary>
    public class FC_Feature
    {
        public string Field { get; set; }
        public string Value { get; set; }
        public int ValueID { get; set; }
        public int Count { get; set; }
        public List<FC_Target> Target_li { get; set; }
    }

    public class FC_Target
    {
        public string Field { get; set; }
        public string Value { get; set; }
        public int Count { get; set; }
    }
}
