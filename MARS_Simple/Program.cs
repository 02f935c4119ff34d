/*
 * Shows two readers open at once on one SQL Server connection, failing without multiple active
 * result sets and working with them.
 */
using System.Data.SqlClient;

namespace MARS_Simple
{
    class Program
    {
        static void Main(string[] args)
        {
            // One argument runs the non-MARS case; any other count runs the MARS case.
            if (args.Length == 1)
                NoMARS();
            else
                YesMARS();
        }

        static void NoMARS()
        {
            SqlConnection conn = new SqlConnection("server=.;integrated security=sspi;database=pubs");

            SqlCommand firstCmd = new SqlCommand("select * from authors", conn);
            SqlCommand secondCmd = new SqlCommand("select * from jobs", conn);

            conn.Open();
            SqlDataReader firstRdr = firstCmd.ExecuteReader();
            System.Console.WriteLine("got first reader");
            // Without MARS this throws InvalidOperationException because the first reader is still
            // open.
            SqlDataReader secondRdr = secondCmd.ExecuteReader();
            firstRdr.Read();
            secondRdr.Read();
        }

        static void YesMARS()
        {
            SqlConnection conn = new SqlConnection("server=.;integrated security=sspi;database=pubs;");
            // The trailing semicolon above keeps the appended key valid, giving
            // "...pubs;multipleactiveresultsets=true".
            conn.ConnectionString += "multipleactiveresultsets=true";

            SqlCommand firstCmd = new SqlCommand("select * from authors", conn);
            SqlCommand secondCmd = new SqlCommand("select * from jobs", conn);

            conn.Open();
            SqlDataReader firstRdr = firstCmd.ExecuteReader();
            SqlDataReader secondRdr = secondCmd.ExecuteReader();

            // Reading the second reader first shows both result sets stay active at once.
            secondRdr.Read();
            firstRdr.Read();

            System.Console.WriteLine(firstRdr[0]);
            System.Console.WriteLine(secondRdr[0]);
        }
    }
}
