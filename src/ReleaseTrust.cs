/*
 * Pinned release-signing anchors. VerifyMaxSaltPss uses the base64 big-endian RSA modulus and
 * exponent. The lowercase hex SHA-256 must equal both the hash of the normalized key file and the
 * manifest's release_public_key_sha256.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace ESUSMonitorInstaller {
    internal static class ReleaseTrust {
        internal const string Modulus = "1X+Fl8PkVwCvJuoOrENCsT1cXzdf0kQbVmdDiYXQL7wVJ19iZs+AAKKk6NSl5VxbHuXp+z+ZORHduwnfZtPu5zD9P/DMq9NyGD6lwMrw7T54Lq1AeFf6MpFJ1aSHgegcGJTpH41P0lWaE8otp6PTrK6zMCF03B/pL/+0jTV8pnBNYLQXHrbso92SjQHh5lKbCjCO8977BP0klu1vVwyYr65wAQuiPtpgZMZej3+dkT7pzq8xFkasPE8uFyNy4DTpjFFd23GtPMmejJaD5hYytpllg2EXek+itty8wu94WcHHt1X3gs2xVhoqsiLhdN7E/LJPTKdTw/0I5CAQuIOWMYGd8p4VOLu7lWFXgAyiG7GXTw3+tdZ+8h9iBRQDmBhglVvEOfs89+XKOi8tp86AJInLYGP6OBxru6v29ZWOQFs+D5OKLj4ELMwHiIVaz85hRalHqZ2TlUIdrzeiTa3sNnNUxyiGjpEi3jb9aMfFUjnIl/2sArwzzz11tx5Spkg1";
        internal const string Exponent = "AQAB";
        internal const string Fingerprint = "247bf9210f6908a2464469855264531bfd43fd04a18e8a6f62991dd7dbbe4ca6";
    }
}
