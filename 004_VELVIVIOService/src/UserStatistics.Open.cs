using System.Data.SQLite;
using System.IO;

partial class UserStatistics
{
    /// <summary>
    /// Opens the user's statistics database unless it is open already, creating it first when
    /// the file is missing.
    /// </summary>
    public void Open()
    {
        if (null == _connection)
        {
            Directory.CreateDirectory(Controller.StatisticsDataPath);
            if (!File.Exists(string.Format("{0}.db3", DataFile)))
            {
                Create();
            }
            _connection = new SQLiteConnection(ConnectionString);
            _connection.Open();
        }
    }
}
