/*
 * Configures ItemLote as a keyless entity, so EF Core can read it from queries but never tracks or
 * saves it, and keeps Status and DEL_XMLEvento out of the model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using ESocial.Domain.Models;


namespace ESocial.Repo.Pritenor
{
    public class ItemLoteMapping : IEntityTypeConfiguration<ItemLote>
    {
        public void Configure(EntityTypeBuilder<ItemLote> builder)
        {
            builder.HasNoKey();
            builder.Ignore(x => x.Status);
            builder.Ignore(x => x.DEL_XMLEvento);
        }
    }
}
