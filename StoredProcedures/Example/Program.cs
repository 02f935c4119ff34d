// Does SQL Server's part for StoredProcedures, which SQL Server hosts: loads their assembly, as
// CREATE ASSEMBLY would, runs each procedure by name as a client's EXEC reaches it, and prints the
// jobs rows that they added.
using System;
using System.Data;
using System.Data.SqlClient;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            System.Reflection.Assembly.Load("StoredProcedures");
            using (SqlConnection cn = new SqlConnection("server=.;integrated security=sspi;database=pubs"))
            {
                cn.Open();
                foreach (string procedure in new[] { "MyProc", "MyProc2", "MyProc3" })
                {
                    SqlCommand exec = new SqlCommand(procedure, cn);
                    exec.CommandType = CommandType.StoredProcedure;
                    exec.ExecuteNonQuery();
                }
                SqlCommand added = new SqlCommand("select * from jobs where job_desc = @desc", cn);
                added.Parameters.Add("@desc", SqlDbType.VarChar).Value = "test";
                SqlDataReader r = added.ExecuteReader();
                while (r.Read())
                    Console.WriteLine("{0}, {1}, {2}", r[0], r[1], r[2]);
                r.Close();
            }
        }
    }
}
