/*
 * Holds one release record as data: its identity, target application type, download file name,
 * version string, notes location, archive, prerelease and public flags, MD5 checksum and
 * timestamps.
 */
using ObriNo.Core.Extensions;
using System;

namespace Privenex.Updater
{
    public class Release
    {
        public int Id { get; set; }
        public ApplicationType SoftwareType { get; set; }
        public string Filename { get; set; }
        /// <summary>
        /// Kept as text; UpdateProcessor parses it with Version.TryParse and treats unparsable
        /// values as 0.0 or skips them.
        /// </summary>
        public string Version { get; set; }
        public string ReleaseNotes { get; set; } // for backwards compatability
        public string ReleaseNotesUrl { get; set; }
        public bool Archived { get; set; }
        public DateTime? ArchivedAt { get; set; }
        public bool Prerelease { get; set; }
        public bool Public { get; set; }
        public string Md5 { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string LocalReleaseNoteFilename { get; set; }
    }
}
