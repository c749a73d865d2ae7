/*
 * Command-line entry that verifies a release package folder for a platform and reports the outcome
 * by exit code: 0 when verified, 2 on too few arguments, and 1 on any exception.
 */
using System;

namespace ESUSMonitorInstaller {
    internal static class Program {
        internal static int Main(string[] args) {
            if (args.Length < 2) {
                Console.Error.WriteLine("Uso: Security <pasta do pacote> <plataforma> [--instalado]");
                return 2;
            }
            try {
                // Only an exact third argument of --instalado sets the flag, and any other extra
                // argument is ignored.
                var version = ReleasePackageVerifier.Verify(args[0], args[1], args.Length > 2 && args[2] == "--instalado");
                Console.WriteLine("Pacote verificado: versao " + version);
                return 0;
            } catch (Exception error) {
                // A package that can't be read is refused like a tampered one.
                Console.Error.WriteLine(error.Message);
                return 1;
            }
        }
    }
}
