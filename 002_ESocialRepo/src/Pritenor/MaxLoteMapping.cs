/*
 * Registers MaxLote as a keyless entity with conventional names, so it is read-only to EF Core.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using ESocial.Domain.Models;


namespace ESocial.Repo.Pritenor
{
    public class MaxLoteMapping : IEntityTypeConfiguration<MaxLote>
    {
        public void Configure(EntityTypeBuilder<MaxLote> builder)
        {
            builder.HasNoKey();            
        }
    }
}
