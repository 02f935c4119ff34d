using System;
using System.Data;
using System.Data.SqlClient;


namespace MARSApp
{
	class Program
	{
		/// <summary>
		/// One command-line argument runs the OUTPUT-clause variant; zero or several run the other.
		/// </summary>
		static void Main(string[] args)
		{
			if (args.Length == 1)
				UseOutput();
			else
				UseTrigger();
		}

		static void UseOutput()
		{
			// The multiple-active-result-sets setting lets cmd2 open a reader while r1 is still
			// open on the same connection.
			using(SqlConnection cn = new SqlConnection("server=.;integrated security=sspi;database=credit;multipleactiveresultsets=true"))
			using(SqlCommand cmd1 = new SqlCommand())
			using(SqlCommand cmd2 = new SqlCommand())
			{
				// The OUTPUT clause returns one row per updated charge, so r1[0] is that charge's
				// member_no.
				cmd1.CommandText="update charge set charge_code = 'A' output inserted.member_no, inserted.charge_no where charge_no < 500000";
				cmd1.Connection=cn;
				cmd2.CommandText="select * from member where member_no = @id";
				cmd2.Connection=cn;
				cmd2.Parameters.Add("@id",SqlDbType.Int);
				cn.Open();

				SqlTransaction tran=cn.BeginTransaction();

				// With a local transaction pending on the connection, SqlClient rejects any
				// command whose Transaction is unset, so both commands share tran.
				cmd1.Transaction=cmd2.Transaction=tran;

				SqlDataReader r1 = cmd1.ExecuteReader();
				while ( r1.Read() )
				{
					Console.WriteLine(r1[0]);
					cmd2.Parameters[0].Value = r1[0];
					SqlDataReader r2 = cmd2.ExecuteReader();
					while ( r2.Read() )
					{
						Console.WriteLine(r2[0]);
					}
					// Closing r2 each pass releases it before cmd2 runs again for the next member.
					r2.Close();
				}
				r1.Close();
				tran.Commit();
			}
		}

		static void UseTrigger()
		{
			using(SqlConnection cn = new SqlConnection("server=.;integrated security=sspi;database=pubs;multipleactiveresultsets=true"))
			using(SqlCommand cmd1 = new SqlCommand())
			using(SqlCommand cmd2 = new SqlCommand())
			{
				// A plain UPDATE returns no result set itself, so the loop below runs only if the
				// batch yields rows.
				cmd1.CommandText="update jobs set job_desc = 'foo' ";
				cmd1.Connection=cn;
				cmd2.CommandText="select * from authors";
				cmd2.Connection=cn;
				cn.Open();

				SqlTransaction tran=cn.BeginTransaction();

				cmd1.Transaction=cmd2.Transaction=tran;

				SqlDataReader r1 = cmd1.ExecuteReader();
				while ( r1.Read() )
				{
					Console.WriteLine(r1[0]);
					SqlDataReader r2 = cmd2.ExecuteReader();
					while ( r2.Read() )
					{
						Console.WriteLine(r2[0]);
					}
					r2.Close();
				}
				// Both readers are closed before the commit.
				r1.Close();
				tran.Commit();
			}
		}
	}
}
