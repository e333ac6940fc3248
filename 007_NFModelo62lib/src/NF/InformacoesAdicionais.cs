/*
 * Holds additional information: one fisco text and up to five contributor texts. Info_Contribuinte
 * is a single-value view over the list: reading returns the first entry or null, and writing
 * clears the list and adds the value through AddInfoContribuinte, so a blank value leaves the list
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NFModelo62_lib.NF
{
    [Serializable]
    public class InformacoesAdicionais
    {
        #region Campos

        private const int MaxInfosContribuintes = 5;
        private string _info_fisco;
        private List<string> _infosContribuintes = new List<string>();

        #endregion

        #region Propriedades

        public string Info_Fisco
        {
            get { return _info_fisco; }
            set { _info_fisco = value; }
        }

        public string Info_Contribuinte
        {
            get { return Infos_Contribuintes.FirstOrDefault(); }
            set
            {
                Infos_Contribuintes.Clear();
                AddInfoContribuinte(value);
            }
        }

        public List<string> Infos_Contribuintes
        {
            get { return _infosContribuintes; }
            // Assigning null yields an empty list, but an assigned list is used as is, so it can
            // exceed five entries or hold blanks.
            set { _infosContribuintes = value ?? new List<string>(); }
        }

        #endregion

        #region Métodos

        public void AddInfoContribuinte(string info)
        {
            if (string.IsNullOrWhiteSpace(info))
            {
                return;
            }

            // Once five entries are held, a sixth is silently dropped, and the caller gets no
            // signal.
            if (Infos_Contribuintes.Count >= MaxInfosContribuintes)
            {
                return;
            }

            Infos_Contribuintes.Add(info);
        }

        public bool HasInformacao()
        {
            if (string.IsNullOrWhiteSpace(Info_Fisco))
            {
                // With a blank fisco text, only a non-blank contributor entry counts; a list of
                // blanks gives false.
                return Infos_Contribuintes.Any(x => !string.IsNullOrWhiteSpace(x));
            }
            else
            {
                return true;
            }
        }

        #endregion
    }
}
