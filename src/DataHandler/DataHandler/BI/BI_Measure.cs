/*
 * Holds a measure's identifier, field, description and aggregation type as plain get/set
 * properties with no checks on the values.
 */
namespace MibeLix
{
    public class BI_Measure
    {
        /// <summary>
        /// The strings start null and the aggregation starts at its enum default until assigned.
        /// </summary>
        private string measureId; private string field; private string description; private Aggregation aggregationType;

        public string EB_MEASURE_ID { get => measureId; set => measureId = value; }
        public string EB_FIELD { get => field; set => field = value; }
        public string EB_DESC { get => description; set => description = value; }
        public Aggregation EB_AG_TYPE { get => aggregationType; set => aggregationType = value; }
    }
}
