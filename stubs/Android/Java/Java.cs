// Stands in for the Java class library parts the Android head calls: java.net.URL / HttpURLConnection
// (real HTTP through HttpClient) and java.io.File.
using System.IO;
using System.Net.Http;

namespace Java.Net
{
    public class InetAddress
    {
        public InetAddress(string hostAddress)
        {
            HostAddress = hostAddress;
        }

        public string HostAddress { get; }
    }

    public class URL
    {
        readonly System.Uri address;

        public URL(string spec)
        {
            address = new System.Uri(spec);
        }

        public URLConnection OpenConnection() => new HttpURLConnection(address);

        public override string ToString() => address.ToString();
    }

    public class URLConnection
    {
        protected URLConnection(System.Uri url)
        {
            Url = url;
        }

        public System.Uri Url { get; }

        public int ConnectTimeout { get; set; }

        public int ReadTimeout { get; set; }

        public virtual void Connect()
        {
        }

        public virtual Stream InputStream => throw new IOException("no input");
    }

    public class HttpURLConnection : URLConnection
    {
        int responseCode = -1;
        byte[] body;

        public HttpURLConnection(System.Uri url) : base(url)
        {
        }

        public string RequestMethod { get; set; } = "GET";

        public int ResponseCode
        {
            get
            {
                Connect();
                return responseCode;
            }
        }

        /// <summary>Sends the request once and keeps the answer.</summary>
        public override void Connect()
        {
            if (body != null) return;
            using var client = new HttpClient();
            // Java limits connecting and reading separately, with 0 meaning no limit. Here their
            // sum caps the whole request, and when both are 0 HttpClient's 100-second default
            // applies.
            var timeout = ConnectTimeout + ReadTimeout;
            if (timeout > 0) client.Timeout = System.TimeSpan.FromMilliseconds(timeout);
            using var request = new HttpRequestMessage(new HttpMethod(RequestMethod), Url);
            // A failure surfaces as HttpRequestException, not as the IOException Java throws.
            using var response = client.Send(request);
            responseCode = (int)response.StatusCode;
            using var ms = new MemoryStream();
            response.Content.ReadAsStream().CopyTo(ms);
            body = ms.ToArray();
        }

        public override Stream InputStream
        {
            get
            {
                Connect();
                if (responseCode >= 400) throw new FileNotFoundException(Url + " answered " + responseCode);
                return new MemoryStream(body);
            }
        }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }

        public string Path => AbsolutePath;

        public override string ToString() => AbsolutePath;
    }
}
