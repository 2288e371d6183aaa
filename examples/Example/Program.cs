// The example: opens a connection, creates a table, inserts rows with parameters, reads them back,
// changes one row through a data adapter and prints what it read.
using System;
using System.Data;
using System.Data.CData.MySQL;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Example.exe \"Server=...;Port=3306;Database=...;User=...;Password=...\"");
            return 2;
        }
        using (var conn = new MySQLConnection(args[0]))
        {
            conn.Open();
            Run(conn, "DROP TABLE IF EXISTS example_fruit");
            Run(conn, "CREATE TABLE example_fruit (id INT PRIMARY KEY, name VARCHAR(40), price DECIMAL(6,2))");
            string[] names = { "apple", "pear", "plum" };
            for (int i = 0; i < names.Length; i++)
            {
                var insert = conn.CreateCommand();
                insert.CommandText = "INSERT INTO example_fruit (id, name, price) VALUES (@id, @name, @price)";
                insert.Parameters.Add(new MySQLParameter("@id", i + 1));
                insert.Parameters.Add(new MySQLParameter("@name", names[i]));
                insert.Parameters.Add(new MySQLParameter("@price", 1.25m * (i + 1)));
                insert.ExecuteNonQuery();
            }
            Print(conn);

            var adapter = new MySQLDataAdapter("SELECT id, name, price FROM example_fruit", conn);
            adapter.UpdateCommand = new MySQLCommand("UPDATE example_fruit SET price = @price WHERE id = @id", conn);
            adapter.UpdateCommand.Parameters.Add(new MySQLParameter("@price", DbType.Decimal) { SourceColumn = "price" });
            adapter.UpdateCommand.Parameters.Add(new MySQLParameter("@id", DbType.Int32) { SourceColumn = "id" });
            var table = new DataTable();
            adapter.Fill(table);
            table.Rows[0]["price"] = 9.99m;
            adapter.Update(table);
            Console.WriteLine("after the adapter's update:");
            Print(conn);
        }
        return 0;
    }

    static void Run(MySQLConnection conn, string sql)
    {
        new MySQLCommand(sql, conn).ExecuteNonQuery();
    }

    static void Print(MySQLConnection conn)
    {
        using (var reader = new MySQLCommand("SELECT id, name, price FROM example_fruit ORDER BY id", conn).ExecuteReader())
        {
            while (reader.Read())
            {
                Console.WriteLine("{0} {1} {2}", reader.GetInt32(0), reader.GetString(1), reader.GetDecimal(2));
            }
        }
    }
}
