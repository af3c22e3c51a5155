// Stand-in for the servers the program talks to, which cannot be had here: the update server
// (checksum*.php, resource/..., ver.php, ProductAdditionalPro.php) and the shop (its PrestaShop
// webservice /<key>/api/orders and /<key>/api/products, and downloadOrder.php). Every answer is
// computed from the files of the content folder:
//   resource/<maschere|clipart|opacity|templates|profilepro>/...  content for the checksum lists
//   resource/...                                                  any other resource file
//   software/version.txt, software/new-version.exe                ver.php
//   productadditional/<key>.xml                                   ProductAdditionalPro.php
//   shop/<key>/orders/<id>_<reference>/<files>                    orders and their files
//   shop/<key>/products/<id>                                      product ids
// Usage: UpdateServer <port> <content folder> [host name ...]
// It listens on 127.0.0.1 and on each host name given (one that resolves to this machine), over
// https when the port is 443 (a certificate for the host must be bound to the port).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

static class Program
{
    static string root;

    static readonly Dictionary<string, string> Checksums = new Dictionary<string, string>()
    {
        { "checksum.php", "maschere" }, { "checksum4.php", "clipart" }, { "checksum2.php", "opacity" },
        { "checksum5.php", "templates" }, { "checksumprofilepro.php", "profilepro" }
    };

    static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out int port) || !Directory.Exists(args[1]))
        {
            Console.Error.WriteLine("Usage: UpdateServer <port> <content folder> [host name ...]");
            return 2;
        }
        root = Path.GetFullPath(args[1]);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        foreach (string host in args.Skip(2))
            listener.Prefixes.Add((port == 443 ? "https://" : "http://") + host + ":" + port + "/");
        listener.Start();
        Console.WriteLine("Serving " + root + " on port " + port);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                Answer(context);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }
    }

    static void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
        string name = path.Substring(path.LastIndexOf('/') + 1).ToLowerInvariant();
        Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
        int resource = path.IndexOf("/resource/", StringComparison.OrdinalIgnoreCase);
        string[] segments = path.Trim('/').Split('/');

        if (Checksums.ContainsKey(name))
            Text(context, ChecksumList(Checksums[name]));
        else if (resource >= 0)
            SendFile(context, Local(path.Substring(resource + 1)));
        else if (name == "ver.php")
            Version(context);
        else if (name == "productadditionalpro.php")
            ProductAdditional(context);
        else if (name == "downloadorder.php")
            DownloadOrder(context);
        else if (segments.Length >= 3 && segments[segments.Length - 2] == "api")
            Webservice(context, segments[segments.Length - 3], segments[segments.Length - 1]);
        else
            context.Response.StatusCode = 404;
    }

    /// <summary>
    /// The file under the content folder, or null when the path leaves it.
    /// </summary>
    static string Local(string relative)
    {
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('\\', '/')));
        return full.StartsWith(root + Path.DirectorySeparatorChar) ? full : null;
    }

    static string Md5(byte[] data)
    {
        return Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
    }

    /// <summary>
    /// One line "md5;resource/kind/sub/file" for each file under resource/kind.
    /// </summary>
    static string ChecksumList(string kind)
    {
        string folder = Path.Combine(root, "resource", kind);
        if (!Directory.Exists(folder)) return "";
        StringBuilder sb = new StringBuilder();
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            sb.Append(Md5(File.ReadAllBytes(file)) + ";" + Path.GetRelativePath(root, file).Replace('\\', '/') + "\n");
        return sb.ToString();
    }

    static void Version(HttpListenerContext context)
    {
        string installer = Path.Combine(root, "software", "new-version.exe");
        string version = Path.Combine(root, "software", "version.txt");
        if (context.Request.QueryString["download"] == "1")
            SendFile(context, installer);
        else if (context.Request.QueryString["md5"] == "1")
            Text(context, File.Exists(installer) ? Md5(File.ReadAllBytes(installer)) : "");
        else
            Text(context, File.Exists(version) ? File.ReadLines(version).FirstOrDefault() ?? "" : "");
    }

    /// <summary>
    /// IsAvailable: the MD5 of the product's trimmed XML ("" when there is none); GetContent: the XML.
    /// </summary>
    static void ProductAdditional(HttpListenerContext context)
    {
        string key = context.Request.QueryString["IsAvailable"] ?? context.Request.QueryString["GetContent"] ?? "";
        string file = Local(Path.Combine("productadditional", key + ".xml"));
        string content = file != null && File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        if (context.Request.QueryString["IsAvailable"] != null)
            Text(context, content == "" ? "" : Md5(new UTF8Encoding(false).GetBytes(content)));
        else
            Text(context, content);
    }

    static IEnumerable<string> OrderFolders()
    {
        string shop = Path.Combine(root, "shop");
        return Directory.Exists(shop) ? Directory.GetDirectories(shop).SelectMany(k => Directory.Exists(Path.Combine(k, "orders")) ? Directory.GetDirectories(Path.Combine(k, "orders")) : new string[0]) : new string[0];
    }

    /// <summary>
    /// order_reference=id_reference: the order's files, "id_reference/name" one a line;
    /// order_file=id_reference/name: that file.
    /// </summary>
    static void DownloadOrder(HttpListenerContext context)
    {
        string reference = context.Request.QueryString["order_reference"], file = context.Request.QueryString["order_file"];
        if (reference != null)
        {
            string folder = OrderFolders().FirstOrDefault(f => Path.GetFileName(f) == reference);
            Text(context, folder == null ? "" : string.Concat(Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).Select(f => reference + "/" + Path.GetFileName(f) + "\n")));
        }
        else if (file != null && file.Contains('/'))
        {
            string folder = OrderFolders().FirstOrDefault(f => Path.GetFileName(f) == file.Substring(0, file.IndexOf('/')));
            string path = folder == null ? null : Path.GetFullPath(Path.Combine(folder, file.Substring(file.IndexOf('/') + 1)));
            SendFile(context, path != null && Path.GetDirectoryName(path) == folder ? path : null);
        }
        else
            context.Response.StatusCode = 404;
    }

    /// <summary>
    /// The PrestaShop webservice of the shop whose folder is the key: orders (sort=[date_add_ASC]
    /// by the folder's time, limit) and product ids. It asks for basic authentication, as the
    /// webservice does.
    /// </summary>
    static void Webservice(HttpListenerContext context, string key, string resource)
    {
        string shop = Local(Path.Combine("shop", key));
        // Only the presence of an Authorization header is checked here, so any credentials pass.
        // The PrestaShop webservice itself answers 401 to a key it does not know.
        if (shop == null || !Directory.Exists(shop) || context.Request.Headers["Authorization"] == null)
        {
            context.Response.StatusCode = 401;
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Webservice\"");
            return;
        }
        XElement list;
        if (resource == "products")
        {
            string folder = Path.Combine(shop, "products");
            list = new XElement("products", (Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder) : new string[0])
                .Select(Path.GetFileNameWithoutExtension).Where(id => id.All(char.IsDigit) && id != "").OrderBy(long.Parse)
                .Select(id => new XElement("product", new XAttribute("id", id))));
        }
        else if (resource == "orders")
        {
            string folder = Path.Combine(shop, "orders");
            var orders = (Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0])
                .Select(d => new { dir = d, parts = Path.GetFileName(d).Split('_', 2) })
                .Where(o => o.parts.Length == 2 && long.TryParse(o.parts[0], out _))
                .Select(o => new { id = o.parts[0], reference = o.parts[1], date = Directory.GetCreationTimeUtc(o.dir) });
            // Only sort and limit are read from the query, and filter[...] and display are
            // ignored. Every order folder of the shop therefore comes back, while the webservice
            // returns only the orders that match the filter.
            var query = context.Request.QueryString;
            // Only sort=[date_add_ASC] has an effect here, and it orders by the folder's creation
            // time. Any other sort leaves the order Directory.GetDirectories gives, whereas the
            // webservice sorts by whichever field and direction it is given.
            if ((query["sort"] ?? "").Trim('[', ']') == "date_add_ASC") orders = orders.OrderBy(o => o.date);
            // The limit is read only as a single count. The webservice also accepts
            // "offset,count", as in limit=10,5, which int.TryParse rejects here, so such a request
            // gets no limit at all.
            if (int.TryParse(query["limit"], out int limit)) orders = orders.Take(limit);
            // Each order carries only its id and reference, while display=full makes the
            // webservice list every field of the order.
            list = new XElement("orders", orders.Select(o => new XElement("order", new XElement("id", o.id), new XElement("reference", o.reference))));
        }
        else
        {
            context.Response.StatusCode = 404;
            return;
        }
        Text(context, new XElement("prestashop", list).ToString(), "text/xml");
    }

    static void Text(HttpListenerContext context, string text, string type = "text/plain")
    {
        byte[] data = new UTF8Encoding(false).GetBytes(text);
        context.Response.ContentType = type + "; charset=utf-8";
        context.Response.OutputStream.Write(data, 0, data.Length);
    }

    static void SendFile(HttpListenerContext context, string file)
    {
        if (file == null || !File.Exists(file))
        {
            context.Response.StatusCode = 404;
            return;
        }
        byte[] data = File.ReadAllBytes(file);
        context.Response.ContentLength64 = data.Length;
        context.Response.OutputStream.Write(data, 0, data.Length);
    }
}
