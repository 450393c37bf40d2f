/*
 * Base for running Dapper queries, where each call takes a fresh connection from the abstract
 * newConnection and disposes it when the call ends. Exceptions are printed to the console and
 * swallowed. RepositoryFirebird supplies Firebird connections built from its stored string.
 */
using Dapper;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Dalnolia.Services.ProCollec.PercPacman.Worker.Repository
{
    public abstract class RepositoryData
    {
        public List<T> CarregarTodos<T>(string sql, object param = null)
        {
            using (IDbConnection conn = newConnection)
            {
                try
                {
                    // Dapper opens the closed connection itself, and ToList reads all rows before
                    // the connection is disposed.
                    return conn.Query<T>(sql, param).ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    // Callers get null, not an empty list, when a query fails.
                    return null;
                }
            }
        }

        public void ExecuteQuery(string sql, object param = null)
        {
            using (IDbConnection conn = newConnection)
            {
                try
                {
                    // Failures are only logged, so the caller continues without knowing the
                    // statement did not run.
                    conn.Query(sql, param);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{sql} {param} {ex}");
                }
            }
        }

        public abstract IDbConnection newConnection { get; }
    }

    public class RepositoryFirebird : RepositoryData
    {
        private readonly string _connectionString;

        public RepositoryFirebird(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Each access builds a new, unopened connection, so every method call gets its own.
        /// </summary>
        public override IDbConnection newConnection => new FbConnection(_connectionString);
    }
}
