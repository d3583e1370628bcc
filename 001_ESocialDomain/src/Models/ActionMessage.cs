/*
 * Message handled by IActionService, carrying raw argument text and a delegated flag.
 */
namespace ESocial.Domain.Models {
    public class ActionMessage {
        public bool Delegated { get; set; }
        public string RawArgs { get; set; }
    }
}
