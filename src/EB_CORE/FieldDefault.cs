/*
 * Generic pair holding a field and its default value, set by the constructor and writable
 * afterwards.
 */
namespace MibeLix
{
    /// <summary>
    /// 字段及其默认值
    /// </summary>
    public class FieldDefault<TKey, TValue>
    {
        public TKey field { get; set; }
        public TValue def_value { get; set; }

        public FieldDefault(TKey field, TValue def_value)
        {
            this.field = field;
            this.def_value = def_value;
        }
    }
}
