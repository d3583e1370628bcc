/*
 * Maps the Entidade entity onto VW_Entidade, keyed by Codigo. It names each column explicitly, and
 * NrInscricao is the one property whose column name differs from it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using ESocial.Domain.Models;


namespace ESocial.Repo.Pritenor
{
    public class EntidadeMapping : IEntityTypeConfiguration<Entidade>
    {
        public void Configure(EntityTypeBuilder<Entidade> builder)
        {
            builder.ToTable("VW_Entidade");
            // EF Core tracks Entidade rows by Codigo, so two source rows with the same codigo
            // would clash in the change tracker.
            builder.HasKey(x => x.Codigo);
            builder.Property(x => x.Codigo).HasColumnName("codigo");
            builder.Property(x => x.Sigla).HasColumnName("Sigla");
            builder.Property(x => x.RazaoSocial).HasColumnName("RazaoSocial");
            builder.Property(x => x.TipoInscricao).HasColumnName("TipoInscricao");
            builder.Property(x => x.NaturezaJuridica).HasColumnName("NaturezaJuridica");
            builder.Property(x => x.EntidadeTransmissora).HasColumnName("EntidadeTransmissora");
            builder.Property(x => x.NrInscricao).HasColumnName("Inscricao");

        }
    }
}
