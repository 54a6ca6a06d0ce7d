// Part of the stand-in for the NorneVik service (see Program.cs): the update feed (the client's
// UpdateFeedUrl build property, https://updates.example/downloads/win/ in the product), which cannot
// be had here either. It serves the Sparkle appcast the updater reads, on the stable and the dogfood
// path alike, and one installer, signed with an Ed25519 key made at start. The client checks
// against its own compiled-in key, which nothing here has, so every offered update ends in its refusal.
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace ServiceStub;

public static class Updates
{
    static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    /// <summary>With no <paramref name="version"/> the appcast has no item: the stand-in cannot know the
    /// running build's version (the updater sends none), and an empty feed offers nothing newer.</summary>
    public static void Map(WebApplication app, string? version)
    {
        var installer = Encoding.UTF8.GetBytes($"Stand-in installer for NorneVik {version}; it never runs.\n");
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(installer, 0, installer.Length);
        var signature = Convert.ToBase64String(signer.GenerateSignature());
        Console.WriteLine($"Update feed: offers {version ?? "nothing"}; signing key {Convert.ToBase64String(key.GeneratePublicKey().GetEncoded())}");
        var file = $"NorneVik-{version}-setup.exe";

        IResult Appcast(HttpContext c) => Results.Content(new XDocument(new XElement("rss", new XAttribute("version", "2.0"),
            new XAttribute(XNamespace.Xmlns + "sparkle", Sparkle), new XElement("channel", new XElement("title", "NorneVik"),
                version is null ? null : new XElement("item", new XElement("title", "NorneVik " + version), new XElement("enclosure",
                    new XAttribute("url", $"{c.Request.Scheme}://{c.Request.Host}/downloads/win/{file}"),
                    new XAttribute(Sparkle + "version", version), new XAttribute(Sparkle + "os", "windows"),
                    new XAttribute("length", installer.Length), new XAttribute("type", "application/octet-stream"),
                    new XAttribute(Sparkle + "edSignature", signature))))))
            .ToString(), "application/xml; charset=utf-8");

        app.MapGet("/downloads/win/appcast.xml", Appcast);
        app.MapGet("/downloads/win/dogfood/appcast.xml", Appcast);
        if (version is not null) app.MapGet("/downloads/win/" + file, () => Results.Bytes(installer, "application/octet-stream", file));
    }
}
