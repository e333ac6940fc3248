/*
 * Stores the e-mail sending accounts as a JSON array in one file. It also picks an account to send
 * from and keeps a per-account send counter. Every read and update holds an exclusive ".lock" file
 * next to the data file. A read that fails falls back to the ".bak" copy. An update re-reads the
 * file and finds the account by Ordem. It changes the account only if everything except the
 * counter and last-send time still matches the snapshot taken when the account was listed. The
 * update then writes a ".pending" candidate, re-reads and compares it, and swaps it in with
 * File.Replace, keeping the previous file as ".bak".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyriVia.Services.Logging;

namespace SyriVia.Classes.Funcoes.Email
{
  internal class EmailAccountFileStore
  {
    /// <summary>
    /// Writes UTF-8 with no BOM, and the throwOnInvalid flag makes malformed bytes raise
    /// DecoderFallbackException, which IsFileFailure counts as a read failure.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    private readonly String path;
    private readonly Action<String, Exception> diagnostic;
    private readonly TimeSpan lockTimeout;

    internal EmailAccountFileStore(String path,
      Action<String, Exception> diagnostic = null,
      TimeSpan? lockTimeout = null)
    {
      // The full path is the base for the lock, backup and pending names and for the
      // ConfigurationPath stamped on each account, so they all agree.
      this.path = Path.GetFullPath(path);
      this.diagnostic = diagnostic ?? WriteDiagnostic;
      this.lockTimeout = lockTimeout ?? TimeSpan.FromSeconds(5);
    }

    internal String FilePath => path;

    internal EmailEnviarEmail SelectAccount()
    {
      var accounts = ListAccounts();
      // Takes the first account in file order with fewer than 100 sends. When all are at 100 or
      // more it falls back to the first account; ReadValidated rejects empty arrays, so
      // accounts[0] exists.
      return accounts.FirstOrDefault(a => a.QuantidadeEnvio < 100) ?? accounts[0];
    }

    internal IReadOnlyList<EmailEnviarEmail> ListAccounts()
    {
      using (AcquireLock())
      {
        JArray arrayJobj;

        try
        {
          arrayJobj = ReadValidated(path);
        }
        catch (Exception mainException) when (IsFileFailure(mainException))
        {
          Report("leitura-principal", mainException);

          try
          {
            // Only file, encoding, JSON and validation failures reach the backup; any other
            // exception propagates as is.
            arrayJobj = ReadValidated(path + ".bak");
          }
          catch (Exception backupException) when (IsFileFailure(backupException))
          {
            Report("leitura-backup", backupException);
            // Both copies unusable: the details go only to the diagnostic, and the caller gets a
            // generic error.
            throw new InvalidOperationException(
              "A configuração das contas de envio de e-mail está indisponível.");
          }

          Report("utilizando-backup", null);
        }

        // The cast holds because ReadValidated checked every element; ToArray converts everything
        // before the lock is released.
        return arrayJobj.Cast<JObject>().Select(item =>
        {
          EmailEnviarEmail account = item.ToObject<EmailEnviarEmail>();
          account.ConfigurationPath = path;
          // The snapshot leaves out the counter and UltimoEnvio, so UpdateAccount can detect edits
          // to any other field made after listing.
          account.ConfigurationSnapshot = Identity(item);
          return account;
        }).ToArray();
      }
    }

    /// <summary>
    /// Reports and swallows every exception; RecordSuccess lets them propagate.
    /// </summary>
    internal void TryRecordSuccess(EmailEnviarEmail account)
    {
      try
      {
        RecordSuccess(account);
      }
      catch (Exception ex)
      {
        Report("atualizacao-contador", ex);
      }
    }

    internal void RecordSuccess(EmailEnviarEmail account) =>
      UpdateAccount(account, false);

    internal void TryMarkUnavailable(EmailEnviarEmail account)
    {
      try
      {
        UpdateAccount(account, true);
      }
      catch (Exception ex)
      {
        Report("marcacao-conta-indisponivel", ex);
      }
    }

    /// <summary>
    /// Reads only the main file with no backup fallback, so an unreadable main file makes every
    /// update throw.
    /// </summary>
    private void UpdateAccount(EmailEnviarEmail account, Boolean unavailable)
    {
      using (AcquireLock())
      {
        JArray jarray = ReadValidated(path);
        var current = jarray.Cast<JObject>().SingleOrDefault(a =>
          Value<Int32>(a, "Ordem") == account.Ordem);

        // A removed account, or one whose other fields changed since listing, is left untouched
        // and only reported.
        if (current is null || !JToken.DeepEquals(Identity(current),
          account.ConfigurationSnapshot))
        {
          Report("conta-alterada-ou-removida", null);
          return;
        }

        // Unavailable sets the counter to 100 so SelectAccount skips the account. Success adds
        // one, e.g. 41 becomes 42, with checked arithmetic so overflow throws instead of wrapping.
        Set(current, "QuantidadeEnvio",
          unavailable ? 100 : checked(Value<Int32>(current, "QuantidadeEnvio") + 1));
        Set(current, "UltimoEnvio",
          DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));

        // A success that leaves every account at 100 or more resets all counters to 0. Example:
        // counters 100 and 99, and a success on the second gives 100 and 100, then both become 0.
        // Marking an account unavailable never resets.
        if (!unavailable && jarray.Cast<JObject>().All(a =>
          Value<Int32>(a, "QuantidadeEnvio") >= 100))
          foreach (JObject item in jarray.Cast<JObject>())
            Set(item, "QuantidadeEnvio", 0);

        // A fresh GUID name means the CreateNew in WriteCandidate cannot collide with a leftover
        // candidate.
        String candidate = path + "." + Guid.NewGuid().ToString("N") + ".pending";

        try
        {
          WriteCandidate(candidate,
            jarray.ToString(Formatting.Indented));
          // The candidate is re-read through the same validator and must equal the in-memory array
          // before the real file is touched.
          JArray validated = ReadValidated(candidate);

          if (!JToken.DeepEquals(jarray, validated))
            throw new IOException(
              "A validação da configuração preparada falhou.");

          ReplaceCandidate(candidate);
        }
        finally
        {
          try
          {
            // Runs on success and on failure. After a successful Replace the candidate no longer
            // exists, and File.Delete does not throw for a missing file.
            File.Delete(candidate);
          }
          catch (Exception ex)
          {
            Report("limpeza-auxiliar", ex);
          }
        }
      }
    }

    /// <summary>
    /// CreateNew fails if the name exists. The candidate copies the current file's access rules on
    /// Windows, or its Unix mode elsewhere, so the replacement keeps the same permissions.
    /// Flush(true) forces the bytes to disk before ReplaceCandidate runs.
    /// </summary>
    internal virtual void WriteCandidate(String candidate, String json)
    {
      using FileStream stream = new FileStream(candidate, FileMode.CreateNew,
        FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);

      if (OperatingSystem.IsWindows())
      {
        var security = new FileInfo(path)
          .GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
        stream.SetAccessControl(security);
      }
      else
      {
        File.SetUnixFileMode(candidate, File.GetUnixFileMode(path));
      }

      Byte[] bytes = Utf8.GetBytes(json);
      stream.Write(bytes);
      stream.Flush(true);
    }

    internal virtual void ReplaceCandidate(String candidate)
    {
      // The candidate takes the name of the main file, and the previous contents become ".bak".
      File.Replace(candidate, path, path + ".bak", false);
    }

    /// <summary>
    /// Retries every 100 ms until lockTimeout, which defaults to 5 s. Only the listed error codes
    /// are retried; other IO errors propagate at once. Disposing the returned stream releases the
    /// lock, and the lock file itself stays on disk.
    /// </summary>
    private FileStream AcquireLock()
    {
      Stopwatch stopwatch = Stopwatch.StartNew();

      while (true)
      {
        try
        {
          return new FileStream(path + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 11 or 32 or 33)
        {
          if (stopwatch.Elapsed >= lockTimeout)
            throw new IOException(
              "Tempo limite aguardando acesso à configuração de envio de e-mail.", ex);

          Thread.Sleep(100);
        }
      }
    }

    private static JArray ReadValidated(String file)
    {
      using FileStream stream = new FileStream(file, FileMode.Open,
        FileAccess.Read, FileShare.Read);
      using StreamReader reader = new StreamReader(stream,
        Utf8, true);
      // Exact duplicate names fail here, and case-insensitive duplicates are caught below.
      // DateParseHandling.None keeps UltimoEnvio as a string, so the round-trip and snapshot
      // comparisons match exactly.
      JsonLoadSettings settings = new JsonLoadSettings
      {
        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
      };
      using JsonTextReader json = new JsonTextReader(reader)
      {
        DateParseHandling = DateParseHandling.None
      };
      JArray array = JArray.Load(json, settings);

      // A successful Read after the array means trailing content.
      if (json.Read() || array.Count == 0)
        throw new InvalidDataException("Configuração vazia ou inválida.");

      var orders = new HashSet<Int32>();

      foreach (JToken token in array)
      {
        // Every element must be an object with no case-insensitive duplicate names and a unique
        // Ordem. QuantidadeEnvio must not be negative, Porta must be between 1 and 65535, and the
        // four text fields must not be blank.
        if (token is not JObject item ||
          item.Properties().GroupBy(p => p.Name,
            StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1) ||
          !orders.Add(Value<Int32>(item, "Ordem")) ||
          Value<Int32>(item, "QuantidadeEnvio") < 0 ||
          Value<Int32>(item, "Porta") is < 1 or > 65535 ||
          new[] { "ServidorSMTP", "EmailRemetente", "Usuario", "Senha" }.Any(k =>
            String.IsNullOrWhiteSpace(Value<String>(item, k))))
          throw new InvalidDataException(
            "Configuração de conta de e-mail inválida.");

        // SSL must be present and convertible to Boolean; the value itself is discarded.
        Value<Boolean>(item, "SSL");
      }

      return array;
    }

    /// <summary>
    /// Lookup ignores case. A missing field, a null field or a failed conversion all become
    /// InvalidDataException, so callers treat them as file failures.
    /// </summary>
    private static T Value<T>(JObject item, String name)
    {
      JToken token = item.GetValue(name, StringComparison.OrdinalIgnoreCase);

      if (token is null || token.Type == JTokenType.Null)
        throw new InvalidDataException(
          "Campo obrigatório ausente na configuração de e-mail.");

      try
      {
        return token.ToObject<T>();
      }
      catch (Exception ex) when (ex is JsonException or FormatException or
        OverflowException or ArgumentException)
      {
        throw new InvalidDataException(
          "Campo inválido na configuração de e-mail.");
      }
    }

    private static void Set(JObject item, String name, Object value)
    {
      // Reuses the existing spelling of the name, so writing never adds a second property
      // differing only in case, which validation would reject.
      String existing = item.Property(name, StringComparison.OrdinalIgnoreCase)?.Name;
      item[existing ?? name] = JToken.FromObject(value);
    }

    private static JObject Identity(JObject item)
    {
      JObject identity = (JObject)item.DeepClone();
      identity.Property("QuantidadeEnvio", StringComparison.OrdinalIgnoreCase)?.Remove();
      var lastSent = identity.Property("UltimoEnvio", StringComparison.OrdinalIgnoreCase);
      lastSent?.Remove();
      return identity;
    }

    private static Boolean IsFileFailure(Exception ex) =>
      ex is IOException or InvalidDataException or UnauthorizedAccessException or
      JsonException or DecoderFallbackException;

    /// <summary>
    /// Exceptions from the diagnostic are swallowed, so logging cannot interrupt an update or hide
    /// the original error.
    /// </summary>
    private void Report(String operation, Exception ex)
    {
      try
      {
        diagnostic(operation, ex);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Writes one line to standard error and appends it to a per-day file under logs in the
    /// application directory.
    /// </summary>
    private void WriteDiagnostic(String operation, Exception ex)
    {
      String line = $"{DateTimeOffset.Now:O} [EMAIL-CONFIG] " +
        $"App={AppDomain.CurrentDomain.FriendlyName} " +
        $"PID={Environment.ProcessId} Operacao={operation} Arquivo={path} " +
        $"Erro={ex?.GetType().Name ?? "nenhum"} HResult={ex?.HResult}";
      Console.Error.WriteLine(line);
      String logFile = Path.Combine(AppContext.BaseDirectory, "logs",
        "email-config-" +
        $"{DateTime.Today:yyyyMMdd}.log");
      ResilientFileLogWriter.AppendLine(logFile, line);
    }
  }
}
