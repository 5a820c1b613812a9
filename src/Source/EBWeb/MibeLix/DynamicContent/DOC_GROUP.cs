/*
 * Holds an HTML string with a group name that defaults to MAIN.
 */
namespace MibeLix.DynamicContent
{
    public class DOC_GROUP
    {
        string _HTML;

        public string HTML
        {
            get { return _HTML; }
            set { _HTML = value; }
        }
        public string NAME = "MAIN";
    }
}
