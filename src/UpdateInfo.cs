/*
 * Immutable record holding update details, compared by value.
 */
using System.Text.Json.Serialization;

namespace VpnClient;

/// <summary>
/// Size is optional and is zero when not supplied.
/// </summary>
public sealed record UpdateInfo(
    string  Version,
    string  Url,
    string  Sha256,
    string  Notes,
    bool    Mandatory,
    long    Size      = 0);
