/*
 * Reads the first row of a two-query batch, runs an update on the same connection while that
 * reader is still open, then reads the second result and commits both inside one transaction.
 */
using System;
using System.Data.SqlClient;

namespace MARSVersion
{
	class Program
	{
		static void Main(string[] args)
		{
			SqlTransaction trans = null;

			// Enabling multiple active result sets here lets cmd2 run while cmd1's reader is still
			// open.
			using (SqlConnection conn = new SqlConnection("server=.;integrated security=sspi;database=northwind;multipleactiveresultsets=true"))
			using (SqlCommand cmd1 = new SqlCommand())
			using (SqlCommand cmd2 = new SqlCommand())
			{
				cmd1.CommandText = "select * from orders;select * from orders";
				cmd2.CommandText = "update orders set employeeid = 4 where orderid = 10248";
				
				cmd1.Connection = cmd2.Connection = conn;
				conn.Open();

				trans = conn.BeginTransaction();
				// Once conn has a pending transaction, each command run on it must carry that
				// transaction or execution throws.
				cmd1.Transaction = trans;
				cmd2.Transaction = trans;

				SqlDataReader reader = cmd1.ExecuteReader();
				reader.Read();
				Console.WriteLine(reader[0]);
				// Without multiple active result sets this call throws, because the open reader
				// still holds the connection.
				cmd2.ExecuteNonQuery();
				reader.NextResult();

				reader.Read();
				reader.Close();

				trans.Commit();
			}			
		}
	}
}
