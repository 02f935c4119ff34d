/*
 * Runs two serializable transactions on one connection that has multiple active result sets
 * enabled. A reader over one query stays open while an insert-from-procedure command runs
 * asynchronously on the same connection. The main thread polls the insert, reads rows between
 * polls, then drains the reader, ends the insert and closes the reader.
 */
using System;
using System.Data.SqlClient;
using System.Threading;

namespace MARSDeadlock
{
    class Program
    {
        static void Main(string[] args)
        {
            // The multipleactiveresultsets setting lets both commands share this connection, and
            // async=true is needed for BeginExecuteNonQuery.
            SqlConnection cnn = new SqlConnection("server=.;integrated security=sspi;database=AdventureWorks;multipleactiveresultsets=true;async=true");
            SqlCommand cmd2 = new SqlCommand("set transaction isolation level serializable;begin tran;insert Sales.SalesOrderDetailTemp EXEC Sales.SalesInsert;commit", cnn);
            SqlCommand cmd1 = new SqlCommand("set transaction isolation level serializable;begin tran;select SalesOrderID from Sales.SalesOrderDetail;commit", cnn);
            SqlDataReader reader1 = null;

            cnn.Open();

            // The timeout is in seconds, so the select may run for up to 1000 seconds.
            cmd1.CommandTimeout = 1000;
            reader1 = cmd1.ExecuteReader();

            // get one row
            reader1.Read();

            // The insert starts while reader1 still holds its open transaction on the same
            // connection.
            IAsyncResult r = cmd2.BeginExecuteNonQuery();

            // Each pass calls Read 101 times, then sleeps one second, until the insert reports
            // completion.
            while (!r.IsCompleted)
            {
                for (int i = 0; i < 100; i++)
                {
                    // get another row
                    reader1.Read();

                	// write a row
                    Console.WriteLine("read one");
                }

                // get another row
                reader1.Read();
                
                Console.Write(".");
                // wait one second.
                Thread.Sleep(1000);
            }

            while (reader1.Read())
            {
                // write a row
                Console.WriteLine("read one");
            }

            // This returns the insert's result and rethrows any error it raised.
            cmd2.EndExecuteNonQuery(r);

            reader1.Read();

            reader1.Close();
        }
    }
}
