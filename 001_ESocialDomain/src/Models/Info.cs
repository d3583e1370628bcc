/*
 * Two minimum-version strings, one for the signer and one for messages.
 */
namespace ESocial.Domain.Models {
    public class Info {
        public string VersaoMinAssinador { get; set; }
        public string VersaoMinMsg { get; set; }
    }
}
