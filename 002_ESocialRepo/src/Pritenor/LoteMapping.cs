/*
 * Maps Lote onto the Lote table. It stores the batch's reference period, entity, tasks, response
 * details and certificate ids as plain columns. The derived status flags and the child collections
 * are excluded, so EF Core persists only the scalar batch header.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using ESocial.Domain.Models;

namespace ESocial.Repo.Pritenor
{
    public class LoteMapping : IEntityTypeConfiguration<Lote>
    {
        public void Configure(EntityTypeBuilder<Lote> builder)
        {
            builder.ToTable("Lote");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("Id_Lote");
            builder.Property(x => x.Exercicio).HasColumnName("Nr_Exercicio");
            builder.Property(x => x.MesRef).HasColumnName("Nr_MesRef");
            builder.Property(x => x.Entidade).HasColumnName("Id_Entidade");
            builder.Property(x => x.TarefaRemessa).HasColumnName("Id_TarefaRemessa");
            builder.Property(x => x.TarefaTransmissao).HasColumnName("Id_TarefaTransmissao");
            
            builder.Property(x => x.Evento).HasColumnName("Id_Evento");
            builder.Property(x => x.CodResposta).HasColumnName("Cd_CodResposta");
            builder.Property(x => x.DescricaoResposta).HasColumnName("Ds_Resposta");
            builder.Property(x => x.Status).HasColumnName("Tp_Status");           
            builder.Property(x => x.Recepcao).HasColumnName("Dt_Recepcao");
            builder.Property(x => x.VersaoAppRecepcao).HasColumnName("Ds_VersaoAppRecepcao");
            builder.Property(x => x.ProtocoloEnvio).HasColumnName("Ds_ProtocoloEnvio");
            // Both certificate ids are ordinary scalar columns rather than navigations, so no
            // relationship to Certificate is configured and nothing enforces that the ids exist.
            builder.Property(x => x.SendCertificate).HasColumnName("ID_SENDCERTIFICATE");
            builder.Property(x => x.ReceiveCertificate).HasColumnName("ID_RECEIVECERTIFICATE");
            
            builder.Property(x => x.TipoInscricao).HasColumnName("TP_INSCRICAO");
            builder.Property(x => x.Inscricao).HasColumnName("NR_INSCRICAO");

            // These Is* flags are excluded so EF Core neither expects matching columns nor tries
            // to write them on save.
            builder.Ignore(x => x.IsAguardandoProcessamento);
            builder.Ignore(x => x.IsProcessado);
            builder.Ignore(x => x.IsNaoProcessadoIndisponibilidade);
            builder.Ignore(x => x.IsRejeitado);
            builder.Ignore(x => x.IsArmazenado);
            builder.Ignore(x => x.IsParcialmenteArmazenado);
            builder.Ignore(x => x.IsInconsistente);            
            // Itens, Protocolos and Ocorrencias stay outside the model, so queries on Lote never
            // fill them and saving a Lote never writes them.
            builder.Ignore(x => x.Itens);
            builder.Ignore(x => x.Protocolos);
            builder.Ignore(x => x.Ocorrencias);
            
        }
    }
}
