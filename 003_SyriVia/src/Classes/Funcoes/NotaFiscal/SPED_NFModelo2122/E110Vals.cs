/*
 * Holds one E110 line as decimals. The line is read from and written back to pipe-delimited text
 * that uses commas as the decimal mark. FromLinha reads the base amounts and then calls Recalc,
 * which works out the computed balance, the amount to collect and the credit carried forward.
 * ToLinha writes every field back in the same token positions that FromLinha reads. SumBases adds
 * only the base amounts of two instances, so Recalc must run on the sum before it is written.
 */
using System;
using System.Linq;

namespace SyriVia.Classes.Funcoes.NotaFiscal.SPED_NFModelo2122
{
		public sealed class E110Vals
		{
				public decimal VlTotDebitos;
				public decimal VlAjDebitos;
				public decimal VlTotAjDebitos;
				public decimal VlEstornosCred;
				public decimal VlTotCreditos;
				public decimal VlAjCreditos;
				public decimal VlTotAjCreditos;
				public decimal VlEstornosDeb;
				public decimal VlSldCredorAnt;
				public decimal VlTotDed;
				public decimal DebEsp;
				/// <summary>
				/// These three values come out of Recalc; FromLinha ignores tokens 10, 12 and 13
				/// and recomputes them.
				/// </summary>
				public decimal VlSldApurado;
				public decimal VlIcmsRecolher;
				public decimal VlSldCredorTransp;

				private static decimal ParseDec(string s)
				{
						// Blank input counts as zero; an unparsable value also gives 0, because
						// TryParse leaves v at 0 when it fails.
						if (string.IsNullOrWhiteSpace(s)) return 0m;
						s = s.Trim();
						// Dots are read as thousands separators and commas as the decimal mark:
						// "1.234,56" becomes "1234,56", then "1234.56", then 1234.56.
						s = s.Replace(".", "");
						s = s.Replace(",", ".");
						decimal.TryParse(s, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var v);
						return v;
				}

				public static E110Vals FromLinha(string linha)
				{
						if (string.IsNullOrWhiteSpace(linha)) return new E110Vals();
						// Empty tokens are dropped, so the leading and trailing bars do not create
						// blank entries and "E110" lands at index 0.
						var tokens = linha.Split('|').Where(x => !string.IsNullOrEmpty(x)).ToArray();
						if (tokens.Length < 15 || !tokens[0].Equals("E110", StringComparison.OrdinalIgnoreCase))
								throw new ArgumentException("Linha E110 invalida.");

						var v = new E110Vals
						{
								VlTotDebitos = ParseDec(tokens[1]),
								VlAjDebitos = ParseDec(tokens[2]),
								VlTotAjDebitos = ParseDec(tokens[3]),
								VlEstornosCred = ParseDec(tokens[4]),
								VlTotCreditos = ParseDec(tokens[5]),
								VlAjCreditos = ParseDec(tokens[6]),
								VlTotAjCreditos = ParseDec(tokens[7]),
								VlEstornosDeb = ParseDec(tokens[8]),
								VlSldCredorAnt = ParseDec(tokens[9]),
								VlTotDed = ParseDec(tokens[11]),
								DebEsp = ParseDec(tokens[14])
						};
						v.Recalc();
						return v;
				}

				public void Recalc()
				{
						// Example: debits 1000, credits 300 and previous credit 100 give a balance
						// of 600.
						VlSldApurado =
								(VlTotDebitos + VlAjDebitos + VlTotAjDebitos + VlEstornosCred)
								- (VlTotCreditos + VlAjCreditos + VlTotAjCreditos + VlEstornosDeb)
								- VlSldCredorAnt;

						var liquidAposDed = VlSldApurado - VlTotDed - DebEsp;
						// Continuing the example, deductions of 50 leave 550 to collect.
						// Deductions of 700 leave -100 instead, which becomes 0 to collect and 100
						// carried forward.
						if (liquidAposDed >= 0)
						{
								VlIcmsRecolher = liquidAposDed;
								VlSldCredorTransp = 0m;
						}
						else
						{
								VlIcmsRecolher = 0m;
								VlSldCredorTransp = Math.Abs(liquidAposDed);
						}
				}

				/// <summary>
				/// The output has no thousands separator, so ParseDec reads it back unchanged:
				/// 1234.5 becomes "1234,50".
				/// </summary>
				private static string F2(decimal d) =>
						d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",");

				public string ToLinha()
				{
						// The empty first and last items give the line its leading and trailing
						// "|".
						return string.Join("|",
								"", "E110",
								F2(VlTotDebitos),
								F2(VlAjDebitos),
								F2(VlTotAjDebitos),
								F2(VlEstornosCred),
								F2(VlTotCreditos),
								F2(VlAjCreditos),
								F2(VlTotAjCreditos),
								F2(VlEstornosDeb),
								F2(VlSldCredorAnt),
								F2(VlSldApurado),
								F2(VlTotDed),
								F2(VlIcmsRecolher),
								F2(VlSldCredorTransp),
								F2(DebEsp),
								""
						);
				}

				/// <summary>
				/// Either argument being null throws NullReferenceException; the derived fields of
				/// the result stay zero until Recalc is called.
				/// </summary>
				public static E110Vals SumBases(E110Vals a, E110Vals b) => new E110Vals
				{
						VlTotDebitos = a.VlTotDebitos + b.VlTotDebitos,
						VlAjDebitos = a.VlAjDebitos + b.VlAjDebitos,
						VlTotAjDebitos = a.VlTotAjDebitos + b.VlTotAjDebitos,
						VlEstornosCred = a.VlEstornosCred + b.VlEstornosCred,
						VlTotCreditos = a.VlTotCreditos + b.VlTotCreditos,
						VlAjCreditos = a.VlAjCreditos + b.VlAjCreditos,
						VlTotAjCreditos = a.VlTotAjCreditos + b.VlTotAjCreditos,
						VlEstornosDeb = a.VlEstornosDeb + b.VlEstornosDeb,
						VlSldCredorAnt = a.VlSldCredorAnt + b.VlSldCredorAnt,
						VlTotDed = a.VlTotDed + b.VlTotDed,
						DebEsp = a.DebEsp + b.DebEsp
				};
		}
}
