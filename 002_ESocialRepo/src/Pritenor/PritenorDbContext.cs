/*
 * Exposes the repository's entity sets through an Entity Framework Core context bound to SQL
 * Server. The constructor keeps a local configuration service. OnConfiguring reads the connection
 * string from that service each time a context instance is configured, so the database target
 * comes from it rather than only from the injected options. OnModelCreating then applies the
 * per-entity mapping classes, which set the tables, columns and keys and the link between
 * certificates and task instances.
 */
using ESocial.Domain.Models;
using ESocial.Domain.Services;

using Microsoft.EntityFrameworkCore;

namespace ESocial.Repo.Pritenor
{
    public class PritenorDbContext : DbContext
    {
        public PritenorDbContext(ILocalConfigService localConfigService, DbContextOptions<PritenorDbContext> options) : base(options)
        {
            _localConfigService = localConfigService;
        }

        public DbSet<InstanciaTarefa> InstanciaTarefa { get; set; }
        public DbSet<Certificate> Certificates { get; set; }
        public DbSet<Entidade> Entidade { get; set; }
        public DbSet<Tarefa> Tarefa { get; set; }
        public DbSet<Lote> Lote { get; set; }
        public DbSet<ItemLote> ItensLote { get; set; }
        public DbSet<MaxLote> MaxLote { get; set; }
        public DbSet<Instancia> Instancia { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {

            optionsBuilder.UseSqlServer(_localConfigService.GetData().ConnectionString, options => {
                // CommandTimeout is in seconds, so int.MaxValue effectively lets every command run
                // without a client-side timeout.
                options.CommandTimeout(int.MaxValue);
            });

        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Cria um custom mapping
            modelBuilder.ApplyConfiguration(new InstanciaTarefaMapping());
            modelBuilder.ApplyConfiguration(new CertificateMapping());
            modelBuilder.ApplyConfiguration(new EntidadeMapping());

            // Cria um custom mapping
            modelBuilder.ApplyConfiguration(new InstanciaTarefaMapping());
            modelBuilder.ApplyConfiguration(new LoteMapping());
            modelBuilder.ApplyConfiguration(new TarefaMapping());
            modelBuilder.ApplyConfiguration(new ItemLoteMapping());
            modelBuilder.ApplyConfiguration(new MaxLoteMapping());
            modelBuilder.ApplyConfiguration(new InstanciaMapping());

            // The base call comes after the mapping classes have been applied.
            base.OnModelCreating(modelBuilder);

        }

        /// <summary>
        /// Set once in the constructor and read in OnConfiguring, which runs when the context is
        /// first used.
        /// </summary>
        private readonly ILocalConfigService _localConfigService;

    }
}
