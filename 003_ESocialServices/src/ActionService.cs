/*
 * Fans out each ActionMessage passed to Do to every watcher registered through Listen, calling
 * them synchronously in registration order.
 */
using ESocial.Domain.Models;
using System;
using System.Collections.Generic;
using ESocial.Domain.Services;

namespace ESocial.Services
{
    public class ActionService : IActionService
    {
        public List<Action<ActionMessage>> Watchers { get; set; } = new List<Action<ActionMessage>>();
        public void Do(ActionMessage message)
        {
            // A watcher that throws stops the later watchers from running for that message.
            Watchers.ForEach(watcher => { watcher(message); });
        }

        public void Listen(Action<ActionMessage> watcher)
        {
            Watchers.Add(watcher);
        }
    }
}
