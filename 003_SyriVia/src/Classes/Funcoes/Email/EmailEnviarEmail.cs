/*
 * One sending account as stored in the JSON configuration. The public fields are read from the
 * file, and the two JsonIgnore fields hold the file path and the snapshot that
 * EmailAccountFileStore uses to detect edits.
 */
using System;
using System.Net.Mail;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyriVia.Classes.Funcoes.Email
{
  public class EmailEnviarEmail
  {
    [JsonIgnore]
    internal string ConfigurationPath;
    [JsonIgnore]
    internal JObject ConfigurationSnapshot;
    public Int32 Ordem = 1;
    public Int32 QuantidadeEnvio = 0;
    public String UltimoEnvio = "31/08/2019 23:59:59";
    public String ServidorSMTP = "smtp.zoho.com";
    public String EmailRemetente = "noreply@mailer.example";
    public String Usuario = "noreply@mailer.example";
    public String Senha = "SMTP_PASSWORD_PLACEHOLDER";
    public Int32 Porta = 587;
    public Boolean SSL = true;
  }
}
