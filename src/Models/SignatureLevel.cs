/*
 * Lists three signature kinds, from plain XML-DSig to XAdES-T.
 */
namespace XmlSigner.Models;

public enum SignatureLevel
{
    XmlDsig,
    XadesBes,
    XadesT,
}
