using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using DalteTec.DataAccess.Sources;
using SqlEditorDatabaseType = DalteTec.Desktop.Views.SqlEditorDatabaseType;

namespace DalteTec.Desktop.Views
{
    /// <summary>
    /// SQL Query Editor Window for custom query configuration
    /// </summary>
    public partial class SqlEditorWindow : Window
    {
        private readonly string _connectionString;
        private readonly SqlEditorDatabaseType _databaseType;

        /// <summary>
        /// The file path in a connection string's Data Source, for the sources that take a file.
        /// </summary>
        private static string DataSourceOf(string connectionString) =>
            new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"]?.ToString() ?? connectionString;
        private List<string> _columns = new List<string>();

        /// <summary>
        /// Gets the SQL query entered by user
        /// </summary>
        public string SqlQuery => SqlQueryTextBox.Text.Trim();

        /// <summary>
        /// Gets the columns returned from query test
        /// </summary>
        public IReadOnlyList<string> Columns => _columns;

        /// <summary>
        /// Whether user confirmed the query
        /// </summary>
        public bool QueryConfirmed { get; private set; }

        /// <summary>
        /// Create SQL editor window
        /// </summary>
        /// <param name="connectionString">Database connection string</param>
        /// <param name="existingQuery">Existing query to load (optional)</param>
        /// <param name="databaseType">Database type for adapting SQL</param>
        public SqlEditorWindow(string connectionString, string existingQuery = null,
            SqlEditorDatabaseType databaseType = SqlEditorDatabaseType.SqlServer)
        {
            InitializeComponent();
            _connectionString = connectionString;
            _databaseType = databaseType;

            // When there is no existing query, or it is only whitespace, the default "SELECT *
            // FROM " text from the markup is kept.
            if (!string.IsNullOrWhiteSpace(existingQuery))
            {
                SqlQueryTextBox.Text = existingQuery;
            }

            // This runs after the database type is stored, since the button label depends on it.
            UpdateDatabaseTypeHints();
        }

        /// <summary>
        /// Update SQL hints based on database type
        /// </summary>
        private void UpdateDatabaseTypeHints()
        {
            // Update TOP button based on database type
            if (_databaseType == SqlEditorDatabaseType.PostgreSql ||
                _databaseType == SqlEditorDatabaseType.MySql ||
                _databaseType == SqlEditorDatabaseType.Sqlite)
            {
                // PostgreSQL/MySQL/SQLite use LIMIT instead of TOP
                BtnTopInsert.Content = "LIMIT 1000";
                BtnTopInsert.ToolTip = "Insert LIMIT clause";
            }
        }

        /// <summary>
        /// Insert SELECT statement
        /// </summary>
        private void OnInsertSelectClicked(object sender, RoutedEventArgs e)
        {
            InsertText("SELECT * FROM ");
        }

        /// <summary>
        /// Insert WHERE clause
        /// </summary>
        private void OnInsertWhereClicked(object sender, RoutedEventArgs e)
        {
            InsertText(" WHERE ");
        }

        /// <summary>
        /// Insert ORDER BY clause
        /// </summary>
        private void OnInsertOrderByClicked(object sender, RoutedEventArgs e)
        {
            InsertText(" ORDER BY ");
        }

        /// <summary>
        /// Insert TOP/LIMIT clause based on database type
        /// </summary>
        private void OnInsertTopClicked(object sender, RoutedEventArgs e)
        {
            var currentText = SqlQueryTextBox.Text;

            if (_databaseType == SqlEditorDatabaseType.PostgreSql ||
                _databaseType == SqlEditorDatabaseType.MySql ||
                _databaseType == SqlEditorDatabaseType.Sqlite)
            {
                // Insert LIMIT at end
                if (!currentText.TrimEnd().EndsWith("LIMIT", StringComparison.OrdinalIgnoreCase))
                {
                    // This is appended at the caret, not at the end of the text, so it only lands
                    // at the end if the caret is there. The EndsWith check only skips the insert
                    // when the text already ends with the bare keyword, not when a full "LIMIT n"
                    // is present.
                    InsertText(" LIMIT 1000");
                }
            }
            else
            {
                // Insert TOP after SELECT
                var selectIndex = currentText.IndexOf("SELECT", StringComparison.OrdinalIgnoreCase);
                if (selectIndex >= 0)
                {
                    // 6 is the length of "SELECT", so the insert lands right after the keyword.
                    // For example, "SELECT * FROM t" becomes "SELECT TOP 1000 * FROM t". The first
                    // match is used, which could be inside a column or table name rather than the
                    // keyword.
                    var insertPos = selectIndex + 6; // After "SELECT"
                    SqlQueryTextBox.Text = currentText.Insert(insertPos, " TOP 1000");
                    // 9 is the length of " TOP 1000", so the caret sits right after the inserted
                    // clause. Changing the literal means changing this count too.
                    SqlQueryTextBox.CaretIndex = insertPos + 9; // After " TOP 1000"
                }
                else
                {
                    // No SELECT was found, so the clause goes at the caret with a trailing space
                    // instead of a leading one. This lets the user type or insert SELECT in front
                    // of it.
                    InsertText("TOP 1000 ");
                }
            }

            SqlQueryTextBox.Focus();
        }

        /// <summary>
        /// Insert text at caret position
        /// </summary>
        private void InsertText(string text)
        {
            var caretIndex = SqlQueryTextBox.CaretIndex;
            SqlQueryTextBox.Text = SqlQueryTextBox.Text.Insert(caretIndex, text);
            SqlQueryTextBox.CaretIndex = caretIndex + text.Length;
            SqlQueryTextBox.Focus();
        }

        /// <summary>
        /// Test the query
        /// </summary>
        private async void OnTestQueryClicked(object sender, RoutedEventArgs e)
        {
            var query = SqlQueryTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(query))
            {
                QueryStatusLabel.Text = "Please enter a SQL query.";
                QueryStatusLabel.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                return;
            }

            // Validate it's a SELECT query
            if (!query.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                QueryStatusLabel.Text = "Query must be a SELECT statement.";
                QueryStatusLabel.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                return;
            }

            // Check for dangerous keywords
            var upperQuery = query.ToUpperInvariant();
            // The keywords are matched as whole words, whatever follows them, so a column such as
            // LAST_UPDATE or LASTUPDATE is not taken for one.
            if (Regex.IsMatch(upperQuery,
                @"\b(INSERT|UPDATE|DELETE|DROP|TRUNCATE|ALTER|CREATE|EXEC|EXECUTE)\b"))
            {
                QueryStatusLabel.Text = "Only SELECT queries are allowed.";
                QueryStatusLabel.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                return;
            }

            // Use Query stays disabled until a test succeeds, so the columns in the result always
            // come from the most recent test.
            BtnTestQuery.IsEnabled = false;
            BtnUseQuery.IsEnabled = false;
            QueryStatusLabel.Text = "Testing query...";
            QueryStatusLabel.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");

            try
            {
                // Append TOP/LIMIT 1 to the query for safety
                var testQuery = WrapWithLimit(query);

                IReadOnlyList<string> columns;

                switch (_databaseType)
                {
                    case SqlEditorDatabaseType.PostgreSql:
                        using (var pgDataSource = new PostgresDataSource(_connectionString, null))
                        {
                            await pgDataSource.ConnectAsync();
                            var result = await pgDataSource.TestQueryAsync(testQuery);
                            columns = result.Columns;
                            await pgDataSource.DisconnectAsync();
                        }
                        break;

                    case SqlEditorDatabaseType.Access:
                        using (var accessDataSource = new AccessDataSource(DataSourceOf(_connectionString), null))
                        {
                            await accessDataSource.ConnectAsync();
                            var result = await accessDataSource.TestQueryAsync(testQuery);
                            columns = result.Columns;
                            await accessDataSource.DisconnectAsync();
                        }
                        break;

                    case SqlEditorDatabaseType.MySql:
                        using (var mySqlDataSource = new MySqlDataSource(_connectionString, null))
                        {
                            await mySqlDataSource.ConnectAsync();
                            var result = await mySqlDataSource.TestQueryAsync(testQuery);
                            columns = result.Columns;
                            await mySqlDataSource.DisconnectAsync();
                        }
                        break;

                    case SqlEditorDatabaseType.Sqlite:
                        using (var sqliteDataSource = new SqliteDataSource(DataSourceOf(_connectionString), null))
                        {
                            await sqliteDataSource.ConnectAsync();
                            var result = await sqliteDataSource.TestQueryAsync(testQuery);
                            columns = result.Columns;
                            await sqliteDataSource.DisconnectAsync();
                        }
                        break;

                    case SqlEditorDatabaseType.Odbc:
                        using (var odbcDataSource = new OdbcDataSource(_connectionString, null))
                        {
                            await odbcDataSource.ConnectAsync();
                            var result = await odbcDataSource.TestQueryAsync(testQuery);
                            columns = result.Columns;
                            await odbcDataSource.DisconnectAsync();
                        }
                        break;

                    // Any type without its own case, including SqlServer, uses the SQL Server data
                    // source.
                    default: // SqlServer
                        using (var sqlDataSource = new SqlServerDataSource(_connectionString, null))
                        {
                            await sqlDataSource.ConnectAsync();
                            var result = await sqlDataSource.TestQueryAsync(testQuery);
                            columns = result.Columns;
                            await sqlDataSource.DisconnectAsync();
                        }
                        break;
                }

                if (columns.Count == 0)
                {
                    QueryStatusLabel.Text = "Query returned no columns. Please check your query.";
                    QueryStatusLabel.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");
                    // Returning here leaves Use Query disabled and keeps any columns from an
                    // earlier successful test.
                    return;
                }

                _columns = new List<string>(columns);
                // At most five names are listed, with "..." added after the fifth. For example, 7
                // columns show "Found 7 column(s): a, b, c, d, e...".
                QueryStatusLabel.Text = $"Query valid! Found {columns.Count} column(s): {string.Join(", ", columns.Take(5))}{(columns.Count > 5 ? "..." : "")}";
                QueryStatusLabel.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");

                BtnUseQuery.IsEnabled = true;
            }
            catch (Exception ex)
            {
                QueryStatusLabel.Text = $"Query error: {ex.Message}";
                QueryStatusLabel.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                // On failure the columns are cleared and Use Query stays disabled, so a failed
                // test can never be accepted.
                _columns.Clear();
            }
            finally
            {
                BtnTestQuery.IsEnabled = true;
            }
        }

        /// <summary>
        /// Wrap query with TOP/LIMIT based on database type
        /// </summary>
        private string WrapWithLimit(string query)
        {
            if (_databaseType == SqlEditorDatabaseType.PostgreSql ||
                _databaseType == SqlEditorDatabaseType.MySql ||
                _databaseType == SqlEditorDatabaseType.Sqlite)
            {
                // Check if LIMIT already exists
                if (query.Contains("LIMIT ", StringComparison.OrdinalIgnoreCase))
                {
                    return query;
                }
                // Insert LIMIT 1 at the end
                return query.TrimEnd().TrimEnd(';') + " LIMIT 1";
            }
            else
            {
                // Check if TOP already exists
                if (query.Contains("TOP ", StringComparison.OrdinalIgnoreCase))
                {
                    return query;
                }
                // Insert TOP 1 after SELECT
                var selectIndex = query.IndexOf("SELECT", StringComparison.OrdinalIgnoreCase);
                if (selectIndex >= 0)
                {
                    // This gives "SELECT TOP 1 ..." for server, file and driver types alike,
                    // because every type that is not in the LIMIT group falls into this branch.
                    // TOP follows DISTINCT, as in "SELECT DISTINCT TOP 1 ...".
                    var distinct = Regex.Match(query[(selectIndex + 6)..], @"^\s+DISTINCT\b", RegexOptions.IgnoreCase);
                    return query.Insert(selectIndex + 6 + (distinct.Success ? distinct.Length : 0), " TOP 1");
                }
                // This return is not reachable from the test handler, which already requires the
                // query to start with SELECT.
                return query;
            }
        }

        /// <summary>
        /// Clear the editor
        /// </summary>
        private void OnClearClicked(object sender, RoutedEventArgs e)
        {
            SqlQueryTextBox.Text = "SELECT * FROM ";
            SqlQueryTextBox.CaretIndex = SqlQueryTextBox.Text.Length;
            SqlQueryTextBox.Focus();
            QueryStatusLabel.Text = "";
            // Clearing resets the editor to the initial state and requires a new test before the
            // query can be used.
            BtnUseQuery.IsEnabled = false;
            _columns.Clear();
        }

        /// <summary>
        /// Cancel and close
        /// </summary>
        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            QueryConfirmed = false;
            // Setting DialogResult only works when the window was shown with ShowDialog.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Confirm and close
        /// </summary>
        private void OnUseQueryClicked(object sender, RoutedEventArgs e)
        {
            QueryConfirmed = true;
            DialogResult = true;
            Close();
        }
    }
}
