/*
 * Copies every row of the pubs authors table into authors_copy by streaming a reader over one
 * connection into a bulk copy.
 */
using System.Linq;
using System.Data.SqlClient;

namespace Test3
{
    class Program
    {
        static void Main(string[] args)
        {
            using SqlConnection cn1 = new SqlConnection("server=.;database=pubs;integrated security=sspi;multipleactiveresultsets=true");
            SqlCommand cmd1 = new SqlCommand("select * from authors", cn1);
            using SqlBulkCopy bulk = new SqlBulkCopy(cn1);
            bulk.DestinationTableName = "authors_copy";

            cn1.Open();
            using SqlDataReader reader = cmd1.ExecuteReader();
            // The connection string enables multiple active result sets, so the bulk copy can
            // write on the same connection while the reader is still open.
            bulk.WriteToServer(reader);
        }
    }
}
