/*
 * Declares Enviar and Consultar, each taking an entity, an exercise, an event and an optional
 * EnviarAction callback.
 */
namespace ESocial.Domain.Services
{
    public interface ITransmissaoService
    {
        void Enviar(int entidade, int exercicio, string evento, EnviarAction onAction = null);
        void Consultar(int entidade, int exercicio, string evento, EnviarAction onAction = null);
    }
}
