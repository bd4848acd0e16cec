/*
 * Tests the CLI's "прошивка" commands (проверить, установить, получить) on UF2 images built in
 * memory for the pico2 targets. Image assembles 512-byte blocks. Write stores an image in a fresh
 * directory and returns its SHA-256 as lowercase hex, which every command takes as the expected
 * checksum. The tests check acceptance, refusals with exit code 1 and their messages, copying onto
 * a directory given as the drive, and a download from a local HTTPS server trusted through a
 * certificate file.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Baza.Tests;

public class FirmwareTests
{
    /// <summary>
    /// Arm is the family word the checks accept for pico2-arm and refuse for pico2-riscv.
    /// </summary>
    private const uint Arm = 0xE48BFF59;

    /// <summary>A UF2 image: an optional info block, then blocks (index, count, family) at consecutive addresses.</summary>
    private static byte[] Image(bool info, params (uint Index, uint Count, uint Family)[] blocks)
    {
        // Blocks are kept in the order added, which is their order in the image.
        var list = new List<byte[]>();
        void Add(uint flags, uint target, uint index, uint count, uint family, Action<byte[]>? extra = null)
        {
            var block = new byte[512];
            // The header words are two start words, flags, target address, payload size 256, block
            // index, block count and family, each written little-endian at 4-byte steps from
            // offset 0.
            uint[] words = [0x0A324655, 0x9E5D5157, flags, target, 256, index, count, family];
            for (var i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(i * 4), words[i]);
            // The end word goes at offset 508, the last four bytes of the block.
            BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(508), 0x0AB16F30);
            // The extra action lets the info block write one more word before the block is stored.
            extra?.Invoke(block);
            list.Add(block);
        }
        // The info block has its own flags, address and family, plus a word at offset 288.
        // ChecksAnImage shows an image passes with it present beside data blocks that also have
        // index 0 of count 2.
        if (info) Add(0xA000, 0x10FF_FF00, 0, 2, 0xE48BFF57, block => BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(288), 0x9957E304));
        // Data block i targets 0x10000000 + i * 256, so consecutive indexes cover consecutive
        // 256-byte payloads; index 1, for example, targets 0x10000100.
        foreach (var (index, count, family) in blocks) Add(0x2000, 0x10000000 + index * 256, index, count, family);
        return list.SelectMany(block => block).ToArray();
    }

    private static (string Directory, string File, string Hash) Write(byte[] image)
    {
        var directory = Cli.TempDirectory();
        var file = Path.Combine(directory, "образ.uf2");
        File.WriteAllBytes(file, image);
        // The hash is of exactly the bytes written, so it matches unless the test passes another
        // one.
        return (directory, file, Convert.ToHexStringLower(SHA256.HashData(image)));
    }

    [Fact]
    public void ChecksAnImage()
    {
        var (_, file, hash) = Write(Image(true, (0, 2, Arm), (1, 2, Arm)));
        var (code, output, _) = Cli.Run("прошивка", "проверить", "pico2-arm", file, hash);
        Assert.Equal(0, code);
        Assert.Contains("Образ pico2-arm проверен", output);
    }

    /// <summary>
    /// The refusal cases are a correct arm image checked as pico2-riscv, index 0 twice, count 2
    /// with only block 0 present, and the first 500 bytes of a one-block image, which is not a
    /// whole number of 512-byte blocks.
    /// </summary>
    public static TheoryData<byte[], string, string> Refusals => new()
    {
        { Image(false, (0, 2, Arm), (1, 2, Arm)), "pico2-riscv", "несовместимо с выбранной целью" },
        { Image(false, (0, 2, Arm), (0, 2, Arm)), "pico2-arm", "повторяются блоки" },
        { Image(false, (0, 2, Arm)), "pico2-arm", "отсутствуют блоки прошивки" },
        { Image(false, (0, 1, Arm))[..500], "pico2-arm", "из полных блоков по 512 байт" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void RefusesABrokenImage(byte[] image, string target, string message)
    {
        var (_, file, hash) = Write(image);
        var (code, _, errors) = Cli.Run("прошивка", "проверить", target, file, hash);
        Assert.Equal(1, code);
        Assert.Contains(message, errors);
    }

    [Fact]
    public void RefusesAWrongHashInRussianAndEnglish()
    {
        var (directory, file, hash) = Write(Image(false, (0, 1, Arm)));
        // Sixty-four zeros have the right length for a SHA-256 hex string but the wrong value, so
        // this case reaches the comparison.
        var wrong = new string('0', 64);
        Assert.Contains("Контрольная сумма SHA-256 образа не совпадает", Cli.Run("прошивка", "проверить", "pico2-arm", file, wrong).Errors);
        // BAZA_LANG=en switches the messages to English, and the whole error stream must then be
        // that single line.
        var english = Cli.RunIn(directory, new Dictionary<string, string> { ["BAZA_LANG"] = "en" }, "прошивка", "проверить", "pico2-arm", file, wrong);
        Assert.Equal(1, english.Code);
        Assert.Equal("The SHA-256 checksum of the image does not match", english.Errors.Trim());
        // A 10-character hash is refused with a message that mentions 64, the expected length.
        Assert.Contains("64", Cli.Run("прошивка", "проверить", "pico2-arm", file, hash[..10]).Errors);
    }

    [Fact]
    public void InstallsOnlyOnAnRp2350Drive()
    {
        var (directory, file, hash) = Write(Image(false, (0, 1, Arm)));
        // A plain directory holding INFO_UF2.TXT is passed as the drive; its Board-ID line RP2350
        // is what the installer accepts.
        var drive = Directory.CreateDirectory(Path.Combine(directory, "RP2350")).FullName;
        File.WriteAllText(Path.Combine(drive, "INFO_UF2.TXT"), "UF2 Bootloader v1.0\nModel: Raspberry Pi RP2\nBoard-ID: RP2350\n");
        Assert.Equal(0, Cli.Run("прошивка", "установить", "pico2-arm", file, hash, drive).Code);
        // The image is copied byte for byte under the name baza_firmware.uf2.
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(drive, "baza_firmware.uf2")));

        File.WriteAllText(Path.Combine(drive, "INFO_UF2.TXT"), "Board-ID: RPI-RP2\n");
        // Deleting the first copy lets the last assertion show that the refused run wrote nothing.
        File.Delete(Path.Combine(drive, "baza_firmware.uf2"));
        var (code, _, errors) = Cli.Run("прошивка", "установить", "pico2-arm", file, hash, drive);
        Assert.Equal(1, code);
        // The refusal names the Board-ID the installer requires.
        Assert.Contains("Board-ID RP2350", errors);
        Assert.False(File.Exists(Path.Combine(drive, "baza_firmware.uf2")));
    }

    [Fact]
    public async Task DownloadsOverHttpsFromATrustedServer()
    {
        var image = Image(false, (0, 1, Arm));
        var (directory, _, hash) = Write(image);
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The PKCS#12 round trip yields a certificate that carries its private key, which
        // AuthenticateAsServerAsync needs.
        using var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        var trust = Path.Combine(directory, "ca.pem");
        // Only the public certificate, as PEM, is written to ca.pem for the client to trust.
        File.WriteAllText(trust, certificate.ExportCertificatePem());

        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The server accepts one connection and completes TLS. It reads until a blank line ends
        // the request headers or the stream closes, then replies 200 with Content-Length and
        // Connection: close, followed by the image.
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            var buffer = new byte[4096];
            var request = "";
            while (!request.Contains("\r\n\r\n") && await tls.ReadAsync(buffer) is > 0 and var read)
                request += Encoding.ASCII.GetString(buffer, 0, read);
            await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {image.Length}\r\nConnection: close\r\n\r\n"));
            await tls.WriteAsync(image);
        });
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var result = Path.Combine(directory, "скачанный.uf2");
        // SSL_CERT_FILE is set only in the CLI's environment, pointing its certificate trust at
        // ca.pem for this run.
        var (code, _, errors) = Cli.RunIn(directory, new Dictionary<string, string> { ["SSL_CERT_FILE"] = trust },
            "прошивка", "получить", "pico2-arm", $"https://127.0.0.1:{port}/pico2.uf2", hash, result);
        // The listener stops once the CLI has returned. The server task is awaited afterwards so
        // that an exception on its side still fails the test.
        listener.Stop();
        Assert.True(code == 0, errors);
        Assert.Equal(image, File.ReadAllBytes(result));
        await server;
        // An http URL is refused with a message asking for an HTTPS address.
        Assert.Contains("HTTPS-адрес", Cli.Run("прошивка", "получить", "pico2-arm", "http://127.0.0.1/x.uf2", hash, result).Errors);
    }
}
