/*
 * Maps InstanciaTarefa onto the InstanciaTarefa table with prefixed column names. It leaves
 * StatusTransmissao out of the model and gives SignAt a default. It also links each instance to
 * its signing certificate through a shadow foreign key, so Certificate.InstanciaTarefas and
 * SignCertificate describe one relationship.
 */
using ESocial.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using System;

namespace ESocial.Repo.Pritenor
{
    public class InstanciaTarefaMapping : IEntityTypeConfiguration<InstanciaTarefa>
    {
        public void Configure(EntityTypeBuilder<InstanciaTarefa> builder)
        {            
            builder.ToTable("InstanciaTarefa");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("Id_InstanciaTarefa");
            builder.Property(x => x.Tarefa).HasColumnName("Id_Tarefa");
            builder.Property(x => x.IdEvento).HasColumnName("Cd_IdEvento").HasMaxLength(40);
            builder.Property(x => x.Status).HasColumnName("Tp_Status");
            builder.Property(x => x.XML).HasColumnName("Bl_XML");
            builder.Property(x => x.SignedXML).HasColumnName("Bl_SIGNEDXML");
            builder.Property(x => x.XSDResult).HasColumnName("BL_VALIDACAO");
            builder.Property(x => x.ESocialIdArquivo).HasColumnName("Nr_ESocialIdArquivo");
            builder.Property(x => x.Log).HasColumnName("Ds_Log").HasMaxLength(1000);
            builder.Property(x => x.Evento).HasColumnName("Id_Evento");
            builder.Property(x => x.Situacao).HasColumnName("Situacao");

            // StatusTransmissao has no column, so it is never loaded from or saved to the
            // database.
            builder.Ignore(x => x.StatusTransmissao);

            // When SignAt still holds the CLR default, DateTime.MinValue, EF Core leaves it out of
            // the INSERT and lets the column default apply, which is that same value.
            builder.Property(x => x.SignAt).HasColumnName("DT_SIGNAT").HasDefaultValue(DateTime.MinValue);

            // The string overload creates a shadow property named ID_SIGNCERTIFICATE, so the
            // foreign key exists only in the model and not on the entity class.
            builder.HasOne(x => x.SignCertificate).WithMany(x => x.InstanciaTarefas).HasForeignKey("ID_SIGNCERTIFICATE");

            
            builder.Property(x => x.Entidade).HasColumnName("Id_Entidade");
            builder.Property(x => x.Exercicio).HasColumnName("Nr_AnoRef");
            builder.Property(x => x.MesRef).HasColumnName("Nr_MesRef");
            builder.Property(x => x.ProfileAlias).HasColumnName("DS_ProfileAlias");

            
        }
    }
}
