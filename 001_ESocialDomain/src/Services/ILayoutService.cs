/*
 * Loads a Layout either by Profile or by a cache flag, and gives the id string for a TipoEvento.
 */
using ESocial.Domain.Models;

namespace ESocial.Domain.Services
{
    public interface ILayoutService
    {
        Layout Get(Profile profile);
        string GetIdTipoEvento(TipoEvento tipoEvento);
        Layout Get(bool useCache = true);

    }
}
