/*
 * Sets up, for every test, a unique root under the system temp path with tmp/, app/ and versions/
 * folders. It also starts the stub update service on a free loopback port, serving the zips in
 * versions/. Dispose closes that listener and deletes the root afterwards. Helpers write a fake
 * app folder, zip one into versions/ as a served version, and build an AppUpdater over these paths
 * with exe name App.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using UpdateService;

namespace Telemetry.BL.Updater.Tests
{
    // Свои временные папки и своя заглушка сервиса обновлений на каждый тест
    public abstract class ServiceTestBase : IDisposable
    {
        /// <summary>
        /// The trailing slash lets the other paths be built by plain string concatenation.
        /// </summary>
        protected readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        /// <summary>
        /// Field initializers run before the constructor body, so the port is fixed before the
        /// service starts.
        /// </summary>
        protected readonly string _serviceUri = "http://127.0.0.1:" + FreePort() + "/update";
        protected readonly string _tmpPath;
        protected readonly string _appPath;
        protected readonly string _versionsPath;
        private readonly HttpListener _listener;

        protected ServiceTestBase()
        {
            _tmpPath = _root + "tmp/";
            _appPath = _root + "app/";
            _versionsPath = _root + "versions/";
            Directory.CreateDirectory(_versionsPath);
            _listener = UpdateServer.Start(_serviceUri, _versionsPath);
        }

        protected static int FreePort()
        {
            // Binding to port 0 lets the OS choose an unused port. The port is read back and
            // released for the caller to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Приложение: скрипт App.exe с битом запуска и App.exe.config с версией
        protected static void WriteApp(string path, string version, bool withExe = true)
        {
            Directory.CreateDirectory(path);
            File.WriteAllText(path + "App.exe.config",
                "<configuration><appSettings><add key=\"Version\" value=\"" + version + "\" /></appSettings></configuration>");
            // With withExe false only the config is written, for versions that lack App.exe.
            if (!withExe) return;
            File.WriteAllText(path + "App.exe", "#!/bin/sh\n");
            // SetUnixFileMode throws on Windows, so these tests need a Unix-like OS.
            File.SetUnixFileMode(path + "App.exe", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        protected static string Config(string path) => File.ReadAllText(path + "App.exe.config");

        protected void AddVersion(string version, bool withExe = true)
        {
            // For example, version 2.0 is written to <root>/2.0/ and zipped to versions/2.0.zip,
            // which the stub then serves as the latest version when it is the highest.
            WriteApp(_root + version + "/", version, withExe);
            ZipFile.CreateFromDirectory(_root + version + "/", _versionsPath + version + ".zip");
        }

        protected AppUpdater CreateUpdater() => new AppUpdater(_serviceUri, _tmpPath, _appPath, "App");

        public void Dispose()
        {
            // The listener is closed first, so the service stops before its versions folder is
            // deleted.
            _listener.Close();
            Directory.Delete(_root, true);
        }
    }
}
