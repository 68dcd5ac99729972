// Stand-in for the game's patch server, which can't be had here: serves a folder as it is over HTTP
// on 127.0.0.1:6964 (Core.PatchPort). GET /<path> answers the file at that path under the folder,
// "Range: bytes=N-" gets 206 with Content-Range, and anything missing 404. Nothing is made up.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace SolleLin.Stubs
{
    static class PatchServer
    {
        static void Main(string[] args)
        {
            string root = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:6964/");
            listener.Start();
            Console.WriteLine("PatchServer: " + root);
            for (;;)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Serve(root, context); }
                    catch (Exception) { }
                    finally { try { context.Response.Close(); } catch (Exception) { } }
                });
            }
        }

        static void Serve(string root, HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            string path = Path.GetFullPath(root + Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
            if (context.Request.HttpMethod != "GET" || !path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            using (FileStream input = File.OpenRead(path))
            {
                long length = input.Length, start = 0;
                Match range = Regex.Match(context.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-$");
                if (range.Success)
                {
                    start = long.Parse(range.Groups[1].Value);
                    if (start >= length) { response.StatusCode = 416; return; }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + start + "-" + (length - 1) + "/" + length);
                    input.Position = start;
                }
                response.ContentLength64 = length - start;
                input.CopyTo(response.OutputStream);
            }
        }
    }
}
