using System.Collections;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using Xunit;
using static DataAccess.TRINETRA_DataAccess;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DataAccessTests
{
    /// <summary>
    /// Four folders up from the test output directory; both setup scripts are found under it.
    /// </summary>
    static readonly string Root = Path.Combine(AppContext.BaseDirectory, "../../../../");
    static readonly SqlServer Server = new SqlServer(0, Root + "src/rvlfEmployee.sql", Root + "example/setup.sql");

    // Sets Constring as a caller's config holds it; null removes it.
    static void SetConstring(string value)
    {
        Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        config.AppSettings.Settings.Remove("Constring");
        if (value != null)
        {
            config.AppSettings.Settings.Add("Constring", value);
        }
        // Save writes the file and RefreshSection drops the cached appSettings, so the library's
        // next read sees the new value.
        config.Save();
        ConfigurationManager.RefreshSection("appSettings");
    }

    // Points Constring at the stand-in and empties the Employee table. With a pool of one, a call
    // that leaks its connection makes the next call time out.
    static void UseServer(int maxPoolSize = 100)
    {
        // Connect Timeout=2 limits a connection that cannot be made, or a wait on an exhausted
        // pool, to about two seconds.
        SetConstring("Data Source=127.0.0.1," + Server.Port + ";User ID=sa;Password=x;Connect Timeout=2;Max Pool Size=" + maxPoolSize);
        ExecuteCommand("ClearEmployees");
    }

    static Dictionary<string, string> Employee(string name, string age) => new Dictionary<string, string> { { "@Name", name }, { "@Age", age } };

    /// <summary>
    /// Example: rows Ann/30 and Bob/41 give "Ann:30,Bob:41"; a null Age prints as nothing, as in
    /// "Cy:".
    /// </summary>
    static string Names(DataTable table) => string.Join(",", table.Rows.Cast<DataRow>().Select(row => row["Name"] + ":" + row["Age"]));

    [Fact]
    public void MissingSettingThrowsAndFailsTheCheck()
    {
        SetConstring(null);
        Assert.ThrowsAny<Exception>(() => GetString());
        Assert.ThrowsAny<Exception>(() => GetConnection());
        Assert.False(CheckDBConnection());
    }

    [Fact]
    public void CheckIsFalseWhenNoServerAnswers()
    {
        // Nothing is expected to listen on loopback port 1, so the check fails once a refusal or
        // the two-second timeout ends the attempt.
        SetConstring("Data Source=127.0.0.1,1;User ID=sa;Password=x;Connect Timeout=2");
        Assert.False(CheckDBConnection());
    }

    [Fact]
    public void ConnectionOpensAndCheckIsTrue()
    {
        UseServer();
        Assert.StartsWith("Data Source=127.0.0.1,", GetString());
        using (SqlConnection connection = GetConnection())
        {
            Assert.Equal(ConnectionState.Open, connection.State);
        }
        Assert.True(CheckDBConnection());
    }

    [Fact]
    public void DataCommandsRunWithTheirParameters()
    {
        UseServer();
        SqlCommand add = GetDataCommand("AddEmployee", Employee("Ann", "30"));
        Assert.Equal(ConnectionState.Open, add.Connection.State);
        // Dictionary values arrive as the given strings; the Hashtable below keeps its 41 as an
        // int.
        Assert.Equal("30", add.Parameters["@Age"].Value);
        add.ExecuteNonQuery();
        add.Connection.Close();
        SqlCommand addInt = GetDataCommand("AddEmployee", new Hashtable { { "@Name", "Bob" }, { "@Age", 41 } });
        Assert.Equal(41, addInt.Parameters["@Age"].Value);
        addInt.ExecuteNonQuery();
        addInt.Connection.Close();
        SqlCommand all = GetDataCommand("GetEmployees");
        Assert.Empty(all.Parameters);
        Assert.Equal("Ann", all.ExecuteScalar());
        all.Connection.Close();
        Assert.Equal("Ann:30,Bob:41", Names(GetDataTable("GetEmployees")));
    }

    [Fact]
    public void CommandsAndScalerRunForTheirEffect()
    {
        UseServer();
        string longName = new string('x', 5000);
        ExecuteCommand("AddEmployee", Employee(longName, "30"));
        ExecuteCommand("AddEmployee", new Hashtable { { "@Name", "Bob" }, { "@Age", 41 } });
        ExecuteScaler("AddEmployee", Employee("Cy", null));
        // The expected order is by Name (Bob, Cy, then the x name), not the order of insertion.
        Assert.Equal("Bob:41,Cy:," + longName + ":30", Names(GetDataTable("GetEmployees")));
        ExecuteCommand("ClearEmployees");
        Assert.Empty(GetDataTable("GetEmployees").Rows);
    }

    [Fact]
    public void ReadersReadRowsAndCloseWithTheirConnection()
    {
        UseServer();
        ExecuteCommand("AddEmployee", Employee("Ann", "30"));
        ExecuteCommand("AddEmployee", Employee("Bob", "41"));
        foreach (SqlDataReader reader in new[] { GetDataReader("GetEmployees"), GetDataReader("FindEmployee", Employee("Ann", "0")), GetDataReader("FindEmployee", new Hashtable { { "@Name", "Ann" } }) })
        {
            Assert.True(reader.Read());
            Assert.Equal("Ann", reader.GetString(0));
            // The reader's connection is not public, so reflection fetches it to confirm that
            // CloseDataReader closed it too.
            SqlConnection connection = (SqlConnection)typeof(SqlDataReader).GetProperty("Connection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(reader);
            CloseDataReader(reader);
            Assert.True(reader.IsClosed);
            Assert.Equal(ConnectionState.Closed, connection.State);
        }
        Assert.ThrowsAny<Exception>(() => CloseDataReader(null));
    }

    [Fact]
    public void DataSetsAndTablesHoldTheResultSets()
    {
        UseServer();
        ExecuteCommand("AddEmployee", Employee("Ann", "30"));
        ExecuteCommand("AddEmployee", Employee("Bob", "41"));
        DataSet both = GetDataSet("GetEmployeesAndCount");
        Assert.Equal(2, both.Tables.Count);
        Assert.Equal("Ann:30,Bob:41", Names(both.Tables[0]));
        Assert.Equal(2L, both.Tables[1].Rows[0]["Total"]);
        Assert.Equal("Bob:41", Names(GetDataSet("FindEmployee", Employee("Bob", "0")).Tables[0]));
        Assert.Equal("Ann:30", Names(GetDataSet("FindEmployee", new Hashtable { { "@Name", "Ann" } }).Tables[0]));
        Assert.Equal("Ann:30,Bob:41", Names(GetDataTable("GetEmployeesAndCount")));
        Assert.Equal("Bob:41", Names(GetDataTable("FindEmployee", Employee("Bob", "0"))));
        Assert.Equal("Ann:30", Names(GetDataTable("FindEmployee", new Hashtable { { "@Name", "Ann" } })));
    }

    [Fact]
    public void BulkLoadPutsEachColumnWhereTheMappingSays()
    {
        UseServer(1);
        DataTable table = new DataTable();
        for (int i = 0; i < 28; i++)
        {
            table.Columns.Add("S" + i, i == 3 ? typeof(int) : typeof(string));
        }
        // Row 0 puts an int in S3 and null in S5; row 1 has no null.
        table.Rows.Add(Enumerable.Range(0, 28).Select(i => i == 3 ? 3 : i == 5 ? null : (object)("a" + i)).ToArray());
        table.Rows.Add(Enumerable.Range(0, 28).Select(i => i == 3 ? 33 : (object)("b" + i)).ToArray());
        BulkLoad(table);
        DataTable loaded = GetDataTable("GetRvlfEmployees");
        Assert.Equal(2, loaded.Rows.Count);
        for (int i = 0; i < 28; i++)
        {
            // Source column i lands in loaded column i+1 for the first 26 and in i+3 for the last
            // two (S27 goes to column 30), which leaves columns 27 and 28 unfilled.
            int column = i < 26 ? i + 1 : i + 3;
            // The int 3 reads back as "3", because each bulk value is sent and stored as text.
            Assert.Equal(i == 3 ? "3" : i == 5 ? null : "a" + i, loaded.Rows[0][column] as string);
            Assert.Equal(i == 3 ? "33" : "b" + i, loaded.Rows[1][column]);
        }
        Assert.All(new[] { 27, 28 }, column => Assert.Equal(DBNull.Value, loaded.Rows[0][column]));
        table.Columns.RemoveAt(27);
        // With 27 columns the load throws, and the unchanged count shows that none of its rows was
        // kept.
        Assert.ThrowsAny<Exception>(() => BulkLoad(table));
        Assert.Equal(2, GetDataTable("GetRvlfEmployees").Rows.Count);
    }

    [Fact]
    public void MissingOrFailingProcedureThrowsTheServersError()
    {
        UseServer(1);
        SqlException error = Assert.Throws<SqlException>(() => ExecuteCommand("NoSuchProcedure"));
        Assert.Contains("Could not find stored procedure 'NoSuchProcedure'", error.Message);
        // Leaving out @Age makes the procedure fail, and the relayed message names that parameter.
        error = Assert.Throws<SqlException>(() => GetDataTable("AddEmployee", new Hashtable { { "@Name", "Ann" } }));
        Assert.Contains("@Age", error.Message);
        // Each entry point lets the server's error reach the caller as a SqlException.
        Assert.All(new Action[] { () => ExecuteScaler("NoSuchProcedure", null), () => GetDataReader("NoSuchProcedure"), () => GetDataSet("NoSuchProcedure"), () => ExecuteCommand("NoSuchProcedure") }, call => Assert.Throws<SqlException>(call));
    }
}
