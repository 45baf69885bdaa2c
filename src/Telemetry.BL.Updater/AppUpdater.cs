/*
 * Keeps a locally installed application in step with the version published by an update service,
 * then launches it. The installed version is read from the app's .exe.config and the published one
 * is fetched over HTTP. On a mismatch, the zip for that version is downloaded into a temp folder
 * and extracted, the app folder is copied to a backup, and then the app folder is replaced by the
 * extracted files. If the launch fails, UpdateAndRun copies the backup back and tries once more.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Telemetry.Utils.CommonUtils.IO;
using Telemetry.Utils.DataServiceUtils.Client.Request;
using System.Xml.Linq;

namespace Telemetry.BL.Updater
{
    public class AppUpdater : IUpdater
    {
        private readonly string _updateServiceUri;
        private readonly string _tmpPath;
        private readonly string _appPath;
        private readonly string _zipArchivePath;
        private readonly string _extractPath;
        private readonly string _backupPath;
        private readonly string _appExePath;
        private readonly string _appExeConfigPath;

        /// <summary>
        /// Both versions are filled by CheckNeedToUpdate and kept for Update, which downloads
        /// _actualVersion, so CheckNeedToUpdate has to run first.
        /// </summary>
        private string _currentVersion;
        private string _actualVersion;

        /// <summary>
        /// All paths are built by plain string concatenation, so tmp_path and app_path need a
        /// trailing separator: tmp_path "tmp/" gives "tmp/downloaded.zip", "tmp/extract/" and
        /// "tmp/backup/", and app_exe_name "App" gives app_path + "App.exe".
        /// </summary>
        public AppUpdater(string service_uri, string tmp_path, string app_path, string app_exe_name)
        {
            _tmpPath = tmp_path;
            _appPath = app_path;
            _zipArchivePath = tmp_path + "downloaded.zip";
            _extractPath = tmp_path + "extract/";
            _backupPath = tmp_path + "backup/";
            _appExePath = app_path + app_exe_name + ".exe";
            _appExeConfigPath = app_path + app_exe_name + ".exe.config";

            _updateServiceUri = service_uri;
        }

        public bool UpdateAndRun()
        {
            // Проверка на необходимость обновления
            Console.WriteLine("Checking versions...");
            // A failed update does not stop the launch attempt below; whatever the app folder then
            // holds is started.
            if(CheckNeedToUpdate())
            {
                // Попытка обновить 
                if(!Update())
                {
                    Console.WriteLine("Failed to update version!");
                }
            }

            Console.WriteLine();

            // Попытка запуска
            Console.WriteLine("Trying to start CollectorClient...");
            if (Run())
            {
                // v2 заработала
                Console.WriteLine("Success!");
                return true;
            }
            else
            {
                // v2 не заработала
                Console.WriteLine("Failed to start new version!");

                Console.WriteLine();

                // Восстанавливаем v1
                Console.WriteLine("Restoring backup...");
                // Restore needs the backup folder made by CreateBackup; if it is absent or copying
                // fails, the method returns false without cleaning temp data.
                if (!Restore())
                {
                    // Не удалось восстановить
                    Console.WriteLine("Failed to restore!");
                    return false;
                }

                Console.WriteLine();

                // Пытаемся запустить
                Console.WriteLine("Trying to start CollectorClient...");
                bool result = Run();

                Console.WriteLine(result ? "Success!" : "Failed to start old version!");

                // Temp data is removed only on this fallback path; after a successful first launch
                // the zip and backup stay in the temp folder.
                CleanupTempData();

                return result;
            }
        }
        
        // Проверка на необходимость обновления
        public bool CheckNeedToUpdate()
        {
            _currentVersion = GetCurrentVersionNumber();
            _actualVersion = GetActualVersionNumber();

            Console.WriteLine("Current version - " + (_currentVersion ?? "not fount"));
            Console.WriteLine("Actual version - " + _actualVersion);
            // A missing local version or any difference forces an update: "1.0" against "1.1"
            // gives true and equal strings give false, while a null fetched version also differs
            // from any local one.
            return _currentVersion == null || _currentVersion != _actualVersion;
        }

        // Обновление старой версии на новую
        public bool Update()
        {
            // Удаляем папку куда будут распаковываться новые данные
            if (!DirectoryUtils.DeleteDirectory(_extractPath)) return false;

            Console.WriteLine();
            
            // Попытка загрузить новую версию
            Console.WriteLine("Downloading new version...");
            // The download wipes the whole temp folder, including any earlier backup, so the
            // backup is taken only afterwards.
            var result = DownloadActualVersion(_actualVersion);

            Console.WriteLine(result ? "Successfully downloaded" : "Failed to download");
            
            // Если загрузка не была успешной, прекращаем выполнение
            if (!result) return false;
            
            // Создаем резервную копию
            Console.WriteLine("Creating backup...");
            if (!CreateBackup()) return false;

            // Удаляем текущую и на её место переносим актуальную
            Console.WriteLine("Installing new version...");
            return InstallDownloadVersion() && DirectoryUtils.DeleteDirectory(_extractPath);
        }

        // Восстановление раннего состояния
        public bool Restore()
        {
            if (!Directory.Exists(_backupPath)) return false;
            // The app folder is emptied, recreated and refilled from the backup; the != null test
            // only places CreateDirectory in the short-circuit chain, so a failed delete skips the
            // copy.
            return DirectoryUtils.DeleteDirectory(_appPath)
                && Directory.CreateDirectory(_appPath) != null
                && DirectoryUtils.CopyDirectories(_backupPath, _appPath);
        }

        public bool Run()
        {
            try
            {
                // The exe is started directly, without the shell or a window, with the app folder
                // as its working directory.
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = Path.GetFullPath(_appExePath),
                    WorkingDirectory = _appPath,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // True means only that a process was launched; its later exit or crash is not
                // observed here.
                return Process.Start(processStartInfo) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string GetCurrentVersionNumber()
        {
            try
            {
                // Reads the root's appSettings child and returns the value attribute of the first
                // entry whose key is Version; a missing file, element or attribute, or unreadable
                // XML, yields null.
                return File.Exists(_appExeConfigPath)
                    ? XElement.Load(_appExeConfigPath).Element("appSettings")?.Elements()
                        .FirstOrDefault(x => x.Attribute("key")?.Value == "Version")
                        ?.Attribute("value")
                        ?.Value
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string GetActualVersionNumber()
        {
            try
            {
                // The service body is expected to be a JSON string literal, so a response "1.2" in
                // quotes becomes 1.2; any exception becomes null.
                return JsonConvert.DeserializeObject<string>(GetHelper.TryGetStringByHttp(_updateServiceUri));
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        private bool DownloadActualVersion(string version)
        {
            // Получение нового архива с программой
            var action_uri = _updateServiceUri + "/" + version;
            var bytes = GetHelper.TryGetByteArrayByHttp(action_uri);

            // Проверка на получение данных
            if (bytes == null)
            {
                Console.WriteLine("Failed to download new version data!");
                return false;
            }

            try
            {
                // Clearing the whole temp folder also removes the old extract folder, which
                // ExtractToDirectory needs free of existing files.
                if (!DirectoryUtils.DeleteDirectory(_tmpPath)) return false;

                // Если нет папки для загрузки и распаковки, то создаем её
                if (!Directory.Exists(_tmpPath)) Directory.CreateDirectory(_tmpPath);

                // Если уже имеется архив предыдущей версии, удаляем его
                if (File.Exists(_zipArchivePath)) File.Delete(_zipArchivePath);

                // Записываем полученный архив во временную папку
                File.WriteAllBytes(_zipArchivePath, bytes);

                // Распаковываем актуальный архив в папку
                ZipFile.ExtractToDirectory(_zipArchivePath, _extractPath);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool CreateBackup()
        {
            if (!DirectoryUtils.DeleteDirectory(_backupPath)) 
                return false;

            Directory.CreateDirectory(_backupPath);

            // On a first install with no app folder yet, the empty backup counts as success.
            return !Directory.Exists(_appPath) || DirectoryUtils.CopyDirectories(_appPath, _backupPath);
        }

        private bool InstallDownloadVersion()
        {
            // Uses the same wipe-and-copy sequence as Restore, but the source is the extracted
            // archive.
            return DirectoryUtils.DeleteDirectory(_appPath)
                    && Directory.CreateDirectory(_appPath) != null
                    && DirectoryUtils.CopyDirectories(_extractPath, _appPath);
        }

        public void CleanupTempData()
        {
            // Deleting the temp folder also takes the backup and extract folders inside it, so the
            // later checks typically find nothing.
            if (File.Exists(_zipArchivePath)) File.Delete(_zipArchivePath);
            if (Directory.Exists(_tmpPath)) DirectoryUtils.DeleteDirectory(_tmpPath);
            if (Directory.Exists(_backupPath)) DirectoryUtils.DeleteDirectory(_backupPath);
            if (Directory.Exists(_extractPath)) DirectoryUtils.DeleteDirectory(_extractPath);
        }
    }
}
