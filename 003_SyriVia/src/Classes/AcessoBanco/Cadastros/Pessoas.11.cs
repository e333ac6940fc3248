using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Pessoas
    {
    }
}
