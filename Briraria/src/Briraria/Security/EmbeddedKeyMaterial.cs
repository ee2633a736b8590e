using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Briraria.Security;

internal static partial class EmbeddedKeyMaterial
{
    private const int TableSizeA = 485;
    private const int TableSizeB = 477;
    private const int TableSizeC = 485;
    private const int TableSizeD = 269;
    private const int TableSizeE = 269;

    // Placeholder key tables; the real values are supplied at build time.
    private static readonly byte[] TableAPlaceholder = new byte[477];
    private static readonly byte[] TableBPlaceholder = new byte[485];
    private static readonly byte[] TableCPlaceholder = new byte[269];
    private static readonly byte[] TableDPlaceholder = new byte[269];

    /// <summary>
    /// A property getter, so every access runs ReadSlot again.
    /// </summary>
    internal static byte[] PrimaryKey => ReadSlot(0, 32);

    internal static void FillKeys(Span<byte> first, Span<byte> second, Span<byte> third)
    {
        // Slots 1 to 3 go to the spans in argument order.
        CopySlot(1, first);
        CopySlot(2, second);
        CopySlot(3, third);
    }

    private static void CopySlot(int slot, Span<byte> destination)
    {
        // The destination length sets how many bytes are requested from the slot.
        byte[] bytes = ReadSlot(slot, destination.Length);
        try
        {
            bytes.AsSpan().CopyTo(destination);
        }
        finally
        {
            // Runs in finally so the temporary copy is wiped even when the copy throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static void FillTableA(Span<byte> buffer)
    {
        TableAPlaceholder.CopyTo(buffer);
    }

    private static void FillTableB(Span<byte> buffer)
    {
        TableBPlaceholder.CopyTo(buffer);
    }

    private static void FillTableC(Span<byte> buffer)
    {
        TableCPlaceholder.CopyTo(buffer);
    }

    private static void FillTableD(Span<byte> buffer)
    {
        TableDPlaceholder.CopyTo(buffer);
    }

    /// <summary>
    /// Slot 0 reads table A, slots 1 to 3 read tables B to D. Byte i of a slot combines the table's
    /// byte i with its partner length bytes further on.
    /// </summary>
    private static byte[] ReadSlot(int slot, int length)
    {
        byte[] table = new byte[Math.Max(TableSizeA, TableSizeB)];
        try
        {
            switch (slot)
            {
                case 0: FillTableA(table); break;
                case 1: FillTableB(table); break;
                case 2: FillTableC(table); break;
                case 3: FillTableD(table); break;
                default: throw new ArgumentOutOfRangeException(nameof(slot));
            }

            byte[] result = new byte[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = Combine(table[i], table[i + length]);
            }
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(table);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static byte Combine(int first, int second)
    {
        // The cast keeps only the low eight bits, so 200 and 100 give 44.
        return (byte)(first + second);
    }
}
