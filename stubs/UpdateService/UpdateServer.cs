// Заглушка: стоит вместо сервиса обновлений телеметрии, которого нет в этом репозитории.
// GET <service_uri> отдает актуальную версию (наибольшее имя <version>.zip в папке версий) строкой JSON,
// GET <service_uri>/<version> отдает байты <version>.zip, неизвестная версия - 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UpdateService
{
    public static class UpdateServer
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine("Update service is listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string serviceUri, string versionsPath)
        {
            var prefix = serviceUri.TrimEnd('/') + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            var basePath = new Uri(prefix).AbsolutePath;
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    Answer(listener.GetContext(), basePath, versionsPath);
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext context, string basePath, string versionsPath)
        {
            var version = context.Request.Url.AbsolutePath.Substring(basePath.Length - 1).Trim('/');
            var zipPath = Path.Combine(versionsPath, version + ".zip");
            var body = version == ""
                ? Encoding.UTF8.GetBytes("\"" + Directory.GetFiles(versionsPath, "*.zip")
                    .Select(Path.GetFileNameWithoutExtension).OrderBy(Version.Parse).LastOrDefault() + "\"")
                : File.Exists(zipPath) ? File.ReadAllBytes(zipPath) : null;

            if (body == null) context.Response.StatusCode = 404;
            else context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
