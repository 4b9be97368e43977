/*
 * Positional record holding one release's version, notes and setup download details.
 */
namespace ZalsaDex.Services;

/// <summary>
/// Record equality compares Notes by array reference, not element contents.
/// </summary>
public sealed record UpdateInfo(string Version, string Published, string[] Notes, string SetupUrl, string SetupSha256, long SetupSize);
