
/*
 * Carries one municipality row as plain string and int fields: codes, Nome and NomeX, the state
 * code, name and abbreviation, CodSIAFI and ValueCombo. No member computes or checks anything. The
 * codes are strings, so leading zeros are kept as given.
 */
namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class Municipios
    {
        private int municipioID;
        private string codigo;
        private string nome;
        private string nomex;
        private string ufcodigo;
        private string ufnome;
        private string ufsigla;
        private string codSIAFI;
        /// <summary>
        /// Set by the caller and kept separately. It is not built from codigo or nome, so changing
        /// those leaves it as it was.
        /// </summary>
        private string valueCombo;

        public int MunicipioID
        {
            get { return municipioID; }
            set { municipioID = value; }
        }

        public string Codigo
        {
            get { return codigo; }
            set { codigo = value; }
        }

        public string Nome
        {
            get { return nome; }
            set { nome = value; }
        }

        public string NomeX
        {
            get { return nomex; }
            set { nomex = value; }
        }

        public string UFCodigo
        {
            get { return ufcodigo; }
            set { ufcodigo = value; }
        }

        public string UFNome
        {
            get { return ufnome; }
            set { ufnome = value; }
        }

        public string UFSigla
        {
            get { return ufsigla; }
            set { ufsigla = value; }
        }

        public string CodSIAFI
        {
            get { return codSIAFI; }
            set { codSIAFI = value; }
        }

        public string ValueCombo
        {
            get { return valueCombo; }
            set { valueCombo = value; }
        }
    }
}
