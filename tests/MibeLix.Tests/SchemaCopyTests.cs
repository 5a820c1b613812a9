using MibeLix.DBInit;
using Xunit;

namespace MibeLix.Tests
{
    public class SchemaCopyTests
    {
        [Fact]
        public void MysqlConverterMapsColumnTypesAndDefaults()
        {
            var c = new MysqlConverter();
            Assert.Equal("NVARCHAR", c.GetTypeFromCT(ColType.VARCHAR));
            Assert.Equal("DOUBLE", c.GetTypeFromCT(ColType.NUMBER));
            Assert.Equal("TEXT(65535)", c.GetTypeFromCT(ColType.CLOB));
            Assert.Equal("CURRENT_TIMESTAMP", c.GetDef("sysdate", ColType.DATETIME));
            Assert.Equal("'2020-01-01'", c.GetDef("to_date('2020-01-01','yyyy-mm-dd')", ColType.DATETIME));
            Assert.Equal("", c.GetDef("null", ColType.NUMBER));
        }
    }
}
