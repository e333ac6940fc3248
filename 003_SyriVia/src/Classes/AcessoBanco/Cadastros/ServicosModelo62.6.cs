using Newtonsoft.Json;
using SyriVia.Utilities.Minutas;
using SyriVia.Utilities.Minutas.Modelo62Comunicacao;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class ServicosModelo62
    {
    }
}
