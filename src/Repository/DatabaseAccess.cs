/*
 * Reads the first and last execution dates of completed sectors and, for one sector-completion
 * code, sums the Pacman route distance, writes the total and burned values back to
 * SETORES_CUMPRIMENTO, and returns them. Every query goes through the RepositoryFirebird held in
 * _repoFirebird, which opens a new connection per call. The date methods fall back to fixed
 * defaults when no rows come back.
 */
using System;
using System.Collections.Generic;

namespace Dalnolia.Services.ProCollec.PercPacman.Worker.Repository
{
    public class DatabaseAccess
    {
        private RepositoryFirebird _repoFirebird;

        public DatabaseAccess(string connectionStringFirebird)
        {
            _repoFirebird = new RepositoryFirebird(connectionStringFirebird);
        }

        public DateTime BuscaPrimeiroSetor()
        {
            DateTime primeiraData = new DateTime(1990, 1, 1);

            // If the query fails, CarregarTodos returns null, so the null check keeps the
            // 1990-01-01 default, which is the same sentinel Program compares against.
            var primeiro = _repoFirebird.CarregarTodos<dynamic>("SELECT FIRST 1 * FROM SETORES_REALIZADOS ORDER BY DATA_EXECUCAO");

            if (primeiro != null && primeiro.Count > 0)
                primeiraData = primeiro[0].DATA_EXECUCAO;

            return primeiraData;
        }

        public DateTime BuscaUltimoSetor()
        {
            // With an empty SETORES_REALIZADOS table, today's date is returned.
            DateTime ultimaData = DateTime.Now.Date;

            var ultimo = _repoFirebird.CarregarTodos<dynamic>("SELECT FIRST 1 * FROM SETORES_REALIZADOS ORDER BY DATA_EXECUCAO DESC");

            if (ultimo.Count > 0)
                ultimaData = ultimo[0].DATA_EXECUCAO;

            return ultimaData;
        }

        public dynamic CarregarTotalSetor(int codigoSetorCumprimento)
        {
            // The zero-valued fallback is returned only when the query fails or gives no row, and
            // in that case no update is made.
            dynamic totalSetor = new { PERCURSO_QUEIMADO = 0, PERCURSO_TOTAL = 0};

            // Only joined stretches with CUMPRIDO = 'T' add their distance to PERCURSO_QUEIMADO.
            // For example, stretches of 100 and 50 with only the first done give 150 total and 100
            // burned.
            List<dynamic> consulta = _repoFirebird.CarregarTodos<dynamic>(@"SELECT SUM(COALESCE(srt.DISTANCIA, 0)) PERCURSO_TOTAL, SUM(COALESCE(IIF(scp.CUMPRIDO = 'T', srt.DISTANCIA, 0), 0)) PERCURSO_QUEIMADO FROM SETORES_CUMPRIMENTO_PACMAN scp
                                                               JOIN SETORES_ROTAS_PACMAN srp ON srp.CODIGO = scp.CODIGOPACMAN
                                                               LEFT JOIN SETORES_ROTAS_TRECHOS srt ON srt.CODIGO = srp.CODIGOTRECHO
                                                               WHERE scp.CODIGOCUMPRIMENTO = @CODIGOCUMPRIMENTO",
                                               new { CODIGOCUMPRIMENTO = codigoSetorCumprimento });

            if (consulta != null && consulta.Count > 0)
            {
                totalSetor = consulta[0];

                // SUM over no matching rows yields null, so ?? 0 writes zeros instead, while the
                // returned row still carries the nulls.
                double total = totalSetor.PERCURSO_TOTAL ?? 0, queimado = totalSetor.PERCURSO_QUEIMADO ?? 0;

                _repoFirebird.ExecuteQuery(@"UPDATE SETORES_CUMPRIMENTO SET PERCURSO_PACMAN_TOTAL = @PERCURSO_PACMAN_TOTAL, 
                                                                            PERCURSO_PACMAN_QUEIMADO = @PERCURSO_PACMAN_QUEIMADO
                                             WHERE CODIGO = @CODIGO",
                                           new
                                           {
                                               CODIGO = codigoSetorCumprimento,
                                               PERCURSO_PACMAN_TOTAL = total,
                                               PERCURSO_PACMAN_QUEIMADO = queimado
                                           });
            }

            return totalSetor;
        }

        public List<dynamic> SetoresRealizados(DateTime ultimaData)
        {
            List<dynamic> setores = new List<dynamic>();

            // Rows without a sector or completion code are filtered out here, so every returned
            // item has the CODIGO_SETORES_CUMPRIMENTO that the caller reads.
            List<dynamic> consulta = _repoFirebird.CarregarTodos<dynamic>(@"SELECT * FROM SETORES_REALIZADOS 
                                                               WHERE DATA_EXECUCAO = @DATA_EXECUCAO AND CODIGOSETOR IS NOT NULL 
                                                               AND CODIGO_SETORES_CUMPRIMENTO IS NOT NULL",
                                               new { DATA_EXECUCAO = ultimaData });

            // On a failed query the result stays an empty list, so callers can iterate it without
            // a null check.
            if (consulta != null)
                setores = consulta;

            return setores;
        }
    }
}
