/*
 * Validates municipal registration numbers and checks whether an already signed LoteRps XML still
 * matches the provider document, registration, RPS number and series of a remittance.
 * ReconciliationReason returns a Portuguese explanation when the XML cannot be parsed, holds an
 * invalid registration or diverges, and returns null when everything matches.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Xml;

namespace NFServicoABRASF;

internal static class AbrasfPendingIdentity
{
  /// <summary>
  /// Valid means at least one nonzero digit, with only digits, whitespace, '-', '.' or '/' allowed.
  /// For example, "12.345-6" passes while "000" and "12A" fail. A null registration fails on the
  /// empty digit string before All is reached.
  /// </summary>
  internal static bool ValidRegistration(string registration)
  {
    var digits = Digits(registration);
    return digits.Length > 0 && digits.Any(c => c != '0')
      && registration.All(c => char.IsAsciiDigit(c) || char.IsWhiteSpace(c) || c is '-' or '.' or '/');
  }

  internal static void ValidateNewRegistration(string registration)
  {
    if (!ValidRegistration(registration))
    {
      throw new System.InvalidOperationException(
        "Inscrição municipal do prestador ausente, inválida ou composta somente por zeros. Corrija o cadastro antes de criar ou transmitir uma nova NFS-e ABRASF."
      );
    }
  }

  internal static string ReconciliationReason(string signedXml, string provider, string registration, long rps, string series)
  {
    // With a null XmlResolver, loading does not fetch external resources referenced by the stored
    // XML.
    var document = new XmlDocument { XmlResolver = null };
    try { document.LoadXml(signedXml); }
    catch (XmlException) { return "XML preservado inválido; não é seguro substituir a tentativa transmitida."; }
    var remessa = document.SelectSingleNode("//*[local-name()='LoteRps']");
    var prestador = remessa?.SelectSingleNode(".//*[local-name()='Prestador']");
    var rpsNode = remessa?.SelectSingleNode(".//*[local-name()='IdentificacaoRps']");
    var xmlRegistration = Child(remessa, "InscricaoMunicipal");
    var xmlProviderRegistration = Child(prestador, "InscricaoMunicipal");
    // The LoteRps-level and the Prestador-level registration are both checked, because either one
    // may have been transmitted invalid.
    if (!ValidRegistration(xmlRegistration) || !ValidRegistration(xmlProviderRegistration))
    {
      return "O XML já transmitido contém inscrição municipal do prestador inválida ou zerada. Corrigir o cadastro não altera esse XML; concilie o protocolo em Campinas antes de substituir a tentativa.";
    }
    var xmlProvider = remessa?.SelectSingleNode("./*[local-name()='CpfCnpj']/*[local-name()='Cnpj' or local-name()='Cpf']")?.InnerText ?? "";
    var providerDocument = prestador?.SelectSingleNode("./*[local-name()='CpfCnpj']/*[local-name()='Cnpj' or local-name()='Cpf']")?.InnerText ?? "";
    // Documents and registrations are compared by digits only, so punctuation differences still
    // match. The RPS number must be plain digits, and the series must equal the trimmed input
    // exactly, including case.
    if (Digits(xmlProvider) != Digits(provider) || Digits(providerDocument) != Digits(provider)
      || Digits(xmlRegistration) != Digits(registration) || Digits(xmlProviderRegistration) != Digits(registration)
      || !long.TryParse(Child(rpsNode, "Numero"), NumberStyles.None, CultureInfo.InvariantCulture, out var xmlRps)
      || xmlRps != rps || !string.Equals(Child(rpsNode, "Serie"), series?.Trim(), StringComparison.Ordinal))
    {
      return "Prestador, inscrição municipal ou RPS da remessa divergem do XML já transmitido. Conciliação necessária; não será reservado outro número nem reenviado o lote.";
    }
    return null;
  }

  private static string Child(XmlNode node, string name)
    => node?.SelectSingleNode("./*[local-name()='" + name + "']")?.InnerText.Trim() ?? "";
  /// <summary>
  /// Keeps only ASCII digits and treats null as an empty string.
  /// </summary>
  private static string Digits(string value) => new((value ?? "").Where(char.IsAsciiDigit).ToArray());
}
