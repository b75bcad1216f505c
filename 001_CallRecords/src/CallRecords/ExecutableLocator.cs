/*
 * Finds an installed SQLite browser executable and starts it with a database file as its argument.
 * EnumerateCandidatePaths produces candidates lazily: two file names under Program Files, Program
 * Files (x86) and the local application data folder, followed by paths that EnumerateRegistryPaths
 * and ReadRegistryPath read from registry keys. TryFindInstalledExecutable takes the first
 * candidate that exists as a file, so later sources are read only when earlier ones fail.
 * TryStartExecutable reports every failure through its error text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace CallRecords
{
    /// <summary>
    /// Поиск и запуск DB Browser for SQLite для просмотра файла базы данных.
    /// </summary>
    public static class ExecutableLocator
    {
        /// <summary>
        /// Ищет исполняемый файл DB Browser for SQLite в типовых каталогах
        /// установки, затем по записям реестра.
        /// </summary>
        public static bool TryFindInstalledExecutable(out string executablePath)
        {
            // Because the enumerator is lazy, the registry is opened only when no folder candidate
            // exists. Candidates that are missing or are directories fail File.Exists and are
            // skipped.
            foreach (string candidate in EnumerateCandidatePaths())
            {
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                {
                    executablePath = candidate;
                    return true;
                }
            }

            executablePath = null;
            return false;
        }

        public static bool TryStartExecutable(string databasePath, out string error)
        {
            error = null;
            // The database file is checked first, so a missing file is reported even when no
            // browser is installed.
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
            {
                error = "DB Browser открывает данные локально, но исходный файл базы отсутствует";
                return false;
            }

            string executablePath;
            if (!TryFindInstalledExecutable(out executablePath))
            {
                error = "DB4S не найден в PATH и типовых каталогах установки; путь можно"
                    + " задать параметром CDRANALYZER_DB4S или в реестре";
                return false;
            }

            try
            {
                // The path is wrapped in quotes so that spaces keep it a single argument. With
                // UseShellExecute false, the executable is started directly rather than through
                // the shell.
                var startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = "\"" + databasePath + "\"",
                    UseShellExecute = false,
                };
                Process.Start(startInfo)?.Dispose();
                // True means only that the process was started; it does not confirm that the file
                // was opened.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception thrown while starting the process becomes a false return, with the
                // exception's message added to the error text.
                error = "Не удалось запустить DB4S: " + ex.Message;
                return false;
            }
        }

        private static IEnumerable<string> EnumerateCandidatePaths()
        {
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (string root in new[] { programFiles, programFilesX86, localAppData })
            {
                // GetFolderPath returns an empty string for a folder that does not exist on the
                // machine, and such roots are skipped.
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }

                yield return Path.Combine(root, "DB Browser for SQLite", "DB4S.exe");
                yield return Path.Combine(root, "DB Browser for SQLite", "DB Browser for SQLite.exe");
            }

            foreach (string registryPath in EnumerateRegistryPaths())
            {
                yield return registryPath;
            }
        }

        private static IEnumerable<string> EnumerateRegistryPaths()
        {
            string[] subKeys =
            {
                @"Software\Microsoft\Windows\CurrentVersion\App Paths\DB4S.exe",
                @"Software\Microsoft\Windows\CurrentVersion\App Paths\DB Browser for SQLite.exe",
                @"Software\Microsoft\Windows\CurrentVersion\App Paths\sqlitebrowser.exe",
                @"Software\DB Browser for SQLite",
            };

            // The 64-bit view is read before the 32-bit view, and for each key LocalMachine is
            // read before CurrentUser. The same path can therefore be produced more than once.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                foreach (string subKey in subKeys)
                {
                    string path = ReadRegistryPath(RegistryHive.LocalMachine, view, subKey);
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        yield return path;
                    }

                    path = ReadRegistryPath(RegistryHive.CurrentUser, view, subKey);
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        yield return path;
                    }
                }
            }
        }

        private static string ReadRegistryPath(RegistryHive hive, RegistryView view, string subKeyPath)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey subKey = baseKey.OpenSubKey(subKeyPath))
                {
                    if (subKey == null)
                    {
                        return null;
                    }

                    // The key's default value is read first and InstallLocation second. By Windows
                    // convention, App Paths keys hold the full executable path in their default
                    // value.
                    string value = subKey.GetValue(null) as string ?? subKey.GetValue("InstallLocation") as string;
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return null;
                    }

                    // Surrounding whitespace and quotes are removed and environment variables are
                    // expanded, so a quoted "%ProgramFiles%\X" value becomes a plain path.
                    value = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
                    // A folder value is probed for the two executable names. Any other value,
                    // including a folder that holds neither name, is returned as it stands and is
                    // then filtered by File.Exists in the caller.
                    if (Directory.Exists(value))
                    {
                        string candidate = Path.Combine(value, "DB4S.exe");
                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }

                        candidate = Path.Combine(value, "DB Browser for SQLite.exe");
                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }
                    }

                    return value;
                }
            }
            catch
            {
                // Any failure to open or read a key, such as denied access, makes that key yield
                // nothing instead of stopping the search.
                return null;
            }
        }
    }
}
