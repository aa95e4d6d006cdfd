// A short caller of the library: start the SQL Server stand-in first (README); App.config points
// Constring at it.
using System.Data;
using DataAccess;

// Reports false, rather than throwing, when the Constring setting is missing or no server answers.
Console.WriteLine("Database reachable: " + TRINETRA_DataAccess.CheckDBConnection());
// Parameter names carry their @ prefix, and every value is passed as a string.
TRINETRA_DataAccess.ExecuteCommand("AddEmployee", new Dictionary<string, string> { { "@Name", "Ann" }, { "@Age", "30" } });
TRINETRA_DataAccess.ExecuteCommand("AddEmployee", new Dictionary<string, string> { { "@Name", "Bob" }, { "@Age", "41" } });
foreach (DataRow row in TRINETRA_DataAccess.GetDataTable("GetEmployees").Rows)
{
    Console.WriteLine("Employee: " + row["Name"] + ", " + row["Age"]);
}

DataTable table = new DataTable();
// BulkLoad takes 28 columns; the tests show that a table with 27 is refused.
for (int i = 0; i < 28; i++)
{
    table.Columns.Add("Column" + i);
}
table.Rows.Add(Enumerable.Range(0, 28).Select(i => "a" + i).ToArray());
table.Rows.Add(Enumerable.Range(0, 28).Select(i => "b" + i).ToArray());
TRINETRA_DataAccess.BulkLoad(table);
// Reads the bulk-loaded rows back through a procedure and counts them.
Console.WriteLine("rvlfEmployee rows: " + TRINETRA_DataAccess.GetDataTable("GetRvlfEmployees").Rows.Count);
