/*
 * Declares a disposable contract with two Process overloads, one taking a buffer and size.
 */
using System;

namespace Briraria;

internal interface ICryptoable : IDisposable
{
    void Process(byte[] data, int size);
    void Process();
}
