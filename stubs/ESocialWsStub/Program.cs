// Stand-in for the Brazilian eSocial web services (WsEnviarLoteEventos, WsConsultarLoteEventos and the /info
// endpoint), used by tests and the example. It is NOT the real service: it keeps batches in memory, checks each
// event's XML signature and answers SOAP 1.1 replies computed from the request and its own state.
// Options (command line or environment): --pfx <path> (ESOCIAL_STUB_PFX), --pfx-password (ESOCIAL_STUB_PFX_PASSWORD), --port (ESOCIAL_STUB_PORT, default 443),
// --versao-min-assinador (ESOCIAL_STUB_VERSAO_MIN_ASSINADOR), --versao-min-msg (ESOCIAL_STUB_VERSAO_MIN_MSG).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Server.Kestrel.Https;

string? Opt(string name)
{
    for (int i = 0; i < args.Length; i++)
    {
        if (args[i].Equals($"--{name}", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) return args[i + 1];
    }
    var env = Environment.GetEnvironmentVariable("ESOCIAL_STUB_" + name.Replace('-', '_').ToUpperInvariant());
    return string.IsNullOrEmpty(env) ? null : env;
}
var pfx = Opt("pfx") ?? throw new ArgumentException("PFX path required: --pfx <file> or ESOCIAL_STUB_PFX");
var port = int.Parse(Opt("port") ?? "443");
var versaoMinAssinador = Opt("versao-min-assinador") ?? "1.0.0.0";
var versaoMinMsg = Opt("versao-min-msg") ?? "1.0.0.0";
var appVersion = typeof(Batch).Assembly.GetName().Version?.ToString() ?? "1.0.0.0";
var serverCert = X509CertificateLoader.LoadPkcs12FromFile(pfx, Opt("pfx-password"));

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(https =>
{
    https.ServerCertificate = serverCert;
    https.ClientCertificateMode = ClientCertificateMode.AllowCertificate; // callers use self-signed test certificates
    // Any client certificate, or none, is accepted here, whereas the real eSocial services require
    // the caller to authenticate with an ICP-Brasil digital certificate.
    https.ClientCertificateValidation = (_, _, _) => true;
})));
var app = builder.Build();

const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
const string EnvioNs = "http://www.esocial.gov.br/servicos/empregador/lote/eventos/envio/v1_1_0";
const string ConsultaNs = "http://www.esocial.gov.br/servicos/empregador/lote/eventos/envio/consulta/retornoProcessamento/v1_1_0";
XNamespace retEnvioNs = "http://www.esocial.gov.br/schema/lote/eventos/envio/retornoEnvio/v1_1_0";
XNamespace retProcNs = "http://www.esocial.gov.br/schema/lote/eventos/envio/retornoProcessamento/v1_3_0";
XNamespace retEvtNs = "http://www.esocial.gov.br/schema/evt/retornoEvento/v1_2_0";
var batches = new ConcurrentDictionary<string, Batch>();
long protocolSeq = 0, receiptSeq = 0, idSeq = 0;
string Now() => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz");

// Copies an element (e.g. ideEmpregador) of the request into the reply's namespace, without prefixes.
XElement Copy(XmlElement src, XNamespace ns) => new(ns + src.LocalName,
    src.Attributes.Cast<XmlAttribute>().Where(a => a.Prefix != "xmlns" && a.Name != "xmlns").Select(a => new XAttribute(a.LocalName, a.Value)),
    src.ChildNodes.OfType<XmlElement>().Any() ? src.ChildNodes.OfType<XmlElement>().Select(c => Copy(c, ns)) : (object)src.InnerText);
XElement CopyXml(string xml, XNamespace ns) { var d = new XmlDocument(); d.LoadXml(xml); return Copy(d.DocumentElement!, ns); }
XElement Status(XNamespace ns, int cd, string desc) => new(ns + "status", new XElement(ns + "cdResposta", cd), new XElement(ns + "descResposta", desc));
XElement Recepcao(XNamespace ns, Batch b) => new(ns + "dadosRecepcaoLote", new XElement(ns + "dhRecepcao", b.DhRecepcao),
    new XElement(ns + "versaoAplicativoRecepcao", appVersion), new XElement(ns + "protocoloEnvio", b.Protocolo));
XmlElement? Child(XmlNode? n, string local) => n?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == local);

XElement EnviarLote(XmlElement op, HttpContext ctx)
{
    var envio = Child(Child(Child(op, "loteEventos"), "eSocial"), "envioLoteEventos");
    var ideEmp = Child(envio, "ideEmpregador");
    var ideTrans = Child(envio, "ideTransmissor");
    var ids = new List<XElement?> { ideEmp is null ? null : Copy(ideEmp, retEnvioNs), ideTrans is null ? null : Copy(ideTrans, retEnvioNs) };
    XElement Reply(params object?[] content) =>
        new(retEnvioNs + "eSocial", new XElement(retEnvioNs + "retornoEnvioLoteEventos", ids, content));
    if (envio is null || ideEmp is null) return Reply(Status(retEnvioNs, 401, "Lote Incorreto - Erro preenchimento."));
    var eventos = Child(envio, "eventos")?.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "evento").ToList() ?? [];
    if (eventos.Count == 0) return Reply(Status(retEnvioNs, 405, "Lote Incorreto - Lote nulo ou vazio."));
    var grupo = envio.GetAttribute("grupo") is { Length: > 0 } g ? g : "1";
    var protocolo = $"1.{grupo}.{DateTime.Now:yyyyMM}.{Interlocked.Increment(ref protocolSeq):D19}";
    var host = ctx.Request.Host.Host;
    var batch = new Batch(protocolo, Now(), ideEmp.OuterXml, ideTrans?.OuterXml, eventos.Select(e =>
    {
        var xml = e.ChildNodes.OfType<XmlElement>().FirstOrDefault()?.OuterXml ?? "";
        return Process(e.GetAttribute("Id"), xml, host, ideEmp);
    }).ToList());
    batches[protocolo] = batch;
    return Reply(Status(retEnvioNs, 201, "Lote Recebido com Sucesso."), Recepcao(retEnvioNs, batch));
}

// Processes one event at reception (its result is reported by ConsultarLoteEventos).
EventResult Process(string id, string xml, string host, XmlElement ideEmp)
{
    var tpAmb = host.Contains("producaorestrita", StringComparison.OrdinalIgnoreCase) || !host.Contains("esocial.gov.br") ? "2" : "1";
    var (ok, msg, local) = (false, "Evento ausente no lote.", "/eSocial");
    try
    {
        // Only the XML signature is checked in this stub; the real service also validates each
        // event against its XSD schema and the eSocial business rules before it issues a receipt.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);
        var evt = doc.DocumentElement?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.NamespaceURI != SignedXml.XmlDsigNamespaceUrl);
        if (evt?.SelectSingleNode("*[local-name()='ideEvento']/*[local-name()='tpAmb']")?.InnerText is { Length: > 0 } t) tpAmb = t;
        local = $"/eSocial/{evt?.LocalName}";
        (ok, msg, local) = Verify(doc, local);
    }
    catch (XmlException ex) { msg = "XML do evento mal formado: " + ex.Message; }
    var tpInsc = Child(ideEmp, "tpInsc")?.InnerText ?? "1";
    var nrInsc = (Child(ideEmp, "nrInsc")?.InnerText ?? "").PadRight(14, '0')[..14];
    var retId = $"ID{tpInsc}{nrInsc}{DateTime.Now:yyyyMMddHHmmss}{Interlocked.Increment(ref idSeq) % 100000:D5}";
    string? recibo = ok ? $"1.1.{Interlocked.Increment(ref receiptSeq):D19}" : null;
    var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(xml)));
    return new EventResult(id, xml, retId, tpAmb, Now(), recibo, hash, ok ? null : msg, local);
}

// Enveloped XML-DSig over the event document, checked with the certificate in KeyInfo/X509Data.
(bool, string, string) Verify(XmlDocument doc, string local)
{
    var sigs = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
    if (sigs.Count == 0) return (false, "Assinatura digital do evento ausente.", "/eSocial/Signature");
    try
    {
        var signed = new SignedXml(doc);
        signed.LoadXml((XmlElement)sigs[0]!);
        var cert = signed.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(k => k.Certificates?.Cast<X509Certificate2>() ?? []).FirstOrDefault();
        if (cert is null) return (false, "Assinatura digital inválida: certificado ausente em KeyInfo/X509Data.", "/eSocial/Signature/KeyInfo");
        // verifySignatureOnly skips the checks on the signer's certificate chain and validity,
        // which the real service does apply to the signing certificate.
        return signed.CheckSignature(cert, verifySignatureOnly: true)
            ? (true, "", local)
            : (false, "Assinatura digital do evento inválida: o conteúdo foi alterado após a assinatura ou a assinatura não confere.", local);
    }
    catch (Exception ex) when (ex is CryptographicException or XmlException or InvalidCastException)
    {
        return (false, "Assinatura digital do evento inválida: " + ex.Message, "/eSocial/Signature");
    }
}

XElement ConsultarLote(XmlElement op, HttpContext ctx)
{
    var protocolo = op.SelectSingleNode(".//*[local-name()='protocoloEnvio']")?.InnerText.Trim() ?? "";
    var ns = retProcNs;
    if (!batches.TryGetValue(protocolo, out var b))
        return new(ns + "eSocial", new XElement(ns + "retornoProcessamentoLoteEventos",
            Status(ns, 501, "Solicitação de Consulta Incorreta - Erro Preenchimento.")));
    XElement Evento(EventResult r)
    {
        XNamespace e = retEvtNs;
        var processamento = new XElement(e + "processamento",
            new XElement(e + "cdResposta", r.Erro is null ? 201 : 401),
            new XElement(e + "descResposta", r.Erro is null ? "Sucesso." : "Lote/evento com erro."),
            new XElement(e + "versaoAppProcessamento", appVersion), new XElement(e + "dhProcessamento", r.DhProcessamento),
            r.Erro is null ? null : new XElement(e + "ocorrencias", new XElement(e + "ocorrencia", new XElement(e + "tipo", 1),
                new XElement(e + "codigo", 142), new XElement(e + "descricao", r.Erro), new XElement(e + "localizacao", r.Localizacao))));
        return new(ns + "evento", new XAttribute("Id", r.Id), new XElement(ns + "retornoEvento",
            new XElement(e + "eSocial", new XElement(e + "retornoEvento", new XAttribute("Id", r.RetornoId),
                CopyXml(b.IdeEmpregador, e),
                new XElement(e + "recepcao", new XElement(e + "tpAmb", r.TpAmb), new XElement(e + "dhRecepcao", b.DhRecepcao),
                    new XElement(e + "versaoAppRecepcao", appVersion), new XElement(e + "protocoloEnvioLote", b.Protocolo)),
                processamento,
                r.Recibo is null ? null : new XElement(e + "recibo", new XElement(e + "nrRecibo", r.Recibo), new XElement(e + "hash", r.Hash))))));
    }
    // The batch is reported as processed even on the first query, unlike the real service, which
    // processes batches asynchronously and can answer that a batch is still awaiting processing.
    return new(ns + "eSocial", new XElement(ns + "retornoProcessamentoLoteEventos",
        CopyXml(b.IdeEmpregador, ns), b.IdeTransmissor is null ? null : CopyXml(b.IdeTransmissor, ns),
        Status(ns, 201, "Lote processado com sucesso."), Recepcao(ns, b),
        new XElement(ns + "dadosProcessamentoLote", new XElement(ns + "versaoAplicativoProcessamentoLote", appVersion)),
        new XElement(ns + "retornoEventos", b.Eventos.Select(Evento))));
}

var operations = new Dictionary<string, (string Action, string Ns, string Op, Func<XmlElement, HttpContext, XElement> Run)>(StringComparer.OrdinalIgnoreCase)
{
    ["/servicos/empregador/enviarloteeventos/WsEnviarLoteEventos.svc"] =
        ($"{EnvioNs}/ServicoEnviarLoteEventos/EnviarLoteEventos", EnvioNs, "EnviarLoteEventos", EnviarLote),
    ["/servicos/empregador/consultarloteeventos/WsConsultarLoteEventos.svc"] =
        ($"{ConsultaNs}/ServicoConsultarLoteEventos/ConsultarLoteEventos", ConsultaNs, "ConsultarLoteEventos", ConsultarLote),
};

async Task Soap(HttpContext ctx, int status, XElement body)
{
    XNamespace s = SoapNs;
    var env = new XElement(s + "Envelope", new XAttribute(XNamespace.Xmlns + "s", SoapNs), new XElement(s + "Body", body));
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "text/xml; charset=utf-8";
    await ctx.Response.WriteAsync(env.ToString(SaveOptions.DisableFormatting));
}
Task Fault(HttpContext ctx, string code, string text) => Soap(ctx, 500, new XElement(XName.Get("Fault", SoapNs),
    new XElement("faultcode", "s:" + code), new XElement("faultstring", text)));

app.MapGet("/info", () => Results.Json(new Dictionary<string, string>
    { ["VersaoMinAssinador"] = versaoMinAssinador, ["VersaoMinMsg"] = versaoMinMsg }));
app.Map("{**path}", async (HttpContext ctx) =>
{
    var path = ctx.Request.Path.Value ?? "";
    if (!operations.TryGetValue(path, out var op) || !HttpMethods.IsPost(ctx.Request.Method))
    { await Fault(ctx, "Client", $"Endpoint não encontrado: {ctx.Request.Method} {path}"); return; }
    var action = ctx.Request.Headers["SOAPAction"].ToString().Trim('"');
    if (action != op.Action) { await Fault(ctx, "Client", $"SOAPAction desconhecida: '{action}'."); return; }
    var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
    try { doc.LoadXml(await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync()); }
    catch (XmlException ex) { await Fault(ctx, "Client", "Mensagem SOAP mal formada: " + ex.Message); return; }
    var body = Child(doc.DocumentElement?.NamespaceURI == SoapNs ? doc.DocumentElement : null, "Body");
    var request = body?.ChildNodes.OfType<XmlElement>().FirstOrDefault();
    if (request is null || request.LocalName != op.Op || request.NamespaceURI != op.Ns)
    { await Fault(ctx, "Client", $"Esperado s:Envelope/s:Body/{op.Op} em {op.Ns}."); return; }
    var result = op.Run(request, ctx);
    Console.WriteLine($"{DateTimeOffset.Now:O} {ctx.Request.Host} {op.Op} client-cert={ctx.Connection.ClientCertificate?.Subject ?? "(none)"}");
    await Soap(ctx, 200, new XElement(XName.Get(op.Op + "Response", op.Ns), new XElement(XName.Get(op.Op + "Result", op.Ns), result)));
});
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"ESocialWsStub {appVersion} listening on https://127.0.0.1:{port}"));
app.Run();

record EventResult(string Id, string Xml, string RetornoId, string TpAmb, string DhProcessamento,
    string? Recibo, string Hash, string? Erro, string Localizacao);
record Batch(string Protocolo, string DhRecepcao, string IdeEmpregador, string? IdeTransmissor, List<EventResult> Eventos);
