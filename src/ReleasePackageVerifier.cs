/*
 * Decides whether a release package folder can be trusted and returns its signed version. Verify
 * first checks that the bundled public-key file matches the pinned fingerprint in ReleaseTrust. It
 * then checks an RSA-PSS signature over the integrity manifest, using the pinned modulus and
 * exponent rather than the key file. Only after that does it parse the manifest and compare each
 * listed file's size and SHA-256 hash. PackagePath and the reparse-point checks keep every path
 * inside the root. ScanFiles then rejects any file on disk that the signed list does not name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ESUSMonitorInstaller {
    internal static class ReleasePackageVerifier {
        /// <summary>
        /// Relative, slash-separated package paths; every use goes through PackagePath, so they are
        /// resolved against the normalized root.
        /// </summary>
        private const string IntegrityManifest = "app/config/integrity_manifest.json";
        private const string IntegritySignature = "app/config/integrity_manifest.sig";
        private const string PublicKey = "app/config/release_integrity_public_key.pem";

        /// <summary>
        /// A top-level JSON array, scalar or null fails the cast and throws. JSON arrays come back
        /// as object[], which Verify relies on for "files". Input is capped at 50 MB and nesting
        /// depth at 100.
        /// </summary>
        private static IDictionary<string, object> JsonObject(string text) {
            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 50 * 1024 * 1024;
            serializer.RecursionLimit = 100;
            var value = serializer.DeserializeObject(text) as IDictionary<string, object>;
            if (value == null) {
                throw new InvalidDataException("Manifesto do pacote invalido.");
            }
            return value;
        }

        /// <summary>
        /// A missing key or a JSON null yields an empty string, which never equals any expected
        /// value checked in Verify. Numbers are formatted with the invariant culture, so a schema
        /// of 1 and a schema of "1" both read as "1".
        /// </summary>
        private static string Field(IDictionary<string, object> item, string name) {
            object value;
            if (!item.TryGetValue(name, out value) || value == null) {
                return string.Empty;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Produces 64 lowercase hex characters with no dashes, the same form as
        /// ReleaseTrust.Fingerprint.
        /// </summary>
        private static string Sha256(byte[] content) {
            using (var digest = SHA256.Create()) {
                return BitConverter.ToString(digest.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string Sha256File(string path) {
            using (var digest = SHA256.Create())
            using (var stream = File.OpenRead(path)) {
                return BitConverter.ToString(digest.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// BigInteger reads little-endian two's complement, so the bytes are reversed and one extra
        /// zero byte is appended to keep the value non-negative. Example: {0x80} becomes {0x80,
        /// 0x00}, which is 128 rather than -128.
        /// </summary>
        private static BigInteger UnsignedBigEndian(byte[] value) {
            var little = new byte[value.Length + 1];
            for (var i = 0; i < value.Length; i++) {
                little[i] = value[value.Length - i - 1];
            }
            return new BigInteger(little);
        }

        /// <summary>
        /// Left-pads to a fixed width. ToByteArray may add a trailing zero sign byte past the
        /// width, which is accepted. Any non-zero byte past the width means the value does not fit,
        /// and the method throws.
        /// </summary>
        private static byte[] FixedBigEndian(BigInteger value, int length) {
            var little = value.ToByteArray();
            var result = new byte[length];
            for (var i = 0; i < little.Length; i++) {
                if (i >= length) {
                    if (little[i] != 0) {
                        throw new CryptographicException("Assinatura RSA fora do modulo.");
                    }
                } else {
                    result[length - i - 1] = little[i];
                }
            }
            return result;
        }

        /// <summary>
        /// Concatenates SHA-256(seed || 4-byte big-endian counter) for counter 0, 1, 2, ... and
        /// cuts the last block short. Example: length 351 takes 11 blocks of 32 bytes, with only 31
        /// bytes of the last one used.
        /// </summary>
        private static byte[] Mgf1(byte[] seed, int length) {
            var mask = new byte[length];
            var counter = new byte[seed.Length + 4];
            Buffer.BlockCopy(seed, 0, counter, 0, seed.Length);
            using (var digest = SHA256.Create()) {
                var done = 0;
                uint value = 0;
                while (done < length) {
                    counter[seed.Length] = (byte)(value >> 24);
                    counter[seed.Length + 1] = (byte)(value >> 16);
                    counter[seed.Length + 2] = (byte)(value >> 8);
                    counter[seed.Length + 3] = (byte)value;
                    var block = digest.ComputeHash(counter);
                    var size = Math.Min(block.Length, length - done);
                    Buffer.BlockCopy(block, 0, mask, done, size);
                    done += size;
                    value += 1;
                }
            }
            return mask;
        }

        /// <summary>
        /// Verifies RSA-PSS with SHA-256, MGF1-SHA256 and the longest salt that fits, offset - 1
        /// bytes. Example for a 3072-bit modulus: emBits 3071, emLength 384, offset 351, salt 350.
        /// </summary>
        private static bool VerifyMaxSaltPss(byte[] payload, byte[] signature) {
            var modulus = Convert.FromBase64String(ReleaseTrust.Modulus);
            var exponent = Convert.FromBase64String(ReleaseTrust.Exponent);
            // Counts the significant bits of the modulus by dropping the leading zero bits of its
            // first byte. Example: 384 bytes with the top bit set gives 3072.
            var bits = modulus.Length * 8;
            var first = modulus[0];
            while ((first & 0x80) == 0) {
                first = (byte)(first << 1);
                bits -= 1;
            }
            var emBits = bits - 1;
            var emLength = (emBits + 7) / 8;
            var hash = 32;
            // The length of the masked data block, which is emLength minus the hash and the one
            // trailer byte.
            var offset = emLength - hash - 1;
            // The signature must be exactly the modulus length in bytes; an encoding with no room
            // for the separator byte is also rejected.
            if (signature.Length != modulus.Length || offset < 1) {
                return false;
            }
            var n = UnsignedBigEndian(modulus);
            var s = UnsignedBigEndian(signature);
            // A signature value at or above the modulus is not a valid RSA representative.
            if (s >= n) {
                return false;
            }
            // The RSA public operation s^e mod n, written back as big-endian bytes at the modulus
            // width.
            var em = FixedBigEndian(BigInteger.ModPow(s, UnsignedBigEndian(exponent), n), modulus.Length);
            var encoded = new byte[emLength];
            // When emBits is a multiple of 8, em is one byte longer than the encoded message, and
            // that extra byte must be zero. For a 3072-bit modulus, leading is 0.
            var leading = em.Length - emLength;
            for (var i = 0; i < leading; i++) {
                if (em[i] != 0) {
                    return false;
                }
            }
            Buffer.BlockCopy(em, leading, encoded, 0, emLength);
            // A PSS encoding must end with the 0xbc trailer byte.
            if (encoded[emLength - 1] != 0xbc) {
                return false;
            }
            // The top bits above emBits must be clear. For 3072 bits this is 384*8-3071, which is
            // 1 bit.
            var unused = emLength * 8 - emBits;
            if (unused > 0 && ((encoded[0] >> (8 - unused)) != 0)) {
                return false;
            }
            var expectedHash = new byte[hash];
            // The stored hash H sits right after the masked data block and is the seed for
            // unmasking it.
            Buffer.BlockCopy(encoded, offset, expectedHash, 0, hash);
            var mask = Mgf1(expectedHash, offset);
            var block = new byte[offset];
            for (var i = 0; i < offset; i++) {
                block[i] = (byte)(encoded[i] ^ mask[i]);
            }
            // Clears the same high bits that were required to be zero, so the separator check sees
            // only data bits.
            block[0] = (byte)(block[0] & (255 >> unused));
            // With the longest salt there is no zero padding: the first byte is the 0x01 separator
            // ahead of the salt.
            if (block[0] != 1) {
                return false;
            }
            byte[] payloadHash;
            using (var digest = SHA256.Create()) {
                payloadHash = digest.ComputeHash(payload);
            }
            // Builds M' as 8 zero bytes, then the message hash, then the salt (block after the
            // separator). Example for 3072 bits: 8+32+350, which is 390 bytes.
            var finalInput = new byte[8 + hash + offset - 1];
            Buffer.BlockCopy(payloadHash, 0, finalInput, 8, hash);
            Buffer.BlockCopy(block, 1, finalInput, 8 + hash, offset - 1);
            byte[] finalHash;
            using (var digest = SHA256.Create()) {
                finalHash = digest.ComputeHash(finalInput);
            }
            // ORs the XOR of all 32 bytes together instead of stopping at the first mismatch.
            var difference = 0;
            for (var i = 0; i < hash; i++) {
                difference |= finalHash[i] ^ expectedHash[i];
            }
            return difference == 0;
        }

        /// <summary>
        /// Rejects empty paths, backslashes, colons, leading slashes, and empty, "." or ".."
        /// segments. Example: "a//b" and "app/../x" both throw. The normalized result must also
        /// start with root plus a separator, compared case-insensitively.
        /// </summary>
        private static string PackagePath(string root, string relative) {
            if (string.IsNullOrEmpty(relative) || relative.IndexOf('\\') >= 0 || relative.IndexOf(':') >= 0 || relative.StartsWith("/", StringComparison.Ordinal)) {
                throw new InvalidDataException("Caminho invalido no manifesto assinado.");
            }
            foreach (var part in relative.Split('/')) {
                if (part.Length == 0 || part == "." || part == "..") {
                    throw new InvalidDataException("Caminho invalido no manifesto assinado.");
                }
            }
            var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Caminho fora da pasta do pacote.");
            }
            return path;
        }

        /// <summary>
        /// Walks from the path up to the root, excluding the root itself, and throws on any
        /// component that is a reparse point. GetAttributes throws if a component does not exist.
        /// Running out of parents before meeting root means the path was outside it.
        /// </summary>
        private static void CheckNoReparsePoints(string root, string path) {
            var current = path;
            while (!string.Equals(current, root, StringComparison.OrdinalIgnoreCase)) {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidDataException("Pacote contem caminho redirecionado.");
                }
                current = Path.GetDirectoryName(current);
                if (string.IsNullOrEmpty(current)) {
                    throw new InvalidDataException("Caminho fora da pasta do pacote.");
                }
            }
        }

        /// <summary>
        /// Recurses through the tree. Each entry is checked for a reparse point before descending,
        /// so linked directories are never entered. The relative path is rebuilt with forward
        /// slashes to match the signed list.
        /// </summary>
        private static void ScanFiles(string root, string directory, HashSet<string> expected, bool installedMode) {
            foreach (var path in Directory.GetFileSystemEntries(directory)) {
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidDataException("Pacote contem caminho redirecionado.");
                }
                if (Directory.Exists(path)) {
                    ScanFiles(root, path, expected, installedMode);
                    continue;
                }
                var relative = path.Substring(root.Length + 1).Replace('\\', '/');
                // In installed mode, logs, runtime data, services, tools, the variables config and
                // monitor.env are allowed to exist without being signed.
                if (installedMode && (relative.StartsWith("app/logs/", StringComparison.OrdinalIgnoreCase) || relative.StartsWith("app/runtime/", StringComparison.OrdinalIgnoreCase) || relative.StartsWith("services/", StringComparison.OrdinalIgnoreCase) || relative.StartsWith("tools/", StringComparison.OrdinalIgnoreCase) || string.Equals(relative, "app/config/variaveis.json", StringComparison.OrdinalIgnoreCase) || string.Equals(relative, "monitor.env", StringComparison.OrdinalIgnoreCase))) {
                    continue;
                }
                // The manifest and its signature cannot list themselves, so they are exempt here.
                if (!expected.Contains(relative) && !string.Equals(relative, IntegrityManifest, StringComparison.OrdinalIgnoreCase) && !string.Equals(relative, IntegritySignature, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("Pacote contem arquivo nao assinado: " + relative);
                }
            }
        }

        /// <summary>
        /// Runs each check in order and throws InvalidDataException on the first failure. The
        /// signed app_version is returned only after every file, including orphans, has been
        /// checked.
        /// </summary>
        internal static string Verify(string packageRoot, string expectedPlatform, bool installedMode = false) {
            // Trimming the trailing separator makes the root + separator prefix tests in
            // PackagePath and the root comparison in CheckNoReparsePoints line up. Example:
            // "C:\pkg\" becomes "C:\pkg".
            var root = Path.GetFullPath(packageRoot).TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(root) || (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) {
                throw new InvalidDataException("Pasta do pacote invalida ou redirecionada.");
            }
            var manifestPath = PackagePath(root, IntegrityManifest);
            var signaturePath = PackagePath(root, IntegritySignature);
            var keyPath = PackagePath(root, PublicKey);
            CheckNoReparsePoints(root, manifestPath);
            CheckNoReparsePoints(root, signaturePath);
            CheckNoReparsePoints(root, keyPath);

            // Normalizes CRLF to LF, trims, and appends exactly one newline before hashing, so
            // line-ending or padding differences in the PEM do not change the fingerprint.
            var publicKey = File.ReadAllText(keyPath, Encoding.UTF8).Replace("\r\n", "\n").Trim() + "\n";
            if (!string.Equals(Sha256(Encoding.UTF8.GetBytes(publicKey)), ReleaseTrust.Fingerprint, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Chave publica de integridade adulterada.");
            }
            var payload = File.ReadAllBytes(manifestPath);
            // Removes only one trailing LF byte; the signature covers the content without it.
            if (payload.Length > 0 && payload[payload.Length - 1] == 10) {
                Array.Resize(ref payload, payload.Length - 1);
            }
            var signature = Convert.FromBase64String(File.ReadAllText(signaturePath, Encoding.ASCII).Trim());
            if (!VerifyMaxSaltPss(payload, signature)) {
                throw new InvalidDataException("Assinatura do manifesto invalida.");
            }
            // The JSON is parsed only after the signature over these exact bytes has passed.
            var integrity = JsonObject(Encoding.UTF8.GetString(payload));
            // Every header field must match exactly. Here the key fingerprint is compared
            // ordinally, so it must be lowercase.
            if (Field(integrity, "schema") != "1" || Field(integrity, "hash_algorithm") != "sha256" || Field(integrity, "signature_algorithm") != "RSA-PSS-SHA256" || Field(integrity, "platform") != expectedPlatform || Field(integrity, "release_public_key_sha256") != ReleaseTrust.Fingerprint) {
                throw new InvalidDataException("Manifesto de integridade incompatível.");
            }
            var version = Field(integrity, "app_version");
            // manifest.json is cross-checked against the signed version. Its own bytes are covered
            // because it is required in the signed list below.
            var manifest = JsonObject(File.ReadAllText(PackagePath(root, "manifest.json"), Encoding.UTF8));
            if (Field(manifest, "name") != "esus-monitor-python-build" || Field(manifest, "platform") != expectedPlatform || Field(manifest, "version") != version) {
                throw new InvalidDataException("Manifesto do pacote incompatível.");
            }
            object raw;
            if (!integrity.TryGetValue("files", out raw)) {
                throw new InvalidDataException("Lista de arquivos assinados ausente.");
            }
            var entries = raw as object[];
            // Accepts between 1 and 100000 entries.
            if (entries == null || entries.Length == 0 || entries.Length > 100000) {
                throw new InvalidDataException("Lista de arquivos assinados invalida.");
            }
            var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in entries) {
                var dictionary = item as IDictionary<string, object>;
                if (dictionary == null) {
                    throw new InvalidDataException("Entrada de arquivo assinada invalida.");
                }
                var relative = Field(dictionary, "path");
                var path = PackagePath(root, relative);
                // The set ignores case, so "A.txt" and "a.txt" count as duplicates. A listed file
                // must exist.
                if (!expected.Add(relative) || !File.Exists(path)) {
                    throw new InvalidDataException("Arquivo assinado ausente ou duplicado: " + relative);
                }
                CheckNoReparsePoints(root, path);
                long size;
                // An unparsable size, a wrong length or a different hash all reject the file.
                // Hashes are compared ignoring case.
                if (!long.TryParse(Field(dictionary, "size"), out size) || new FileInfo(path).Length != size || !string.Equals(Sha256File(path), Field(dictionary, "sha256"), StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("Arquivo assinado alterado: " + relative);
                }
            }
            // Makes sure the signed list covers the installer, the install script, the key file
            // and manifest.json.
            var required = new[] { "manifest.json", "install/Instalar-eSUS-Monitor.exe", "install/install-windows.ps1", PublicKey };
            foreach (var name in required) {
                if (!expected.Contains(name)) {
                    throw new InvalidDataException("Manifesto nao cobre arquivo essencial: " + name);
                }
            }
            // Runs last, after the signed set is complete, so every file on disk can be tested
            // against it.
            ScanFiles(root, root, expected, installedMode);
            return version;
        }
    }
}
