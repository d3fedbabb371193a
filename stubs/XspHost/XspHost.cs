// Stand-in for the xsp4 command (not xsp4 itself). Debian's xsp4 stops at start under Mono 6.8: its
// server classes name TLS types that Mono.Security no longer holds. This plain host serves an ASP.NET
// site the way xsp4 does: HttpListener takes the requests and ASP.NET's own runtime (System.Web, in
// the site's application domain) runs them, with the site's web.config, pages, handlers and modules.
// Usage: mono XspHost.exe <site folder> <port> [address]; the site's bin/ must hold XspHost.exe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

public class XspHost : MarshalByRefObject
{
    public static void Main(string[] args)
    {
        string root = Path.GetFullPath(args[0]);
        // Only plain http is served, while xsp4 can also serve https.
        string prefix = "http://" + (args.Length > 2 ? args[2] : "127.0.0.1") + ":" + args[1] + "/";
        XspHost host = (XspHost)ApplicationHost.CreateApplicationHost(typeof(XspHost), "/", root);
        host.Listen(prefix);
        Console.WriteLine("Listening on " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }

    public override object InitializeLifetimeService() { return null; }

    public void Listen(string prefix)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(delegate ()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { HttpRuntime.ProcessRequest(new ListenerWorkerRequest(context)); });
            }
        }) { IsBackground = true }.Start();
    }
}

/// <summary>One request of HttpListener as ASP.NET's runtime reads and answers it.</summary>
public class ListenerWorkerRequest : HttpWorkerRequest
{
    private readonly HttpListenerContext _context;
    private readonly byte[] _body;
    private readonly List<byte[]> _output = new List<byte[]>();
    private bool _ended;

    public ListenerWorkerRequest(HttpListenerContext context)
    {
        _context = context;
        MemoryStream body = new MemoryStream();
        context.Request.InputStream.CopyTo(body);
        _body = body.ToArray();
    }

    public override string GetUriPath() { return Uri.UnescapeDataString(_context.Request.Url.AbsolutePath); }
    public override string GetQueryString() { string q = _context.Request.Url.Query; return q.Length > 0 ? q.Substring(1) : ""; }
    public override string GetRawUrl() { return _context.Request.RawUrl; }
    public override string GetHttpVerbName() { return _context.Request.HttpMethod; }
    public override string GetHttpVersion() { return "HTTP/" + _context.Request.ProtocolVersion; }
    public override string GetRemoteAddress() { return _context.Request.RemoteEndPoint.Address.ToString(); }
    public override int GetRemotePort() { return _context.Request.RemoteEndPoint.Port; }
    public override string GetLocalAddress() { return _context.Request.LocalEndPoint.Address.ToString(); }
    public override int GetLocalPort() { return _context.Request.LocalEndPoint.Port; }
    public override string GetServerName() { return _context.Request.Url.Host; }
    public override string GetAppPath() { return HttpRuntime.AppDomainAppVirtualPath; }
    public override string GetAppPathTranslated() { return HttpRuntime.AppDomainAppPath; }
    public override string GetFilePath() { return GetUriPath(); }
    public override string GetFilePathTranslated() { return MapPath(GetUriPath()); }
    public override string GetPathInfo() { return ""; }
    public override string MapPath(string virtualPath)
    {
        return Path.Combine(HttpRuntime.AppDomainAppPath, virtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>The signed-in user's name for LOGON_USER and AUTH_USER, as IIS gives it.</summary>
    public override string GetServerVariable(string name)
    {
        HttpContext context = HttpContext.Current;
        bool signedIn = context != null && context.User != null && context.User.Identity.IsAuthenticated;
        if (name == "LOGON_USER" || name == "AUTH_USER") return signedIn ? context.User.Identity.Name : "";
        return base.GetServerVariable(name);
    }

    public override string GetKnownRequestHeader(int index) { return _context.Request.Headers[GetKnownRequestHeaderName(index)]; }
    public override string GetUnknownRequestHeader(string name) { return _context.Request.Headers[name]; }
    public override string[][] GetUnknownRequestHeaders()
    {
        List<string[]> headers = new List<string[]>();
        foreach (string name in _context.Request.Headers.AllKeys)
            if (GetKnownRequestHeaderIndex(name) < 0) headers.Add(new[] { name, _context.Request.Headers[name] });
        return headers.ToArray();
    }
    public override byte[] GetPreloadedEntityBody() { return _body; }
    public override bool IsEntireEntityBodyIsPreloaded() { return true; }
    public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

    public override void SendStatus(int statusCode, string statusDescription)
    {
        _context.Response.StatusCode = statusCode;
        _context.Response.StatusDescription = (statusDescription ?? "").Replace("\r", " ").Replace("\n", " ");
    }
    public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
    public override void SendUnknownResponseHeader(string name, string value)
    {
        if (String.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase)) return;
        if (String.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase)) _context.Response.ContentType = value;
        else if (String.Equals(name, "Location", StringComparison.OrdinalIgnoreCase)) _context.Response.RedirectLocation = value;
        else _context.Response.AddHeader(name, value);
    }
    public override void SendResponseFromMemory(byte[] data, int length)
    {
        byte[] copy = new byte[length];
        Array.Copy(data, copy, length);
        _output.Add(copy);
    }
    public override void SendResponseFromFile(string filename, long offset, long length)
    {
        using (FileStream file = File.OpenRead(filename))
        {
            byte[] data = new byte[length < 0 ? file.Length - offset : length];
            file.Seek(offset, SeekOrigin.Begin);
            file.Read(data, 0, data.Length);
            _output.Add(data);
        }
    }
    public override void SendResponseFromFile(IntPtr handle, long offset, long length) { throw new NotSupportedException(); }
    /// <summary>
    /// Flushing sends nothing: the whole response stays in _output until EndOfRequest, so output
    /// that a page flushes early reaches the client only when the request ends, unlike xsp4, which
    /// writes flushed output at once. EndOfRequest also replaces the page's own Content-Length with
    /// the buffered total.
    /// </summary>
    public override void FlushResponse(bool finalFlush) { }
    public override void EndOfRequest()
    {
        // ASP.NET may end a request twice (after Response.End or a redirect); the answer goes once.
        if (_ended) return;
        _ended = true;
        long length = 0;
        foreach (byte[] part in _output) length += part.Length;
        _context.Response.ContentLength64 = length;
        foreach (byte[] part in _output) _context.Response.OutputStream.Write(part, 0, part.Length);
        _context.Response.Close();
    }
}
