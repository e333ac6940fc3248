/*
 * Carries service-tax totals for an invoice: decimal amounts, a service date and an optional
 * string. All of them go through plain properties with no checks or computation, so each value is
 * the type's default until set.
 */
using System;

namespace NFModelo5565_lib;

[Serializable]
public class ISSQNTotal
{
   private decimal _serv;
   private decimal _bc;
   private decimal _iss;
   private decimal _pis;
   private decimal _cofins;
   private decimal _deducao;
   private decimal _outro;
   private decimal _descincond;
   private decimal _desccond;
   private decimal _issret;
   /// <summary>
   /// Data_prestacao is DateTime.MinValue until assigned, so that value is how an unset date shows
   /// up.
   /// </summary>
   private DateTime _data_prestacao;
   /// <summary>
   /// Regtrib is nullable, starts as null, and its text is stored without any validation.
   /// </summary>
   private string? _regtrib;

   public decimal Servico { get => _serv; set => _serv = value; }
   public decimal Base_Calculo { get => _bc; set => _bc = value; }
   public decimal ISS { get => _iss; set => _iss = value; }
   public decimal PIS { get => _pis; set => _pis = value; }
   public decimal COFINS { get => _cofins; set => _cofins = value; }
   public decimal Deducao { get => _deducao; set => _deducao = value; }
   public decimal Outro { get => _outro; set => _outro = value; }
   public decimal Descincond { get => _descincond; set => _descincond = value; }
   public decimal Desccond { get => _desccond; set => _desccond = value; }
   public decimal Issret { get => _issret; set => _issret = value; }
   public DateTime Data_prestacao { get => _data_prestacao; set => _data_prestacao = value; }
   public string? Regtrib { get => _regtrib; set => _regtrib = value; }
}
