/*
 * Maps an integer tax-regime code, valid from 1 to 7, to a validity check, a Simples Nacional
 * flag, a CRT code for NF-e and another for NFCom, and a Portuguese label.
 */
namespace SyriVia.Classes.Funcoes.NotaFiscal
{
    public static class SistemaTributacaoPolicy
    {
        public static bool EhValido(int sistemaTributacao)
        {
            return sistemaTributacao >= 1 && sistemaTributacao <= 7;
        }

        public static bool EhSimplesNacional(int sistemaTributacao)
        {
            return sistemaTributacao == 3 || sistemaTributacao == 4 || sistemaTributacao == 5;
        }

        /// <summary>
        /// Codes 3, 4 and 5 map to 1, 2 and 4; every other value, invalid ones included, maps to 3.
        /// </summary>
        public static int ObterCrtNFe(int sistemaTributacao)
        {
            if (sistemaTributacao == 3) return 1;
            if (sistemaTributacao == 4) return 2;
            if (sistemaTributacao == 5) return 4;
            return 3;
        }

        /// <summary>
        /// Matches the NF-e mapping except that 5 maps to 1 instead of 4.
        /// </summary>
        public static int ObterCrtNFCom(int sistemaTributacao)
        {
            if (sistemaTributacao == 3) return 1;
            if (sistemaTributacao == 4) return 2;
            if (sistemaTributacao == 5) return 1;
            return 3;
        }

        /// <summary>
        /// Codes outside 1 to 7 return an empty string.
        /// </summary>
        public static string ObterDescricao(int sistemaTributacao)
        {
            switch (sistemaTributacao)
            {
                case 1: return "IRPJ - Lucro Presumido";
                case 2: return "IRPJ - Lucro Real";
                case 3: return "Simples Nacional";
                case 4: return "Simples Nacional - Excesso de sublimite de receita bruta";
                case 5: return "Simples Nacional - MEI";
                case 6: return "Entidade sem fins lucrativos";
                case 7: return "Outros";
                default: return string.Empty;
            }
        }
    }
}
