/*
 * Data contracts for the JSON used by the patcher: the signed wrapper, the manifest with its file
 * list and launcher entry, the installed version record and a cache of file hashes. Each
 * DataMember Name sets the JSON key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;

namespace SeaOfMarauders.Launcher
{
    // ------------------------------------------------------------------
    // Protocol types.
    // ------------------------------------------------------------------

    [DataContract] internal sealed class PatchConfig
    {
        [DataMember(Name = "url")] public string Url;
    }

    [DataContract] internal sealed class Signed
    {
        /// <summary>
        /// Holds the manifest as a plain string beside its signature string, not as a Manifest
        /// object.
        /// </summary>
        [DataMember(Name = "manifest")] public string Manifest;
        [DataMember(Name = "sig")] public string Sig;
    }

    [DataContract] internal sealed class Manifest
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "built")] public string Built;
        [DataMember(Name = "exe")] public string Exe;
        [DataMember(Name = "published")] public string Published;
        /// <summary>
        /// Starts as an empty list when the manifest is built in code.
        /// </summary>
        [DataMember(Name = "files")] public List<FileEntry> Files = new List<FileEntry>();
        [DataMember(Name = "launcher")] public LauncherEntry Launcher;
    }

    [DataContract] internal sealed class FileEntry
    {
        [DataMember(Name = "path")] public string Path;
        [DataMember(Name = "sha256")] public string Sha256;
        [DataMember(Name = "size")] public long Size;

        /// <summary>
        /// Each chunk reference carries its own hash and size alongside the whole file's hash and
        /// size.
        /// </summary>
        [DataMember(Name = "chunks")] public List<ChunkRef> Chunks;
    }

    [DataContract] internal sealed class ChunkRef
    {
        [DataMember(Name = "sha256")] public string Sha256;
        [DataMember(Name = "size")] public long Size;
    }

    [DataContract] internal sealed class LauncherEntry
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "sha256")] public string Sha256;
        [DataMember(Name = "size")] public long Size;
    }

    [DataContract] internal sealed class LocalVersion
    {
        [DataMember(Name = "version")] public string Version;
    }

    [DataContract] internal sealed class HashCache
    {
        /// <summary>
        /// Starts as an empty list when the cache is created in code.
        /// </summary>
        [DataMember(Name = "entries")] public List<CacheEntry> Entries = new List<CacheEntry>();
    }

    [DataContract] internal sealed class CacheEntry
    {
        [DataMember(Name = "path")] public string Path;
        [DataMember(Name = "sha256")] public string Sha256;
        [DataMember(Name = "size")] public long Size;
        [DataMember(Name = "ticks")] public long Ticks;
    }
}
