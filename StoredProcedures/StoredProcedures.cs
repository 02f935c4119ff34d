/*
 * Runs SQL CLR stored procedures over the in-process context connection, each handling
 * transactions differently. MyProc inserts a row into jobs inside an ambient TransactionScope.
 * MyProc2 inserts the same row under an explicit local SqlTransaction. MyProc3 executes the
 * procedure named MyProc2 and starts its own local transaction only when no ambient transaction
 * exists.
 */
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Transactions;
using Microsoft.SqlServer.Server;

public class StoredProcedures {
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void MyProc() {
        using (System.Transactions.TransactionScope scope = new System.Transactions.TransactionScope()) {
            using (SqlConnection con = new SqlConnection("context connection=true")) {
                using (SqlCommand cmd = new SqlCommand("insert jobs values('test',10,10)", con)) {
                    con.Open();
                    cmd.ExecuteNonQuery();
                    // Complete runs only after the insert succeeds; if ExecuteNonQuery throws,
                    // disposing the scope without Complete rolls the work back.
                    scope.Complete();
                }
            }
        }

    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void MyProc2() {
        SqlTransaction tran = null;
        using (SqlConnection con = new SqlConnection("context connection=true")) {
            using (SqlCommand cmd = new SqlCommand("insert jobs values('test',10,10)", con)) {
                con.Open();

                tran = con.BeginTransaction();

                // While a local transaction is pending, ADO.NET refuses to execute a command on
                // the connection unless the command is bound to that transaction.
                cmd.Transaction = tran;
                cmd.ExecuteNonQuery();

                tran.Commit();
            }
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void MyProc3() {
        bool inXact = false;
        // This records whether an ambient System.Transactions transaction is already active.
        if (System.Transactions.Transaction.Current != null) inXact = true;

        SqlTransaction tran = null;
        using (SqlConnection con = new SqlConnection("context connection=true")) {

            using (SqlCommand cmd = new SqlCommand("MyProc2", con)) {
                cmd.CommandType = CommandType.StoredProcedure;

                con.Open();
                if (!inXact) {
                    tran = con.BeginTransaction();
                    cmd.Transaction = tran;
                }

                cmd.ExecuteNonQuery();

                // tran is set only when inXact is false, so Commit only runs on a transaction
                // begun here.
                if (!inXact)
                    tran.Commit();
            }
        }
    }
};
