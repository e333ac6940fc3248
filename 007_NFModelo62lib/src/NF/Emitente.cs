/*
 * The issuer party reuses Pessoa as is, adding nothing.
 */
using System;

namespace NFModelo62_lib.NF
{
    [Serializable]
    public class Emitente : Pessoa { }
}
