// Usage: EmbedSealer <exam-server.json> <output briraria.embed>
// Validates the settings (pins included), then seals them with the program's key material in the
// form ExamServerConnection.LoadEmbedded opens.
using System.Text;
using Briraria.Configuration;
using Briraria.Security;

var config = ExamServerConfig.Parse(File.ReadAllText(args[0], Encoding.UTF8));
var plain = Encoding.UTF8.GetBytes(config.ToEmbedJson());
var key = new byte[32];
var info = new byte[16];
var salt = new byte[16];
try
{
    EmbeddedKeyMaterial.FillKeys(key, info, salt);
    File.WriteAllBytes(args[1], EmbedSeal.Seal(plain, key, salt, info));
}
finally
{
    SecurePrimitives.Clear(key);
    SecurePrimitives.Clear(info);
    SecurePrimitives.Clear(salt);
    SecurePrimitives.Clear(plain);
}
