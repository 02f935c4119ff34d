namespace MARSOptions
{
    class Program
    {
        static void Main(string[] args)
        {
            // multipleactiveresultsets=true lets both readers below stay open on this one
            // connection; without it, the second ExecuteReader would throw while r1 is still open.
            using (System.Data.SqlClient.SqlConnection cn = new System.Data.SqlClient.SqlConnection("server=.;integrated security=sspi;database=pubs;multipleactiveresultsets=true"))
            using (System.Data.SqlClient.SqlCommand cmd1 = new System.Data.SqlClient.SqlCommand())
            using (System.Data.SqlClient.SqlCommand cmd2 = new System.Data.SqlClient.SqlCommand())
            {    
               cmd1.Connection=cmd2.Connection=cn;
            
               // Each batch sets its own lock timeout, inserts a row into jobs, and then returns
               // the session options as option/value rows.
               cmd1.CommandText="set lock_timeout -1;insert jobs values('row1',10,10);dbcc useroptions";
               cmd2.CommandText="set lock_timeout 10;insert jobs values('row2',10,10);dbcc useroptions";
            
               cn.Open();
               
               // Neither reader is closed before the other opens, so both batches are active on
               // the connection together.
               System.Data.SqlClient.SqlDataReader r1=cmd1.ExecuteReader();
               System.Data.SqlClient.SqlDataReader r2=cmd2.ExecuteReader();
               
               // Each pass takes at most one row from each reader, interleaving their output. An
               // exhausted reader just returns false, and the loop ends only when neither yields a
               // row.
               while(true)
               {
                  bool b1,b2;
                  
                  b1=r1.Read();
            
                  if (b1)
                     System.Console.WriteLine("Reader 1: Option={0},Value={1}",r1[0],r1[1]);
                  
                  b2=r2.Read();
                  
                  if (b2)
                     System.Console.WriteLine("Reader 2: Option={0},Value={1}",r2[0],r2[1]);
                                 
                  if (!(b1||b2))
                     break;
               }

               r1.Close();
               r2.Close();

               System.Console.WriteLine("After closing sessions");
               
               
               // Rerunning only the options query on the same connection shows which settings
               // remain after both batches finished.
               cmd1.CommandText="DBCC USEROPTIONS";               
               
               
               r1=cmd1.ExecuteReader();
               while (r1.Read())
               {
                  System.Console.WriteLine("Reader 1: Option={0},Value={1}",r1[0],r1[1]);
               }

               r1.Close();
            }
        }
    }
}
