using System.Collections.Generic;

namespace SyriVia.Services.Asaas.Objetos
{
    /// <summary>
    /// A customer as Asaas returns it (v3/customers), with the fields used to pick an existing one.
    /// </summary>
    public class AsaasCustomerResponse
    {
        public string id { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string cpfCnpj { get; set; }
        public bool? deleted { get; set; }
    }

    /// <summary>
    /// One page of an Asaas list reply.
    /// </summary>
    public class AsaasListResponse<T>
    {
        public bool hasMore { get; set; }
        public int totalCount { get; set; }
        public int limit { get; set; }
        public int offset { get; set; }
        public List<T> data { get; set; }
    }
}
