/*
 * Carries one key and value string pair as an immutable value record.
 */
namespace Briraria.Host.Contracts;

public readonly record struct OsIntegrityField(string Key, string Value);
