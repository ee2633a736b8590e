/*
 * Reads the embedded resource named by LoginUiText into a byte array, and throws
 * InvalidOperationException with LoginUiText's message when the resource is missing.
 */
using System;
using System.IO;

namespace Briraria.Ui.Login;

internal static class ProtectedPayload
{
  internal static byte[] Decrypt()
  {
    using Stream source = typeof(ProtectedPayload).Assembly
      .GetManifestResourceStream(LoginUiText.EmbeddedResourceName())
        ?? throw new InvalidOperationException(
          LoginUiText.MissingEmbeddedResource());
    using MemoryStream target = new();
    source.CopyTo(target);

    return target.ToArray();
  }
}
