/*
 * Maps Instancia as keyless in EF Core, so it can be queried but is never tracked or saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using ESocial.Domain.Models;


namespace ESocial.Repo.Pritenor
{
    public class InstanciaMapping : IEntityTypeConfiguration<Instancia>
    {
        public void Configure(EntityTypeBuilder<Instancia> builder)
        {
            builder.HasNoKey();
        }
    }
}
