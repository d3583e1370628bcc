/*
 * Supplies the entidades from the database ordered by Codigo. They are loaded on first access
 * through the interface property, and the cached list is reused for the life of the service
 * instance.
 */
using ESocial.Domain.Models;
using System.Collections.Generic;
using System.Linq;

namespace ESocial.Services
{
    public class EntidadeService : ESocial.Domain.Services.IEntidadeService
    {
        private readonly Repo.Pritenor.PritenorDbContext _context;
        private IList<Entidade> Entidades;

        public EntidadeService(Repo.Pritenor.PritenorDbContext context)
        {
            _context = context;
        }

        IEnumerable<Entidade> ESocial.Domain.Services.IEntidadeService.Entidades
        {
            get
            {
                // A null field means the list has not been loaded yet. An empty result is also
                // cached, so it is not queried again.
                if (Entidades == null)
                {
                    CarregarEntidades();
                }
                return Entidades;
            }
        }

        private void CarregarEntidades()
        {
            Entidades = _context.Entidade.OrderBy(e => e.Codigo).ToList();
        }
    }
}
