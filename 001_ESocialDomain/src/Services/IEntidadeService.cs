/*
 * Exposes the Entidade items through a read-only enumerable property.
 */
using System.Collections.Generic;

using ESocial.Domain.Models;

namespace ESocial.Domain.Services
{
    public interface IEntidadeService
    {
        IEnumerable<Entidade> Entidades { get; }
    }
}
