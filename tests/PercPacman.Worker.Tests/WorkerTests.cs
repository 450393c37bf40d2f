/*
 * Integration tests that start the built worker DLL with dotnet and check what it writes to a
 * Firebird database. Each test instance gets its own database, built from the schema script in the
 * constructor, and its own temp folder, and Dispose removes both. Because xUnit creates a new
 * instance for every test, tests never share rows. A test seeds tables with Insert, writes a
 * settings file and runs the worker through RunWorker, then checks the exit code, the totals read
 * by Totals and the UltimaData the worker leaves in the settings file.
 */
using System.Diagnostics;
using Dapper;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalnolia.Services.ProCollec.PercPacman.Worker.Tests
{
    /// <summary>
    /// Runs the built worker as a process against a database of its own, made from src/schema.sql
    /// on the local Firebird server that setup.sh brings up.
    /// </summary>
    public sealed class WorkerTests : IDisposable
    {
        /// <summary>
        /// The worker runs in this folder, and the settings file written here is also where the
        /// saved UltimaData is read back.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("percpacman").FullName;
        private readonly string _connectionString;

        public WorkerTests()
        {
            var settings = JObject.Parse(File.ReadAllText(Repo("src/appSettings.json")));
            // Keeps the server and credentials from the repository settings but points Database at
            // a new .fdb file with a GUID name.
            _connectionString = new FbConnectionStringBuilder((string)settings["appSettings"]["ConnectionStringFirebird"])
            {
                Database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fdb")
            }.ToString();
            FbConnection.CreateDatabase(_connectionString);
            using var conn = new FbConnection(_connectionString);
            // Splits the schema on every semicolon and drops blank pieces, so each statement runs
            // as its own command.
            foreach (var statement in File.ReadAllText(Repo("src/schema.sql")).Split(';').Where(s => !string.IsNullOrWhiteSpace(s)))
                conn.Execute(statement);
        }

        public void Dispose()
        {
            // Clears pooled connections so that no open attachment stops the drop.
            FbConnection.ClearAllPools();
            FbConnection.DropDatabase(_connectionString);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void WritesPacmanTotalsOfEachExecutedSectorDayByDay()
        {
            // Sector 100 links pacman 10 (route 1, 120) and 11 (route 2, 80): total 120+80=200,
            // burned only the "T" link, 120; sector 101 has only pacman 10, giving 120 and 120.
            Insert("SETORES_ROTAS_TRECHOS", [1, 120.0], [2, 80.0]);
            Insert("SETORES_ROTAS_PACMAN", [10, 1], [11, 2]);
            Insert("SETORES_CUMPRIMENTO", [100, null, null], [101, null, null]);
            Insert("SETORES_CUMPRIMENTO_PACMAN", [100, 10, "T"], [100, 11, "F"], [101, 10, "T"]);
            Insert("SETORES_REALIZADOS", [new DateTime(2026, 3, 1), 5, 7, 100], [new DateTime(2026, 3, 3), 6, 8, 101]);

            Assert.Equal(0, RunWorker("1990-01-01"));

            Assert.Equal([(100, 200.0, 120.0), (101, 120.0, 120.0)], Totals());
            // The last executed day is 2026-03-03, so the saved day is the next one.
            Assert.Equal("2026-03-04", SavedUltimaData());
        }

        [Fact]
        public void SkipsRowsWithoutSectorOrCumprimentoOrWhoseTotalsFailAndCountsMissingStretchesAsZero()
        {
            // The sum of sector 5's stretches overflows, so its totals query fails.
            Insert("SETORES_ROTAS_TRECHOS", [1, 1e308], [2, 1e308]);
            // Cumprimento 3 links only pacman 10, whose route is null, and cumprimento 4 has no
            // links, so both get 0; the rows with a null sector or null cumprimento leave
            // cumprimento 1 untouched.
            Insert("SETORES_ROTAS_PACMAN", [10, null], [11, 1], [12, 2]);
            Insert("SETORES_CUMPRIMENTO", [1, null, null], [3, null, null], [4, null, null], [5, null, null]);
            Insert("SETORES_CUMPRIMENTO_PACMAN", [3, 10, "T"], [5, 11, "T"], [5, 12, "T"]);
            var day = new DateTime(2026, 3, 1);
            Insert("SETORES_REALIZADOS", [day, 5, 7, 5], [day, null, 7, 1], [day, 2, 7, null], [day, 3, 7, 3], [day, 4, 7, 4]);

            Assert.Equal(0, RunWorker("1990-01-01"));

            Assert.Equal([(1, null, null), (3, 0.0, 0.0), (4, 0.0, 0.0), (5, null, null)], Totals());
        }

        [Fact]
        public void ResumesFromSavedDayLeavingEarlierDaysUntouchedAndNeverPastTheLastDay()
        {
            Insert("SETORES_CUMPRIMENTO", [1, null, null], [3, null, null]);
            Insert("SETORES_REALIZADOS", [new DateTime(2026, 3, 1), 1, 7, 1], [new DateTime(2026, 3, 3), 3, 7, 3]);

            // Starting at 2026-03-02 skips the 2026-03-01 row, so cumprimento 1 stays null.
            Assert.Equal(0, RunWorker("2026-03-02"));

            Assert.Equal([(1, null, null), (3, 0.0, 0.0)], Totals());

            // A run with every day done leaves the saved day for the days still to come.
            Assert.Equal(0, RunWorker("2026-03-04"));
            Assert.Equal("2026-03-04", SavedUltimaData());
        }

        [Fact]
        public void MissingSettingStopsAtStartupBeforeAnyWrite()
        {
            Insert("SETORES_CUMPRIMENTO", [1, null, null]);
            Insert("SETORES_REALIZADOS", [new DateTime(2026, 3, 1), 1, 7, 1]);

            // Removing TempoPausaRegistro must give a nonzero exit code and leave every total
            // null.
            Assert.NotEqual(0, RunWorker("1990-01-01", "TempoPausaRegistro"));

            Assert.Equal([(1, null, null)], Totals());
        }

        private int RunWorker(string ultimaData, string missingKey = null)
        {
            // Both pauses are 0 so each run finishes without waiting.
            var appSettings = new JObject
            {
                ["ConnectionStringFirebird"] = _connectionString,
                ["UltimaData"] = ultimaData,
                ["TempoPausaProcessamento"] = 0,
                ["TempoPausaRegistro"] = 0
            };
            if (missingKey != null)
                appSettings.Remove(missingKey);
            File.WriteAllText(Path.Combine(_folder, "appSettings.json"), new JObject { ["appSettings"] = appSettings }.ToString());

            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _folder };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PercPacman.Worker.dll"));
            using var worker = Process.Start(start);
            // No timeout: the test blocks until the worker exits.
            worker.WaitForExit();
            return worker.ExitCode;
        }

        private string SavedUltimaData() =>
            (string)JObject.Parse(File.ReadAllText(Path.Combine(_folder, "appSettings.json")))["appSettings"]["UltimaData"];

        private void Insert(string table, params object[][] rows)
        {
            using var conn = new FbConnection(_connectionString);
            foreach (var row in rows)
            {
                var parameters = new DynamicParameters();
                for (int i = 0; i < row.Length; i++)
                    parameters.Add("p" + i, row[i]);
                // Values bind positionally as @p0, @p1 and so on, so each row must list every
                // column in table order.
                conn.Execute($"INSERT INTO {table} VALUES ({string.Join(", ", row.Select((_, i) => "@p" + i))})", parameters);
            }
        }

        private List<(int, double?, double?)> Totals()
        {
            using var conn = new FbConnection(_connectionString);
            // Dapper fills the tuple by column position, so the SELECT order matches the tuple.
            return conn.Query<(int, double?, double?)>("SELECT CODIGO, PERCURSO_PACMAN_TOTAL, PERCURSO_PACMAN_QUEIMADO FROM SETORES_CUMPRIMENTO ORDER BY CODIGO").ToList();
        }

        private static string Repo(string path)
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs from the build output directory until the relative path exists; past the
            // root, Parent returns null and the loop throws.
            while (!File.Exists(Path.Combine(folder.FullName, path)))
                folder = folder.Parent;
            return Path.Combine(folder.FullName, path);
        }
    }
}
