// Stand-in for the release server, which can't be had here. It signs a release with the
// stand-in's private key (update-key.pem beside this file, whose public half ships as
// src/update-key.pub) and writes downloads.json beside the release file, in the shape that
// Updater.Parse reads. Point the program at it with BRONTO_UPDATE_URL=file:///…/downloads.json.
//
//   dotnet run stubs/update-server/sign-release.cs -- FILE VERSION
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run sign-release.cs -- FILE VERSION");
    return 2;
}
string file = Path.GetFullPath(args[0]), version = args[1];
var folder = (string)AppContext.GetData("EntryPointFileDirectoryPath")!;

byte[] data = File.ReadAllBytes(file);
string sha256 = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
using var key = ECDsa.Create();
key.ImportFromPem(File.ReadAllText(Path.Combine(folder, "update-key.pem")));
// IEEE P1363 is .NET's default signature form, the one that Updater.Verify checks.
byte[] signature = key.SignData(Encoding.UTF8.GetBytes($"BrontoPDF windows {version} {sha256}"), HashAlgorithmName.SHA256);

var manifest = new JsonObject
{
    ["windows"] = new JsonObject
    {
        ["version"] = version,
        ["file"] = Path.GetFileName(file),
        ["bytes"] = data.LongLength,
        ["sha256"] = sha256,
        ["signature"] = Convert.ToBase64String(signature),
    },
};
string output = Path.Combine(Path.GetDirectoryName(file)!, "downloads.json");
File.WriteAllText(output, manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
Console.WriteLine($"BRONTO_UPDATE_URL={new Uri(output).AbsoluteUri}");
return 0;
