/*
 * Finishes a reactivation inside the caller's connection and transaction. One SQL batch checks for
 * conflicts, renames the source users, reopens the source company, releases the stage row, and
 * marks the request concluded with a history entry. Unlock statements then set the block rows to
 * released in both the source and production databases. Every THROW aborts the batch, so the
 * caller's transaction is expected to roll all of it back.
 */
using System;
using System.Data.SqlClient;
using Newtonsoft.Json;

namespace SyriVia.Services.Reactivation;

public static class LegacyReactivationCompletion
{
    public static void Execute(SqlConnection cn, SqlTransaction tx, LegacyReactivationSettings settings,
        Guid requestId, int company, string cnpj)
    {
        // Database names are spliced into the SQL text, so they go through Quote, while values go
        // through parameters.
        string source = LegacyReactivationSettings.Quote(settings.SourceDb);
        // The login conflict check runs before the rename, so appending " - migrada" cannot
        // produce a login another user already holds. Each @@ROWCOUNT check demands exactly one
        // row. A company already migrated, a CNPJ that no longer matches, unfinished stages, or a
        // request no longer EmProcessamento each stops the batch.
        using (SqlCommand command = LegacyReactivationRepository.Command(cn, tx, $@"
IF EXISTS(SELECT 1 FROM {source}.dbo.Users u JOIN {source}.dbo.Users otherUser
 ON LTRIM(RTRIM(otherUser.Login))=LTRIM(RTRIM(u.Login))+N' - migrada' AND otherUser.UserID<>u.UserID WHERE u.EmpresaID=@company)
 THROW 50000,N'Conflito de login no V1. Solicite conciliação.',1;
IF EXISTS(SELECT 1 FROM dbo.Empresas WHERE EmpresaID<>@company AND UPPER(REPLACE(REPLACE(REPLACE(REPLACE(CNPJ,'.',''),'/',''),'-',''),' ',''))=@cnpj)
 THROW 50000,N'CNPJ conflitante no destino. Solicite conciliação.',1;
UPDATE {source}.dbo.Users SET Login=LTRIM(RTRIM(Login))+N' - migrada' WHERE EmpresaID=@company AND Ativo=1 AND NULLIF(LTRIM(RTRIM(Login)),'') IS NOT NULL AND NULLIF(LTRIM(RTRIM(Senha)),'') IS NOT NULL;
UPDATE {source}.dbo.Empresas SET Cencelada=0,CenceladaData=NULL,Migrado=1 WHERE EmpresaID=@company AND Cencelada=1 AND ISNULL(Migrado,0)=0
 AND UPPER(REPLACE(REPLACE(REPLACE(REPLACE(CNPJ,'.',''),'/',''),'-',''),' ',''))=@cnpj;
IF @@ROWCOUNT<>1 THROW 50000,N'Origem alterada durante a reativação. Solicite conciliação.',1;
UPDATE dbo.ReativacaoV1Etapas SET Liberado=1 WHERE RequestID=@id AND BancoConcluido=1 AND ArquivosConcluidos=1 AND Validado=1;
IF @@ROWCOUNT<>1 THROW 50000,N'Etapas obrigatórias não concluídas.',1;
UPDATE dbo.SolicitacoesReativacaoV1 SET Estado='Concluida',Etapa=N'Reativação concluída',ConcluidoEm=SYSUTCDATETIME(),AtualizadoEm=SYSUTCDATETIME(),UltimoErro=NULL
 WHERE RequestID=@id AND Estado='EmProcessamento';
IF @@ROWCOUNT<>1 THROW 50000,N'Estado da solicitação alterado.',1;
INSERT dbo.ReativacaoV1Historico(RequestID,Ambiente,Etapa,Estado) VALUES(@id,DB_NAME(),N'Reativação concluída','Concluida');",
            ("@company", company), ("@id", requestId), ("@cnpj", cnpj)))
            command.ExecuteNonQuery();

        // Runs only after the batch succeeded and uses the same transaction, so releasing the
        // blocks in both databases commits or rolls back together with the completion.
        foreach (string database in new[] { settings.SourceDb, settings.ProductionDb })
            using (SqlCommand unlock = LegacyReactivationRepository.Command(cn, tx,
                "UPDATE " + LegacyReactivationSettings.Quote(database) + ".dbo.ReativacaoV1Bloqueios SET Liberado=1 WHERE RequestID=@id",
                ("@id", requestId)))
                unlock.ExecuteNonQuery();
    }
}
