/*
 * Two result holders: ReturnBool carries a status and a message, and ReturnDataTable adds a value
 * string and a table created empty.
 */
using System.Data;

namespace WpfDscListnerApp
{
    public class ReturnClass
    {
        public class ReturnBool
        {
            public bool status { get; set; }
            public string message { get; set; }
        }

        public class ReturnDataTable
        {
            public DataTable table { get; set; } = new DataTable();
            public bool status { get; set; }
            public string value { get; set; }
            public string message { get; set; }
        }
    }
}
