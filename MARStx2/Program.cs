/*
 * Streams rows from TestMARS with one command and, for each row, runs a parameterized update on
 * the same connection while the reader is still open, printing the value the update wrote.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace MARStx2 {
    class Program {

        static void Main(string[] args) {
            SqlConnection conn = new SqlConnection();
            // MultipleActiveResultSets=True is what lets cmd2 execute inside the read loop while
            // rdr still holds the connection; without it ExecuteScalar would throw
            // InvalidOperationException.
            conn.ConnectionString =
            "data source=(local);" +
            "initial catalog=tempdb;" +
            "Integrated Security=SSPI;" +
            "MultipleActiveResultSets=True;";
 
           
            string sql1 =
            "BEGIN TRANSACTION; " +
            "SELECT * FROM TestMARS;" +
            "INSERT INTO TestMARS (ID,VAL) VALUES(4,40);";           
            
            string sql2 =
            "UPDATE TestMARS SET VAL=@v + @@trancount WHERE ID=@id;" +
            "select @v + @@trancount";
            
            SqlCommand cmd1 = new SqlCommand(sql1, conn);
            SqlCommand cmd2 = new SqlCommand(sql2, conn);
            cmd2.Parameters.Add("@v", SqlDbType.Int);
            cmd2.Parameters.Add("@id", SqlDbType.Int);
            
            
            conn.Open();
            SqlDataReader rdr = cmd1.ExecuteReader();
            
            while(rdr.Read()) {
                // Each row's VAL plus ten becomes @v, so a row with VAL 20 sends @v = 30.
                cmd2.Parameters["@v"].Value = (Int32)rdr["VAL"] + 10;
                cmd2.Parameters["@id"].Value = (Int32)rdr["ID"];
                // ExecuteScalar returns the first column of the last SELECT in sql2, which is @v
                // plus the current transaction count: the VAL that the update set.
                Int32 newVal = (Int32)cmd2.ExecuteScalar();
                
                Console.WriteLine("during while loop " + newVal);
            }
            // The reader is closed before the connection so its result set is released first.
            rdr.Close();
            conn.Close();
            cmd1.Dispose();
            cmd2.Dispose();
        }
    }
}
