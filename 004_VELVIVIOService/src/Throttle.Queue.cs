using System;
using System.Data.SQLite;
using System.Text;

/// <summary>
/// What the workers' queue tables share: the queue database VELVIVIO.db3 in the data folder
/// (Controller.DataFile), and putting items into a table.
/// </summary>
partial class Throttle
{
    static readonly object _connect = new object();

    /// <summary>
    /// The queue's connection, made on first use.
    /// </summary>
    protected static SQLiteConnection Connect(ref SQLiteConnection connection)
    {
        lock (_connect)
        {
            if (null == connection)
            {
                connection = new SQLiteConnection(string.Format("Data Source = {0}.db3; Default Timeout = 60; Synchronous = Full; Journal Mode = Persist; UseUTF16Encoding = True;", Controller.DataFile));
            }
            return connection;
        }
    }

    protected static void Execute(SQLiteConnection connection, string sql)
    {
        using (SQLiteCommand cmd = connection.CreateCommand())
        {
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Inserts one row per item in one transaction: row gives an item's values in the order of
    /// columns.
    /// </summary>
    protected static void Insert(SQLiteConnection connection, string table, string[] columns, MessageItem[] items, Func<MessageItem, object[]> row)
    {
        StringBuilder values = new StringBuilder();
        for (int i = 0; i < columns.Length; ++i)
        {
            values.AppendFormat("{0}@p{1}", 0 == i ? string.Empty : ", ", i);
        }
        using (SQLiteTransaction transaction = connection.BeginTransaction())
        using (SQLiteCommand cmd = connection.CreateCommand())
        {
            cmd.CommandText = string.Format("INSERT INTO [{0}] ([{1}]) VALUES ({2})", table, string.Join("], [", columns), values);
            foreach (MessageItem item in items)
            {
                object[] value = row(item);
                cmd.Parameters.Clear();
                for (int i = 0; i < value.Length; ++i)
                {
                    cmd.Parameters.AddWithValue("@p" + i, value[i]);
                }
                cmd.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }
}
