// Stand-in for the maker's web site, on 127.0.0.1: serves the latest version's text at
// /apps/pdfmns/version.txt and stores each report posted to /apps/pdfmns/report (its fields and
// attached files) in a folder of its own under the reports folder. It prints a line per request.
// Usage: mono site.exe PORT VERSION REPORTS-FOLDER
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

static class Site
{
    static void Main(string[] args)
    {
        string version = args[1], reports = args[2];
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        http.Start();
        Console.WriteLine("listening on 127.0.0.1:" + args[0] + ", version " + version);
        int n = 0;
        while (true)
        {
            HttpListenerContext ctx = http.GetContext();
            HttpListenerRequest req = ctx.Request;
            int status = 200;
            byte[] answer = new byte[0];
            try
            {
                if (req.HttpMethod == "GET" && req.Url.AbsolutePath == "/apps/pdfmns/version.txt")
                    answer = Encoding.UTF8.GetBytes(version);
                else if (req.HttpMethod == "POST" && req.Url.AbsolutePath == "/apps/pdfmns/report")
                {
                    string dir = Path.Combine(reports, (++n).ToString("000"));
                    Directory.CreateDirectory(dir);
                    var content = new StreamContent(req.InputStream);
                    content.Headers.ContentType = MediaTypeHeaderValue.Parse(req.ContentType);
                    foreach (HttpContent part in content.ReadAsMultipartAsync().Result.Contents)
                    {
                        ContentDispositionHeaderValue d = part.Headers.ContentDisposition;
                        string name = (d.FileName ?? d.Name + ".txt").Trim('"');
                        File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(name)), part.ReadAsByteArrayAsync().Result);
                    }
                    answer = Encoding.UTF8.GetBytes(dir);
                }
                else status = 404;
            }
            catch (Exception ex)
            {
                status = 400;
                answer = Encoding.UTF8.GetBytes(ex.Message);
            }
            Console.WriteLine(req.HttpMethod + " " + req.Url.AbsolutePath + " " + status);
            ctx.Response.StatusCode = status;
            ctx.Response.OutputStream.Write(answer, 0, answer.Length);
            ctx.Response.Close();
        }
    }
}
