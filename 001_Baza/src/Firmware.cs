/*
 * Checks UF2 firmware images for two Pico 2 targets and fetches or installs them from the command
 * line. Run reads the verb, the target family and the expected SHA-256 digest, then picks one of
 * three paths: checking reads a local file, fetching downloads over HTTPS into memory, and
 * installing reads a local file and copies it to a BOOTSEL drive. Each path passes the bytes
 * through Validate before any file is written, so an image that fails the size, digest, block or
 * family checks never reaches disk. Read32 decodes the little-endian header words that Validate
 * inspects.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Baza;

/// <summary>Проверяет и устанавливает сборку рантаймов Pico 2.</summary>
internal static class Firmware {
    /// <summary>
    /// A block is 512 bytes and carries 256 payload bytes. The cap equals 16385 blocks × 512 =
    /// 8,389,120 bytes, which is the largest block count Validate accepts.
    /// </summary>
    private const int BlockSize = 512, PayloadSize = 256, MaximumImageSize = 8_389_120;

    /// <summary>Разбирает команды загрузчика и очевидные ошибки выбранного образа.</summary>
    public static int Run(string[] args) {
        // Arguments are verb, target, image path or address, and digest. Fetching and installing
        // also take a destination. Target and digest are checked before the verb, so every verb
        // reports the same errors for them.
        if (args.Length < 4)
            throw new CompilationException(
                "Использование: baza прошивка проверить|получить|установить ЦЕЛЬ ОБРАЗ SHA256 [ПУТЬ]");
        // The target name selects the family value that every non-info block must carry.
        uint family = args[1] switch {
            "pico2-arm" => 0xE48BFF59,
            "pico2-riscv" => 0xE48BFF5A,
            _ => throw new CompilationException($"Неизвестная цель прошивки «{args[1]}»")
        };
        // Exactly 64 hex digits guarantee that FromHexString below yields a 32-byte digest.
        if (args[3].Length != 64 || args[3].Any(character => !char.IsAsciiHexDigit(character)))
            throw new CompilationException("Ожидается контрольная сумма SHA-256 из 64 шестнадцатеричных знаков");
        var expected = Convert.FromHexString(args[3]);
        switch (args[0]) {
            // The when guards tie each verb to its argument count. A known verb with the wrong
            // count falls through to default, as does an unknown verb.
            case "проверить" when args.Length == 4:
                Validate(ReadImage(args[2]), family, expected);
                Console.WriteLine(CliLanguage.Text($"Образ {args[1]} проверен", $"Verified the {args[1]} image"));
                return 0;
            case "получить" when args.Length == 5:
                // Download is async and is blocked on here so that Run stays synchronous. The
                // result file exists only after the image has validated.
                Download(args[2], args[4], family, expected).GetAwaiter().GetResult();
                Console.WriteLine(CliLanguage.Text($"Проверенный образ сохранён в «{args[4]}»",
                    $"Verified image saved to “{args[4]}”"));
                return 0;
            case "установить" when args.Length == 5:
                Install(args[2], args[4], family, expected);
                Console.WriteLine(CliLanguage.Text("Образ передан загрузчику BOOTSEL",
                    "Image sent to the BOOTSEL bootloader"));
                return 0;
            default:
                throw new CompilationException(
                    "Для загрузки укажите файл результата, для установки — путь к диску BOOTSEL");
        }
    }

    /// <summary>Читает UF2 с ограничением размера, достаточным для рантаймов Pico 2.</summary>
    private static byte[] ReadImage(string path) {
        using var stream = File.OpenRead(path);
        // Length is checked before allocating, so an oversized file is rejected without being
        // read. The cap also keeps the int cast in range.
        if (stream.Length > MaximumImageSize)
            throw new CompilationException("Размер образа превышает размер UF2 для Pico 2");
        var image = new byte[(int)stream.Length];
        stream.ReadExactly(image);
        return image;
    }

    /// <summary>Проверяет внутреннюю целостность образа до записи на диск.</summary>
    private static void Validate(ReadOnlySpan<byte> image, uint family, ReadOnlySpan<byte> hash) {
        // The size limit is repeated here because downloaded bytes never pass through ReadImage.
        // For example, 1024 bytes is two whole blocks, while 1000 bytes fails.
        if (image.Length > MaximumImageSize || image.Length == 0 || image.Length % BlockSize != 0)
            throw new CompilationException("Образ UF2 должен состоять из полных блоков по 512 байт");
        // The digest covers the whole file, including an optional info block. FixedTimeEquals also
        // returns false when the lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(image), hash))
            throw new CompilationException("Контрольная сумма SHA-256 образа не совпадает");
        // seen collects block indices and addresses collects target addresses, so a repeat of
        // either is rejected.
        var seen = new HashSet<uint>();
        var addresses = new HashSet<uint>();
        // total stays 0 until the first firmware block. From then on it holds that block's
        // declared count, which every later block must repeat.
        uint total = 0;
        for (int offset = 0; offset < image.Length; offset += BlockSize) {
            ReadOnlySpan<byte> block = image.Slice(offset, BlockSize);
            // Header fields sit at these offsets: flags 8, target 12, payload size 16, index 20,
            // block count 24, family 28.
            uint flags = Read32(block, 8), target = Read32(block, 12), size = Read32(block, 16);
            uint index = Read32(block, 20), blocks = Read32(block, 24), blockFamily = Read32(block, 28);
            // Every block, including a skipped one, needs the three fixed marker words at offsets
            // 0, 4 and 508 and bit 0x2000 set in flags.
            if (Read32(block, 0) != 0x0A324655 || Read32(block, 4) != 0x9E5D5157 || Read32(block, 508) != 0x0AB16F30
                || (flags & 0x2000) == 0)
                throw new CompilationException($"Некорректный блок UF2 №{offset / BlockSize}");
            // Only the first block may be skipped, and only when every listed field matches
            // exactly. It stays out of seen and total, so the digest covers it but the
            // completeness check ignores it.
            bool infoBlock = offset == 0 && blockFamily == 0xE48BFF57 && flags == 0xA000 && size == PayloadSize
                && index == 0 && blocks == 2 && target == 0x10FF_FF00 && Read32(block, 288) == 0x9957E304;
            if (infoBlock)
                continue;
            if (blockFamily != family)
                throw new CompilationException(
                    $"Семейство UF2 0x{blockFamily:X8} несовместимо с выбранной целью");
            // Firmware blocks must carry 256 bytes at a 256-aligned address in
            // 0x10000000–0x103FFFFF, with no flag bits outside 0xE000 and an index below a count
            // of 1..16385. For example, target 0x10000100 passes, while 0x10000080 fails
            // alignment.
            if (size != PayloadSize || target is < 0x10000000 or >= 0x10400000 || target % PayloadSize != 0
                || (flags & ~0xE000u) != 0 || blocks == 0 || blocks > 16385 || index >= blocks)
                throw new CompilationException($"Несовместимые параметры блока UF2 №{offset / BlockSize}");
            total = total == 0 ? blocks : total;
            // Add returns false on a duplicate, so a second block with index 3, or a second block
            // aimed at 0x10000000, is rejected.
            if (total != blocks || !seen.Add(index) || !addresses.Add(target))
                throw new CompilationException("В образе повторяются блоки или указано разное количество блоков");
        }
        // Indices are distinct and below total, so a matching count means none is missing. With
        // total 4 and indices 0, 1, 3, the count is 3 and the check fails. An image holding only
        // the info block leaves total at 0.
        if (total == 0 || seen.Count != total)
            throw new CompilationException("В образе UF2 отсутствуют блоки прошивки");
    }

    /// <summary>Читает элемент UF2 как беззнаковое число с прямым порядком байт.</summary>
    private static uint Read32(ReadOnlySpan<byte> data, int position) =>
        BinaryPrimitives.ReadUInt32LittleEndian(data[position..]);

    /// <summary>Скачивает только явный HTTPS-образ с лимитом времени и размера.</summary>
    private static async Task Download(string address, string result, uint family, byte[] expected) {
        // Only absolute HTTPS addresses with no user info in the authority are accepted.
        if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length != 0)
            throw new CompilationException("Укажите HTTPS-адрес опубликованного образа");
        if (!Path.GetExtension(result).Equals(".uf2", StringComparison.OrdinalIgnoreCase))
            throw new CompilationException("Имя скачанного образа должно оканчиваться на .uf2");
        try {
            // One two-minute token covers the request, the wait for headers and every body read,
            // so the whole download shares a single deadline.
            using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            // Redirects are not followed, so a 3xx response fails at EnsureSuccessStatusCode and
            // is reported through the catch below.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // ResponseHeadersRead returns once headers arrive, so the body can be read in chunks
            // under the size limit.
            using var response = await client.GetAsync(
                uri, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            response.EnsureSuccessStatusCode();
            // A declared length over the cap fails early. A missing Content-Length compares as
            // null, which yields false, leaving the check to the loop.
            if (response.Content.Headers.ContentLength > MaximumImageSize)
                throw new CompilationException("Сервер предложил образ больше допустимого размера Pico 2");
            await using Stream input = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var output = new MemoryStream();
            var buffer = new byte[64 * 1024];
            while (true) {
                int read = await input.ReadAsync(buffer, deadline.Token);
                if (read == 0)
                    break;
                // The limit is checked before each write, so memory never holds more than the cap,
                // even when the server sent no length or a false one.
                if (output.Length + read > MaximumImageSize)
                    throw new CompilationException("Полученный образ превысил допустимый размер Pico 2");
                output.Write(buffer, 0, read);
            }
            var image = output.ToArray();
            Validate(image, family, expected);
            // The file is written only after Validate has passed, with the atomic option set.
            SourceFiles.WriteArtifact(result, "firmware", image, atomic: true);
        } catch (Exception exception) when (exception is HttpRequestException
                                           or OperationCanceledException) {
            // Network failures and the deadline become CompilationException. A
            // CompilationException thrown inside the try passes through unchanged.
            throw new CompilationException(
                "Загрузка образа завершилась ошибкой: " + exception.Message);
        }
    }

    /// <summary>Записывает образ только на диск, назвавший себя Board-ID RP2350.</summary>
    private static void Install(string file, string directory, uint family, byte[] expected) {
        byte[] image = ReadImage(file);
        // The image is validated before the drive is touched at all.
        Validate(image, family, expected);
        string root = Path.GetFullPath(directory);
        // INFO_UF2.TXT must exist under the given directory. Opening it throws otherwise, before
        // anything is written.
        using var reader = new StreamReader(Path.Combine(root, "INFO_UF2.TXT"));
        // At most the first 2048 characters are read, so a Board-ID line beyond that point is not
        // seen.
        char[] metadata = new char[2048];
        int count = reader.ReadBlock(metadata, 0, metadata.Length);
        // A line matches regardless of surrounding whitespace, letter case or line-ending style.
        if (!new string(metadata, 0, count).ReplaceLineEndings("\n").Split('\n')
            .Any(line => line.Trim().Equals("Board-ID: RP2350", StringComparison.OrdinalIgnoreCase)))
            throw new CompilationException("Указанный диск BOOTSEL не сообщает Board-ID RP2350");
        // CreateNew fails if baza_firmware.uf2 already exists, so an existing copy is never
        // overwritten.
        using var output = new FileStream(Path.Combine(root, "baza_firmware.uf2"),
            FileMode.CreateNew, FileAccess.Write, FileShare.None);
        output.Write(image);
        // flushToDisk asks the OS to push the data to the device before the method returns.
        output.Flush(flushToDisk: true);
    }
}
