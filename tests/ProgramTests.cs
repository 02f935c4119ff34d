/*
 * Runs each sample program's Main in-process against a fresh temporary copy of the data scripts,
 * then checks the lines it wrote to the console and the rows it left behind. The constructor
 * points MARS_DATA at the copy and redirects the console before any test body runs. Run and
 * Printed read that captured output. Both Scalar overloads query a named database with @v bound to
 * an optional value.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Transactions;
using Xunit;

// The tests share the console and the data setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts a part through its own Main on a fresh copy of data/, then reads what it
// printed and what it left in the database.
public class ProgramTests
{
    /// <summary>
    /// Collects every console write since the constructor ran; xUnit builds a new instance for each
    /// test, so no test sees another's output.
    /// </summary>
    readonly StringWriter output = new StringWriter();

    public ProgramTests()
    {
        // A new uniquely named directory per test, so scripts changed by one run never reach the
        // next.
        string data = Directory.CreateTempSubdirectory().FullName;
        foreach (string script in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
            File.Copy(script, Path.Combine(data, Path.GetFileName(script)));
        // Set before any Main runs, so a program under test finds this test's copy and not one
        // left by an earlier test.
        Environment.SetEnvironmentVariable("MARS_DATA", data);
        // Console.SetOut is process-wide, which is why test parallelization is turned off.
        Console.SetOut(output);
    }

    string[] Run(string program, params string[] args)
    {
        // Main is found as a static non-public method on "<name>.Program", and args is wrapped in
        // object[] so the whole array becomes its one parameter. DoNotWrapExceptions lets the
        // Assert.Throws in NoMarsFailsAtTheSecondReader see InvalidOperationException itself
        // rather than a TargetInvocationException.
        Assembly.Load(program).GetType(program + ".Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
            .Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { args }, null);
        return Printed();
    }

    /// <summary>
    /// Empty lines are dropped, so a program that prints nothing yields an empty array, which
    /// Assert.Empty expects.
    /// </summary>
    string[] Printed() => output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

    static object Scalar(string database, string sql, object value = null)
    {
        using (SqlConnection cn = new SqlConnection("database=" + database))
        {
            cn.Open();
            return Scalar(cn, sql, value);
        }
    }

    static object Scalar(SqlConnection cn, string sql, object value)
    {
        SqlCommand cmd = new SqlCommand(sql, cn);
        // @v is bound on every call, even when the SQL never names it, so callers without a value
        // share the same path.
        cmd.Parameters.Add("@v", SqlDbType.Variant).Value = value;
        return cmd.ExecuteScalar();
    }

    [Fact]
    public void Test3CopiesEveryAuthorWhileReadingThem()
    {
        Run("Test3");
        Assert.Equal(3, Scalar("pubs", "select count(*) from authors_copy"));
        Assert.Equal(3, Scalar("pubs", "select count(*) from authors join authors_copy using (au_id, au_lname)"));
    }

    [Fact]
    public void YesMarsReadsTwoReadersAtOnce()
    {
        Assert.Equal(new[] { "172-32-1176", "New Hire - Job not specified" }, Run("MARS_Simple"));
    }

    [Fact]
    public void NoMarsFailsAtTheSecondReader()
    {
        Assert.Throws<InvalidOperationException>(() => Run("MARS_Simple", "nomars"));
        // Only the text written before the exception is kept in the output.
        Assert.Equal(new[] { "got first reader" }, Printed());
    }

    [Fact]
    public void UseTriggerCommitsTheUpdate()
    {
        Assert.Empty(Run("MARSApp"));
        Assert.Equal(0, Scalar("pubs", "select count(*) from jobs where job_desc <> @v", "foo"));
    }

    [Fact]
    public void UseOutputCodesTheSmallChargesAndPrintsTheirMembers()
    {
        Assert.Equal(new[] { "3", "3", "1", "1" }, Run("MARSApp", "output"));
        Assert.Equal("A,A,N,N", Scalar("credit", "select group_concat(charge_code) from (select charge_code from charge order by charge_no)"));
    }

    [Fact]
    public void MarsDeadlockInsertsWhileReading()
    {
        Assert.Equal(Enumerable.Repeat("read one", 3), Run("MARSDeadlock"));
        Assert.Equal(4, Scalar("AdventureWorks", "select count(*) from Sales.SalesOrderDetailTemp"));
    }

    [Fact]
    public void MarsOptionsKeepsEachBatchsLockTimeout()
    {
        Assert.Equal(new[] {
            "Reader 1: Option=lock_timeout,Value=-1", "Reader 2: Option=lock_timeout,Value=10",
            "After closing sessions", "Reader 1: Option=lock_timeout,Value=10" }, Run("MARSOptions"));
        Assert.Equal(2, Scalar("pubs", "select count(*) from jobs where job_desc like @v", "row_"));
    }

    [Fact]
    public void MarsTransInsertsFromBothBatches()
    {
        Assert.Empty(Run("MARSTrans"));
        Assert.Equal(2, Scalar("pubs", "select count(*) from jobs where job_desc like @v", "cmd_"));
    }

    [Fact]
    public void MarsTx2RollsBackTheOpenTransactionAtClose()
    {
        Assert.Equal(new[] { "during while loop 21", "during while loop 31", "during while loop 41" }, Run("MARStx2"));
        Assert.Equal("10,20,30", Scalar("tempdb", "select group_concat(VAL) from (select VAL from TestMARS order by ID)"));
    }

    [Fact]
    public void MarsVersionUpdatesWhileReading()
    {
        Assert.Equal(new[] { "10248" }, Run("MARSVersion"));
        Assert.Equal(4, Scalar("northwind", "select employeeid from orders where orderid = @v", 10248));
    }

    [Fact]
    public void EachProcedureRunByNameAddsItsRow()
    {
        Assert.Equal(Enumerable.Repeat("test, 10, 10", 3), Run("Example"));
    }

    [Fact]
    public void MyProc3InACallersTransactionScopeStillAddsMyProc2sRow()
    {
        // Loads the procedures' assembly the same way Example's Main does before its EXEC calls.
        Assembly.Load("StoredProcedures");
        using (TransactionScope scope = new TransactionScope())
        using (SqlConnection cn = new SqlConnection("database=pubs"))
        {
            cn.Open();
            SqlCommand exec = new SqlCommand("MyProc3", cn);
            exec.CommandType = CommandType.StoredProcedure;
            exec.ExecuteNonQuery();
            // Completing the scope commits, so exactly one "test" row must survive.
            scope.Complete();
        }
        Assert.Equal(1, Scalar("pubs", "select count(*) from jobs where job_desc = @v", "test"));
    }

    [Fact]
    public void InnerCommitLeavesTheOuterTransactionToRollBackAtClose()
    {
        using (SqlConnection cn = new SqlConnection("database=pubs"))
        {
            cn.Open();
            cn.BeginTransaction();
            // The inner begin raises @@trancount to 2 and commit only lowers it back to 1. The
            // outer transaction therefore stays open until the connection is disposed, and the row
            // is rolled back.
            Assert.Equal(1, Scalar(cn, "begin tran;insert jobs values(@v, 1, 1);commit;select @@trancount", "x"));
        }
        Assert.Equal(0, Scalar("pubs", "select count(*) from jobs where job_desc = @v", "x"));
    }
}
