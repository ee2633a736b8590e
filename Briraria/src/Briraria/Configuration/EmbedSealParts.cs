/*
 * Immutable record grouping a seal's payload bytes, tag bytes and label.
 */
namespace Briraria.Configuration {
	public sealed record EmbedSealParts(byte[] Payload, byte[] Tag, string Label);
}
