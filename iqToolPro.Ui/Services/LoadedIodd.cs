/*
 * Bundles a resolved device with its source, an origin string and an optional package.
 */
using galnoria.com.braroLia.Library;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

public sealed record LoadedIodd(
    ResolvedDevice Device,
    IoddSource Source,
    string Origin,
    IoddPackage? Package = null);
