/*
 * Lays out the updater's local storage: a root from the LocalStorePath app setting or a default
 * under %programdata%, with a common folder of per-version subfolders and a Temp scratch folder
 * beneath it. CheckFoldersStructure prepares both folders, CreateApplicationFolder adds one folder
 * per version, and DirectoryCopy and CleanFolder copy or prune folder trees.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace Eldetec.StudioUpdater.Core.FileStorage
{
    public static class FoldersHelper
    {
        private const string VersionsStorageFolderName = "common";
        private const string TemporaryFolderName = "Temp";
        private static string temporaryFolderPath;
        private static string versionsStorageFolderPath;
        private const string DefaultStoragePath= @"%programdata%\WKSC\WK.StudioUpdater\";

        /// <summary>
        /// Read from app settings on every access and then expanded; because child folders are
        /// appended by plain concatenation, a configured LocalStorePath needs a trailing backslash,
        /// as the default has.
        /// </summary>
        public static string ProgramDataFolderPath
        {
            get
            {
               var localStorePath= System.Configuration.ConfigurationManager.AppSettings["LocalStorePath"];
                return Environment.ExpandEnvironmentVariables(localStorePath==null? DefaultStoragePath:localStorePath);           
            }
        }

        public static string TemporaryFolderPath
        {
            get
            {
                // Computed once and cached, so a later change to LocalStorePath does not move this
                // folder; VersionsStorageFolderPath below is cached the same way.
                if (string.IsNullOrEmpty(temporaryFolderPath))
                {
                    temporaryFolderPath = ProgramDataFolderPath + TemporaryFolderName + @"\";
                }

                return temporaryFolderPath;
            }
        }

        public static string VersionsStorageFolderPath
        {
            get
            {
                if (string.IsNullOrEmpty(versionsStorageFolderPath))
                {
                    versionsStorageFolderPath = ProgramDataFolderPath + VersionsStorageFolderName + @"\";
                }

                return versionsStorageFolderPath;
            }
        }

        public static void CheckFoldersStructure()
        {
            if (!Directory.Exists(VersionsStorageFolderPath))
            {
                Directory.CreateDirectory(VersionsStorageFolderPath);
            }

            // The Temp folder is deleted with all its contents and recreated, so every call leaves
            // it empty, while the versions folder and its contents are kept.
            if (Directory.Exists(TemporaryFolderPath))
            {
                Directory.Delete(TemporaryFolderPath, true);
            }

            Directory.CreateDirectory(TemporaryFolderPath);
        }

        public static string CreateApplicationFolder(Version version)
        {
            string folderPath = VersionsStorageFolderPath + version;

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            return folderPath + @"\";
        }

        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs = false)
        {
            // Get the subdirectories for the specified directory.
            var dir = new DirectoryInfo(sourceDirName);
            
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            // Subdirectories are listed before the destination is created, so a destination nested
            // inside the source is not copied into itself.
            var dirs = dir.GetDirectories();
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            var files = dir.GetFiles();

            foreach (var file in files)
            {
                var destinationPath = Path.Combine(destDirName, file.Name);
                // Existing destination files are overwritten; with copySubDirs false only the
                // top-level files are copied.
                file.CopyTo(destinationPath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (var subdir in dirs)
                {
                    var destinationPath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, destinationPath, copySubDirs);
                }
            }
        }

        public static void CleanFolder(string folderPath, IEnumerable<string> exceptions)
        {
            var folder = new DirectoryInfo(folderPath);

            if (!folder.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + folderPath);
            }

            // Get the subdirectories of the specified directory.
            var directories = folder.GetDirectories();
            
            foreach (var dir in directories)
            {
                // Names are compared exactly and case-sensitively; files lying directly in the
                // folder are never touched, only subdirectories, each deleted recursively.
                if (!exceptions.Any(x => x == dir.Name))
                {
                    dir.Delete(true);
                }
            }
        }
    }
}
