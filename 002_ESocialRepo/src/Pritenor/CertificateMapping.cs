/*
 * Maps the Certificate entity onto the TB_Certificate table through Entity Framework Core. It
 * gives each property a column name and, for most, a length limit and a required flag. It also
 * declares the one-to-many link from a certificate to the InstanciaTarefa rows whose
 * SignCertificate points at it.
 */
using System.Security.Cryptography.X509Certificates;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using ESocial.Domain.Models;


namespace ESocial.Repo.Pritenor
{
    public class CertificateMapping : IEntityTypeConfiguration<Certificate>
    {
        public void Configure(EntityTypeBuilder<Certificate> builder)
        {
            builder.ToTable("TB_Certificate");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("ID_CERTIFICATE");
            builder.Property(x => x.HostName).HasColumnName("DS_HOSTNAME").HasMaxLength(60).IsRequired();
            builder.Property(x => x.UserName).HasColumnName("DS_USERNAME").HasMaxLength(60).IsRequired();
            builder.Property(x => x.Label).HasColumnName("DS_LABEL").HasMaxLength(250).IsRequired();
            builder.Property(x => x.Kind).HasColumnName("IN_KIND").IsRequired();
            builder.Property(x => x.Location).HasColumnName("IN_LOCATION").IsRequired();
            builder.Property(x => x.ThumbPrint).HasColumnName("DS_THUMBPRINT").HasMaxLength(200).IsRequired();
            // This is the same relationship that InstanciaTarefaMapping declares from the other
            // side, where the ID_SIGNCERTIFICATE shadow foreign key is supplied.
            builder.HasMany(x => x.InstanciaTarefas).WithOne(x => x.SignCertificate);
            // Unlike the other columns this one is not marked required, so its nullability follows
            // the property's CLR type.
            builder.Property(x => x.Entidade).HasColumnName("NR_ENTIDADE");
        }
    }
}
