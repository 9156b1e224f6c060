// Stand-in for the maker's GalraNo.iFX.AutoUpgrade service, which no registry serves. It looks
// for versions and installs nothing. Layout of the update folder (ProductUpdatesUri):
//   <uri>\<ComponentName>\<version>\<ComponentName>.manifest
// where <version> is a folder named like 1.2.0.0 and the manifest's first line is that version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalraNo.iFX.AutoUpgrade
{
    public enum FileTransport
    {
        FileCopy
    }

    public class ComponentVersionInfo
    {
        public string SourcePath { get; set; }
        public string ComponentName { get; set; }
    }

    public class AutoUpgrade
    {
        private Version _currentVersion;
        private Version _manifestVersion;

        public AutoUpgrade(FileTransport transport)
        {
        }

        /// <summary>
        /// Versions of the component newer than currentVersion, newest first.
        /// </summary>
        public IEnumerable<ComponentVersionInfo> GetAvailableVersions(string uri, string componentName, string currentVersion, bool newerOnly)
        {
            _currentVersion = Version.Parse(currentVersion);
            var componentFolder = string.IsNullOrEmpty(uri) ? null : Path.Combine(uri, componentName);
            if (componentFolder == null || !Directory.Exists(componentFolder))
            {
                return Enumerable.Empty<ComponentVersionInfo>();
            }

            return Directory.GetDirectories(componentFolder)
                .Select(folder => (folder, version: Version.TryParse(Path.GetFileName(folder), out var v) ? v : null))
                .Where(x => x.version != null && x.version > _currentVersion)
                .OrderByDescending(x => x.version)
                .Select(x => new ComponentVersionInfo { SourcePath = x.folder, ComponentName = componentName })
                .ToList();
        }

        public void OpenManifest(string manifestPath)
        {
            _manifestVersion = Version.Parse(File.ReadLines(manifestPath).First().Trim());
        }

        public bool IsUpgradeAvailable(bool prompt)
        {
            return _manifestVersion != null && _currentVersion != null && _manifestVersion > _currentVersion;
        }
    }
}
