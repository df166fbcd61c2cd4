// STAND-IN: takes the place of www.tumblr.com, the blogs (NAME.tumblr.com), the media hosts
// (*.media.tumblr.com), the licence server (always refuses), the usage-statistics server (records
// each entry) and the update server (updates.example: each channel's RELEASES list and the packages
// it names), none of which can be reached here. It is an HTTP proxy on 127.0.0.1: the program
// reaches it through its own proxy setting. https arrives as CONNECT and is answered over TLS with
// one certificate made for those hosts, kept in the current user's My store and trusted through the
// current user's Root store. Every answer is computed from the data set and the request.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TumblrStandIn
{
    /// <summary>
    /// The account, the blogs it follows and the posts; a post is liked or not and carries tags.
    /// </summary>
    public class DataSet
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public List<string> Following { get; set; } = new List<string>();
        public List<Post> Posts { get; set; } = new List<Post>();
        public int PageSize { get; set; } = 2;

        /// <summary>
        /// The update server's RELEASES lines, each "SHA1 FILENAME SIZE".
        /// </summary>
        public List<string> Releases { get; set; } = new List<string>();
    }

    public class Post
    {
        public long Id { get; set; }
        public string Slug { get; set; }

        /// <summary>
        /// photo, photoset, video, audio or regular.
        /// </summary>
        public string Type { get; set; }
        public List<string> Media { get; set; } = new List<string>();
        public List<string> Tags { get; set; } = new List<string>();
        public bool Liked { get; set; }
    }

    public sealed class StandIn : IDisposable
    {
        private static readonly string[] Hosts = { "*.tumblr.com", "tumblr.com", "*.media.tumblr.com", "licence.vendor.example", "stats.vendor.example", "updates.example" };

        private readonly DataSet _data;
        private readonly TcpListener _listener;
        private readonly X509Certificate2 _certificate = Certificate();

        /// <summary>
        /// The bodies posted to the usage-statistics server.
        /// </summary>
        public ConcurrentQueue<string> StatsEntries { get; } = new ConcurrentQueue<string>();
        public string ProxyUrl => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

        public StandIn(DataSet data, int port = 0)
        {
            _data = data;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public static void Main(string[] args)
        {
            var data = JsonSerializer.Deserialize<DataSet>(File.ReadAllText(args[0]), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            using var standIn = new StandIn(data, args.Length > 1 ? int.Parse(args[1]) : 0);
            Console.WriteLine("Proxy: " + standIn.ProxyUrl);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(client));
            }
        }

        private void Handle(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    var request = Request.Read(stream);
                    if (request.Method == "CONNECT")
                    {
                        Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(_certificate);
                        stream = ssl;
                        var host = request.Target.Split(':')[0];
                        request = Request.Read(stream);
                        request.Target = "https://" + host + request.Target;
                    }
                    Answer(stream, request);
                }
                catch (Exception)
                {
                    // The client went away; nothing to answer.
                }
            }
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private void Answer(Stream stream, Request request)
        {
            var uri = new Uri(request.Target);
            var (status, type, body, cookie) = Route(uri.Host.ToLowerInvariant(), uri.AbsolutePath, request);
            // Only 200 and 404 are ever sent. Each connection serves one request and then closes,
            // whatever keep-alive the client asks for.
            Write(stream, $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\n" +
                          (cookie == null ? "" : "Set-Cookie: " + cookie + "; Path=/\r\n") + "Connection: close\r\n\r\n");
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private (int, string, byte[], string) Route(string host, string path, Request request)
        {
            var segments = path.Trim('/').Split('/').Select(WebUtility.UrlDecode).ToArray();
            if (host == "licence.vendor.example")
                return Text("INVALID");
            if (host == "stats.vendor.example")
            {
                StatsEntries.Enqueue(request.Body);
                return Text("OK");
            }
            if (host == "updates.example")
            {
                var channel = segments.Length == 4 && segments[0] == "tumblripper" && segments[1] == "3" && (segments[2] == "stable" || segments[2] == "beta");
                var file = segments.Last();
                if (channel && file == "RELEASES")
                    return Text(String.Join("\n", _data.Releases));
                return channel && _data.Releases.Any(r => r.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) == file)
                    ? (200, "application/octet-stream", MediaBytes(file), null)
                    : NotFound();
            }
            if (host.EndsWith("media.tumblr.com"))
            {
                var name = segments.Last();
                return _data.Posts.Any(p => p.Media.Contains(name))
                    ? (200, "application/octet-stream", MediaBytes(name), null)
                    : NotFound();
            }
            var main = host == "www.tumblr.com" || host == "tumblr.com";
            if (!main && host.EndsWith(".tumblr.com"))
            {
                var blog = host.Substring(0, host.Length - ".tumblr.com".Length);
                return path == "/" ? Html($"<html><head><title>{blog}</title></head><body><h1>{blog}</h1></body></html>") : NotFound();
            }
            if (!main)
                return NotFound();

            bool signedIn = request.Cookies.Contains("logged_in=1");
            switch (segments[0])
            {
                case "login" when request.Method == "POST":
                    var form = request.Body.Split('&').Select(p => p.Split('=')).ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p.ElementAtOrDefault(1) ?? ""));
                    return form.GetValueOrDefault("user[email]") == _data.Email && form.GetValueOrDefault("user[password]") == _data.Password
                        ? (200, "text/html", Encoding.UTF8.GetBytes("<html><body>Welcome</body></html>"), "logged_in=1")
                        : LoginPage();
                case "login":
                case "" when !signedIn:
                    return LoginPage();
                case "":
                    return Html("<html><body><h1>Dashboard</h1></body></html>");
                case "likes" when signedIn:
                    return PostsPage(_data.Posts.Where(p => p.Liked), "/likes", PageNumber(segments, 1));
                case "following" when signedIn:
                    return Html("<html><body><div id=\"left_column\">" +
                                String.Concat(_data.Following.Select(b => $"<a class=\"avatar\" href=\"https://{b}.tumblr.com/\"><img src=\"\"></a>")) +
                                "</div></body></html>");
                case "likes":
                case "following":
                    return LoginPage();
                case "tagged" when segments.Length > 1:
                    return PostsPage(_data.Posts.Where(p => p.Tags.Contains(segments[1])), "/tagged/" + Uri.EscapeDataString(segments[1]), PageNumber(segments, 2));
                default:
                    return NotFound();
            }
        }

        /// <summary>
        /// The number after "page" in the path, 1 when there is none.
        /// </summary>
        private static int PageNumber(string[] segments, int at)
        {
            return segments.Length > at + 1 && segments[at] == "page" ? int.Parse(segments[at + 1]) : 1;
        }

        private (int, string, byte[], string) PostsPage(IEnumerable<Post> posts, string root, int page)
        {
            var all = posts.ToList();
            var html = new StringBuilder($"<html><body data-page-root=\"{root}\"><ol id=\"posts\">");
            foreach (var post in all.Skip((page - 1) * _data.PageSize).Take(_data.PageSize))
            {
                html.Append($"<li><div class=\"post\" data-type=\"{post.Type}\"><a class=\"post_info_link\" href=\"https://www.tumblr.com/post/{post.Id}/{post.Slug}\">{post.Slug}</a>");
                foreach (var media in post.Media)
                    html.Append(MediaMarkup(post, media));
                html.Append("<div class=\"post_tags\">");
                foreach (var tag in post.Tags)
                    html.Append($"<a class=\"post_tag\" href=\"/tagged/{Uri.EscapeDataString(tag)}\">#{tag}</a>");
                html.Append("</div></div></li>");
            }
            html.Append("</ol>");
            if (page * _data.PageSize < all.Count)
                html.Append($"<a id=\"next_page_link\" href=\"{root}/page/{page + 1}\">Next</a>");
            return Html(html.Append("</body></html>").ToString());
        }

        private static string MediaMarkup(Post post, string media)
        {
            var url = $"https://64.media.tumblr.com/{post.Id}/{media}";
            switch (post.Type)
            {
                case "photo":
                    return $"<a class=\"post_media_photo_anchor high_res_link\" data-big-photo=\"{url}\"><img class=\"post_media_photo\" src=\"{url}\"></a>";
                case "photoset":
                    return $"<a class=\"photoset_photo\" href=\"{url}\"><img src=\"{url}\"></a>";
                case "video":
                    return $"<video><source src=\"https://www.tumblr.com/video_file/t:x{post.Id}/{post.Id}/{Path.GetFileNameWithoutExtension(media)}\" type=\"video/mp4\"></video>";
                case "audio":
                    return $"<audio><source src=\"https://a.media.tumblr.com/{media}\" type=\"audio/mpeg\"></audio>";
                default:
                    return $"<figure class=\"tmblr-full\"><img src=\"{url}\"></figure>";
            }
        }

        /// <summary>
        /// The content of a media file, computed from its name.
        /// </summary>
        public static byte[] MediaBytes(string name)
        {
            // A media file is 32 bytes, the SHA-256 of its name, not a real image, video or audio
            // file. The tests compare downloaded files with this value.
            return SHA256.HashData(Encoding.UTF8.GetBytes(name));
        }

        private static (int, string, byte[], string) LoginPage()
        {
            return Html("<html><body><form method=\"post\" action=\"/login\"><input name=\"user[email]\"><input name=\"user[password]\" type=\"password\"><button>Log in</button></form></body></html>");
        }

        private static (int, string, byte[], string) Html(string html) => (200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html), null);

        private static (int, string, byte[], string) Text(string text) => (200, "text/plain", Encoding.UTF8.GetBytes(text), null);

        private static (int, string, byte[], string) NotFound() => (404, "text/plain", Encoding.UTF8.GetBytes("Not Found"), null);

        /// <summary>
        /// The stand-in's certificate for all its hosts: made once, kept in the current user's My
        /// store with its key, and trusted through the Root store. One made before a host was
        /// added is not reused.
        /// </summary>
        private static X509Certificate2 Certificate()
        {
            // The certificate is self-signed and is trusted only because it is added to the
            // current user's Root store, whereas the real hosts present certificates issued by
            // public authorities.
            const string subject = "CN=TumblRipper Stand-in";
            using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            my.Open(OpenFlags.ReadWrite);
            var certificate = my.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false)
                .FirstOrDefault(c => c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(1) &&
                                     Hosts.All(h => c.Extensions.OfType<X509SubjectAlternativeNameExtension>().Any(e => e.EnumerateDnsNames().Contains(h))));
            if (certificate == null)
            {
                using var rsa = RSA.Create(2048);
                var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                foreach (var host in Hosts)
                    names.AddDnsName(host);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
                certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
                my.Add(certificate);
            }
            using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            if (root.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
                root.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
            return certificate;
        }
    }

    /// <summary>
    /// One HTTP request as it arrives.
    /// </summary>
    internal class Request
    {
        public string Method;
        public string Target;
        public string Cookies = "";
        public string Body = "";

        public static Request Read(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                var b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                head.Append((char)b);
            }
            var lines = head.ToString().Split("\r\n");
            var first = lines[0].Split(' ');
            var request = new Request { Method = first[0], Target = first[1] };
            var length = 0;
            foreach (var line in lines.Skip(1).Where(l => l.Contains(':')))
            {
                var name = line.Substring(0, line.IndexOf(':')).Trim().ToLowerInvariant();
                var value = line.Substring(line.IndexOf(':') + 1).Trim();
                if (name == "cookie")
                    request.Cookies = value;
                if (name == "content-length")
                    length = int.Parse(value);
            }
            var body = new byte[length];
            for (var read = 0; read < length;)
                read += stream.Read(body, read, length - read);
            request.Body = Encoding.UTF8.GetString(body);
            return request;
        }
    }
}
