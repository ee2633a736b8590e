using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Briraria.Host.Contracts;

/// <summary>
/// Niêm phong và mở khóa ruột JSON cả khoá lẫn giá trị:
/// - mọi tên khoá được niêm phong hoặc mở theo đệ quy;
/// - mọi giá trị chuỗi được bọc AES-GCM và phần mảng vẫn giữ thứ tự.
/// Nhị phân không nằm ở đây.
/// </summary>
public static class WireJson
{
    /// <summary>
    /// Giấu khoá và bọc giá trị chuỗi bằng khóa hai đầu; byte nhị phân đi đường khác.
    /// </summary>
    public static byte[] Hide(ReadOnlySpan<byte> utf8, ReadOnlySpan<byte> key)
    {
        // A document that is the JSON literal null parses to a null node and is rejected.
        var node = JsonNode.Parse(utf8) ?? throw new InvalidOperationException("JSON rỗng.");
        Rewrite(node, key, seal: true);
        return Encoding.UTF8.GetBytes(node.ToJsonString());
    }

    /// <summary>
    /// Nghịch đảo của <see cref="Hide"/>.
    /// </summary>
    public static byte[] Show(ReadOnlySpan<byte> utf8, ReadOnlySpan<byte> key)
    {
        var node = JsonNode.Parse(utf8) ?? throw new InvalidOperationException("JSON rỗng.");
        Rewrite(node, key, seal: false);
        return Encoding.UTF8.GetBytes(node.ToJsonString());
    }

    /// <summary>
    /// Rewrites the tree in place, depth first. Every property is renamed, and every non-empty
    /// string value is sealed or opened.
    /// </summary>
    private static void Rewrite(JsonNode? node, ReadOnlySpan<byte> key, bool seal)
    {
        if (node is JsonObject obj)
        {
            // Iterates over a snapshot because properties are removed and re-added. Each is
            // re-added at the end in turn, so the original order survives.
            foreach (var (property, child) in obj.ToList())
            {
                // Removing first detaches the child from this object, so it can be attached again
                // under the new name.
                obj.Remove(property);
                var name = seal ? WireName.Seal(key, property) : WireName.Open(key, property);
                // A name that cannot be opened is dropped together with its value.
                if (name is null)
                {
                    continue;
                }

                Rewrite(child, key, seal);
                var value = ApplyValue(child, key, seal);
                // A string that fails to open is dropped along with its property. Objects, arrays
                // and JSON nulls are always kept.
                if (value is not null || child is not JsonValue)
                {
                    obj[name] = value;
                }
            }
        }
        else if (node is JsonArray arr)
        {
            for (var i = 0; i < arr.Count; i++)
            {
                var item = arr[i];
                Rewrite(item, key, seal);
                var value = ApplyValue(item, key, seal);
                // In arrays a string that fails to open becomes null, so the indexes of later
                // items do not shift.
                if (value is null && item is JsonValue)
                {
                    arr[i] = null;
                }
                else if (value is not null && !ReferenceEquals(value, item))
                {
                    arr[i] = value;
                }
            }
        }
    }

    /// <summary>
    /// Numbers, booleans, nulls and empty strings pass through unchanged. Sealing draws a new
    /// random nonce, so equal strings never give equal tokens.
    /// </summary>
    private static JsonNode? ApplyValue(JsonNode? value, ReadOnlySpan<byte> key, bool seal)
    {
        if (value is not JsonValue jv || !jv.TryGetValue<string>(out var text) || text.Length == 0)
        {
            return value;
        }

        if (seal)
        {
            return JsonValue.Create(WireName.SealValue(key, text));
        }

        // Open, not OpenValue, so opened text is not trimmed here.
        var opened = WireName.Open(key, text);
        return opened is null ? null : JsonValue.Create(opened);
    }
}
