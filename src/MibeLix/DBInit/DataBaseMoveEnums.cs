/*
 * Declares column kinds and a converter contract that maps a kind, alone or with a string, to
 * text.
 */
namespace MibeLix.DBInit
{
    public enum ColType
    {
        VARCHAR,
        NVARCHAR,
        DATETIME,
        NUMBER,
        CLOB    //Text类型
    }
    public interface IDBConverter
    {
        string GetTypeFromCT(ColType CT);
        string GetDef(string str, ColType CT);
    }

}
