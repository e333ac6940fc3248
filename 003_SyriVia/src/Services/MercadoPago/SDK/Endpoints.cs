/*
 * Fixes the Mercado Pago API base URL and forwards (path, verb) pairs like those MetodosApi
 * builds, with optional body and headers, to one HttpHelper.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SyriVia.Services.MercadoPago.SDK
{
    public class Endpoints
    {
        private readonly HttpHelper _httpHelper;

        public Endpoints(string accessToken, bool sandbox = false)
        {
            var url = "https://api.mercadopago.com";
            // The sandbox flag only turns on HttpHelper's file logging; the base URL stays the
            // same either way.
            _httpHelper = new HttpHelper(url, accessToken, sandbox);
        }

        public async Task<object> RequestAsync((string metodo, HttpMethod tipo) metodoApi, object body = null, IDictionary<string, string> headers = null)
        {
            return await _httpHelper.SendRequestAsync(metodoApi.metodo, metodoApi.tipo, body, headers);
        }
    }
}
