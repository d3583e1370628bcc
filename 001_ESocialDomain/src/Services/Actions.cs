/*
 * Progress callbacks whose ref abort flag lets a handler pass a stop request back to its caller.
 */
using ESocial.Domain.Models;

namespace ESocial.Domain.Services {
    public delegate void EnviarAction(string message, ref bool abort);

    public delegate void GerarRemessaAction(string message, ref bool abort);
}
