using System;
using System.IO;
using HolderManagerExample;
using Rendario.Applications.Perseus.HolderManager;

namespace PerseusHolderManager.Tests
{
    /// <summary>
    /// A temporary folder with the host's app data and holder definitions, and the holder manager started over it
    /// the way the example starts it.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance keeps tests from sharing files. xUnit makes a new
        /// instance for each test and disposes it afterwards.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "holder-manager-tests-" + Guid.NewGuid());

        protected string At(string relativePath)
        {
            return Path.Combine(Root, relativePath);
        }

        protected string Write(string relativePath, string content)
        {
            var path = At(relativePath);
            // The parent folders are created first, so callers can pass nested paths such as
            // "definitions/full.xml".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        protected HolderManager Start(params string[] legacyAppDataFolders)
        {
            // The definitions folder is created even when a test writes no definition, so the host
            // always has a folder to list.
            Directory.CreateDirectory(At("definitions"));
            return Program.Start(At("appdata"), At("definitions"), legacyAppDataFolders);
        }

        public void Dispose()
        {
            // The folder may never have been created if the test wrote nothing. The delete is
            // recursive.
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }
    }
}
