/*
 * Certificate contract: All lists descriptors, and Get turns one into the X509Certificate2 that
 * SignXML needs. RegistrarUtil and UltCertificadoUsado record and read the last certificate used
 * for an entity code.
 */
using ESocial.Domain.Models;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace ESocial.Domain.Services {
    public interface ICertificateService {
        IEnumerable<Certificate> All();

        X509Certificate2 Get(Certificate certificate);

        string SignXML(string xml, X509Certificate2 certificate);

        void RegistrarUtil(Certificate certificate, int entidade);

        Certificate UltCertificadoUsado(int entidade);
    }
}
