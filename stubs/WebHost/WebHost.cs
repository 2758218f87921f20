// Web server stand-in for the example site (Debian's xsp4 is broken): serves a site directory on
// 127.0.0.1:PORT through HttpRuntime.ProcessRequest with a small HttpWorkerRequest, GET and POST.
// Usage: mono WebHost.exe <site dir> <port>. WebHost.exe must also be in the site's bin/.
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string site = Path.GetFullPath(args[0]);
            int port = int.Parse(args[1]);
            AspNetHost host = (AspNetHost)ApplicationHost.CreateApplicationHost(typeof(AspNetHost), "/", site);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving " + site + " at http://localhost:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Serve(host, context); });
            }
        }

        static void Serve(AspNetHost host, HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            try
            {
                Call call = new Call();
                call.Verb = request.HttpMethod;
                call.Path = Uri.UnescapeDataString(request.Url.AbsolutePath);
                if (call.Path.EndsWith("/"))
                    call.Path += "Default.aspx";
                call.Query = request.Url.Query.TrimStart('?');
                call.HeaderNames = request.Headers.AllKeys;
                call.HeaderValues = Array.ConvertAll(call.HeaderNames, n => request.Headers[n]);
                MemoryStream body = new MemoryStream();
                request.InputStream.CopyTo(body);
                call.Body = body.ToArray();
                call.Port = request.Url.Port;

                Reply reply = host.Process(call);
                response.StatusCode = reply.Status;
                response.StatusDescription = reply.StatusText ?? "";
                for (int i = 0; i < reply.HeaderNames.Count; i++)
                {
                    string name = reply.HeaderNames[i], value = reply.HeaderValues[i];
                    if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = value;
                    else if (name.Equals("Location", StringComparison.OrdinalIgnoreCase)) response.RedirectLocation = value;
                    else if (!Regex.IsMatch(name, "^(Content-Length|Transfer-Encoding|Connection|Keep-Alive|Server|Date)$", RegexOptions.IgnoreCase)) response.Headers.Add(name, value);
                }
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                // A failed request gets status 500 with an empty body. The exception goes only to
                // the console.
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }
    }

    [Serializable]
    public class Call
    {
        public string Verb, Path, Query;
        public string[] HeaderNames, HeaderValues;
        public byte[] Body;
        public int Port;
    }

    [Serializable]
    public class Reply
    {
        public int Status = 200;
        public string StatusText;
        public List<string> HeaderNames = new List<string>(), HeaderValues = new List<string>();
        public byte[] Body = new byte[0];
    }

    /// <summary>Lives in the site's application domain and runs each request through ASP.NET.</summary>
    public class AspNetHost : MarshalByRefObject
    {
        public override object InitializeLifetimeService() { return null; }

        public Reply Process(Call call)
        {
            WorkerRequest wr = new WorkerRequest(call);
            HttpRuntime.ProcessRequest(wr);
            wr.Done.WaitOne();
            wr.Reply.Body = wr.Output.ToArray();
            return wr.Reply;
        }
    }

    public class WorkerRequest : SimpleWorkerRequest
    {
        readonly Call _call;
        public readonly Reply Reply = new Reply();
        public readonly MemoryStream Output = new MemoryStream();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public WorkerRequest(Call call) : base(call.Path.TrimStart('/'), call.Query, TextWriter.Null)
        {
            _call = call;
        }

        string Header(string name)
        {
            int i = Array.FindIndex(_call.HeaderNames, n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? null : _call.HeaderValues[i];
        }

        public override string GetHttpVerbName() { return _call.Verb; }
        public override string GetUriPath() { return _call.Path; }
        public override string GetFilePath() { return _call.Path; }
        /// <summary>
        /// Path info is never split off, so a URL such as page.aspx/extra is treated as one file
        /// path.
        /// </summary>
        public override string GetPathInfo() { return ""; }
        public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, _call.Path.TrimStart('/')); }
        public override string GetRawUrl() { return _call.Path + (_call.Query.Length > 0 ? "?" + _call.Query : ""); }
        public override string GetKnownRequestHeader(int index) { return Header(GetKnownRequestHeaderName(index)); }
        public override string GetUnknownRequestHeader(string name) { return Header(name); }
        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> unknown = new List<string[]>();
            for (int i = 0; i < _call.HeaderNames.Length; i++)
            {
                if (GetKnownRequestHeaderIndex(_call.HeaderNames[i]) < 0)
                    unknown.Add(new string[] { _call.HeaderNames[i], _call.HeaderValues[i] });
            }
            return unknown.ToArray();
        }
        public override byte[] GetPreloadedEntityBody() { return _call.Body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int GetTotalEntityBodyLength() { return _call.Body.Length; }
        public override int GetPreloadedEntityBodyLength() { return _call.Body.Length; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }
        public override int GetLocalPort() { return _call.Port; }
        public override string GetServerName() { return (Header("Host") ?? "localhost").Split(':')[0]; }
        public override string GetRemoteAddress() { return "127.0.0.1"; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Reply.Status = statusCode;
            Reply.StatusText = statusDescription;
        }
        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
        public override void SendUnknownResponseHeader(string name, string value)
        {
            Reply.HeaderNames.Add(name);
            Reply.HeaderValues.Add(value);
        }
        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream f = File.OpenRead(filename))
            {
                f.Seek(offset, SeekOrigin.Begin);
                byte[] buffer = new byte[length < 0 ? f.Length - offset : length];
                int read = f.Read(buffer, 0, buffer.Length);
                Output.Write(buffer, 0, read);
            }
        }
        /// <summary>
        /// Nothing is sent on flush. The whole response is buffered until EndOfRequest and written
        /// in one piece, so pages cannot stream output the way they can under a full web server.
        /// </summary>
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { Done.Set(); }
    }

    /// <summary>
    /// Mono's page compiler writes "#line 0" pragmas for markup parsed at run time
    /// (TemplateControl.ParseControl), which the C# compiler rejects (CS1576); this provider drops
    /// those lines. The site's web.config registers it under system.web/compilation/compilers.
    /// </summary>
    public class LineFixCSharpCodeProvider : Microsoft.CSharp.CSharpCodeProvider
    {
        static readonly Regex BadLine = new Regex(@"^\s*#line 0\b.*$", RegexOptions.Multiline);

        public override CompilerResults CompileAssemblyFromDom(CompilerParameters options, params CodeCompileUnit[] compilationUnits)
        {
            string[] sources = new string[compilationUnits.Length];
            for (int i = 0; i < sources.Length; i++)
            {
                StringWriter writer = new StringWriter();
                GenerateCodeFromCompileUnit(compilationUnits[i], writer, new CodeGeneratorOptions());
                sources[i] = BadLine.Replace(writer.ToString(), "");
            }
            return CompileAssemblyFromSource(options, sources);
        }

        public override CompilerResults CompileAssemblyFromFile(CompilerParameters options, params string[] fileNames)
        {
            foreach (string file in fileNames)
                File.WriteAllText(file, BadLine.Replace(File.ReadAllText(file), ""));
            return base.CompileAssemblyFromFile(options, fileNames);
        }
    }
}
