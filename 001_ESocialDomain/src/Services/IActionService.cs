/*
 * Contract to issue an ActionMessage with Do and to register a callback for incoming ones with
 * Listen.
 */
using ESocial.Domain.Models;
using System;

namespace ESocial.Domain.Services {
    public interface IActionService {
        void Do(ActionMessage message);

        void Listen(Action<ActionMessage> watcher);
    }
}
