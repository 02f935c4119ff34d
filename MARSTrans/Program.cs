/*
 * Runs two SQL Server commands on one connection while the first command's reader is still open,
 * each inserting a jobs row and selecting the table; exception messages go to the console.
 */
using System;
using System.Data.SqlClient;

namespace MARSTrans
{
    class Program
    {
        static void Main(string[] args)
        {
            SqlTransaction tr = null;
            // Multiple active result sets let cmd2 run while dr1 is still open; without them the
            // second ExecuteReader throws.
            using (SqlConnection cn = new SqlConnection("server=.;integrated security=sspi;database=pubs;multipleactiveresultsets=true")) {

                using (SqlCommand cmd1 = new SqlCommand("insert jobs values('cmd1', 10, 10);select * from jobs", cn), cmd2 = new SqlCommand("insert jobs values('cmd2', 20, 20)", cn))
                {
                    try
                    {
                        cn.Open();

                        cmd1.CommandText = "insert jobs values('cmd1', 10, 10);select * from jobs";
                        SqlDataReader dr1 = cmd1.ExecuteReader();

                        // This batch begins and commits its own transaction in its SQL text, apart
                        // from any SqlTransaction object.
                        cmd2.CommandText = "begin tran;insert jobs values('cmd2', 20, 20);select * from jobs;commit";
                        SqlDataReader dr2 = cmd2.ExecuteReader();

                        dr2.Close();

                        cmd2.CommandText = "commit";
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        if (tr != null)
                            tr.Rollback();
                    }
                }
            }
        }
    }
}
