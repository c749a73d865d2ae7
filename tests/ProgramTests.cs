/*
 * These tests drive Program.Main end to end against temporary package folders and compare its exit
 * code and trimmed error text. Package builds each folder, and Run captures Console.Error and
 * restores it afterwards. Each test deletes its folder in a finally block. The genuine key is read
 * from the test output directory, so that file has to sit beside the test assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ESUSMonitorInstaller {
    public class ProgramTests {
        /// <summary>
        /// This is read once when the class is initialized, so a missing file fails every test in
        /// it.
        /// </summary>
        private static readonly string GenuineKey = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release_integrity_public_key.pem"));

        /// <summary>
        /// Lays out app/config/ with the given key text, a manifest and a 384-byte signature that
        /// is not the release key's.
        /// </summary>
        private static string Package(string key, string newline = "\n") {
            var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var config = Directory.CreateDirectory(Path.Combine(root, "app", "config")).FullName;
            // Rewriting newlines lets the CRLF case show that the key is still accepted with
            // Windows line endings.
            File.WriteAllText(Path.Combine(config, "release_integrity_public_key.pem"), key.Replace("\n", newline));
            File.WriteAllText(Path.Combine(config, "integrity_manifest.json"), "{\"schema\":\"1\",\"files\":[]}" + newline);
            File.WriteAllText(Path.Combine(config, "integrity_manifest.sig"), Convert.ToBase64String(new byte[384]) + newline);
            return root;
        }

        private static Tuple<int, string> Run(params string[] args) {
            var error = new StringWriter();
            var previous = Console.Error;
            Console.SetError(error);
            try {
                return Tuple.Create(Program.Main(args), error.ToString().Trim());
            } finally {
                // Restoring in finally keeps a throwing Main from leaving later tests writing into
                // this discarded writer.
                Console.SetError(previous);
            }
        }

        [Theory]
        [InlineData("\n", new string[0])]
        [InlineData("\r\n", new[] { "--instalado" })]
        public void BothJobsPassTheFingerprintAndAreRefusedAtTheSignature(string newline, string[] mode) {
            var root = Package(GenuineKey, newline);
            try {
                var args = new string[2 + mode.Length];
                args[0] = root;
                args[1] = "windows";
                mode.CopyTo(args, 2);
                // Getting the signature message means the key check was passed.
                Assert.Equal(Tuple.Create(1, "Assinatura do manifesto invalida."), Run(args));
            } finally {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void AlteredKeyIsRefused() {
            // Changing a single character of the key text gets the tampering message rather than
            // the signature one.
            var root = Package(GenuineKey.Replace("MIIB", "MIIC"));
            try {
                Assert.Equal(Tuple.Create(1, "Chave publica de integridade adulterada."), Run(root, "windows"));
            } finally {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void RedirectedKeyAndMissingFolderAreRefused() {
            var root = Package(GenuineKey);
            try {
                var key = Path.Combine(root, "app", "config", "release_integrity_public_key.pem");
                File.Move(key, Path.Combine(root, "genuine.pem"));
                // This calls the ln command, so the test needs a Unix-like host. The key path
                // becomes a symlink to the moved genuine file.
                Process.Start(new ProcessStartInfo("ln", "-s \"" + Path.Combine(root, "genuine.pem") + "\" \"" + key + "\"") { UseShellExecute = false }).WaitForExit();
                Assert.Equal(Tuple.Create(1, "Pacote contem caminho redirecionado."), Run(root, "windows"));
                // A folder that doesn't exist gets the folder-level refusal.
                Assert.Equal(Tuple.Create(1, "Pasta do pacote invalida ou redirecionada."), Run(Path.Combine(root, "missing"), "windows"));
            } finally {
                Directory.Delete(root, true);
            }
        }
    }
}
