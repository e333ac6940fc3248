/*
 * Writes each certificate diagnostic as one "[CERTIFICADOS]"-prefixed line, formatted with the
 * invariant culture, to Trace and to the optional Sink. Exceptions thrown by the Sink are
 * swallowed.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace SyriVia.Classes.Funcoes.Certificados
{
    public static class CertificateDiagnostics
    {
        public static Action<string> Sink { get; set; }

        public static void Write(string format, params object[] values)
        {
            var text = "[CERTIFICADOS] " + string.Format(CultureInfo.InvariantCulture, format, values);
            Trace.WriteLine(text);
            try { Sink?.Invoke(text); } catch { }
        }
    }
}
