/*
 * Reads the optional transport, additional-information, export, intermediary and
 * technical-responsible groups from an infNFe node into the _nfe model held by the serializer.
 * Each method looks up its group through the shared _nsmgr namespace manager with the nfe prefix.
 * When the group is absent the method does nothing, so the matching model part keeps its earlier
 * value. Transport, additional information, export and technical-responsible data get fresh
 * objects, while the intermediary fields are written into the existing Identificacao.
 * setTransporte passes the transp node on to further readers for retention, vehicle, trailers and
 * volumes.
 */
using System.Security.Cryptography;
using System.Xml;

namespace NFModelo5565_lib.SEFAZ
{
    public partial class NFeSerializer
    {
        /// <summary>
        /// Every carrier field is read from a path under the transporta child of transp, so a
        /// Transportador object is created even when transporta itself is missing.
        /// </summary>
        private void setTransporte(XmlNode infNFe)
        {
            XmlNode nNode;
            XmlNodeList nList;
            var transp = infNFe.SelectSingleNode("./nfe:transp", this._nsmgr);
            if (transp != null)
            {
                int modFrete;
                this._nfe.InfoNfe.Transporte = new Transporte();
                Utils.getElementText(transp, this._nsmgr, "./nfe:modFrete", out modFrete);
                // The integer is cast straight to eModalidadeFrete; C# performs no range check on
                // enum casts, so a code with no matching member is kept as a bare number.
                this._nfe.InfoNfe.Transporte.Modalidade = (eModalidadeFrete)modFrete;
                this._nfe.InfoNfe.Transporte.Transportador = new Transportador();
                this._nfe.InfoNfe.Transporte.Transportador.CNPJ = Utils.getElementText(transp, this._nsmgr, "./nfe:transporta/nfe:CNPJ");
                this._nfe.InfoNfe.Transporte.Transportador.CPF = Utils.getElementText(transp, this._nsmgr, "./nfe:transporta/nfe:CPF");
                this._nfe.InfoNfe.Transporte.Transportador.Nome = Utils.getElementText(transp, this._nsmgr, "./nfe:transporta/nfe:xNome");
                this._nfe.InfoNfe.Transporte.Transportador.IE = Utils.getElementText(transp, this._nsmgr, "./nfe:transporta/nfe:IE");
                this._nfe.InfoNfe.Transporte.Transportador.Endereco = Utils.getElementText(transp, this._nsmgr, "./nfe:transporta/nfe:xEnder");
                this._nfe.InfoNfe.Transporte.Transportador.Municipio = Utils.getElementText(transp, this._nsmgr, "./nfe:transporta/nfe:xMun");
                this._nfe.InfoNfe.Transporte.Transportador.UF = Utils.getElementText(transp, this._nsmgr, "./nfe:transporta/nfe:UF");

                // The sub-readers receive transp rather than the child node just found, so each of
                // them locates its own child elements again.
                nNode = transp.SelectSingleNode("./nfe:retTransp", this._nsmgr);
                if (nNode is object)
                    this.setRetencao(transp);
                nNode = transp.SelectSingleNode("./nfe:veicTransp", this._nsmgr);
                if (nNode is object)
                    this.setVeiculo(transp);
                nList = transp.SelectNodes("./nfe:reboque", this._nsmgr);
                if (nList is object)
                    this.setReboques(transp);
                nList = transp.SelectNodes("./nfe:vol", this._nsmgr);
                if (nList is object)
                    this.setVolumes(transp);
            }
        }

        private void setInformacaoAdicional(XmlNode infNFe)
        {
            var infAdic = infNFe.SelectSingleNode("./nfe:infAdic", this._nsmgr);
            if (infAdic != null)
            {
                // infCpl becomes Info_Contribuinte and infAdFisco becomes Info_Fisco, each passed
                // through the Clear() extension on the returned text before storage.
                this._nfe.InfoNfe.Informacoes_Adicionais = new InformacoesAdicionais();
                this._nfe.InfoNfe.Informacoes_Adicionais.Info_Contribuinte = Utils.getElementText(infAdic, this._nsmgr, "./nfe:infCpl").Clear();
                this._nfe.InfoNfe.Informacoes_Adicionais.Info_Fisco = Utils.getElementText(infAdic, this._nsmgr, "./nfe:infAdFisco").Clear();
            }
        }

        private void setExportacao(XmlNode infNFe)
        {
            var exporta = infNFe.SelectSingleNode("./nfe:exporta", this._nsmgr);
            if (exporta != null)
            {
                this._nfe.InfoNfe.Exportacao = new Exportacao();
                this._nfe.InfoNfe.Exportacao.Uf_Embarq = Utils.getElementText(exporta, this._nsmgr, "./nfe:UFSaidaPais").Clear();
                this._nfe.InfoNfe.Exportacao.Local_Embarq = Utils.getElementText(exporta, this._nsmgr, "./nfe:xLocExporta").Clear();
                this._nfe.InfoNfe.Exportacao.Local_Despacho = Utils.getElementText(exporta, this._nsmgr, "./nfe:xLocDespacho").Clear();
            }
        }

        private void setIntermediador(XmlNode infNFe)
        {
            var infIntermed = infNFe.SelectSingleNode("./nfe:infIntermed", this._nsmgr);
            if (infIntermed != null)
            {
                // No new object is created here: the values go into Identificacao, so it must
                // already be set when this runs, or the assignment throws NullReferenceException.
                this._nfe.InfoNfe.Identificacao.CNPJIntermediador = Utils.getElementText(infIntermed, this._nsmgr, "./nfe:CNPJ");
                this._nfe.InfoNfe.Identificacao.IDCadIntTran = Utils.getElementText(infIntermed, this._nsmgr, "./nfe:idCadIntTran");
            }
        }

        private void setRespTecnico(XmlNode infNFe)
        {
            var infRespTec = infNFe.SelectSingleNode("./nfe:infRespTec", this._nsmgr);
            if (infRespTec != null)
            {
                // A fresh ResponsavelTecnico replaces any earlier one, filled with the CNPJ,
                // xContato, email and fone children.
                this._nfe.InfoNfe.ResponsavelTecnico = new ResponsavelTecnico();
                this._nfe.InfoNfe.ResponsavelTecnico.CNPJ = Utils.getElementText(infRespTec, this._nsmgr, "./nfe:CNPJ");
                this._nfe.InfoNfe.ResponsavelTecnico.Contato = Utils.getElementText(infRespTec, this._nsmgr, "./nfe:xContato");
                this._nfe.InfoNfe.ResponsavelTecnico.Email = Utils.getElementText(infRespTec, this._nsmgr, "./nfe:email");
                this._nfe.InfoNfe.ResponsavelTecnico.TeleFone = Utils.getElementText(infRespTec, this._nsmgr, "./nfe:fone");
            }
        }
    }
}
