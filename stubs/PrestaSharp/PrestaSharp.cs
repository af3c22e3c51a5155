// Stand-in for the PrestaSharp client of the PrestaShop webservice (the library is not served):
// OrderFactory.GetByFilter and ProductFactory.GetIds, as real HTTP GET requests with basic
// authentication, read from the webservice's XML replies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Bukimedia.PrestaSharp.Entities;

namespace Bukimedia.PrestaSharp.Entities
{
    public class order
    {
        public long? id { get; set; }
        public string reference { get; set; }
    }
}

namespace Bukimedia.PrestaSharp.Factories
{
    public abstract class Factory
    {
        readonly string baseUrl, account, password;

        protected Factory(string baseUrl, string account, string password)
        {
            this.baseUrl = baseUrl.TrimEnd('/');
            this.account = account;
            this.password = password;
        }

        /// <summary>
        /// GET baseUrl/resource?query and the root element of the XML reply; a reply that is not a
        /// success throws.
        /// </summary>
        protected XElement Get(string resource, string query)
        {
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(account + ":" + password)));
                string url = baseUrl + "/" + resource + (query == "" ? "" : "?" + query);
                using (HttpResponseMessage reply = client.GetAsync(url).GetAwaiter().GetResult())
                {
                    reply.EnsureSuccessStatusCode();
                    return XElement.Parse(reply.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
            }
        }
    }

    public class OrderFactory : Factory
    {
        public OrderFactory(string baseUrl, string account, string password) : base(baseUrl, account, password) { }

        /// <summary>
        /// The orders whose fields match the filter (filter[field]=[value]), sorted and limited as
        /// the webservice does it.
        /// </summary>
        public List<order> GetByFilter(Dictionary<string, string> filter, string sort, string limit)
        {
            List<string> query = new List<string>() { "display=full" };
            foreach (var f in filter)
                query.Add("filter[" + Uri.EscapeDataString(f.Key) + "]=" + Uri.EscapeDataString("[" + f.Value + "]"));
            if (!String.IsNullOrEmpty(sort)) query.Add("sort=" + Uri.EscapeDataString("[" + sort + "]"));
            if (!String.IsNullOrEmpty(limit)) query.Add("limit=" + Uri.EscapeDataString(limit));
            return Get("orders", String.Join("&", query)).Descendants("order").Select(o => new order()
            {
                id = long.TryParse((string)o.Element("id"), out long id) ? id : (long?)null,
                reference = (string)o.Element("reference")
            }).ToList();
        }
    }

    public class ProductFactory : Factory
    {
        public ProductFactory(string baseUrl, string account, string password) : base(baseUrl, account, password) { }

        public List<long> GetIds()
        {
            return Get("products", "").Descendants("product").Select(p => long.Parse((string)p.Attribute("id"))).ToList();
        }
    }
}
