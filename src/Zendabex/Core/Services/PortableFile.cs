/*
 * Plain data for a portable manifest: a version starting at 1, a generation number, optional
 * metadata, and files with path, hash, length and parts; lists start empty.
 */
using System;
using System.Collections.Generic;

namespace Zendabex.Core.Services;
public sealed class PortableFile { public string? Path { get; set; } public string? Hash { get; set; } public long Length { get; set; } public List<string> Parts { get; set; } = new(); }
public sealed class PortableManifest { public int Version { get; set; } = 1; public long Generation { get; set; } public List<PortableFile> Files { get; set; } = new(); public string? Metadata { get; set; } }
