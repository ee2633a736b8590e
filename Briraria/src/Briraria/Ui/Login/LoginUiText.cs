/*
 * Manifest name of the embedded login sound, and the message for a build without it.
 */
namespace Briraria.Ui.Login;

internal static class LoginUiText
{
    internal static string EmbeddedResourceName() => "Briraria.login-sound.wav";
    internal static string MissingEmbeddedResource() => "The login sound is missing from this build.";
}
