/*
 * Configures how EF Core stores Tarefa: the Tarefa table, Id as key, an explicit column name for
 * each persisted property, and a set of properties left out of the model. Property names and
 * column names differ throughout, so a rename on either side needs the matching string changed
 * here.
 */
using ESocial.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ESocial.Repo.Pritenor
{
    public class TarefaMapping : IEntityTypeConfiguration<Tarefa>
    {
         public void Configure(EntityTypeBuilder<Tarefa> builder)
        {
            builder.ToTable("Tarefa");

            // Id is the primary key, stored in Id_Tarefa; EF Core uses it to identify tracked
            // instances.
            builder.HasKey(x => x.Id);

            builder.Property(x => x.Id)
               .HasColumnName("Id_Tarefa");

            builder.Property(x => x.Exercicio)
               .HasColumnName("Nr_Exercicio");

            builder.Property(x => x.Entidade)
               .HasColumnName("Id_Entidade");

            builder.Property(x => x.TarefaPai)
               .HasColumnName("Id_TarefaPai");

            builder.Property(x => x.Sequencia)
               .HasColumnName("Nr_Sequencia");

            builder.Property(x => x.Evento)
               .HasColumnName("Id_Evento");

            builder.Property(x => x.Tipo)
               .HasColumnName("Tp_Tarefa");

            builder.Property(x => x.Status)
              .HasColumnName("Tp_Status");

            builder.Property(x => x.MesRef)
               .HasColumnName("Nr_MesRef");

            builder.Property(x => x.AnoRef)
               .HasColumnName("Nr_AnoRef");

            builder.Property(x => x.Data)
            .HasColumnName("Dt_Data");

            builder.Property(x => x.ESocialTipoOperacao)
              .HasColumnName("Nr_ESocialTipoOperacao");

            builder.Property(x => x.ESocialNumLogInicial)
              .HasColumnName("Nr_ESocialNumLogInicial");

            builder.Property(x => x.ESocialNumLogFinal)
              .HasColumnName("Nr_ESocialNumLogFinal");

            builder.Property(x => x.Log)
             .HasColumnName("Ds_Log");

            // The column name is singular while the property is plural; the string must match the
            // database exactly.
            builder.Property(x => x.TotalInstancias)
              .HasColumnName("Nr_TotalInstancia");

            // Ignored members get no column, so EF Core never reads or writes them and queries
            // cannot translate them; their values come only from the class itself.
            builder.Ignore(x => x.IsPrincipal);

            builder.Ignore(x => x.IsPrevisao);

            builder.Ignore(x => x.IsRemessa);

            builder.Ignore(x => x.IsTransmissao);

            builder.Ignore(x => x.IsPermiteColetar);

            builder.Ignore(x => x.IsPermiteRemessa);

            builder.Ignore(x => x.IsPermiteTransmissao);

            builder.Ignore(x => x.IsAguardando);

            builder.Ignore(x => x.IsProcessado);

            builder.Ignore(x => x.IsComprometida);

            builder.Ignore(x => x.IsDescartado);

            builder.Ignore(x => x.IsErro);

            builder.Ignore(x => x.IsPublicada);

            builder.Ignore(x => x.IsPermiteDescarte);

            // DataRef and Referencia are ignored as well, so they are not loaded from any column.
            builder.Ignore(x => x.DataRef);

            builder.Ignore(x => x.Referencia);
        }
    }
}
